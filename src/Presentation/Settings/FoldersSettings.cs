/*
 * Runs the settings page for file-system-based sync sources: it lists local folders grouped by
 * path, lets the user add, remove, edit and toggle them, and controls each source's offline folder
 * flag. The constructor builds one model per enabled file-system source configuration and sets a
 * tri-state OfflineFolderEnabled from them. It then starts a background scan whose folder groups
 * are loaded on the UI synchronization context. Edits are recorded by the change tracking service.
 * The edit overlays open atomic operations, which are completed on accept or complete and disposed
 * on cancel or reject. Accepting writes sync behavior and offline flags back to each source
 * configuration, while confirmation alerts go out through the message broker with callbacks that
 * undo or restore state when the user declines.
 */
using VELNORA.ComponentModel;
using VELNORA.Desktop.Presentation.Model;
using VELNORA.Desktop.Presentation.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Topics.Radical.ComponentModel;
using Topics.Radical.ComponentModel.ChangeTracking;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Linq;
using Topics.Radical.Model;
using Topics.Radical.Windows.Model;
using VELNORA.Messaging;
using VELNORA.Model;
using VELNORA.Desktop.Messaging;
using VELNORA.Desktop.Resources;
using System.Windows.Forms;
using VELNORA.Helpers;
using System.Diagnostics;


namespace VELNORA.Desktop.Presentation.Settings {

    /// <summary>
    /// A settings page whose folder and offline-folder edits are tracked through the change
    /// tracking service supplied by the AbstractUserSettings base, and written to source
    /// configurations only in OnAcceptingChanges.
    /// </summary>
    internal class FoldersSettings : AbstractUserSettings {

        private static readonly TraceSource Logger = Tracing.GetDefaultSource();

        /// <summary>
        /// Used by IsValidPath and AddFolder to tell network and removable paths apart from local
        /// ones.
        /// </summary>
        private readonly FileSystem _fileSystemHelper = new FileSystem();
        private readonly IDispatcher _dispatcher;
        private readonly IMessageBroker _broker;
        /// <summary>
        /// Open only between EditOfflineFolder and either CompleteOfflineFolderEdit (completed) or
        /// CancelOfflineFolderEdit (disposed); null otherwise.
        /// </summary>
        private Topics.Radical.ComponentModel.ChangeTracking.IAtomicOperation _editOfflineFolderOperation;
        /// <summary>
        /// Snapshot of the offline folder path taken at the end of the constructor and substituted
        /// into every alert text; the shown code does not refresh it later.
        /// </summary>
        private string offlineFolderPath;

        public FoldersSettings(IApplicationConfiguration configuration, IMessageBroker broker, ISyncService syncService, IDispatcher dispatcher, IPushNotificationService push)
            : base(configuration, broker, syncService) {
            isDisposed = false;
            _dispatcher = dispatcher;
            _broker = broker;
            _push = push;
            MonitoredFolders = new ObservableEntityCollection<MonitoredFoldersGroupModel>();
            // Item property changes are not forwarded as list notifications, so edits inside a
            // group do not make the whole list look changed.
            MonitoredFolders.Settings.NotifyListItemPropertyChanged = false;
            // Filled by EditOfflineFolder and read by CompleteOfflineFolderEdit to work out which
            // sources changed during the overlay session.
            _offlineFolderSourcesStatus = new Dictionary<string, Boolean>();

            // Builds one per-source model holding that source's offline flag, and
            // EvaluateIsOfflineFolderEnabled aggregates these flags into the page-level tri-state.
            var configurationsModels = GetSourceConfigurations().Select(cfg => new FileSystemSourceConfigurationModel(cfg));
            Configurations = new ObservableEntityCollection<FileSystemSourceConfigurationModel>(configurationsModels);
            Configurations.Settings.NotifyListItemPropertyChanged = false;

            // CanRemoveFolder and CanEditFolder both derive from the selection, so a selection
            // change must also notify them, or the bound buttons keep stale enabled states.
            GetPropertyMetadata(() => SelectedMonitoredFolder)
                .AddCascadeChangeNotifications(() => CanRemoveFolder)
                .AddCascadeChangeNotifications(() => CanEditFolder);
			// Re-entrancy guard shared by the handler and its alert callbacks: when a callback
			// resets OfflineFolderEnabled from the models, the handler returns at once instead of
			// raising a second alert.
			bool ignoreOfflineFolderEnabledChanges = false; 
            // The initial value is computed from the models and does not go through the handler;
            // OnChanged runs only for later assignments.
            SetInitialPropertyValue(()=>OfflineFolderEnabled, () => EvaluateIsOfflineFolderEnabled())
                .OnChanged(pvc =>
                {
					if (ignoreOfflineFolderEnabledChanges)
						return;
                    ShowOfflineFolderAlert alert = null;
                    // Inside the offline overlay, only a switch-off asks for confirmation. Outside
                    // it, every change does, and the per-source models are touched only after the
                    // user confirms.
                    if (IsEditOfflineFolderOverlayVisible)
                    {                        
						// Example: old null (mixed) or true and new false raise the disable alert,
						// while old false and new true raise nothing here and leave alert null.
						if ((pvc.OldValue == null || (pvc.OldValue.HasValue && pvc.OldValue.Value)) && pvc.NewValue != null && !pvc.NewValue.Value) //disabled offline folder
						{
							alert = new ShowOfflineFolderAlert();
							alert.Description = this.AutoDownloadOfflineFolderDisabled;
							alert.Note = this.AutoDownloadOfflineFolderDisabledNote;
							alert.OkButtonText = VELNORA.Desktop.Resources.Localization.Settings.DisableButtonText;
							alert.ResultCallback = (dialogResult) =>
							{
								// A null result means the dialog was dismissed, which counts as
								// No. Undo reverts the last tracked change, and the tri-state is
								// then recomputed from the models while the guard is up.
								if (dialogResult == null || (!dialogResult.Value))
								{
									var tracker = GetTrackingService();
									tracker.Undo();

									ignoreOfflineFolderEnabledChanges = true;
									OfflineFolderEnabled = EvaluateIsOfflineFolderEnabled();
									ignoreOfflineFolderEnabledChanges = false;
								}
							};
						}
                    }
                    else
                    {
                        // Reads NewValue.Value, so this path requires a non-null new value.
                        Boolean enableFolder = pvc.NewValue.Value;
                        alert = new ShowOfflineFolderAlert();
                        alert.Description = enableFolder ? AutoDownloadOfflineFolderEnabled : AutoDownloadOfflineFolderDisabled;
                        alert.Note = enableFolder ? AutoDownloadOfflineFolderEnabledNote : AutoDownloadOfflineFolderDisabledNote;
                        alert.OkButtonText = enableFolder ? VELNORA.Desktop.Resources.Localization.Settings.EnableButtonText : VELNORA.Desktop.Resources.Localization.Settings.DisableButtonText;
                        
                        alert.ResultCallback = (dialogResult) =>
                        {
                            if (dialogResult != null && dialogResult.Value) //yes
                            {
                                // Applying the value to every source inside one atomic operation
                                // lets the tracking service treat the bulk change as a single
                                // unit.
                                using (var op = GetTrackingService().BeginAtomicOperation())
                                {
                                    Configurations.ForEach(f => { f.OfflineFolderEnabled = pvc.NewValue.Value; });
                                    op.Complete();
                                }
                            }
                            else //no
                            {
                                // On decline nothing in the models has changed yet, so recomputing
                                // restores the checkbox to the state the models still hold.
                                ignoreOfflineFolderEnabledChanges = true;
                                OfflineFolderEnabled =EvaluateIsOfflineFolderEnabled();
                                ignoreOfflineFolderEnabledChanges = false;
                            }
                        };
                    }
                    
                    // Alert stays null only in the overlay path when the change is not a
                    // switch-off.
                    if (alert != null)
                        _broker.Broadcast(this, alert);
                }).AddCascadeChangeNotifications(() => CanEditOfflineFolder);
            // Not awaited. Because it calls TaskScheduler.FromCurrentSynchronizationContext, the
            // constructor must run on a thread that has a synchronization context, or that call
            // throws InvalidOperationException.
            InitializeFoldersAsync();
			offlineFolderPath = this.OfflineFolderPath;
        }

        /// <summary>
        /// Returns true when every source is enabled, null when only some are, and false when none
        /// are. Example: three sources with two enabled give null. With no sources, All is
        /// vacuously true, so the result is true.
        /// </summary>
        private Nullable<Boolean> EvaluateIsOfflineFolderEnabled() 
        { 
            Nullable<Boolean> result = false;
            if(Configurations.All(f=> f.OfflineFolderEnabled))
                result = true;
            else
            if(Configurations.Any(f=> f.OfflineFolderEnabled))
                result = null;
            return result;
        }

        private bool isDisposed;
        /// <summary>
        /// The guard makes repeated calls no-ops. Each child model is disposed before its
        /// collection, and both properties are nulled, so later code that reads them must expect
        /// null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (isDisposed)
                return;

            base.Dispose(disposing);

            if (MonitoredFolders != null)
            {
                MonitoredFolders.ForEach(f => { f.Dispose(); });
                MonitoredFolders.Dispose();
                MonitoredFolders = null;
            }

            if (Configurations != null)
            {
                Configurations.ForEach(f => { f.Dispose(); });
                Configurations.Dispose();
                Configurations = null;
            }

            isDisposed = true;
        }



        /// <summary>
        /// Pushes the new tracking service into the folder collection and into each per-source
        /// model, so their edits are recorded and undone by the same service as this page.
        /// </summary>
        protected override void OnMementoChanged(IChangeTrackingService newMemento, IChangeTrackingService oldMemmento)
        {
            base.OnMementoChanged(newMemento, oldMemmento);
            MonitoredFolders.Memento = newMemento;

            Configurations.ForEach(cfg => { cfg.Memento = newMemento; });
        }

        protected override void OnRejectingChanges(CancelEventArgs e)
        {            
            // An open folder edit is disposed rather than completed, so its grouped changes are
            // discarded before the base rejects the rest.
            EnsureEditFolderOperationIsDisposed();

            base.OnRejectingChanges(e);
        }

        protected override void OnAcceptingChanges(CancelEventArgs e)
        {
            // Completing the open folder edit first makes its grouped changes part of what the
            // base accepts and what the queries below return.
            EnsureEditFolderOperationIsCompleted();

            base.OnAcceptingChanges(e);

            // The tracking service is queried after base.OnAcceptingChanges and still reports new,
            // changed and deleted items here. Union drops duplicates, so a folder that is both new
            // and changed is committed once.
            var createdItems = GetTrackingService().GetNewItems<MonitoredFolderModel>();
            var changedItems = GetTrackingService().GetChangedItems<MonitoredFolderModel>();

            var newItems = createdItems.Union(changedItems);
            foreach (var monitoredFolder in newItems)
                monitoredFolder.Commit();
            
            // Deletion is tracked at group level, so each deleted group is expanded to its
            // per-source folders. Each folder is removed from the configuration matching its
            // SourceKey, and GetSourceConfiguration throws if that key is not in the cached list.
            var deletedItems = GetTrackingService().GetDeletedItems<MonitoredFoldersGroupModel>().SelectMany(g => g.Folders);
            foreach (var monitoredFolder in deletedItems)
            {
                var configuration = GetSourceConfiguration(monitoredFolder.SourceKey);
                configuration.RemoveMonitoredFolder(monitoredFolder.Folder);
            }

            var monitoredFolders = MonitoredFolders.SelectMany(mf => mf.Folders).ToArray();
            foreach (var config in GetSourceConfigurations())
            {
                // A source is set to EnabledStandard when at least one monitored folder for its
                // key is enabled, and to Disabled otherwise.
                var newStatus = monitoredFolders.Any(f => f.SourceKey == config.Key && f.IsEnabled);
                config.SyncBehavior = newStatus ? SyncBehaviors.EnabledStandard : SyncBehaviors.Disabled;          
                // Single throws unless exactly one per-source model has this key. The
                // configuration stores the flag as the string "1" or "0".
                var newOfflineStatus = Configurations.Single(cfg => cfg.SourceKey == config.Key).OfflineFolderEnabled ? "1" : "0";
                if (config.OfflineFolderEnabled != newOfflineStatus)
                {
                    config.OfflineFolderEnabled = newOfflineStatus;
                    // Only a real change of the offline flag marks a pending offline action and
                    // broadcasts a status change for that source.
                    Configuration.OfflineFolderPendingAction = true;
                    _broker.Broadcast(this, new ServerSourceStatusChanged(config.Key));
                }
                
            }
        }

        #region Folder Groups

        /// <summary>
        /// Excluded from change tracking, so Undo and reject never revert UI state such as
        /// overlays, selection or loading.
        /// </summary>
        [MementoPropertyMetadata(TrackChanges = false)]
        public MonitoredFoldersGroupModel EditedMonitoredFolder
        {
            get => GetPropertyValue(() => EditedMonitoredFolder);
            set => SetPropertyValue(() => EditedMonitoredFolder, value);
        }

        [MementoPropertyMetadata(TrackChanges = false)]
        public Boolean IsEditFolderOverlayVisible
        {
            get => GetPropertyValue(() => IsEditFolderOverlayVisible);
            private set => SetPropertyValue(() => IsEditFolderOverlayVisible, value);
        }

        /// <summary>
        /// Grouping operation for a folder-group edit, opened by EditFolderGroup and closed by one
        /// of the two Ensure helpers below.
        /// </summary>
        private IAtomicOperation editFolderOperation;
        /// <summary>
        /// Disposing without Complete discards the grouped changes. Nulling the field makes a
        /// second call a no-op.
        /// </summary>
        private void EnsureEditFolderOperationIsDisposed()
        {
            if (editFolderOperation != null)
            {
                editFolderOperation.Dispose();
                editFolderOperation = null;
            }
        }

        /// <summary>
        /// Completing keeps the grouped changes as one tracked unit. Nulling the field makes a
        /// second call a no-op.
        /// </summary>
        private void EnsureEditFolderOperationIsCompleted()
        {
            if (editFolderOperation != null)
            {
                editFolderOperation.Complete();
                editFolderOperation = null;
            }
        }

        private void EditFolderGroup(MonitoredFoldersGroupModel group)
        {
            // The operation is opened before the overlay appears, so every edit made in the
            // overlay joins the same group.
            editFolderOperation = GetTrackingService().BeginAtomicOperation();
            this.EditedMonitoredFolder = group;
            this.IsEditFolderOverlayVisible = true;
        }

        public void CompleteEditFolderGroup()
        {
            EnsureEditFolderOperationIsCompleted();

            this.EditedMonitoredFolder = null;
            this.IsEditFolderOverlayVisible = false;
        }

        /// <summary>
        /// Requires a prior EditFolderGroup, because EditedMonitoredFolder is dereferenced. The
        /// operation is disposed first, and the group then re-derives its enabled value from the
        /// reverted folders.
        /// </summary>
        public void CancelEditFolderGroup()
        {
            EnsureEditFolderOperationIsDisposed();

            this.EditedMonitoredFolder.EnsureIsEnabledValue();
            this.EditedMonitoredFolder = null;
            this.IsEditFolderOverlayVisible = false;
        }

        #endregion

        #region Offline Folder

        [MementoPropertyMetadata(TrackChanges = false)]
        public Boolean IsEditOfflineFolderOverlayVisible
        {
            get => GetPropertyValue(() => IsEditOfflineFolderOverlayVisible);
            private set => SetPropertyValue(() => IsEditOfflineFolderOverlayVisible, value);
        }

        public Boolean CanEditOfflineFolder
        {
            // Lifted nullable comparison: null (mixed) != false is true, so editing is allowed
            // when all or some sources are enabled, and blocked only when none are.
            get => this.OfflineFolderEnabled != false;
        }

        public void EditOfflineFolder()
        {
            // Opens the grouping operation and snapshots each source's flag by SourceName before
            // the overlay shows, so completion can compare against the state at entry.
            _editOfflineFolderOperation = GetTrackingService().BeginAtomicOperation();
            foreach (var cfg in Configurations)
            {
                _offlineFolderSourcesStatus[cfg.SourceName] = cfg.OfflineFolderEnabled;
            }
            this.IsEditOfflineFolderOverlayVisible = true;
        }

        /// <summary>
        /// Requires EditOfflineFolder to have run, because the operation field is dereferenced.
        /// OfflineFolderEnabled is set while the overlay is still visible, so the OnChanged handler
        /// takes its overlay path and alerts only when the recomputed value is false.
        /// </summary>
        public void CompleteOfflineFolderEdit()
        {
            _editOfflineFolderOperation.Complete();
            _editOfflineFolderOperation = null;
            this.OfflineFolderEnabled = EvaluateIsOfflineFolderEnabled();
            this.IsEditOfflineFolderOverlayVisible = false;

            var sourcesEnabled = new List<string>();
            var sourcesDisabled = new List<string>();
            var anyEnabled = false;
            
            // Compares each source with its snapshot, sorting changed sources into enabled and
            // disabled lists. anyEnabled records whether at least one source ends up enabled.
            foreach (var pss in Configurations)
            {
                var isEnabled = pss.OfflineFolderEnabled;
                anyEnabled  |= isEnabled ;
                if (_offlineFolderSourcesStatus[pss.SourceName] != isEnabled)
                {
                    if (isEnabled)
                        sourcesEnabled.Add(pss.SourceName);
                    else
                        sourcesDisabled.Add(pss.SourceName);
                }
            }

            // The summary alert is built only when some source remains enabled and at least one
            // source changed. When all sources end disabled, only the OnChanged switch-off alert
            // can appear.
            if (anyEnabled)
            {
                ShowOfflineFolderAlert alert = null;
                var enabledCount = sourcesEnabled.Count;
                var disabledCount = sourcesDisabled.Count;
                if (enabledCount > 0 || disabledCount > 0)
                {
                    string description = "";
                    string note = "";

                    description = VELNORA.Desktop.Resources.Localization.FoldersSettings.OfflineFolderSourcesConfirmChoiceText;
                    note = VELNORA.Desktop.Resources.Localization.FoldersSettings.noteText;
                    // With both lists present, the description gets a colon, a newline and a
                    // bullet line for each list. With one list, it is joined inline after a comma.
                    if (enabledCount > 0 && disabledCount > 0)
                    {
                        description += ":\n";
                    }
                    else
                    {
                        description += ", ";
                    }

                    if (enabledCount > 0)
                    {
                        string names = "";
                        // Joins names with commas and the localized 'and' before the last one.
                        // Example: A, B, C becomes "A, B and C"; A, B becomes "A and B"; a single
                        // name is used as is.
                        for (int i = 0; i < enabledCount; i++)
                        {
                            if (i != 0)
                            {
                                if (i == (enabledCount - 1))
                                {
                                    names += " ";
                                    names += VELNORA.Desktop.Resources.Localization.FoldersSettings.andText;
                                    names += " ";

                                }
                                else
                                {
                                    names += ", ";
                                }
                            }
                            names += sourcesEnabled[i];
                        }

                        if (disabledCount > 0)
                        {
                            description += "• ";
                        }
                        // The enabled line fills in the names and the snapshotted offline folder
                        // path. A newline follows only when a disabled line comes after it.
                        description += VELNORA.Desktop.Resources.Localization.FoldersSettings.OfflineFolderSourcesEnableDescriptionLabel.Replace("{enabledSources}", names).Replace("{offlineFolderPath}", (string.IsNullOrEmpty(offlineFolderPath)?"":offlineFolderPath));
                        if (disabledCount > 0)
                        {
                            description += "\n";
                        }
                        // The note accumulates: the base note text plus one sentence for each kind
                        // of change present.
                        note += " " + VELNORA.Desktop.Resources.Localization.FoldersSettings.OfflineFolderEnabledNote
                            .Replace("{cloudName}", Properties.Settings.Default.CloudName)
                            .Replace("{applicationName}", Properties.Settings.Default.ApplicationName);
                    }

                    if (disabledCount > 0)
                    {
                        string names = "";
                        for (int i = 0; i < disabledCount; i++)
                        {
                            if (i != 0)
                            {
                                if (i == (disabledCount - 1))
                                {
                                    names += " ";
                                    names += VELNORA.Desktop.Resources.Localization.FoldersSettings.andText;
                                    names += " ";

                                }
                                else
                                {
                                    names += ", ";
                                }
                            }
                            names += sourcesDisabled[i];
                        }

                        if (enabledCount > 0)
                        {
                            description += "• ";
                        }

                        // The disabled line fills in the names and the configured cloud, media hub
                        // folder and application names.
                        description += VELNORA.Desktop.Resources.Localization.FoldersSettings.OfflineFolderSourcesDisableDescriptionLabel.Replace("{disabledSources}", names)
                            .Replace("{cloudName}", Properties.Settings.Default.CloudName)
                            .Replace("{mediaHubFolderName}", Properties.Settings.Default.MediaHubFolderName)
                            .Replace("{applicationName}", Properties.Settings.Default.ApplicationName)
                            ;
                        note += " " + VELNORA.Desktop.Resources.Localization.FoldersSettings.OfflineFolderDisabledNote;
                    }

                    alert = new ShowOfflineFolderAlert();
                    alert.Description = description;
                    alert.Note = note;
                    alert.OkButtonText = VELNORA.Desktop.Resources.Localization.Settings.OkButtonText;
                    alert.ResultCallback = (dialogResult) =>
                    {
                        // Declining or dismissing undoes the last tracked change; the offline
                        // edits were completed as one atomic operation above.
                        if (dialogResult == null || !dialogResult.Value)
                        {
                            var tracker = GetTrackingService();
                            tracker.Undo();
                        }
                    };
                }

                if (alert != null)
                    _broker.Broadcast(this, alert);
            }
        }
        
        public void CancelOfflineFolderEdit()
        {
            // Requires an open operation. Disposing it without Complete discards the per-source
            // changes, and the tri-state is then recomputed from the reverted models.
            _editOfflineFolderOperation.Dispose();
            _editOfflineFolderOperation = null;
            this.OfflineFolderEnabled = EvaluateIsOfflineFolderEnabled();
            this.IsEditOfflineFolderOverlayVisible = false;
        }

        #endregion

        
        /// <summary>
        /// Source name mapped to its offline flag at the start of the latest offline edit. Entries
        /// from earlier sessions are overwritten, not cleared.
        /// </summary>
        Dictionary<string, Boolean> _offlineFolderSourcesStatus;

        /// <summary>
        /// Reads folders off the UI thread, then loads the groups and clears IsLoadingFolders
        /// through a continuation on the captured UI scheduler, because the collection and
        /// properties are bound to the view.
        /// </summary>
        private Task InitializeFoldersAsync()
        {
            TaskScheduler syncScheduler = TaskScheduler.FromCurrentSynchronizationContext();

            IsLoadingFolders = true;
            return Task.Factory.StartNew(() =>
            {
                //FIRST GET ALL LOCAL FOLDERS GROUPED BY MONITORED FOLDER

                var sourceConfigurations = GetSourceConfigurations().ToList();
                var models = new List<LocalMonitoredFolderModel>();

                foreach (var cfg in sourceConfigurations)
                    models.AddRange(
                        cfg.GetLocalMonitoredFolders().Select(x => LocalMonitoredFolderModel.LoadExisting(x, cfg, _dispatcher)));

                // Grouping by the lower-cased full path merges the same folder reported by several
                // sources. Example: "C:\Photos" from one source and "c:\photos" from another form
                // one group keyed "c:\photos".
                var groupedFolders = from f in models
                                     group f by f.FullPath.ToLowerInvariant() into pathGroup
                                     select pathGroup;

                

                // Materialized inside the background task, so model construction happens off the
                // UI thread.
                return groupedFolders.ToList().Select(g => new MonitoredFoldersGroupModel(g.Key, g.ToList(), _dispatcher,this.Configuration)).ToList();

            })
            .ContinueWith(groupModels =>
            {
                // A failed background scan leaves the list empty (reading Exception marks the
                // failure as seen) and still ends the loading.
                if (groupModels.Exception == null)
                {
                    // Result is read only after a successful task; reading it after a failure
                    // would rethrow.
                    MonitoredFolders.BulkLoad(groupModels.Result);

                    // Selects the first group, or null when no folders were found.
                    this.SelectedMonitoredFolder = MonitoredFolders.FirstOrDefault();
                }

                IsLoadingFolders = false;

            }, syncScheduler);

        }

        private IFileSystemSourceConfiguration GetSourceConfiguration(string key)
        {
            // Single throws if the key is absent from the cached list or appears twice.
            return GetSourceConfigurations().Single(cfg => cfg.Key == key);
        }

        private IEnumerable<IFileSystemSourceConfiguration> _sourceConfigurations;

        /// <summary>
        /// Lazy, double-checked cache holding only file-system sources whose sync behavior was not
        /// Disabled at the first call. Later changes to SyncBehavior in OnAcceptingChanges do not
        /// rebuild it.
        /// </summary>
        private IEnumerable<IFileSystemSourceConfiguration> GetSourceConfigurations()
        {
            if (_sourceConfigurations == null)
            {
                lock (this)
                {
                    if (_sourceConfigurations == null)
                    {
                        var configurations = new List<IFileSystemSourceConfiguration>();
                        foreach (var source in Configuration.Sources)
                        {
                            if (Configuration.IsFileSystemBased(source))
                            {
                                var sourceConfiguration = Configuration.OpenSourceConfiguration(source);
                                if (sourceConfiguration.SyncBehavior != SyncBehaviors.Disabled)
                                    configurations.Add((IFileSystemSourceConfiguration)sourceConfiguration);
                            }
                        }
                        _sourceConfigurations = configurations;
                    }
                }
            }
            return _sourceConfigurations;
        }

        /// <summary>
        /// One shared instance exposed through Localization so that views can bind to localized
        /// strings.
        /// </summary>
        private static VELNORA.Desktop.Resources.Localization.FoldersSettings _localization = new VELNORA.Desktop.Resources.Localization.FoldersSettings();

        public VELNORA.Desktop.Resources.Localization.FoldersSettings Localization
        {
            get
            {
                return FoldersSettings._localization;
            }
        }

        public String OfflineFolderDescription
        {
            get
            {
                // The last path segment comes from DirectoryInfo.Name. Example: a path ending in
                // "\Offline" gives "Offline"; an empty path gives an empty name.
                return VELNORA.Desktop.Resources.Localization.FoldersSettings.OfflineFolderDescriptionText
                    .Replace("{mediaHubFolderName}", VELNORA.Desktop.Properties.Settings.Default.MediaHubFolderName)
                    .Replace("{offlineFolderName}",  string.IsNullOrEmpty(Configuration.OfflineFolderPath)?"":(new DirectoryInfo(Configuration.OfflineFolderPath)).Name);
            }
        }

        

        [MementoPropertyMetadata(TrackChanges = false)]
        public Boolean IsLoadingFolders
        {
            get { return GetPropertyValue(() => IsLoadingFolders); }
            set { SetPropertyValue(() => IsLoadingFolders, value); }
        }

        public override Boolean IsAvailable
        {
            // Available only when legacy file-system settings are off and at least one source is
            // file-system based.
            get { return !Configuration.UseLegacyFileSystemSettings && Configuration.Sources.Any(s => Configuration.IsFileSystemBased(s)); }
        }

        public override Int32 Priority
        {
            get { return Properties.Settings.Default.FoldersSettingsPriority; }
        }

        public override String SourceKey
        {
            get { return VELNORA.Desktop.Properties.Settings.Default.FoldersSourceKey; }
        }

        public override String Title
        {
            get { return VELNORA.Desktop.Resources.Localization.FoldersSettings.TitleLabel; }
        }

        public override String SettingImage
        {
            get { return "/selmevio;component/Resources/folders-2x.png"; }
        }

        [MementoPropertyMetadata(TrackChanges = false)]
        public Boolean? OfflineFolderEnabled
        {
            get { return GetPropertyValue(() => OfflineFolderEnabled);  }
            set { SetPropertyValue(() => OfflineFolderEnabled, value); }
        }
        
        public ObservableEntityCollection<MonitoredFoldersGroupModel> MonitoredFolders { get; private set; }

        [MementoPropertyMetadata(TrackChanges = false)]
        public MonitoredFoldersGroupModel SelectedMonitoredFolder
        { 
            get { return GetPropertyValue(() => SelectedMonitoredFolder); }
            set { SetPropertyValue(() => SelectedMonitoredFolder, value); }
        }

        /// <summary>
        /// Network is checked before removable. Each disallowed kind shows a message box and
        /// returns false, which stops AddFolder.
        /// </summary>
        private Boolean IsValidPath(String path)
        {
            if (false == Properties.Settings.Default.EnableNetworkDrives && _fileSystemHelper.IsNewtworkPath(path))
            {
                System.Windows.MessageBox.Show(Resources.Localization.Settings.CannotChooseNetworkPath);
                return false;
            }
            if (false == Properties.Settings.Default.EnableRemovableDrives && _fileSystemHelper.IsRemovablePath(path))
            {
                System.Windows.MessageBox.Show(Resources.Localization.Settings.CannotChooseRemovableDrive);
                return false;
            }

            return true;
        }

        public void AddFolder()
        {
            using (var folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.ShowNewFolderButton = false;
                folderBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;

                if (DialogResult.OK == folderBrowserDialog.ShowDialog()
                    && IsValidPath(folderBrowserDialog.SelectedPath))
                {
                    // Normalizes to a lower-case key with exactly one trailing backslash. Example:
                    // "C:\Photos\" becomes "c:\photos\". The trailing backslash keeps "c:\photo\"
                    // from matching "c:\photos\" in the prefix checks below.
                    var newGroupKey = string.Format("{0}\\", folderBrowserDialog.SelectedPath.ToLowerInvariant().TrimEnd('\\'));

                    // Three rejections in order: exact duplicate, new path is a parent of an
                    // existing group, and new path is a child of an existing group. Example:
                    // existing "c:\photos\" and new "c:\photos\2020\" is rejected as a child.
                    if (MonitoredFolders.Any(x => x.GroupKey.Equals(newGroupKey, StringComparison.OrdinalIgnoreCase)))
                    {
                        System.Windows.Forms.MessageBox.Show(Resources.Localization.Settings.PathAlreadyMonitoredMessage);
                        return;
                    }
                    if (MonitoredFolders.Any(x => x.GroupKey.StartsWith(newGroupKey, StringComparison.OrdinalIgnoreCase)))
                    {
                        System.Windows.Forms.MessageBox.Show(Resources.Localization.Settings.PathIsParentOfAlreadyMonitoredMessage);
                        return;
                    }
                    // Keys of groups built by the background scan may lack a trailing backslash,
                    // so GetFullPath adds one before the prefix test.
                    if (MonitoredFolders.Any(x => newGroupKey.StartsWith(GetFullPath(x.GroupKey), StringComparison.OrdinalIgnoreCase)))
                    {
                        System.Windows.Forms.MessageBox.Show(Resources.Localization.Settings.PathIsChildOfAlreadyMonitoredMessage);
                        return;
                    }

                    var newBasicFolders = new List<MonitoredFolderModel>();
                    // Creates one folder model per cached source configuration, all with the same
                    // path. The kind is chosen in order: network, removable, then local.
                    foreach (var configuration in GetSourceConfigurations())
                    {
                        MonitoredFolderModel newBasicFolder;

                        //Handle network folder
                        if (Properties.Settings.Default.EnableNetworkDrives && _fileSystemHelper.IsNewtworkPath(folderBrowserDialog.SelectedPath))
                            newBasicFolder = NetworkMonitoredFolderModel.CreateNew(configuration.Key, 
                                folderBrowserDialog.SelectedPath, 
                                folderBrowserDialog.SelectedPath.Split('\\').Last(), 
                                true,
                                configuration,
                                _dispatcher);
                        else if (Properties.Settings.Default.EnableRemovableDrives && _fileSystemHelper.IsRemovablePath(folderBrowserDialog.SelectedPath))
                                newBasicFolder = RemovableMonitoredFolderModel.CreateNew(configuration.Key,
                                    folderBrowserDialog.SelectedPath,
                                    folderBrowserDialog.SelectedPath.Split('\\').Last(),
                                    true,
                                    configuration,
                                    _dispatcher);                        
                        else
                        { 
                            // A missing local directory ends AddFolder without adding a group, and
                            // any models already built for earlier sources are dropped.
                            if (!Directory.Exists(folderBrowserDialog.SelectedPath))
                                return;

                            newBasicFolder = LocalMonitoredFolderModel.CreateNew(configuration.Key,
                                folderBrowserDialog.SelectedPath,
                                folderBrowserDialog.SelectedPath.Split('\\').Last(),
                                true,
                                configuration,
                                _dispatcher);
                        }

                        if (newBasicFolder != null)
                            newBasicFolders.Add(newBasicFolder); 
                    }

                    // With no cached source configurations, nothing is built and no group is
                    // added.
                    if (newBasicFolders.Any())
                    {
                        // The new group is added to the tracked collection, so OnAcceptingChanges
                        // later sees its folders as new items and commits them.
                        var newGroup = new MonitoredFoldersGroupModel(newGroupKey, newBasicFolders,_dispatcher,this.Configuration);
                        MonitoredFolders.Add(newGroup);

                        this.SelectedMonitoredFolder = newGroup;
                    }
                }
            }
        }

        /// <summary>
        /// Appends a trailing backslash when missing. Example: "c:\photos" becomes "c:\photos\" and
        /// "c:\photos\" is returned unchanged.
        /// </summary>
        private string GetFullPath(string path)
        {
            if (!path.EndsWith("\\"))
            {
                return string.Format("{0}\\", path);
            }
            return path;
        }

        public Boolean CanRemoveFolder
        {
            // Special folders cannot be removed.
            get { return SelectedMonitoredFolder != null && false == SelectedMonitoredFolder.IsSpecialFolder; }
        }
        
        public void RemoveFolder()
        {
            // The removal is recorded by the tracking service, so OnAcceptingChanges sees the
            // group as deleted and removes its folders from their sources.
            MonitoredFolders.Remove(SelectedMonitoredFolder);
            this.SelectedMonitoredFolder = MonitoredFolders.FirstOrDefault();
        }

        public Boolean CanEditFolder
        {
            // Magic folders cannot be edited.
            get { return SelectedMonitoredFolder != null && false == SelectedMonitoredFolder.IsMagicFolder; }
        }

        public void EditFolder()
        {
            EditFolderGroup(SelectedMonitoredFolder);
        }

        public Boolean ShowEditFolderButton => true;

        public void MonitoredFolderDoubleClick()
        {
            // Toggles only when the group allows enabled-state changes; with no selection it does
            // nothing.
            if (SelectedMonitoredFolder != null && SelectedMonitoredFolder.AllowIsEnabledChanges)
            {
                SelectedMonitoredFolder.IsEnabled = !SelectedMonitoredFolder.IsEnabled;
            }
        }

		public String AutoDownloadOfflineFolderEnabled
		{
			get
			{
				// Alert text for turning the offline folder on, filled from application settings
				// and the snapshotted offline folder path.
				return VELNORA.Desktop.Resources.Localization.FoldersSettings.OfflineFolderEnabled
					.Replace("{cloudName}", VELNORA.Desktop.Properties.Settings.Default.CloudName)
					.Replace("{mediaHubFolderName}", VELNORA.Desktop.Properties.Settings.Default.MediaHubFolderName).Replace("{applicationName}", Properties.Settings.Default.ApplicationName)
					.Replace("{offlineFolderPath}", (string.IsNullOrEmpty(offlineFolderPath)?"":offlineFolderPath));
			}
		}

		public String AutoDownloadOfflineFolderDisabled
		{
			get
			{
				return VELNORA.Desktop.Resources.Localization.FoldersSettings.OfflineFolderDisabled
					.Replace("{cloudName}", VELNORA.Desktop.Properties.Settings.Default.CloudName)
					.Replace("{mediaHubFolderName}", VELNORA.Desktop.Properties.Settings.Default.MediaHubFolderName).Replace("{applicationName}", Properties.Settings.Default.ApplicationName)
					.Replace("{offlineFolderPath}", (string.IsNullOrEmpty(offlineFolderPath)?"":offlineFolderPath));
			}
		}

		public String AutoDownloadOfflineFolderEnabledNote
		{
			get
			{
				// The note texts start with the shared note prefix, followed by the enabled or
				// disabled sentence with the same placeholders filled.
				return VELNORA.Desktop.Resources.Localization.FoldersSettings.noteText + " " 
					+ VELNORA.Desktop.Resources.Localization.FoldersSettings.OfflineFolderEnabledNote
					.Replace("{cloudName}", VELNORA.Desktop.Properties.Settings.Default.CloudName)
					.Replace("{mediaHubFolderName}", VELNORA.Desktop.Properties.Settings.Default.MediaHubFolderName).Replace("{applicationName}", Properties.Settings.Default.ApplicationName)
					.Replace("{offlineFolderPath}", (string.IsNullOrEmpty(offlineFolderPath)?"":offlineFolderPath));
			}
		}

		public String AutoDownloadOfflineFolderDisabledNote
		{
			get
			{
				return VELNORA.Desktop.Resources.Localization.FoldersSettings.noteText + " "
					+ VELNORA.Desktop.Resources.Localization.FoldersSettings.OfflineFolderDisabledNote
					.Replace("{cloudName}", VELNORA.Desktop.Properties.Settings.Default.CloudName)
					.Replace("{mediaHubFolderName}", VELNORA.Desktop.Properties.Settings.Default.MediaHubFolderName).Replace("{applicationName}", Properties.Settings.Default.ApplicationName)
					.Replace("{offlineFolderPath}", (string.IsNullOrEmpty(offlineFolderPath)?"":offlineFolderPath));
			}
		}

        public ObservableEntityCollection<FileSystemSourceConfigurationModel> Configurations { get; private set; }

        #region PendingSyncs

        private readonly IPushNotificationService _push;

        #endregion
    }
}
