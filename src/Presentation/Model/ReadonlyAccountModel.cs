/*
 * Carries the signed-in account's user name, owner and server, each with its caption, as fixed
 * values. GeneralSettings builds a new one after every sign-in instead of changing this one.
 */
namespace VELNORA.Desktop.Presentation.Model
{
    /// <summary>
    /// The signed-in account as the General page shows it.
    /// </summary>
    class ReadonlyAccountModel
    {
        public ReadonlyAccountModel(string displayName, string displayNameLabel, string owner, string ownerLabel, string server, string serverLabel)
        {
            this.DisplayName = displayName;
            this.DisplayNameLabel = displayNameLabel;
            this.Owner = owner;
            this.OwnerLabel = ownerLabel;
            this.Server = server;
            this.ServerLabel = serverLabel;
        }

        public string DisplayName { get; private set; }

        public string DisplayNameLabel { get; private set; }

        /// <summary>
        /// Given as first and last name joined by a space and trimmed, so it is empty when both are
        /// blank.
        /// </summary>
        public string Owner { get; private set; }

        public string OwnerLabel { get; private set; }

        public string Server { get; private set; }

        public string ServerLabel { get; private set; }
    }
}
