using System;
using System.Collections.Generic;
using System.Text;
using VELNORA.Sapi.Constants;

namespace VELNORA.ComponentModel
{
    /// <summary>
    /// The program's persisted configuration: account, tokens, sources and their settings.
    /// </summary>
    public interface IApplicationConfiguration
    {
        /// <summary>
        /// Until this returns true, setters change memory only. Returns false when the file cannot
        /// be read or written.
        /// </summary>
        bool Initialize();

        /// <summary>True until the welcome wizard has completed (the first login).</summary>
        bool IsFirstRun { get; }
        /// <summary>
        /// Setting true also ends the first run for good.
        /// </summary>
        bool IsLoggedIn { get; set; }
        string DeviceId { get; }

        /// <summary>
        /// Never null or empty; falls back to the built-in setting.
        /// </summary>
        string ServiceBaseUrl { get; }
        string Username { get; }
        string Password { get; }
        string UsernameProxy { get; }
        string PasswordProxy { get; }
        void SetConnectionInfo(string username, string password);
        void SetConnectionInfo(string username, string password, string server);
        void SetProxyInfo(string username, string password);

        LoginType AuthenticationType { get; set; }
        string AccessToken { get; set; }
        string RefreshToken { get; set; }
        DateTime AccessTokenLastRefreshDate { get; set; }
        string OAuth2ClientType { get; set; }
        int OAuth2ExpiresIn { get; set; }
        string OAuth2Scope { get; set; }
        string WassupAuthToken { get; set; }
        string SessionId { get; set; }
        string Firstname { get; set; }
        string Lastname { get; set; }
        int ServerSapiVersion { get; set; }
        bool HasTcAccepted { get; set; }
        string LastSendLogDate { get; set; }
        bool LastSendLogSuccessfull { get; set; }
        int UpgradeCompletedExitCode { get; set; }
        bool DefaultSyncBaloonCheckBoxValue { get; set; }
        bool OfflineFolderPendingAction { get; set; }
        bool UseLegacyFileSystemSettings { get; }
        bool UseNewPimSettings { get; }

        DateTime? LastUpdateTime { get; set; }
        long LastUpdateDuration { get; set; }

        string MagicFolderPath { get; }
        /// <summary>
        /// Always the "Offline" folder directly inside MagicFolderPath.
        /// </summary>
        string OfflineFolderPath { get; }

        IEnumerable<string> Sources { get; }
        /// <summary>
        /// Null for an unknown key; a null key is treated as an empty string.
        /// </summary>
        ISourceConfiguration OpenSourceConfiguration(string sourceKey);
        bool IsFileSystemBased(string sourceKey);

        /// <summary>
        /// Kept in memory only. sourceKey must not be null; the same status replaces the earlier
        /// value.
        /// </summary>
        void AddVolatileSourceError(string sourceKey, SourceErrors status, object value);
        bool AreThereVolatileSourceErrors();
        bool ExistsSourceKeyOfVolatileSourceError(string sourceKey);
        bool ExistsStatusKeyOfVolatileSourceError(string sourceKey, SourceErrors status);
        object GetValueOfVolatileSourceError(string sourceKey, SourceErrors status);
        void RemoveStatusKeyOfVolatileSourceError(string sourceKey, SourceErrors status);
        void ResetVolatileSourceErrors();

        /// <summary>
        /// Clears login state, password, tokens and session. User name, proxy credentials and
        /// sources stay.
        /// </summary>
        void WipeSensibleUserData();
        void GenerateLogHeaders(StringBuilder sb);
    }
}
