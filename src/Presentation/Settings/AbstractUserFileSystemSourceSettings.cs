/*
 * Backs a settings page for a file-system sync source. It loads the source's local, network and
 * removable monitored folders into one observable collection and exposes the enable, auto-download
 * and download-directory options. When changes are accepted, it writes them back to the source
 * configuration. Edits are staged in the change-tracking memento inherited from
 * AbstractUserSettings, so folders added or removed through the dialogs only reach the
 * configuration in OnAcceptingChanges. Switching auto-download may first broadcast a confirmation
 * alert, and the property changes only when that alert calls back. Alert text and visibility come
 * first from the source's last persistent error, then from volatile per-source errors kept by the
 * application configuration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using VELNORA.ComponentModel;
using VELNORA.Desktop.Messaging;
using VELNORA.Desktop.Properties;
using VELNORA.Desktop.Resources.Localization;
using VELNORA.Helpers;
using Topics.Radical.ComponentModel;
using Topics.Radical.ComponentModel.ChangeTracking;
using Topics.Radical.ComponentModel.Messaging;
using VELNORA.Desktop.Presentation.Model;
using VELNORA.Messaging;
using Topics.Radical.Model;
using Topics.Radical.Windows.Model;
using WinForms = System.Windows.Forms;
using Process = System.Diagnostics.Process;

namespace VELNORA.Desktop.Presentation.Settings
{
    abstract class AbstractUserFileSystemSourceSettings : AbstractUserSettings
    {
        #region fields

        /// <summary>
        /// Configuration of this settings page's source, opened once in the constructor with
        /// SourceKey and cast to the file-system variant; the constructor throws an invalid cast if
        /// the key opens a different kind of source.
        /// </summary>
        protected readonly IFileSystemSourceConfiguration sourceConfiguration;
        private readonly FileSystem fileSystemHelper;
        private readonly IDispatcher dispatcher;
        private readonly IApplicationConfiguration configuration;
        private readonly IMessageBroker broker;
        /// <summary>
        /// Auto-download value as loaded. OnAcceptingChanges compares against it to decide whether
        /// an offline-folder action must be flagged and broadcast.
        /// </summary>
        private bool loadedAutoDownload;
        #endregion

        #region constructors

        protected AbstractUserFileSystemSourceSettings(IApplicationConfiguration configuration, IMessageBroker broker, ISyncService syncService, IDispatcher dispatcher)
            : base(configuration, broker,syncService)
        {
            this.fileSystemHelper = new FileSystem();
            this.configuration = configuration;
            // SourceKey is read from the base class here, during construction, so it must already
            // be usable before this constructor body runs.
            this.sourceConfiguration = (IFileSystemSourceConfiguration)configuration.OpenSourceConfiguration(SourceKey);
            this.dispatcher = dispatcher;
            this.broker = broker;

            // The three folder kinds are read separately and each is wrapped in its own model
            // type, which keeps the source configuration and dispatcher for later commits.
            IEnumerable<LocalMonitoredFolderModel> localMonitoredFolders = sourceConfiguration.GetLocalMonitoredFolders().Select(x => LocalMonitoredFolderModel.LoadExisting(x, sourceConfiguration, dispatcher));
            IEnumerable<NetworkMonitoredFolderModel> networkMonitoredFolders = sourceConfiguration.GetNetworkMonitoredFolders().Select(x => NetworkMonitoredFolderModel.LoadExisting(x, sourceConfiguration, dispatcher));
            IEnumerable<RemovableMonitoredFolderModel> removableMonitoredFolders = sourceConfiguration.GetRemovableMonitoredFolders().Select(x => RemovableMonitoredFolderModel.LoadExisting(x, sourceConfiguration, dispatcher));

            // OfType only upcasts the local sequence, so the network and removable sequences can
            // be concatenated onto it as MonitoredFolderModel.
            MonitoredFolders = new ObservableEntityCollection<MonitoredFolderModel>(localMonitoredFolders.OfType<MonitoredFolderModel>().Concat(networkMonitoredFolders).Concat(removableMonitoredFolders));

            // Property changes on individual folder items are not raised as list notifications;
            // only adds and removes of folders surface through the collection.
            MonitoredFolders.Settings.NotifyListItemPropertyChanged = false;

            this.SetInitialPropertyValue(() => IsEnabled, sourceConfiguration.SyncBehavior == SyncBehaviors.Active);
            // The configuration stores the offline-folder flag as text; only "1" counts as
            // enabled, and OnAcceptingChanges writes back "1" or "0".
            this.SetInitialPropertyValue(() => AutoDownload, sourceConfiguration.OfflineFolderEnabled == "1");
            this.SetInitialPropertyValue(() => DownloadDirectory, sourceConfiguration.DownloadDirectory);

            // Preselects the first folder, or null when there are none. The cascade re-raises
            // CanRemoveFolder whenever the selection changes, so the remove command refreshes.
            this.SetInitialPropertyValue(() => SelectedMonitoredFolder, MonitoredFolders.FirstOrDefault())
                .AddCascadeChangeNotifications(() => CanRemoveFolder);

            // Taken after the initial values are set, so it holds the configuration's value rather
            // than a user edit.
            loadedAutoDownload = this.AutoDownload;
        }

        #endregion

        public abstract string UploadText { get; }

        public abstract string DownloadText { get; }

        #region AbstractUserSettings

        /// <summary>
        /// Hands the new change-tracking service to the folder collection as well, so adding and
        /// removing folders is recorded in the same memento as the property edits.
        /// </summary>
        protected override void OnMementoChanged(IChangeTrackingService newMemento, IChangeTrackingService oldMemmento)
        {
            base.OnMementoChanged(newMemento, oldMemmento);

            MonitoredFolders.Memento = newMemento;
        }

        /// <summary>
        /// Hiding the alert also clears a volatile error for this source. The virus-found status is
        /// cleared in preference to illicit content, so when both exist only the virus entry goes
        /// in one call.
        /// </summary>
        public override void HideAlertOverlay()
        {
            base.HideAlertOverlay();
            IsAlertStatus = false;

            if (this.configuration.ExistsSourceKeyOfVolatileSourceError(this.SourceKey))
            {
                if (this.configuration.ExistsStatusKeyOfVolatileSourceError(this.SourceKey, SourceErrors.VirusFound))
                {
                    this.configuration.RemoveStatusKeyOfVolatileSourceError(this.SourceKey, SourceErrors.VirusFound);
                }
                else if (this.configuration.ExistsStatusKeyOfVolatileSourceError(this.SourceKey, SourceErrors.IllicitContentFound))
                {
                    this.configuration.RemoveStatusKeyOfVolatileSourceError(this.SourceKey, SourceErrors.IllicitContentFound);
                }
            }
        }

        /// <summary>
        /// Chooses text in a fixed order: inaccessible storage, invalid credentials, no
        /// subscriptions, then volatile virus and illicit-content errors, and finally the generic
        /// unknown-error text.
        /// </summary>
        protected override string GetAlertOverlayText()
        {
            if (this.sourceConfiguration.LastError == SourceErrors.InaccessibleStorage)
            {
                return this.LocalStorageAlertText;
            }

            if (this.sourceConfiguration.LastError == SourceErrors.InvalidCredentials)
            {
                return this.RemoteStorageAlertText;
            }

            if (this.sourceConfiguration.LastError == SourceErrors.AccountHasNoSubscriptions)
            {
                return this.RemoteStorageAlertWithSubscriptionsText;
            }


            if (this.configuration.ExistsSourceKeyOfVolatileSourceError(this.SourceKey))
            {
                if (this.configuration.ExistsStatusKeyOfVolatileSourceError(this.SourceKey, SourceErrors.VirusFound))
                {
                    return string.Format("Some items have been found as virus infected and were not added Online. Please check and upload again.",
                    this.configuration.GetValueOfVolatileSourceError(this.SourceKey, SourceErrors.VirusFound));
                }
                else if (this.configuration.ExistsStatusKeyOfVolatileSourceError(this.SourceKey, SourceErrors.IllicitContentFound))
                {
                    return string.Format("Some items have been found as illicit infected and were not added Online. Please check and upload again.",
                    this.configuration.GetValueOfVolatileSourceError(this.SourceKey, SourceErrors.IllicitContentFound));
                }
            }


            return UnknownErrorAlertText;
        }

        /// <summary>
        /// Only the three persistent errors that have their own texts force the alert; any other
        /// persistent error falls through to the volatile-error check and then to the base class
        /// decision.
        /// </summary>
        protected override bool ShouldShowAlert()
        {
            var should = false;

            if (this.sourceConfiguration.HasError)
            {
                var error = this.sourceConfiguration.LastError;

                should = error == SourceErrors.InaccessibleStorage || error == SourceErrors.InvalidCredentials || error == SourceErrors.AccountHasNoSubscriptions;

                if (should)
                {
                    return should;
                }
            }

            // Both checks must pass: volatile errors exist at all, and one is stored under this
            // source's key.
            if (configuration.AreThereVolatileSourceErrors() && configuration.ExistsSourceKeyOfVolatileSourceError(SourceKey))
            {
                return true;
            }
            
            return base.ShouldShowAlert();
        }

        public void OpenCloudNameWebSite()
        {
            Process.Start(Properties.Settings.Default.GoToWebsiteUri);
        }
        #endregion

        public virtual string AllowedExtensionsText { get { return string.Empty; } }

        public virtual string RemoteStorageAlertText
        {
            get
            {
                // Replaces the {cloudName} and [addRemoteStorageUri] tokens in the localized
                // template with values from application settings.
                return Resources.Localization.Settings.DefaultRemoteStorageAlertText.Replace("{cloudName}", Properties.Settings.Default.CloudName)
                                    .Replace("[addRemoteStorageUri]", Properties.Settings.Default.AddRemoteStorageUri);
            }
        }


        public virtual string RemoteStorageAlertWithSubscriptionsText
        {
            get
            {
                return Resources.Localization.Settings.DefaultRemoteStorageAlertWithSubscriptionsText.Replace("{cloudName}", Properties.Settings.Default.CloudName)
                                    .Replace("[addRemoteStorageUri]", Properties.Settings.Default.AddRemoteStorageUri);
            }
        }

        public virtual string LocalStorageAlertText
        {
            get
            {
                return Resources.Localization.Settings.DefaultLocalStorageAlertText;                        
            }
        }
        /// <summary>
        /// Returns strings matching WPF Visibility value names, driven by the
        /// CollapsedDownloadMediaSection application setting.
        /// </summary>
        public override string CollapseDownloadSection
        {
            get
            {
                if (Properties.Settings.Default.CollapsedDownloadMediaSection)
                {
                    return "Collapsed";
                }
                return "Visible";
            }
        }

        public virtual string UnknownErrorAlertText
        {
            get
            {
                return Resources.Localization.Settings.DefaultUnknownErrorAlertText;
            }
        }


        /// <summary>
        /// These four empty texts make the AutoDownload setter skip the confirmation alert; a
        /// derived class that returns non-empty text turns the confirmation on for that direction.
        /// </summary>
        public virtual string AutoDownloadOfflineFolderEnabled
        {
            get
            {
                return "";
            }
        }

        public virtual string AutoDownloadOfflineFolderDisabled
        {
            get
            {
                return "";
            }
        }

        public virtual string AutoDownloadOfflineFolderEnabledNote
        {
            get
            {
                return "";
            }
        }

        public virtual string AutoDownloadOfflineFolderDisabledNote
        {
            get
            {
                return "";
            }
        }
		
        /// <summary>
        /// Null gives an empty string; otherwise items are joined with ", " and any commas at
        /// either end are trimmed, e.g. ["a","b"] gives "a, b".
        /// </summary>
        protected string PrepareItemMessage(List<string> list)
        {
            if (list == null)
            {
                return "";
            }

            return string.Join(", ", list.ToArray()).Trim(new char[] { ',' });
        }

        #region properties

        public virtual string AutoDownloadLabel
        {
            get
            {
                return "";
            }
        }
		
        /// <summary>
        /// The setter is not always synchronous. If the text for the requested direction is empty,
        /// the value is set at once; otherwise a ShowOfflineFolderAlert is broadcast and the value
        /// changes only when its callback runs.
        /// </summary>
        public bool AutoDownload
        {
            get { return this.GetPropertyValue(() => AutoDownload); }
            set 
            {
                // Captured before the alert is sent so a cancelled dialog can restore it.
                var currentValue = this.AutoDownload;
                var picked = value ? AutoDownloadOfflineFolderEnabled : AutoDownloadOfflineFolderDisabled;
                // The note is built from the note label plus the direction-specific note text,
                // even when no alert is shown.
                string note = Resources.Localization.FoldersSettings.noteText + " " + (value ? AutoDownloadOfflineFolderEnabledNote : AutoDownloadOfflineFolderDisabledNote);

                if (string.IsNullOrEmpty(picked))
                {
                    this.SetPropertyValue(() => AutoDownload, value);
                    return;
                }

                var alert = new ShowOfflineFolderAlert()
                                {
                                    ResultCallback = (dialogResult) =>
                                                         {
                                                             // A null dialog result counts as cancel and writes
                                                             // back the previous value; any other result applies
                                                             // the requested value.
                                                             if (dialogResult == null)
                                                             {
                                                                 this.SetPropertyValue(() => this.AutoDownload, currentValue);
                                                             }
                                                             else
                                                             {
                                                                 this.SetPropertyValue(() => this.AutoDownload, value);
                                                             }
                                                             
                                                         },
                                    Description = picked,
                                    Note = note,
                                    OkButtonText = value ? Resources.Localization.Settings.EnableButtonText : Resources.Localization.Settings.DisableButtonText,
                                };


                this.broker.Broadcast(this, alert);
            }
        }

        public bool IsEnabled
        {
            get { return this.GetPropertyValue(() => IsEnabled); }
            set { this.SetPropertyValue(() => IsEnabled, value); }
        }

        public string DownloadDirectory
        {
            get { return this.GetPropertyValue(() => DownloadDirectory); }
            set { this.SetPropertyValue(() => DownloadDirectory, value); }

        }

        /// <summary>
        /// The selection is not recorded by change tracking, so moving it neither marks the page as
        /// changed nor is rolled back.
        /// </summary>
        [MementoPropertyMetadata(TrackChanges = false)]
        public MonitoredFolderModel SelectedMonitoredFolder
        {
            get { return this.GetPropertyValue(() => SelectedMonitoredFolder); }
            set { this.SetPropertyValue(() => SelectedMonitoredFolder, value); }
        }

        public ObservableEntityCollection<MonitoredFolderModel> MonitoredFolders { get; private set; }
        #endregion

        #region methods

        /// <summary>
        /// Runs after the base accept step. Only tracked folders whose SourceKey matches this page
        /// are handled, because the tracking service can hold folders from other sources.
        /// </summary>
        protected override void OnAcceptingChanges(CancelEventArgs e)
        {
            base.OnAcceptingChanges(e);

            var newMonitoredFolders = from mfm in this.GetTrackingService().GetNewItems<MonitoredFolderModel>()
                                      where mfm.SourceKey == SourceKey
                                      select mfm;

            var deletedMonitoredFolders = from mfm in this.GetTrackingService().GetDeletedItems<MonitoredFolderModel>()
                                          where mfm.SourceKey == SourceKey
                                          select mfm;
            var changedMonitoredFolders = from mfm in this.GetTrackingService().GetChangedItems<MonitoredFolderModel>()
                                          where mfm.SourceKey == SourceKey
                                          select mfm;
            // Union merges new and changed folders, so a folder in both lists is committed once.
            var changes = newMonitoredFolders.Union(changedMonitoredFolders);

            foreach (var m in changes)
            {
                // Commit is how a new or changed folder model reaches the source configuration;
                // this class does not write the folder itself.
                m.Commit();
            }

            foreach (var m in deletedMonitoredFolders)
            {
                this.sourceConfiguration.RemoveMonitoredFolder(m.Folder);
            }

            // A disabled source is stored as PassivePreserve, not as a separate off state.
            this.sourceConfiguration.SyncBehavior = this.IsEnabled ? SyncBehaviors.Active : SyncBehaviors.PassivePreserve;
            this.sourceConfiguration.OfflineFolderEnabled = this.AutoDownload ? "1" : "0";


            this.sourceConfiguration.DownloadDirectory = this.DownloadDirectory;

            // Only a real change of auto-download from the loaded value sets the pending
            // offline-folder action and broadcasts a status change for this source.
            if (loadedAutoDownload != AutoDownload)
            {
                this.configuration.OfflineFolderPendingAction = true;

                this.broker.Broadcast(this, new ServerSourceStatusChanged(sourceConfiguration.Key));
            }
        }

        /// <summary>
        /// Rejects network or removable paths only when the matching application setting disables
        /// them, and shows the reason before returning false.
        /// </summary>
        private bool IsValidPath(string path)
        {
            if (!Properties.Settings.Default.EnableNetworkDrives && fileSystemHelper.IsNewtworkPath(path))
            {
                MessageBox.Show(Resources.Localization.Settings.CannotChooseNetworkPath);
                return false;
            }

            if (!Properties.Settings.Default.EnableRemovableDrives && fileSystemHelper.IsRemovablePath(path))
            {
                MessageBox.Show(Resources.Localization.Settings.CannotChooseRemovableDrive);
                return false;
            }

            return true;
        }

        #region Folders

        /// <summary>
        /// A path is added only if the dialog returns OK, IsValidPath accepts it and it is not
        /// already in the list. It becomes a network, removable or local folder model in that order
        /// of checks, and the new folder is tracked until changes are accepted.
        /// </summary>
        public void AddFolder()
        {
            using (var dialog = new WinForms::FolderBrowserDialog())
            {
                dialog.ShowNewFolderButton = false;
                dialog.RootFolder = Environment.SpecialFolder.MyComputer;

                if (WinForms::DialogResult.OK == dialog.ShowDialog() && IsValidPath(dialog.SelectedPath))
                {
                    if (this.MonitoredFolders.Any(x =>
                                                  {
                                                      // Trailing backslashes are trimmed from both sides
                                                      // and case is ignored, so "C:\Data\" and "c:\data"
                                                      // count as the same folder.
                                                      var dbFolderPath = x.FullPath.TrimEnd(new char[] { '\\' });
                                                      return dbFolderPath.Equals(dialog.SelectedPath.TrimEnd(new char[] { '\\' }), StringComparison.OrdinalIgnoreCase);
                                                  }))
                    {
                        WinForms::MessageBox.Show(Resources.Localization.Settings.PathAlreadyMonitoredMessage);
                            
                        return;
                    }

                    MonitoredFolderModel newFolder = null;

                    if (fileSystemHelper.IsNewtworkPath(dialog.SelectedPath))
                    {
                        // The display name is the last segment after splitting on backslash, e.g.
                        // "\\server\share\Docs" gives "Docs".
                        newFolder = NetworkMonitoredFolderModel.CreateNew(SourceKey, dialog.SelectedPath, dialog.SelectedPath.Split('\\').Last(), true, sourceConfiguration, dispatcher);
                    }
                    else if (fileSystemHelper.IsRemovablePath(dialog.SelectedPath))
                    {
                        newFolder = RemovableMonitoredFolderModel.CreateNew(SourceKey, dialog.SelectedPath, dialog.SelectedPath.Split('\\').Last(), true, sourceConfiguration, dispatcher);
                    }
                    else
                    {
                        var dirInfo = new System.IO.DirectoryInfo(dialog.SelectedPath);
                        // A local path that no longer exists is silently ignored, with no message.
                        if (!dirInfo.Exists)
                        {
                            return;
                        }

                        newFolder = LocalMonitoredFolderModel.CreateNew(SourceKey, dialog.SelectedPath, dialog.SelectedPath.Split('\\').Last(), true, sourceConfiguration, dispatcher);
                    }

                    this.MonitoredFolders.Add(newFolder);
                }
            }
        }

        /// <summary>
        /// False when nothing is selected or the selected folder is flagged as special, so special
        /// folders cannot be removed from the list.
        /// </summary>
        public bool CanRemoveFolder
        {
            get
            {
                return this.SelectedMonitoredFolder != null && this.SelectedMonitoredFolder.IsSpecialFolder == false;
            }
        }

        public void RemoveFolder()
        {
            this.MonitoredFolders.Remove(this.SelectedMonitoredFolder);
            // After removal the selection moves to the first remaining folder, or null when the
            // list is empty.
            this.SelectedMonitoredFolder = this.MonitoredFolders.FirstOrDefault();
        }

        public void ChooseDownloadFolder()
        {
            using (var dialog = new WinForms::FolderBrowserDialog())
            {
                dialog.ShowNewFolderButton = true;
                dialog.RootFolder = Environment.SpecialFolder.MyComputer;

                dialog.Description = Resources.Localization.Settings.ChooseDownloadFolderDialogDescription;

                // The dialog opens at the current download directory only if it still exists.
                if (System.IO.Directory.Exists(this.DownloadDirectory))
                {
                    dialog.SelectedPath = this.DownloadDirectory;
                }

                if (WinForms::DialogResult.OK == dialog.ShowDialog() && IsValidPath(dialog.SelectedPath))
                {
                    if (fileSystemHelper.HasWritePermission(dialog.SelectedPath))
                    {
                        this.DownloadDirectory = dialog.SelectedPath;
                    }
                    else
                    {
                        WinForms::MessageBox.Show(Resources.Localization.Settings.NoWritePermissionsOnDownloadFolderMessage);
                        // Reopens the dialog after the no-permission message, repeating until the
                        // user picks a writable folder or cancels.
                        ChooseDownloadFolder();
                    }
                }
            }
        }
        #endregion

        #endregion
        
        /// <summary>
        /// Returns empty when both extensions and sizes are empty; otherwise the note is followed
        /// by each non-empty part, separated by a space, e.g. ("Note:", "jpg", "") gives "Note:
        /// jpg".
        /// </summary>
        public string composeMessage(string note, string extensions, string sizes)
        {
            StringBuilder builder = new StringBuilder();

            if (string.IsNullOrEmpty(extensions) && string.IsNullOrEmpty(sizes))
            {
                return string.Empty;
            }

            builder.Append(note);
            if (!string.IsNullOrEmpty(extensions))
            {
                builder.Append(" ").Append(extensions);
            }
            if (!string.IsNullOrEmpty(sizes))
            {
                builder.Append(" ").Append(sizes);
            }
            return builder.ToString();
        }

        public virtual bool ShowEditFolderButton
        {
            get
            {
                return false;
            }
        }
    }
}
