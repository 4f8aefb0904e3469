namespace VELNORA.ComponentModel
{
    /// <summary>
    /// These enums are stored in the file by member name, so renaming a member stops older files
    /// from loading. None (0) is the default of an unset field.
    /// </summary>
    public enum SyncBehaviors
    {
        None = 0,
        Active,
        PassivePreserve,
        EnabledStandard,
        Disabled,
        Sync
    }

    public enum SyncDirections
    {
        None = 0,
        Upload,
        Download,
        MagicFolder
    }

    public enum SourceErrors
    {
        None = 0,
        AccountHasNoSubscriptions,
        AzureUploadFailed,
        IllicitContentFound,
        InaccessibleStorage,
        InvalidCredentials,
        InvalidUrl,
        ItemAccessibleInSource,
        ItemAvailableOffline,
        ItemFoundInSource,
        ItemMoved,
        ItemTooBig,
        ItemWithWarnings,
        TempFileSkip,
        UploadFailed,
        UploadNotSupported,
        VirusDetected,
        VirusFound
    }

    public enum OutlookFilterBehavior
    {
        All = 0,
        OnlyFolders
    }
}
