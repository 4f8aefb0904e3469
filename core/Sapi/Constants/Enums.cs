namespace VELNORA.Sapi.Constants
{
    public enum LoginType
    {
        OAuth2 = 0,
        Wassup,

        /// <summary>Plain SAPI login with user name and password.</summary>
        Sapi
    }

    public enum FolderSyncType
    {
        None = 0,
        HttpHeader
    }
}
