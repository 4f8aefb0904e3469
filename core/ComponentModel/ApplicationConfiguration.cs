using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using VELNORA.Sapi.Constants;

namespace VELNORA.ComponentModel
{
    /// <summary>
    /// The program's configuration, kept in one XML file (configuration.xml) in its folder.
    /// Every change is written at once; the volatile source errors live in memory only.
    /// </summary>
    public class ApplicationConfiguration : IApplicationConfiguration
    {
        /// <summary>
        /// Keys of the two sources that CreateDefault writes; OpenSourceConfiguration and the
        /// volatile errors look sources up by these strings.
        /// </summary>
        internal const string FoldersSourceKey = "file";
        internal const string ContactsSourceKey = "contact";
        internal const string FileName = "configuration.xml";

        private static readonly TraceSource logger = Tracing.GetDefaultSource();

        /// <summary>
        /// Guards state, sourceConfigurations, initialized and the file. The volatile errors lock
        /// their own dictionary instead, and no method here takes both locks.
        /// </summary>
        private readonly object syncRoot = new object();
        private readonly string folder;
        /// <summary>
        /// Wrappers over state.Sources keyed by SourceState.Key, rebuilt by SetState each time
        /// state is replaced.
        /// </summary>
        private readonly Dictionary<string, SourceConfiguration> sourceConfigurations = new Dictionary<string, SourceConfiguration>();
        /// <summary>
        /// Source key, then error, then its value. Never written to the file, so it is empty after
        /// every start.
        /// </summary>
        private readonly Dictionary<string, Dictionary<SourceErrors, object>> volatileSourceErrors = new Dictionary<string, Dictionary<SourceErrors, object>>();
        private ConfigurationState state;
        /// <summary>
        /// False until Initialize succeeds. While false, Change edits memory only, so the
        /// constructor's defaults cannot overwrite an existing file before it is read.
        /// </summary>
        private bool initialized;

        /// <summary>
        /// Keeps the file in %APPDATA%\VELNORA.
        /// </summary>
        public ApplicationConfiguration()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VELNORA"))
        {
        }

        public ApplicationConfiguration(string folder)
        {
            this.folder = folder;
            // The state holds defaults, including a fresh DeviceId, until Initialize reads the
            // file. The DeviceId lasts only once it is saved.
            this.SetState(ConfigurationState.CreateDefault());
        }

        internal string FilePath
        {
            get { return Path.Combine(this.folder, FileName); }
        }

        /// <summary>
        /// Loads the file, or creates it with the defaults when there is none. False when the
        /// file cannot be read or written.
        /// </summary>
        public bool Initialize()
        {
            lock (this.syncRoot)
            {
                try
                {
                    // An existing file is read and never rewritten here. Only a missing file is
                    // created from the current state.
                    if (File.Exists(this.FilePath))
                    {
                        using (var stream = File.OpenRead(this.FilePath))
                        {
                            // The serializer runs no constructors or initializers. Members absent
                            // from the file keep their type defaults (null lists, false, 0), not
                            // CreateDefault's values. If reading throws, SetState is skipped and
                            // the defaults stay.
                            this.SetState((ConfigurationState)CreateSerializer().ReadObject(stream));
                        }

                        this.initialized = true;
                    }
                    else
                    {
                        // Set before Save so that, if Save throws, the catch clears it again. From
                        // here on, every Change writes the file.
                        this.initialized = true;
                        this.Save();
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // Later changes stay in memory only until Initialize succeeds.
                    this.initialized = false;
                    logger.TraceEvent(TraceEventType.Error, 0, "Cannot initialize the configuration {0}: {1}", this.FilePath, ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Writes the whole configuration.
        /// </summary>
        private void Save()
        {
            // Callers of Change already hold syncRoot. The Monitor lock is reentrant, so this
            // nested lock does not block.
            lock (this.syncRoot)
            {
                Directory.CreateDirectory(this.folder);
                // File.Create empties an existing file first, so the file is complete only once
                // the writer is disposed. An exception here propagates to the caller.
                using (var stream = File.Create(this.FilePath))
                using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
                {
                    CreateSerializer().WriteObject(writer, this.state);
                }
            }
        }

        #region account and connection

        public bool IsFirstRun
        {
            get { return !this.state.FirstRunCompleted; }
        }

        /// <summary>
        /// Logging in (the welcome wizard's finish) also ends the first run.
        /// </summary>
        public bool IsLoggedIn
        {
            get { return this.state.IsLoggedIn; }
            set
            {
                // Setting false leaves FirstRunCompleted as it is, so the first run never comes
                // back once it has ended.
                this.Change(s =>
                {
                    s.IsLoggedIn = value;
                    if (value)
                    {
                        s.FirstRunCompleted = true;
                    }
                });
            }
        }

        public string DeviceId
        {
            get { return this.state.DeviceId; }
        }

        public string ServiceBaseUrl
        {
            // A null or empty stored value falls back to the built-in setting, so storing an empty
            // server restores the default.
            get { return string.IsNullOrEmpty(this.state.ServiceBaseUrl) ? VELNORA.Properties.Settings.Default.ServiceBaseUrl : this.state.ServiceBaseUrl; }
        }

        public string Username
        {
            get { return this.state.Username; }
        }

        public string Password
        {
            get { return this.state.Password; }
        }

        public string UsernameProxy
        {
            get { return this.state.UsernameProxy; }
        }

        public string PasswordProxy
        {
            get { return this.state.PasswordProxy; }
        }

        public void SetConnectionInfo(string username, string password)
        {
            // One Change, so both values reach the file in a single save.
            this.Change(s =>
            {
                s.Username = username;
                s.Password = password;
            });
        }

        /// <summary>
        /// Also makes the server the ServiceBaseUrl.
        /// </summary>
        public void SetConnectionInfo(string username, string password, string server)
        {
            this.Change(s =>
            {
                s.Username = username;
                s.Password = password;
                s.ServiceBaseUrl = server;
            });
        }

        public void SetProxyInfo(string username, string password)
        {
            this.Change(s =>
            {
                s.UsernameProxy = username;
                s.PasswordProxy = password;
            });
        }

        public LoginType AuthenticationType
        {
            get { return this.state.AuthenticationType; }
            set { this.Change(s => s.AuthenticationType = value); }
        }

        public string AccessToken
        {
            get { return this.state.AccessToken; }
            set { this.Change(s => s.AccessToken = value); }
        }

        public string RefreshToken
        {
            get { return this.state.RefreshToken; }
            set { this.Change(s => s.RefreshToken = value); }
        }

        public DateTime AccessTokenLastRefreshDate
        {
            get { return this.state.AccessTokenLastRefreshDate; }
            set { this.Change(s => s.AccessTokenLastRefreshDate = value); }
        }

        public string OAuth2ClientType
        {
            get { return this.state.OAuth2ClientType; }
            set { this.Change(s => s.OAuth2ClientType = value); }
        }

        public int OAuth2ExpiresIn
        {
            get { return this.state.OAuth2ExpiresIn; }
            set { this.Change(s => s.OAuth2ExpiresIn = value); }
        }

        public string OAuth2Scope
        {
            get { return this.state.OAuth2Scope; }
            set { this.Change(s => s.OAuth2Scope = value); }
        }

        public string WassupAuthToken
        {
            get { return this.state.WassupAuthToken; }
            set { this.Change(s => s.WassupAuthToken = value); }
        }

        public string SessionId
        {
            get { return this.state.SessionId; }
            set { this.Change(s => s.SessionId = value); }
        }

        public string Firstname
        {
            get { return this.state.Firstname; }
            set { this.Change(s => s.Firstname = value); }
        }

        public string Lastname
        {
            get { return this.state.Lastname; }
            set { this.Change(s => s.Lastname = value); }
        }

        public int ServerSapiVersion
        {
            get { return this.state.ServerSapiVersion; }
            set { this.Change(s => s.ServerSapiVersion = value); }
        }

        public bool HasTcAccepted
        {
            get { return this.state.HasTcAccepted; }
            set { this.Change(s => s.HasTcAccepted = value); }
        }

        #endregion

        #region program state

        public string LastSendLogDate
        {
            get { return this.state.LastSendLogDate; }
            set { this.Change(s => s.LastSendLogDate = value); }
        }

        public bool LastSendLogSuccessfull
        {
            get { return this.state.LastSendLogSuccessfull; }
            set { this.Change(s => s.LastSendLogSuccessfull = value); }
        }

        public int UpgradeCompletedExitCode
        {
            get { return this.state.UpgradeCompletedExitCode; }
            set { this.Change(s => s.UpgradeCompletedExitCode = value); }
        }

        public bool DefaultSyncBaloonCheckBoxValue
        {
            get { return this.state.DefaultSyncBaloonCheckBoxValue; }
            set { this.Change(s => s.DefaultSyncBaloonCheckBoxValue = value); }
        }

        public bool OfflineFolderPendingAction
        {
            get { return this.state.OfflineFolderPendingAction; }
            set { this.Change(s => s.OfflineFolderPendingAction = value); }
        }

        public bool UseLegacyFileSystemSettings
        {
            get { return this.state.UseLegacyFileSystemSettings; }
        }

        public bool UseNewPimSettings
        {
            get { return this.state.UseNewPimSettings; }
        }

        public DateTime? LastUpdateTime
        {
            get { return this.state.LastUpdateTime; }
            set { this.Change(s => s.LastUpdateTime = value); }
        }

        public long LastUpdateDuration
        {
            get { return this.state.LastUpdateDuration; }
            set { this.Change(s => s.LastUpdateDuration = value); }
        }

        /// <summary>
        /// The local folder synced with the server (by default %USERPROFILE%\VELNORA).
        /// </summary>
        public string MagicFolderPath
        {
            get { return this.state.MagicFolderPath; }
        }

        /// <summary>
        /// Where server items are kept offline: the "Offline" folder inside the magic folder.
        /// </summary>
        public string OfflineFolderPath
        {
            get { return Path.Combine(this.state.MagicFolderPath, "Offline"); }
        }

        /// <summary>
        /// Logs out: the login, password, tokens and session are dropped; the user name, proxy
        /// credentials and sources stay.
        /// </summary>
        public void WipeSensibleUserData()
        {
            // A single Change, so all fields are cleared in one save.
            this.Change(s =>
            {
                s.IsLoggedIn = false;
                s.Password = string.Empty;
                s.AccessToken = string.Empty;
                s.RefreshToken = string.Empty;
                // AuthenticationType, AccessTokenLastRefreshDate, OAuth2ClientType, the names and
                // PasswordProxy keep their values.
                s.OAuth2ExpiresIn = 0;
                s.OAuth2Scope = string.Empty;
                s.SessionId = string.Empty;
                s.WassupAuthToken = string.Empty;
            });
        }

        /// <summary>
        /// Appends the configuration to a log header, without passwords or tokens.
        /// </summary>
        public void GenerateLogHeaders(StringBuilder sb)
        {
            var s = this.state;
            sb.AppendLine("******************** APPLICATION CONFIGURATION ******************");
            sb.AppendLine(string.Format("DeviceId: {0}", s.DeviceId));
            sb.AppendLine(string.Format("FirstRun: {0}", this.IsFirstRun));
            sb.AppendLine(string.Format("LoggedIn: {0}", s.IsLoggedIn));
            sb.AppendLine(string.Format("Username: {0}", s.Username));
            sb.AppendLine(string.Format("AuthenticationType: {0}", s.AuthenticationType));
            sb.AppendLine(string.Format("ServiceBaseUrl: {0}", this.ServiceBaseUrl));
            sb.AppendLine(string.Format("ServerSapiVersion: {0}", s.ServerSapiVersion));
            // Only whether proxy credentials exist is shown, never their values.
            sb.AppendLine(string.Format("ProxyCredentials: {0}", string.IsNullOrEmpty(s.UsernameProxy) ? "no" : "yes"));
            sb.AppendLine(string.Format("TermsAndConditionsAccepted: {0}", s.HasTcAccepted));
            sb.AppendLine(string.Format("LastUpdateTime (UTC): {0}", s.LastUpdateTime));
            sb.AppendLine(string.Format("LastUpdateDuration (ms): {0}", s.LastUpdateDuration));
            sb.AppendLine(string.Format("LastSendLog: {0} ({1})", s.LastSendLogDate, s.LastSendLogSuccessfull ? "succeeded" : "failed"));
            sb.AppendLine(string.Format("MagicFolderPath: {0}", s.MagicFolderPath));
            foreach (var key in this.Sources)
            {
                // Every key from Sources has a wrapper, since SetState builds both from the same
                // list.
                var source = this.OpenSourceConfiguration(key);
                var fileSystem = source as IFileSystemSourceConfiguration;
                var pim = source as IPimSourceConfiguration;
                sb.Append(string.Format("Source {0}: behavior {1}, last update {2}, last error {3}", key, source.SyncBehavior, source.LastUpdate, source.LastError));
                if (fileSystem != null)
                {
                    // Folders are listed local first, then network, then removable. For example:
                    // "C:\a; \\srv\b (disabled)".
                    sb.Append(string.Format(", direction {0}, offline {1}, max item size {2}, folders {3}",
                        fileSystem.SyncDirection, fileSystem.OfflineFolderEnabled, fileSystem.SyncItemMaxSize,
                        string.Join("; ", fileSystem.GetLocalMonitoredFolders().Cast<Model.FileSystemMonitoredFolder>()
                            .Concat(fileSystem.GetNetworkMonitoredFolders())
                            .Concat(fileSystem.GetRemovableMonitoredFolders())
                            .Select(f => f.FullPath + (f.IsEnabled ? "" : " (disabled)")))));
                }

                if (pim != null)
                {
                    sb.Append(string.Format(", folder {0}, subfolders {1}", pim.FolderPath, pim.IncludeSubfolders));
                }

                sb.AppendLine();
            }
        }

        #endregion

        #region sources

        public IEnumerable<string> Sources
        {
            get
            {
                lock (this.syncRoot)
                {
                    // A copy taken under the lock, so callers enumerate a snapshot that later
                    // reloads do not change.
                    return this.state.Sources.Select(s => s.Key).ToList();
                }
            }
        }

        /// <summary>
        /// The source with that key, or null when there is none.
        /// </summary>
        public ISourceConfiguration OpenSourceConfiguration(string sourceKey)
        {
            lock (this.syncRoot)
            {
                SourceConfiguration result;
                // A null key is looked up as an empty string rather than letting Dictionary throw.
                this.sourceConfigurations.TryGetValue(sourceKey ?? string.Empty, out result);
                return result;
            }
        }

        public bool IsFileSystemBased(string sourceKey)
        {
            // False for unknown keys and for PIM sources.
            return this.OpenSourceConfiguration(sourceKey) is IFileSystemSourceConfiguration;
        }

        #endregion

        #region volatile source errors

        public void AddVolatileSourceError(string sourceKey, SourceErrors status, object value)
        {
            // sourceKey must not be null in these methods. Unlike OpenSourceConfiguration, they
            // hand it to Dictionary unchanged, which throws on null.
            lock (this.volatileSourceErrors)
            {
                Dictionary<SourceErrors, object> errors;
                if (!this.volatileSourceErrors.TryGetValue(sourceKey, out errors))
                {
                    errors = new Dictionary<SourceErrors, object>();
                    this.volatileSourceErrors[sourceKey] = errors;
                }

                // A second call with the same status replaces the stored value.
                errors[status] = value;
            }
        }

        public bool AreThereVolatileSourceErrors()
        {
            lock (this.volatileSourceErrors)
            {
                // Counts are checked so that an empty inner dictionary reads as no error.
                return this.volatileSourceErrors.Values.Any(e => e.Count > 0);
            }
        }

        public bool ExistsSourceKeyOfVolatileSourceError(string sourceKey)
        {
            lock (this.volatileSourceErrors)
            {
                Dictionary<SourceErrors, object> errors;
                return this.volatileSourceErrors.TryGetValue(sourceKey, out errors) && errors.Count > 0;
            }
        }

        public bool ExistsStatusKeyOfVolatileSourceError(string sourceKey, SourceErrors status)
        {
            lock (this.volatileSourceErrors)
            {
                Dictionary<SourceErrors, object> errors;
                return this.volatileSourceErrors.TryGetValue(sourceKey, out errors) && errors.ContainsKey(status);
            }
        }

        /// <summary>
        /// The value stored with the error, or null when there is none.
        /// </summary>
        public object GetValueOfVolatileSourceError(string sourceKey, SourceErrors status)
        {
            lock (this.volatileSourceErrors)
            {
                Dictionary<SourceErrors, object> errors;
                object value;
                if (this.volatileSourceErrors.TryGetValue(sourceKey, out errors) && errors.TryGetValue(status, out value))
                {
                    return value;
                }

                // Also reached when the stored value itself is null.
                // ExistsStatusKeyOfVolatileSourceError tells the two cases apart.
                return null;
            }
        }

        public void RemoveStatusKeyOfVolatileSourceError(string sourceKey, SourceErrors status)
        {
            lock (this.volatileSourceErrors)
            {
                Dictionary<SourceErrors, object> errors;
                if (this.volatileSourceErrors.TryGetValue(sourceKey, out errors))
                {
                    errors.Remove(status);
                    // An empty per-source dictionary is dropped, so
                    // ExistsSourceKeyOfVolatileSourceError turns false.
                    if (errors.Count == 0)
                    {
                        this.volatileSourceErrors.Remove(sourceKey);
                    }
                }
            }
        }

        public void ResetVolatileSourceErrors()
        {
            lock (this.volatileSourceErrors)
            {
                this.volatileSourceErrors.Clear();
            }
        }

        #endregion

        /// <summary>
        /// Applies a change to the state and, once initialized, writes the file.
        /// </summary>
        internal void Change(Action<ConfigurationState> change)
        {
            lock (this.syncRoot)
            {
                // An exception from change leaves any fields it already set in memory, unsaved. A
                // Save failure also throws out of the setter that called this.
                change(this.state);
                // Changes made before Initialize are lost if Initialize then loads the file,
                // because SetState replaces the whole state.
                if (this.initialized)
                {
                    this.Save();
                }
            }
        }

        /// <summary>
        /// Runs read under syncRoot, so it never sees a Change that is only half applied.
        /// </summary>
        internal T Read<T>(Func<T> read)
        {
            lock (this.syncRoot)
            {
                return read();
            }
        }

        private void SetState(ConfigurationState newState)
        {
            this.state = newState;
            // Wrappers are rebuilt from the new list. With a duplicate Key, the later source
            // replaces the earlier one.
            this.sourceConfigurations.Clear();
            foreach (var source in newState.Sources)
            {
                // IsFileSystem alone decides whether a source gets the file-system or the PIM
                // wrapper.
                this.sourceConfigurations[source.Key] = source.IsFileSystem
                    ? (SourceConfiguration)new FileSystemSourceConfiguration(this, source)
                    : new PimSourceConfiguration(this, source);
            }
        }

        private static DataContractSerializer CreateSerializer()
        {
            return new DataContractSerializer(typeof(ConfigurationState));
        }
    }
}
