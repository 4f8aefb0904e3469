using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using VELNORA.Model;
using VELNORA.Sapi.Constants;

namespace VELNORA.ComponentModel
{
    /// <summary>
    /// What ApplicationConfiguration writes to its file.
    /// </summary>
    [DataContract(Name = "Configuration", Namespace = "")]
    internal class ConfigurationState
    {
        /// <summary>
        /// The root element is named by the contract name, and each element is named after its
        /// property. Renaming either stops existing files from loading those values. Members are
        /// written in alphabetical order, and the serializer skips elements it meets out of that
        /// order.
        /// </summary>
        [DataMember] public string DeviceId { get; set; }
        [DataMember] public bool FirstRunCompleted { get; set; }
        [DataMember] public bool IsLoggedIn { get; set; }
        [DataMember] public string ServiceBaseUrl { get; set; }
        [DataMember] public string Username { get; set; }
        [DataMember] public string Password { get; set; }
        [DataMember] public string UsernameProxy { get; set; }
        [DataMember] public string PasswordProxy { get; set; }
        [DataMember] public LoginType AuthenticationType { get; set; }
        [DataMember] public string AccessToken { get; set; }
        [DataMember] public string RefreshToken { get; set; }
        [DataMember] public DateTime AccessTokenLastRefreshDate { get; set; }
        [DataMember] public string OAuth2ClientType { get; set; }
        [DataMember] public int OAuth2ExpiresIn { get; set; }
        [DataMember] public string OAuth2Scope { get; set; }
        [DataMember] public string WassupAuthToken { get; set; }
        [DataMember] public string SessionId { get; set; }
        [DataMember] public string Firstname { get; set; }
        [DataMember] public string Lastname { get; set; }
        [DataMember] public int ServerSapiVersion { get; set; }
        [DataMember] public bool HasTcAccepted { get; set; }
        [DataMember] public string LastSendLogDate { get; set; }
        [DataMember] public bool LastSendLogSuccessfull { get; set; }
        [DataMember] public int UpgradeCompletedExitCode { get; set; }
        [DataMember] public bool DefaultSyncBaloonCheckBoxValue { get; set; }
        [DataMember] public bool OfflineFolderPendingAction { get; set; }
        [DataMember] public bool UseLegacyFileSystemSettings { get; set; }
        [DataMember] public bool UseNewPimSettings { get; set; }
        [DataMember] public DateTime? LastUpdateTime { get; set; }
        [DataMember] public long LastUpdateDuration { get; set; }
        [DataMember] public string MagicFolderPath { get; set; }
        [DataMember] public List<SourceState> Sources { get; set; }

        public static ConfigurationState CreateDefault()
        {
            // The default magic folder is %USERPROFILE%\VELNORA.
            var magicFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "VELNORA");
            return new ConfigurationState
            {
                AuthenticationType = LoginType.Sapi,
                DefaultSyncBaloonCheckBoxValue = true,
                DeviceId = Guid.NewGuid().ToString("N"),
                MagicFolderPath = magicFolderPath,
                Sources = new List<SourceState>
                {
                    new SourceState
                    {
                        Key = ApplicationConfiguration.FoldersSourceKey,
                        IsFileSystem = true,
                        SyncBehavior = SyncBehaviors.Active,
                        SyncDirection = SyncDirections.MagicFolder,
                        OfflineFolderEnabled = "0",
                        DownloadDirectory = Path.Combine(magicFolderPath, "Offline"),
                        SyncItemMaxSize = 1024L * 1024 * 1024,
                        LocalFolders = new List<LocalMonitoredFolder> { new LocalMonitoredFolder { FullPath = magicFolderPath, IsEnabled = true, IsSpecialFolder = true } }
                    },
                    new SourceState
                    {
                        Key = ApplicationConfiguration.ContactsSourceKey,
                        IsFileSystem = false,
                        SyncBehavior = SyncBehaviors.None
                    }
                }
            };
        }
    }

    /// <summary>
    /// The stored settings of one source.
    /// </summary>
    [DataContract(Name = "Source", Namespace = "")]
    internal class SourceState
    {
        /// <summary>
        /// Keys must be distinct and not null; SetState indexes wrappers by them.
        /// </summary>
        [DataMember] public string Key { get; set; }
        /// <summary>
        /// File-system sources use SyncDirection through RemovableFolders; the others use
        /// FolderPath, IncludeSubfolders and OutlookFolders.
        /// </summary>
        [DataMember] public bool IsFileSystem { get; set; }
        [DataMember] public SyncBehaviors SyncBehavior { get; set; }
        [DataMember] public DateTime? LastUpdate { get; set; }
        [DataMember] public SourceErrors LastError { get; set; }
        [DataMember] public SyncDirections SyncDirection { get; set; }
        [DataMember] public string OfflineFolderEnabled { get; set; }
        [DataMember] public string DownloadDirectory { get; set; }
        [DataMember] public long SyncItemMaxSize { get; set; }
        /// <summary>
        /// These initializers run only for objects built in code. Deserialization skips them, so
        /// lists absent from the file stay null.
        /// </summary>
        [DataMember] public List<LocalMonitoredFolder> LocalFolders { get; set; } = new List<LocalMonitoredFolder>();
        [DataMember] public List<NetworkMonitoredFolder> NetworkFolders { get; set; } = new List<NetworkMonitoredFolder>();
        [DataMember] public List<RemovableMonitoredFolder> RemovableFolders { get; set; } = new List<RemovableMonitoredFolder>();
        [DataMember] public string FolderPath { get; set; }
        [DataMember] public bool IncludeSubfolders { get; set; }
        [DataMember] public List<OutlookMonitoredFolder> OutlookFolders { get; set; } = new List<OutlookMonitoredFolder>();
    }
}
