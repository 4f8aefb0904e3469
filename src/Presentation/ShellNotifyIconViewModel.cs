/*
 * Drives the tray notification icon by turning broker messages about sync runs, sources, items,
 * transfers, network, login, updates and shutdown into the icon image, status line, tooltip and
 * menu labels, and it offers the menu actions that broadcast commands or launch processes. The
 * constructor seeds property defaults, links network availability to the properties that depend on
 * it, and subscribes every handler. The SyncProcessStatusChanged handler acts as the state machine
 * for a whole run, while the source, item and transfer handlers refine CurrentSyncStatus and the
 * tooltip during the run. A SyncReport is built up across these handlers through GetSyncReport,
 * sent by SendReport when a run ends, and replaced once it is marked delivered. A folder monitor
 * restart and a post-update message are flagged by one message and carried out only when a later
 * sync run ends.
 */
namespace VELNORA.Desktop.Presentation {
    using VELNORA.ComponentModel;
    using VELNORA.Messaging;
    using Topics.Radical.ComponentModel;
    using Topics.Radical.ComponentModel.Messaging;
    using Topics.Radical.Diagnostics;
    using Topics.Radical.Windows.Presentation;
    using Topics.Radical.Windows.Presentation.Messaging;
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;
    using System.Windows.Threading;
    using VELNORA.Desktop.Resources.Localization;
    using System.Windows.Media.Animation;
    using Hardcodet.Wpf.TaskbarNotification;
    using System.Text;
    using System.Deployment.Application;
    using VELNORA.Desktop.Messaging;
    using VELNORA.Sync;
    using VELNORA.Operations;
    using System.Collections.Generic;
    using VELNORA.Properties;
    using VELNORA.Desktop.Properties;
    using VELNORA.Data;
    using System.Threading.Tasks;
    using System.Net.NetworkInformation;
    
    /// <summary>
    /// All state changes arrive through the broker handlers registered in the constructor; the
    /// public members are read by the tray UI and its menu, and the Can members gate the actions of
    /// the same name.
    /// </summary>
    internal class ShellNotifyIconViewModel : AbstractViewModel {

        /// <summary>
        /// One trace source shared by every instance; menu actions log at information level and
        /// report bookkeeping logs at debug level.
        /// </summary>
        private static readonly TraceSource logger = Tracing.GetDefaultSource();

        /// <summary>
        /// Static, so every instance exposes the same localization resource object through the
        /// Localization property.
        /// </summary>
        private static NotificationIcon _localization = new NotificationIcon();

        /// <summary>
        /// Static like the field above and exposed through MainLocalization.
        /// </summary>
        private static Main _mainLocalization = new Main();

        public NotificationIcon Localization {
            get { return _localization; }
        }

        public Main MainLocalization {
            get { return _mainLocalization; }
        }

        private readonly IMessageBroker broker;

        private readonly ISyncService syncService;

        private readonly IOperationsService operationsService;

        private readonly IMonitoringService monitorService;

        private readonly ISecurityService securityService;

        private readonly IApplicationConfiguration configuration;

        private readonly IItemValidatorService itemValidatorService;

        private readonly INetworkStatusService networkStatusService;

        private readonly IDispatcher dispatcher;

        /// <summary>
        /// The report being filled during the current run. Handlers reassign it from GetSyncReport
        /// before using it, which keeps the same object until SendReport marks it delivered and a
        /// fresh one is created.
        /// </summary>
        public SyncReport syncReport = null;

        /// <summary>
        /// Animation frame counter; the timer tick keeps it between 1 and 8, and StartAnimation and
        /// StopAnimation reset it to 0.
        /// </summary>
        private int progress;

        /// <summary>
        /// Created at the end of the constructor; StartAnimation and StopAnimation are the only
        /// places that start or stop it.
        /// </summary>
        private DispatcherTimer animationTimer;

        /// <summary>
        /// Set by the ApplicationShutdown handler; the sync, source and validator handlers and the
        /// timer tick return early while it is true.
        /// </summary>
        private bool isShuttingDown;

        /// <summary>
        /// Plain field without change notification, so ManualSyncLabel has to be re-raised by hand
        /// after every sync status message. It also decides whether ToggleManualSync cancels or
        /// queues a run.
        /// </summary>
        private bool isSyncProcessRunning;

        /// <summary>
        /// Lock object held only while a missing SourceReport is created and stored in the report's
        /// SourceReports.
        /// </summary>
        private Object toLock = new Object();

        /// <summary>
        /// Set only by the RestartFolderMonitorRequested status; CheckRestartMonitor clears it and
        /// performs the restart when a run finishes.
        /// </summary>
        private bool RestartFolderMonitor; //*** riavvio Folder monitor

        /// <summary>
        /// Set by the UpdateCompleted handler and consumed, then reset to 0, by
        /// CheckShowMessageCodeAfterUpdate at the end of a completed run.
        /// </summary>
        private int ShowMessageAfterUpdateCode; //*** mostra messaggi dopo avvenuto nuovo aggiornamento

        /// <summary>
        /// True from a user-requested refresh until the run ends. While it is true the animation is
        /// started by the Started status for the whole run rather than per source by the source
        /// begin and end statuses.
        /// </summary>
        private bool isManualRefresh;

        public string ApplicationName {
            get { return Properties.Settings.Default.ApplicationName; }
        }

        public string ExitMenuLabel {
            // The resource text carries an {applicationName} placeholder that is filled from the
            // settings on every read; ExitMenuLabel and the labels below follow the same pattern
            // with their own placeholders.
            get { return NotificationIcon.ExitMenuLabel.Replace("{applicationName}", Properties.Settings.Default.ApplicationName); }
        }

        public string ViewContentOnCloudLabel {
            get { return NotificationIcon.ViewContentOnCloudLabel.Replace("{cloudName}", Properties.Settings.Default.CloudName); }
        }

        public void OpenCustomInternetSite()
        {
            logger.Information("Menu action by user: opening custom Web site with default browser.");
            // Passing a URI to Process.Start opens it with the shell's default handler, which is
            // normally the default browser.
            Process.Start(Properties.Settings.Default.GoToCustomWebsiteUri);
        }

        public string ViewCustomInternetSite
        {
            get { return NotificationIcon.ViewCustomInternetSite.Replace("{customName}", Properties.Settings.Default.CustomName); }
        }

        public Boolean EnableViewCustomInternetSite
        {
            get { return Properties.Settings.Default.EnableViewCustomInternetSite; }
        }

        public Boolean EnableGoToOnlineFolderLabel
        {
            get { return Properties.Settings.Default.EnableGoToOnlineFolderLabel; }
        }

        public string SettingsMenuLabel {
            get
            {
                // The login state is not a notifying property, so the UserLoggedIn and
                // UserLoggedOff handlers raise this label's change themselves; when logged out the
                // menu entry shows the login button text followed by an ellipsis.
                if (configuration.IsLoggedIn) return NotificationIcon.SettingsMenuLabel;
                else return GeneralSettings.LoginButtonText + "...";
            } 
        }

        public string OpenDefaultApplicationFolder {
            get { return NotificationIcon.OpenDefaultApplicationFolder.Replace("{applicationName}", Properties.Settings.Default.ApplicationName); }
        }

        public Boolean EnableMediaSupport
        {
            get { return Properties.Settings.Default.EnableMediaSupport; }
        }

        public void Exit() {
            // Only asks for shutdown through the broker and hides the icon; the
            // ApplicationShutdownCanceled handler shows the icon again.
            logger.Information("Menu action by user: opening popup window to exit app.");
            broker.Broadcast(this, new ApplicationShutdownRequest());
            this.IsVisible = false;
        }

        public void ShowSettings() {
            logger.Information("Menu action by user: show preferences pane.");
            broker.Broadcast(this, new ShowSettingsCommand());
        }

        public void ShowOnlineFolder()
        {
            logger.Information("Menu action by user: opening online folder Web site with default browser.");
            Process.Start(Properties.Settings.Default.GoToOnlineFolder);
        }

        public void ShowAbout()
        {
            logger.Information("Menu action by user: show about window.");
            broker.Broadcast(this, new ShowAboutCommand());
        }

        public Boolean CanCheckForUpdates {
            // CurrentDeployment is only usable for network-deployed ClickOnce applications, so
            // this check guards CheckForUpdates; the network half is refreshed through the cascade
            // set up in the constructor.
            get { return ApplicationDeployment.IsNetworkDeployed && IsNetworkAvailable; }
        }

        public void CheckForUpdates() {
            ApplicationDeployment currentDeployment = ApplicationDeployment.CurrentDeployment;
            // Starts the ClickOnce check asynchronously and returns at once; no completion handler
            // is attached in this class.
            currentDeployment.CheckForUpdateAsync();
        }

        public Boolean CanToggleManualSync {
            get { return configuration.IsLoggedIn && IsNetworkAvailable; }
        }

        public void ToggleManualSync() {
            // A running process, including one already waiting on a cancel request, is canceled
            // again rather than queued a second time.
            if (isSyncProcessRunning) {
                logger.Information("Menu action by user: canceling current refresh operation.");
                syncService.CancelPendingSyncProcess();
            }
            else {
                logger.Information("Menu action by user: queueing manual refresh operation.");
                // Set before queueing so that the Started status that follows treats the run as
                // manual and starts the animation for its whole length.
                this.isManualRefresh = true;
                operationsService.QueueOperation(new ManualRefreshOperation());
            }
        }

        public string ManualSyncLabel {
            get {
                // While offline the label shows the no-connection text whatever the run state;
                // otherwise it offers cancel while a run is active and a manual start when idle.
                if (IsNetworkAvailable)
                {
                    if (isSyncProcessRunning) return NotificationIcon.CancelSyncLabel;
                    else return NotificationIcon.StartManualSyncLabel;
                }
                return NotificationIcon.NoNetworkConnection;
            }
        }

        public Boolean CanOpenOneMediaHubPortal {
            get { return configuration.IsLoggedIn && IsNetworkAvailable; }
        }

        public void OpenOneMediaHubPortal() {
            logger.Information("Menu action by user: opening Web Portal with default browser.");
            Process.Start(Properties.Settings.Default.GoToWebsiteUri);
        }

        public Boolean CanOpenOneMediaHubFolder {
            // Needs media support enabled in the settings as well as a login, but not the network,
            // since it only opens a local folder.
            get { return EnableMediaSupport && configuration.IsLoggedIn; }
        }

        public void OpenOneMediaHubFolder() {
            logger.Information("Menu action (or double-click) by user: opening magic folder in Explorer.");
            String mediaPath = configuration.MagicFolderPath;
            // Falls back to the nearest existing parent, so Explorer opens somewhere even when the
            // magic folder has been removed.
            String firstValidPath = FindFirstValidFolder(mediaPath);
            Process.Start(firstValidPath);
        }

        public Boolean CanViewHistory
        {
            get { return configuration.IsLoggedIn; }
        }

        public void ViewHistory()
        {
            logger.Information("Menu action by user: opening History view.");
            broker.Broadcast(this, new ShowHistoryCommand());
        }

        private String FindFirstValidFolder(String path) {
            // Walks up the parents until a directory exists or the root is reached. For example,
            // if only a exists in a\b\c, the result is a.
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.DirectoryInfo d = new System.IO.DirectoryInfo(path);
                // A root directory has no Parent, so a path whose root does not exist either is
                // returned unchanged.
                if (d.Parent != null)
                    return FindFirstValidFolder(d.Parent.FullName);
            }
            return path;
        }

        public String IconUri {
            get
            {
                // Network and login state override the stored value, so progress frames and
                // warning icons only appear while online and logged in; setters still store their
                // value, and it shows again once both conditions hold.
                if (!IsNetworkAvailable) return Properties.Settings.Default.NotifyIconNoConnectionUri;
                if (!configuration.IsLoggedIn) return Properties.Settings.Default.NotifyIconLoggedOutUri;
                // Returns the stored value, which starts as NotifyIconUri from the constructor and
                // is then set by the animation, the warning cases and StopAnimation.
                return GetPropertyValue(() => IconUri);
            }
            private set { SetPropertyValue(() => IconUri, value); }
        }

        public String HistoryIconUri
        {
            get { return GetPropertyValue(() => HistoryIconUri); }
            private set { SetPropertyValue(() => HistoryIconUri, value); }
        }

        /// <summary>
        /// Hidden while a shutdown is requested or under way and shown again when it is canceled.
        /// </summary>
        public Boolean IsVisible {
            get { return GetPropertyValue(() => IsVisible); }
            private set { SetPropertyValue(() => IsVisible, value); }
        }

        public Boolean IsNetworkAvailable {
            // Starts false until CheckNetworkStatus completes, then follows the NetworkAvailable
            // and NetworkUnavailable messages.
            get { return GetPropertyValue(() => IsNetworkAvailable); }
            private set { SetPropertyValue(() => IsNetworkAvailable, value); }
        }

        public String CurrentSyncStatus {
            get
            {
                // When logged out the status always reads Disconnected, whatever a handler stored
                // last.
                if (!configuration.IsLoggedIn) return NotificationIcon.Disconnected;
                return GetPropertyValue(() => CurrentSyncStatus); 
            }
            private set { SetPropertyValue(() => CurrentSyncStatus, value); }
        }

        public String Tooltip
        {
            get
            {
                // When logged out the tooltip is rebuilt on each read without the duration line
                // instead of using the stored value.
                if (!configuration.IsLoggedIn) return GetTooltipMessage(false);
                return GetPropertyValue(() => Tooltip);
            }
            set { SetPropertyValue(() => Tooltip, value); }
        }

        /// <summary>
        /// Items announced as uploading but not yet uploaded, keyed by item key; each ItemInfo
        /// carries the byte counts used for the percentage lines in the tooltip.
        /// </summary>
        private Dictionary<string, ItemInfo> itemsToUpload = new Dictionary<string, ItemInfo>();
        /// <summary>
        /// Keys of finished uploads mapped to item names; only its Count is read, to show progress
        /// such as 2 of 5.
        /// </summary>
        private Dictionary<string, string> itemsUploaded = new Dictionary<string, string>();
        private Dictionary<string, ItemInfo> itemsToDownload = new Dictionary<string, ItemInfo>();
        private Dictionary<string, string> itemsDownloaded = new Dictionary<string, string>();
        /// <summary>
        /// Item total for the current source transfer; -1 means unknown, which makes UpdateTooltip
        /// skip the per-item tooltip and selects the progress formats without a total.
        /// </summary>
        private int totalItemsCount = -1;
        /// <summary>
        /// Byte totals for the current upload or download. Both are reset by the UploadBegin and
        /// DownloadBegin source statuses, and transferedSize grows through the transfer messages.
        /// </summary>
        private Int64 totalTransferSize;
        private Int64 transferedSize;
        /// <summary>
        /// Start of the current transfer and time of the last data event; their difference is the
        /// elapsed time used for the speed and remaining-time estimate.
        /// </summary>
        private DateTime startTransferTime;
        private DateTime lastTransferTime;

        /// <summary>
        /// All dependencies are injected; the constructor must run on a thread with a dispatcher
        /// and a synchronization context, because both the animation timer and the network check
        /// capture the current ones.
        /// </summary>
        public ShellNotifyIconViewModel(IMessageBroker broker, ISyncService syncService, IApplicationConfiguration configuration, IOperationsService operationsService, ISecurityService securityService, IMonitoringService monitorService, IItemValidatorService itemValidatorService, INetworkStatusService networkStatusService, IDispatcher dispatcher) {
            this.broker = broker;
            this.syncService = syncService;
            this.configuration = configuration;
            this.operationsService = operationsService;
            this.securityService = securityService;
            this.monitorService = monitorService;
            this.itemValidatorService = itemValidatorService;
            this.networkStatusService = networkStatusService;
            this.dispatcher = dispatcher;                        

            // These initial values also become the metadata defaults that StopAnimation and the
            // UserLoggedIn handler read back through DefaultValue, which is how the idle icon is
            // restored.
            SetInitialPropertyValue(() => this.CurrentSyncStatus, GetLastUpdateLabelValue(this.syncService));
            SetInitialPropertyValue(() => this.IconUri, Properties.Settings.Default.NotifyIconUri);
            SetInitialPropertyValue(() => this.IsVisible, true);
            SetInitialPropertyValue(() => this.Tooltip, this.ApplicationName);            

            // Any change of IsNetworkAvailable also raises change notifications for the listed
            // properties, since each of them reads the network state in its getter.
            GetPropertyMetadata(() => IsNetworkAvailable)
                .AddCascadeChangeNotifications(() => IconUri)
                .AddCascadeChangeNotifications(() => CanCheckForUpdates)
                .AddCascadeChangeNotifications(() => CanToggleManualSync)
                .AddCascadeChangeNotifications(() => ManualSyncLabel)
                .AddCascadeChangeNotifications(() => CanOpenOneMediaHubPortal);
            // Runs after the cascade is registered so that the first result already updates the
            // dependent menu entries.
            this.CheckNetworkStatus();            

            // Every subscription below uses the synchronous invocation model; the network messages
            // only flip the flag and let the cascade update the menu.
            this.broker.Subscribe<NetworkAvailableMessage>(this, InvocationModel.Synchronous, (s, msg) =>
            {
                IsNetworkAvailable = true;
            });

            this.broker.Subscribe<NetworkUnavailableMessage>(this, InvocationModel.Synchronous, (s, msg) =>
            {
                IsNetworkAvailable = false;
            });

            // Showing the History view counts as acknowledging a warning, so the warning icons set
            // by the fault cases are cleared.
            this.broker.Subscribe<ViewModelShown>(this, InvocationModel.Synchronous, (s, msg) =>
            {
                if (msg.ViewModel is HistoryViewModel)
                {
                    this.ResetErrorStatusIfAny();
                }
            });

            // Recomputes the status only when it currently shows a last-update label, which lets a
            // periodic refresh turn Today into Yesterday after midnight without overwriting
            // progress or error texts.
            this.broker.Subscribe<UpdateSyncStatus>(this, InvocationModel.Synchronous, (s, msg) => {
                String lastUpdateLabel = "";
                String yesterdayLabel = "";
                String dateOfLastUpdateLabel = "";
                // The three candidate labels are built with the same format and local time as
                // GetLastUpdateLabelValue, so the one currently shown matches exactly one of them.
                DateTime? dateOfLastUpdate = syncService.GetLastUpdateTime();
                if (dateOfLastUpdate != null)
                {
                    lastUpdateLabel = String.Format(NotificationIcon.RefreshLastUpdateFormat, NotificationIcon.Today, ((DateTime)dateOfLastUpdate).ToLocalTime());
                    yesterdayLabel = String.Format(NotificationIcon.RefreshLastUpdateFormat, NotificationIcon.Yesterday, ((DateTime)dateOfLastUpdate).ToLocalTime());
                    dateOfLastUpdateLabel = String.Format(NotificationIcon.RefreshLastUpdateFormat, String.Format("{0:dd/MM/yyyy}", ((DateTime)dateOfLastUpdate).ToLocalTime()), ((DateTime)dateOfLastUpdate).ToLocalTime());
                }

                if (CurrentSyncStatus.Equals(lastUpdateLabel) || CurrentSyncStatus.Equals(yesterdayLabel) || CurrentSyncStatus.Equals(dateOfLastUpdateLabel))
                {
                    CurrentSyncStatus = GetLastUpdateLabelValue(this.syncService);
                    Tooltip = GetTooltipMessage(true);
                }
            });

            // Central state machine for a sync run. Each terminal case clears the running and
            // manual flags, stops the animation and the per-item tracking, and rewrites the status
            // and tooltip; ended, completed, quota and server-fault cases also close and send the
            // report.
            this.broker.Subscribe<SyncProcessStatusChanged>(this, InvocationModel.Synchronous, (s, msg) => {
                if (isShuttingDown) {
                    return;
                }
                // Reuses the undelivered report or starts a new one after the previous run's
                // report was sent.
                syncReport = GetSyncReport();
                // Held for the whole switch, so status changes for this instance are applied one
                // at a time and the ValidatorInfo handler cannot interleave.
                lock (this)
                {
                    switch (msg.Status)
                    {
                        // Both times are set at start, so LastUpdateDuration holds the report's
                        // duration as of the start until an end or fault case sets the end time
                        // again and recomputes it.
                        case SyncProcessStatus.Started:
                            this.syncReport.SetStartTime();
                            logger.Debug("Setting sync start: {0}", this.syncReport.StartSyncTime);
                            this.syncReport.SetEndTime();
                            logger.Debug("Setting sync end: {0}", this.syncReport.EndSyncTime);
                            this.syncService.LastUpdateDuration = this.syncReport.GetDuration();
                            logger.Debug("Last update duration: {0:HH:mm:ss}", this.GetTimeFromMSec(this.syncService.LastUpdateDuration));
                            isSyncProcessRunning = true;
                            // Automatic runs are animated per source instead, from the UploadBegin
                            // and DownloadBegin cases of the source handler.
                            if (isManualRefresh) StartAnimation();
                            CurrentSyncStatus = NotificationIcon.RefreshConnecting;
                            if (Properties.Settings.Default.EnableSyncBaloon && this.configuration.DefaultSyncBaloonCheckBoxValue)
                                {
                                this.broker.Broadcast(this, new ShowBaloonMessage(Properties.Settings.Default.ApplicationName, NotificationIcon.SyncStartedLabel, BalloonIcon.Info));
                            }

                            // Passing false omits the duration line, since the duration stored for
                            // the new run is not final yet.
                            Tooltip = GetTooltipMessage(false);
                            break;
                        // A canceled run is not sent; the report is kept undelivered, so the next
                        // run continues to fill the same report.
                        case SyncProcessStatus.Canceled:
                            this.syncReport.HasBeenDelivered = false;
                            //*** riavvia monitor
                            this.CheckRestartMonitor();
                            isSyncProcessRunning = false;
                            StopAnimation();
                            isManualRefresh = false;
                            CurrentSyncStatus = NotificationIcon.RefreshCanceled;
                            ClearUploadAndDownloadStatus();

                            Tooltip = GetTooltipMessage(false);
                            break;
                        // Ended and Completed are handled the same way; the report is sent before
                        // the monitor restart and the animation stop.
                        case SyncProcessStatus.Ended:
                        case SyncProcessStatus.Completed:
                            isSyncProcessRunning = false;
                            this.syncReport.SetEndTime();
                            logger.Debug("Setting sync end: {0}", this.syncReport.EndSyncTime);
                            this.syncReport.Status = 200.ToString ();
                            this.syncService.LastUpdateDuration = this.syncReport.GetDuration();
                            logger.Debug("Last update duration: {0:HH:mm:ss}", this.GetTimeFromMSec(this.syncService.LastUpdateDuration));
                            // SendReport marks the report delivered only when sending is enabled
                            // in the settings, and the next GetSyncReport call then starts a fresh
                            // report.
                            this.SendReport();
                            this.CheckRestartMonitor();

                            // Stopping restores the default icon first, so the warning icon that
                            // ShowItemNotValidatedMessage may set just below is not overwritten.
                            StopAnimation();
                            isManualRefresh = false;
                            
                            // Validation errors gathered during the run replace the last-update
                            // label with a warning and are then reset, so they are reported once.
                            if (configuration.AreThereVolatileSourceErrors())
                            {
                                ShowItemNotValidatedMessage();
                                configuration.ResetVolatileSourceErrors();
                            }
                            else
                            {
                                CurrentSyncStatus = GetLastUpdateLabelValue(this.syncService);
                            }

                            // Shows the offline-folder message queued by the UpdateCompleted
                            // handler, if any, after the first completed run.
                            this.CheckShowMessageCodeAfterUpdate();
                            ClearUploadAndDownloadStatus();

                            if (Properties.Settings.Default.EnableSyncBaloon && this.configuration.DefaultSyncBaloonCheckBoxValue)
                            {
                                this.broker.Broadcast(this, new ShowBaloonMessage(Properties.Settings.Default.ApplicationName, NotificationIcon.SyncEndedLabel, BalloonIcon.Info));
                            }

                            // Passing true appends the duration just computed from the report.
                            Tooltip = GetTooltipMessage(true);
                            break;
                        // A cancel in progress keeps the running flag set, so the menu still
                        // offers cancel until the Canceled status arrives.
                        case SyncProcessStatus.CancelRequested:
                        case SyncProcessStatus.CancelPending:
                            CurrentSyncStatus = NotificationIcon.RefreshCancelRequested;
                            isSyncProcessRunning = true;
                            ClearUploadAndDownloadStatus();
                            Tooltip = GetTooltipMessage(false);
                            break;
                        // The report status set here is the string 8, and the quota client-side
                        // case below uses 9.
                        case SyncProcessStatus.FaultedQuotaServerSide:
                            isSyncProcessRunning = false;
                            this.syncReport.SetEndTime();
                            logger.Debug("Setting sync end: {0}", this.syncReport.EndSyncTime);
                            this.syncReport.Status = 8.ToString();
                            this.syncService.LastUpdateDuration = this.syncReport.GetDuration();
                            logger.Debug("Last update duration: {0:HH:mm:ss}", this.GetTimeFromMSec(this.syncService.LastUpdateDuration));
                            this.SendReport();

                            StopAnimation();
                            isManualRefresh = false;

                            this.CheckRestartMonitor();

                            // Set after StopAnimation, which would otherwise reset the icon back
                            // to the default.
                            IconUri = Properties.Settings.Default.NotifyIconWarningUri;
                            HistoryIconUri = Properties.Settings.Default.WarningIconUri;                            

                            CurrentSyncStatus = GetLastUpdateLabelValue(this.syncService);

                            // ShowBaloon Message and connect to History command
                            this.broker.Broadcast(this, new ShowBaloonMessage(Properties.Settings.Default.ApplicationName, NotificationIcon.ServerQuotaError, BalloonIcon.Warning) { Callback = () => { this.broker.Broadcast(this, new ShowHistoryCommand()); } });

                            ClearUploadAndDownloadStatus();

                            Tooltip = GetTooltipMessage(true);
                            break;
                        
                        case SyncProcessStatus.FaultedQuotaClientSide:
                            isSyncProcessRunning = false;
                            this.syncReport.SetEndTime();
                            logger.Debug("Setting sync end: {0}", this.syncReport.EndSyncTime);
                            this.syncReport.Status = 9.ToString();
                            this.syncService.LastUpdateDuration = this.syncReport.GetDuration();
                            logger.Debug("Last update duration: {0:HH:mm:ss}", this.GetTimeFromMSec(this.syncService.LastUpdateDuration));
                            this.SendReport();
                            StopAnimation();
                            isManualRefresh = false;
                            this.CheckRestartMonitor();
                            
                            IconUri = Properties.Settings.Default.NotifyIconWarningUri;
                            HistoryIconUri = Properties.Settings.Default.WarningIconUri;

                            CurrentSyncStatus = GetLastUpdateLabelValue(this.syncService);

                            // ShowBaloon Message and connect to History command
                            this.broker.Broadcast(this, new ShowBaloonMessage(Properties.Settings.Default.ApplicationName, NotificationIcon.ClientQuotaError, BalloonIcon.Warning) { Callback = () => { this.broker.Broadcast(this, new ShowHistoryCommand()); } });

                            ClearUploadAndDownloadStatus();

                            Tooltip = GetTooltipMessage(true);
                            break;
                        // Unlike the quota cases, the tray icon is not switched to the warning
                        // icon here; only the status text and a warning balloon that opens History
                        // signal the fault.
                        case SyncProcessStatus.Faulted:
                        case SyncProcessStatus.FaultedServerError:
                            isSyncProcessRunning = false;
                            this.syncReport.SetEndTime();
                            this.syncReport.Status = 500.ToString();
                            this.syncService.LastUpdateDuration = this.syncReport.GetDuration();
                            this.SendReport();
                            StopAnimation();
                            isManualRefresh = false;
                            this.CheckRestartMonitor();

                            CurrentSyncStatus = NotificationIcon.GenericSyncError;                            
                            // ShowBaloon Message and connect to History command
                            this.broker.Broadcast(this, new ShowBaloonMessage(Properties.Settings.Default.ApplicationName, CurrentSyncStatus, BalloonIcon.Warning) { Callback = () => { this.broker.Broadcast(this, new ShowHistoryCommand()); } });

                            ClearUploadAndDownloadStatus();

                            Tooltip = GetTooltipMessage(false);
                            break;
                        // Credential failures end the session: no report is sent, the user is
                        // logged off asynchronously and stored user data is wiped, and the balloon
                        // leads to Settings for a new login.
                        case SyncProcessStatus.FaultedGetTokenAndRefreshCredentials:
                            isSyncProcessRunning = false;
                            StopAnimation();
                            isManualRefresh = false;

                            IconUri = Properties.Settings.Default.NotifyIconWarningUri;
                            HistoryIconUri = null;
                            CurrentSyncStatus = NotificationIcon.CredentialsNotValidError;

                            // LogoffAsync is started and not awaited; the wipe below runs right
                            // away.
                            securityService.LogoffAsync();

                            configuration.WipeSensibleUserData();

                            // ShowBaloon Message and connect to Settings command
                            this.broker.Broadcast(this, new ShowBaloonMessage(Properties.Settings.Default.ApplicationName, CurrentSyncStatus, BalloonIcon.Warning) { Callback = () => { this.broker.Broadcast(this, new ShowSettingsCommand()); } });

                            ClearUploadAndDownloadStatus();

                            Tooltip = GetTooltipMessage(false);
                            break;
                        // Proxy authentication failures keep the login and user data; the balloon
                        // leads to Settings, where the proxy credentials are entered.
                        case SyncProcessStatus.FaultedHTTP_407:
                            isSyncProcessRunning = false;
                            StopAnimation();
                            isManualRefresh = false;

                            IconUri = Properties.Settings.Default.NotifyIconWarningUri;
                            HistoryIconUri = null;
                            CurrentSyncStatus = NotificationIcon.ProxyCredentialsNotValidError;

                            // ShowBaloon Message and connect to Settings command
                            this.broker.Broadcast(this, new ShowBaloonMessage(Properties.Settings.Default.ApplicationName, CurrentSyncStatus, BalloonIcon.Warning) { Callback = () => { this.broker.Broadcast(this, new ShowSettingsCommand()); } });

                            ClearUploadAndDownloadStatus();

                            Tooltip = GetTooltipMessage(false);
                            break;
                        // Shows the login page's payment-required text with the cloud name filled
                        // in and keeps the user logged in.
                        case SyncProcessStatus.FaultedPaymentRequired:
                            isSyncProcessRunning = false;
                            StopAnimation();
                            isManualRefresh = false;

                            IconUri = Properties.Settings.Default.NotifyIconWarningUri;
                            HistoryIconUri = null;
                            CurrentSyncStatus = Resources.Localization.WelcomeWizard.LoginPage_LoginPaymentRequiredErrorText.Replace("{cloudName}", Properties.Settings.Default.CloudName);

                            // ShowBaloon Message and connect to Settings command
                            this.broker.Broadcast(this, new ShowBaloonMessage(Properties.Settings.Default.ApplicationName, CurrentSyncStatus, BalloonIcon.Warning) { Callback = () => { this.broker.Broadcast(this, new ShowSettingsCommand()); } });

                            ClearUploadAndDownloadStatus();

                            Tooltip = GetTooltipMessage(false);
                            break;
                        
                        // All eight forbidden codes share the same cleanup and differ only in the
                        // message chosen by the inner switch.
                        case SyncProcessStatus.FaultedLoginForbidden750:
                        case SyncProcessStatus.FaultedLoginForbidden751:
                        case SyncProcessStatus.FaultedLoginForbidden752:
                        case SyncProcessStatus.FaultedLoginForbidden753:
                        case SyncProcessStatus.FaultedLoginForbidden754:
                        case SyncProcessStatus.FaultedLoginForbidden755:
                        case SyncProcessStatus.FaultedLoginForbidden756:
                        case SyncProcessStatus.FaultedLoginForbidden757:
                            isSyncProcessRunning = false;
                            StopAnimation();
                            isManualRefresh = false;

                            IconUri = Properties.Settings.Default.NotifyIconWarningUri;
                            HistoryIconUri = null;

                            // Each code maps to its own localized extended login error message.
                            switch (msg.Status)
                            {
                                case SyncProcessStatus.FaultedLoginForbidden750:
                                    CurrentSyncStatus = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessage750;
                                    break;
                                case SyncProcessStatus.FaultedLoginForbidden751:
                                    CurrentSyncStatus = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessage751;
                                    break;
                                case SyncProcessStatus.FaultedLoginForbidden752:
                                    CurrentSyncStatus = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessage752;
                                    break;
                                case SyncProcessStatus.FaultedLoginForbidden753:
                                    CurrentSyncStatus = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessage753;
                                    break;
                                case SyncProcessStatus.FaultedLoginForbidden754:
                                    CurrentSyncStatus = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessage754;
                                    break;
                                case SyncProcessStatus.FaultedLoginForbidden755:
                                    CurrentSyncStatus = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessage755;
                                    break;
                                case SyncProcessStatus.FaultedLoginForbidden756:
                                    CurrentSyncStatus = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessage756;
                                    break;
                                case SyncProcessStatus.FaultedLoginForbidden757:
                                    CurrentSyncStatus = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessage757;
                                    break;
                            }

                            // ShowBaloon Message and connect to Settings command
                            this.broker.Broadcast(this, new ShowBaloonMessage(Properties.Settings.Default.ApplicationName, CurrentSyncStatus, BalloonIcon.Warning) { Callback = () => { this.broker.Broadcast(this, new ShowSettingsCommand()); } });

                            ClearUploadAndDownloadStatus();

                            Tooltip = GetTooltipMessage(false);
                            break;

                        // Shows the update-available alert instead of a balloon and leaves
                        // CurrentSyncStatus as it was.
                        case SyncProcessStatus.FaultedAppVersionLicenceDisabled:
                            isSyncProcessRunning = false;
                            StopAnimation();

                            IconUri = Properties.Settings.Default.NotifyIconWarningUri;
                            HistoryIconUri = null;

                            this.broker.Broadcast(this, new ShowUpdateAvailableAlert());
                            ClearUploadAndDownloadStatus();
                            Tooltip = GetTooltipMessage(false);
                            break;


                        // Reuses the payment-required text and logs off, but unlike the
                        // credentials case it does not wipe user data.
                        case SyncProcessStatus.FaultedUserSyncForbidden:
                            isSyncProcessRunning = false;
                            StopAnimation();
                            isManualRefresh = false;

                            IconUri = Properties.Settings.Default.NotifyIconWarningUri;
                            HistoryIconUri = null;
                            CurrentSyncStatus = Resources.Localization.WelcomeWizard.LoginPage_LoginPaymentRequiredErrorText.Replace("{cloudName}", Properties.Settings.Default.CloudName);

                            // Started without awaiting, like the logoff in the credentials case.
                            securityService.LogoffAsync();

                            // ShowBaloon Message and connect to Settings command
                            this.broker.Broadcast(this, new ShowBaloonMessage(Properties.Settings.Default.ApplicationName, CurrentSyncStatus, BalloonIcon.Warning) { Callback = () => { this.broker.Broadcast(this, new ShowSettingsCommand()); } });

                            ClearUploadAndDownloadStatus();

                            Tooltip = GetTooltipMessage(false);
                            break;

                        // Nothing had to be synchronized, so the report is kept undelivered for
                        // the next run and the last-update label is shown without a duration.
                        case SyncProcessStatus.SuccessfulAfterNotNeededSync:
                            this.syncReport.HasBeenDelivered = false;
                            //*** riavvia monitor
                            this.CheckRestartMonitor();
                            isSyncProcessRunning = false;
                            StopAnimation();
                            isManualRefresh = false;
                            ClearUploadAndDownloadStatus();
                            CurrentSyncStatus = GetLastUpdateLabelValue(this.syncService);
                            Tooltip = GetTooltipMessage(false);
                            break;

                        // Only records the request; the restart is carried out by
                        // CheckRestartMonitor when a later status ends the run.
                        case SyncProcessStatus.RestartFolderMonitorRequested:
                            this.RestartFolderMonitor = true;
                            break;

                        // The History entry shows a warning while the tray icon returns to the
                        // default through StopAnimation; the report is kept for the next run.
                        case SyncProcessStatus.FaultedNetworkError:
                            isSyncProcessRunning = false;
                            this.syncReport.HasBeenDelivered = false;
                            StopAnimation();
                            isManualRefresh = false;
                            this.CheckRestartMonitor();
                            CurrentSyncStatus = NotificationIcon.NetworkSyncError;
                            // Cleared again by ResetErrorStatusIfAny when the History view is
                            // shown.
                            HistoryIconUri = Properties.Settings.Default.WarningIconUri;
                            ClearUploadAndDownloadStatus();
                            Tooltip = GetTooltipMessage(false);
                            break;

                        // Unknown statuses show the generic error but leave the running flag, the
                        // animation and the report untouched.
                        default:
                            CurrentSyncStatus = NotificationIcon.GenericSyncError;
                            logger.Warning("Received an unsupported SyncProcessStatus value: {0}", msg.Status); 
                            ClearUploadAndDownloadStatus();

                            Tooltip = GetTooltipMessage(false);
                            break;
                    }
                    // isSyncProcessRunning has no notification of its own, so the label that
                    // depends on it is refreshed after every status message.
                    this.OnPropertyChanged(() => this.ManualSyncLabel);
                }
            });

            // Records every item activity in the report under its source, then updates the
            // per-item tooltip and, unless the message is report-only, the progress status.
            this.broker.Subscribe<SyncSourceItemChanged>(this, InvocationModel.Synchronous, (s, msg) => {
                syncReport = GetSyncReport();

                if (syncReport != null)
                {
                    VELNORA.Messaging.SourceReport sourceReport = null;

                    // The missing SourceReport is created only when the lookup fails, and the
                    // insertion is done under toLock.
                    if (!syncReport.SourceReports.TryGetValue(msg.SourceKey, out sourceReport))
                    {
                        lock (toLock)
                        {
                            sourceReport = new VELNORA.Messaging.SourceReport(msg.SourceKey);
                            syncReport.SourceReports[msg.SourceKey] = sourceReport;
                        }
                    }

                    // One ItemReport per message, filled from the direction and activity type and
                    // appended to the source's report.
                    VELNORA.Messaging.ItemReport itemReport = new VELNORA.Messaging.ItemReport(msg.SourceKey);

                    itemReport.populateItem(msg.SyncDirection, msg.ActivityType);

                    sourceReport.addItemReport(itemReport); 

                }

                // Only these four activity types feed the per-item tooltip; other types are
                // recorded in the report only.
                switch (msg.ActivityType)
                {
                    case "UPLOADING":
                    case "UPLOADED":
                    case "DOWNLOADING":
                    case "DOWNLOADED":
                        UpdateTooltip(msg);
                        break;
                }

                // Report-only messages stop here, after the report and tooltip updates but before
                // the status text changes.
                if (msg.ReportOnly)
                {
                    return;
                }

                // UpdateTooltip above still saw the previous total, because the new value is
                // stored only after it returns.
                totalItemsCount = msg.TotalItemsCount;

                switch (msg.SyncDirection)
                {
                    case SyncDirection.Download:
                        // A total of -1 selects the format without a total; for example index 3
                        // with total 10 fills the source name, 3 and 10.
                        String downloadFormat = totalItemsCount != -1 ? NotificationIcon.DownloadSourceProgressWithRunningCountAndTotalFormat : NotificationIcon.DownloadSourceProgressWithRunningCountFormat;
                        UpdateCurrentSyncStatus(msg.SourceKey, downloadFormat, msg.ItemIndex, totalItemsCount);
                        Tooltip = String.Format("{0}\r\n{1}", ApplicationName, CurrentSyncStatus);
                        break;
                    case SyncDirection.Upload:
                        String uploadFormat = totalItemsCount != -1 ? NotificationIcon.UploadSourceProgressWithRunningCountAndTotalFormat : NotificationIcon.UploadSourceProgressWithRunningCountFormat;
                        UpdateCurrentSyncStatus(msg.SourceKey, uploadFormat, msg.ItemIndex, totalItemsCount);
                        Tooltip = String.Format("{0}\r\n{1}", ApplicationName, CurrentSyncStatus);
                        break;
                }
            });

            // Updates byte counters for items already tracked by UpdateTooltip, then rebuilds the
            // tooltip for the direction of the event.
            this.broker.Subscribe<TransferStatusChanged>(this, InvocationModel.Synchronous, (s, msg) => {
                bool uploading = false;

                switch (msg.ActivityType)
                {
                    // Records the item's full size for the percentage shown in the tooltip; events
                    // for untracked keys only refresh the tooltip.
                    case "SEND_DATA_BEGIN":
                        if (itemsToUpload.ContainsKey(msg.ItemKey))
                        {
                            ItemInfo info = itemsToUpload[msg.ItemKey];
                            info.TotalSize = msg.Size;
                            // ItemInfo is a struct, so the dictionary lookup returns a copy and
                            // the changed copy must be stored back.
                            itemsToUpload[msg.ItemKey] = info;
                        }
                        uploading = true;
                        break;
                    case "DATA_ALREADY_SENT":
                    case "DATA_SENT":
                    case "SEND_DATA_END":
                        if (itemsToUpload.ContainsKey(msg.ItemKey))
                        {
                            ItemInfo info = itemsToUpload[msg.ItemKey];
                            // msg.Size is taken as the running byte count for the item, so only
                            // the difference is added; for example, with 100 bytes already counted
                            // and a new size of 300, 200 is added.
                            transferedSize += msg.Size - info.Transfered;
                            lastTransferTime = DateTime.Now;
                            info.Transfered = msg.Size;
                            itemsToUpload[msg.ItemKey] = info;
                        }
                        uploading = true;
                        break;
                    case "RECEIVE_DATA_BEGIN":
                        if (itemsToDownload.ContainsKey(msg.ItemKey))
                        {
                            ItemInfo info = itemsToDownload[msg.ItemKey];
                            info.TotalSize = msg.Size;
                            itemsToDownload[msg.ItemKey] = info;
                        }
                        uploading = false;
                        break;
                    case "DATA_ALREADY_RECEIVED":
                    case "DATA_RECEIVED":
                    case "RECEIVE_DATA_END":
                        if (itemsToDownload.ContainsKey(msg.ItemKey))
                        {
                            ItemInfo info = itemsToDownload[msg.ItemKey];
                            transferedSize += msg.Size - info.Transfered;
                            lastTransferTime = DateTime.Now;
                            info.Transfered = msg.Size;
                            itemsToDownload[msg.ItemKey] = info;
                        }
                        uploading = false;
                        break;
                }

                // The direction follows the last event, so interleaved upload and download events
                // switch the tooltip between the two lists.
                Tooltip = GetRealTimeReportLabel(uploading);
            });

            // Tracks per-source phases of a run, resets the transfer counters when an upload or
            // download phase begins, and always rewrites the tooltip from the status at the end.
            this.broker.Subscribe<SyncSourceStatusChanged>(this, InvocationModel.Synchronous, (s, msg) => {
                if (isShuttingDown) {
                    return;
                }
                syncReport = GetSyncReport();

                VELNORA.Messaging.SourceReport sourceReport = null;

                switch (msg.Status)
                {
                    // Nothing changes except the tooltip rewrite below.
                    case SyncSourceStatus.Ended:
                        logger.Debug("SyncSourceStatus.Ended, skipping, NOP.");
                        break;
                    // Ensures the source has a report entry before any item messages for it
                    // arrive.
                    case SyncSourceStatus.RefreshBegin:
                        if (!syncReport.SourceReports.TryGetValue(msg.SourceKey, out sourceReport))
                        {
                            lock (toLock)
                            {
                                sourceReport = new VELNORA.Messaging.SourceReport(msg.SourceKey);
                                syncReport.SourceReports[msg.SourceKey] = sourceReport;
                            }
                        }

                        UpdateCurrentSyncStatus(msg.SourceKey, NotificationIcon.RefreshSourceProgressFormat);                                                
                        break;
                    // The transfer counters and times are reset for each phase, so speed and
                    // remaining time are estimated per source and direction.
                    case SyncSourceStatus.UploadBegin:
                        // Added check to start animation ONLY in case of refresh not in progress
                        if (!isManualRefresh) StartAnimation();
                        transferedSize = 0;
                        totalItemsCount = msg.TotalItems;
                        totalTransferSize = msg.TotalSize;
                        startTransferTime = DateTime.Now;
                        lastTransferTime = startTransferTime;
                        UpdateCurrentSyncStatus(msg.SourceKey, NotificationIcon.UploadSourceProgressFormat);
                        break;
                    case SyncSourceStatus.DownloadBegin:
                        // Added check to start animation ONLY in case of refresh not in progress
                        if (!isManualRefresh) StartAnimation();
                        transferedSize = 0;
                        totalItemsCount = msg.TotalItems;
                        totalTransferSize = msg.TotalSize;
                        startTransferTime = DateTime.Now;
                        lastTransferTime = startTransferTime;
                        UpdateCurrentSyncStatus(msg.SourceKey, NotificationIcon.DownloadSourceProgressFormat);
                        break;
                    // For manual runs the animation continues until the process-level end status.
                    case SyncSourceStatus.RefreshEnd:
                    case SyncSourceStatus.Quit:
                        // Added check to stop animation ONLY if not a refresh
                        if (!isManualRefresh) StopAnimation();
                        logger.Debug("{0} for source {1}.", msg.Status, msg.SourceKey);                        
                        break;
                    // Unknown source statuses also trigger a pending monitor restart, as a
                    // terminal process status does.
                    default:
                        //*** riavvio monitor
                        this.CheckRestartMonitor();
                        CurrentSyncStatus = NotificationIcon.GenericSyncError;                        
                        logger.Error("Received an unsupported SyncSourceStatus value: {0}", msg.Status);
                        break;
                }

                // Overwrites any per-item tooltip with the current status line, even for Ended.
                Tooltip = String.Format("{0}\r\n{1}", ApplicationName, CurrentSyncStatus);
            });

            // Only upload failures and unsupported uploads raise the warning immediately; the
            // other listed errors and unknown ones are ignored here.
            this.broker.Subscribe<ItemValidatorInfo>(this, InvocationModel.Synchronous, (s, msg) =>
            {
                if (isShuttingDown)
                {
                    return;
                }                

                lock (this)
                {
                    switch (msg.Status)
                    {
                        case SourceErrors.VirusDetected:
                        case SourceErrors.ItemTooBig:
                        case SourceErrors.TempFileSkip:
                        case SourceErrors.InvalidUrl:
                        case SourceErrors.AzureUploadFailed:
                        case SourceErrors.ItemWithWarnings:
                            break;
                        case SourceErrors.UploadFailed:
                        case SourceErrors.UploadNotSupported:
                            ShowItemNotValidatedMessage();
                            break;
                        default:
                            break;
                    }
                }
            });

            // Unsubscribe removes every subscription of this instance, so no further messages,
            // including ApplicationShutdownCanceled, reach these handlers afterwards.
            this.broker.Subscribe<ApplicationShutdown>(this, InvocationModel.Synchronous, (s, msg) =>
            {
                this.isShuttingDown = true;
                this.broker.Unsubscribe(this);
                this.IsVisible = false;
            });

            // Undoes the shutdown flag and the hidden icon set when shutdown was requested.
            this.broker.Subscribe<ApplicationShutdownCanceled>(this, InvocationModel.Synchronous, (s, msg) =>
            {
                this.isShuttingDown = false;
                this.IsVisible = true;
            });

            // The login state is read directly in several getters and is not notified, so each
            // dependent property is raised here explicitly.
            this.broker.Subscribe<UserLoggedIn>(this, InvocationModel.Synchronous, (s, msg) =>
            {
                CurrentSyncStatus = GetLastUpdateLabelValue(this.syncService);
                // Restores the idle icon recorded as the default in the constructor, replacing a
                // logged-out or warning icon.
                IconUri = GetPropertyMetadata(() => IconUri).DefaultValue;
                Tooltip = this.GetTooltipMessage(false);
                OnPropertyChanged(() => CanToggleManualSync);
                OnPropertyChanged(() => CanViewHistory);
                OnPropertyChanged(() => CanOpenOneMediaHubFolder);
                OnPropertyChanged(() => CanOpenOneMediaHubPortal);
                OnPropertyChanged(() => SettingsMenuLabel);
            });

            // Mirrors the login handler with the logged-out status and icon.
            this.broker.Subscribe<UserLoggedOff>(this, InvocationModel.Synchronous, (s, msg) =>
            {
                CurrentSyncStatus = NotificationIcon.Disconnected;
                IconUri = Properties.Settings.Default.NotifyIconLoggedOutUri;
                Tooltip = this.GetTooltipMessage(false);
                OnPropertyChanged(() => CanToggleManualSync);
                OnPropertyChanged(() => CanViewHistory);
                OnPropertyChanged(() => CanOpenOneMediaHubFolder);
                OnPropertyChanged(() => CanOpenOneMediaHubPortal);
                OnPropertyChanged(() => SettingsMenuLabel);
            });

            // Outside a run, validation errors are shown at once; during a run they are left for
            // the Ended or Completed case to report.
            this.broker.Subscribe<ItemValidatorChanged>(this, InvocationModel.Synchronous, (s, msg) =>
            {
                if (!this.isSyncProcessRunning && this.configuration.AreThereVolatileSourceErrors())
                {
                    ShowItemNotValidatedMessage();
                    this.configuration.ResetVolatileSourceErrors();
                }
            });

            this.broker.Subscribe<UpdateCompleted>(this, InvocationModel.Synchronous, (sender, msg) =>
            {
                try
                {

                        // Codes outside UpdateCompletedCode are ignored. Among the defined ones,
                        // only OfflineFolderChanged leads to any action here.
                        if (Enum.IsDefined(typeof(UpdateCompleted.UpdateCompletedCode), msg.CodeFromUpdate))
                        {
                            if (msg.CodeFromUpdate == (int)UpdateCompleted.UpdateCompletedCode.OfflineFolderChanged)
                            {
                                // Starts from the disabled case and is raised to 2 if any
                                // qualifying source has the offline folder enabled.
                                ShowMessageAfterUpdateCode = 1;  //offline folder disabled

                                // Every configured source is checked, and sources whose
                                // configuration cannot be opened are skipped.
                                foreach (String key in configuration.Sources)
                                {
                                    logger.Debug("Checking: {0}", key);
                                    var sourceConfig = configuration.OpenSourceConfiguration(key);
                                    // Sources with the plain Sync behavior are skipped; only file
                                    // system sources are examined further.
                                    if (sourceConfig != null && sourceConfig.SyncBehavior != SyncBehaviors.Sync)
                                    {
                                        if (sourceConfig is IFileSystemSourceConfiguration)
                                        {
                                            // Download and magic-folder sources get a
                                            // ServerSourceStatusChanged broadcast with their key.
                                            if (((IFileSystemSourceConfiguration)sourceConfig).SyncDirection == SyncDirections.Download || ((IFileSystemSourceConfiguration)sourceConfig).SyncDirection == SyncDirections.MagicFolder)
                                            {
                                                broker.Broadcast(this, new ServerSourceStatusChanged(sourceConfig.Key));
                                            }

                                            // The setting is stored as a string and compared with
                                            // the text 1.
                                            if (((IFileSystemSourceConfiguration)sourceConfig).OfflineFolderEnabled == "1")
                                            {
                                                ShowMessageAfterUpdateCode = 2; //offline folder enabled
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    
                }
                catch (Exception ex)
                {
                    // Any failure while scanning the sources is only logged at debug level; the
                    // code already set remains.
                    logger.Debug("error UpdateCompleted: {0}", ex.Message);
                }                      
                
            });
            // Bound to the dispatcher of the constructing thread, so ticks run there; 200 ms per
            // frame gives one full eight-frame cycle every 1.6 seconds.
            animationTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher.CurrentDispatcher);
            animationTimer.Interval = TimeSpan.FromMilliseconds(200);
            // Ticks are ignored once shutdown has started, even if the timer is still running.
            animationTimer.Tick += (s, e) =>
            {
                if (isShuttingDown)
                {
                    return;
                }
                // Wraps after the eighth frame: progress 8 becomes 0 and the increment below
                // yields frame 1 again, so frames always run from 1 to 8.
                if (progress == 8)
                {
                    progress = 0;
                }
                // The frame number fills the progress icon format from the settings; the getter
                // still shows the offline or logged-out icon when those apply.
                var iconIndex = ++progress;
                var iconUri = string.Format(Properties.Settings.Default.ProgressIconUriFormat, iconIndex);
                IconUri = iconUri;
            };

            // Broadcast after all subscriptions exist, so this instance's own UpdateCompleted
            // handler receives it and queues the post-update message.
            if (this.configuration.UpgradeCompletedExitCode != 0) {
                this.broker.Broadcast(this, new UpdateCompleted(this.configuration.UpgradeCompletedExitCode));
            }
        }

        /// <summary>
        /// Puts the icons back to the normal and empty state after the user opens History.
        /// </summary>
        private void ResetErrorStatusIfAny()
        {
            IconUri = Properties.Settings.Default.NotifyIconUri;
            HistoryIconUri = null;
        }

        /// <summary>
        /// Clears only the per-item lists; the byte counters and totalItemsCount are reset by the
        /// next UploadBegin or DownloadBegin.
        /// </summary>
        private void ClearUploadAndDownloadStatus()
        {
            itemsToUpload.Clear();
            itemsUploaded.Clear();
            itemsToDownload.Clear();
            itemsDownloaded.Clear();
        }

        /// <summary>
        /// The continuation runs on the synchronization context captured at call time, so the
        /// property change is raised on the constructing thread.
        /// </summary>
        private void CheckNetworkStatus()
        {
            networkStatusService.IsNetworkAvailableAsync().ContinueWith(t =>
            {
                // Reading Result rethrows if the check failed, and then the property stays false.
                IsNetworkAvailable = t.Result;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Sets both warning icons and the infected-item status; the balloon's click handler opens
        /// Settings.
        /// </summary>
        protected void ShowItemNotValidatedMessage()
        {
            IconUri = Properties.Settings.Default.NotifyIconWarningUri;
            HistoryIconUri = Properties.Settings.Default.WarningIconUri;
            CurrentSyncStatus = VELNORA.Desktop.Resources.Localization.NotificationIcon.RefreshFailedItemInfected;

            broker.Broadcast(this, new ShowBaloonMessage(Properties.Settings.Default.ApplicationName, CurrentSyncStatus, BalloonIcon.Warning) { Callback = () => { this.broker.Broadcast(this, new ShowSettingsCommand()); } });
        }

        /// <summary>
        /// Never returns null and does not store its result; callers assign it to syncReport
        /// themselves.
        /// </summary>
        private SyncReport GetSyncReport()
        {
            // A delivered report is never reused, so each sent report starts the next run with a
            // new one.
            if (syncReport == null || syncReport.HasBeenDelivered)
            {
                return new VELNORA.Messaging.SyncReport(configuration);
            }
            else
            {
                return this.syncReport;
            }
        }

        /// <summary>
        /// When sending is disabled the report is not marked delivered, so GetSyncReport keeps
        /// returning it and later runs add to the same report.
        /// </summary>
        private void SendReport()
        {
            if (Properties.Settings.Default.EnableSendReport)
            {

                // At this point syncReport was just reassigned by the calling handler and is not
                // yet delivered, so this is the same report.
                SyncReport report = GetSyncReport();
                String sourceArray = report.FormatReport();
                String syncReportReady = FormatQuickSyncReport(report);
                logger.Information("Sending sync report: \n{0}", syncReportReady);
                securityService.SendReportAsync(sourceArray);
                // Marked delivered right after the asynchronous send is started, without waiting
                // for its outcome.
                report.HasBeenDelivered = true;
            }
            
        }

        /// <summary>
        /// Builds the human-readable block written to the log only; the formatted report string is
        /// what is sent.
        /// </summary>
        private string FormatQuickSyncReport(VELNORA.Messaging.SyncReport report)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("------------------------");
            sb.AppendLine(string.Format("status    = {0}", report.Status));
            sb.AppendLine(string.Format("deviceid  = {0}", report.DeviceId));
            sb.AppendLine(string.Format("starttime = {0}", report.StartSyncTime));
            sb.AppendLine(string.Format("endtime   = {0}", report.EndSyncTime));
            foreach (VELNORA.Messaging.Activity activity in report.ListOfActivities)
            {
                // Only nonzero counts produce a line, with Sent reported as on Server and Received
                // as on Client.
                if (activity.Sent > 0)
                {
                    sb.AppendLine(string.Format("{0} {1} {2} on Server", activity.Sent, activity.Source, activity.ActivityType));
                }
                if (activity.Received > 0)
                {
                    sb.AppendLine(string.Format("{0} {1} {2} on Client", activity.Received, activity.Source,  activity.ActivityType));
                }
            }
            sb.AppendLine("------------------------");
            return sb.ToString();
        }

        /// <summary>
        /// Called by most end states; does nothing unless a RestartFolderMonitorRequested status
        /// arrived earlier in the run.
        /// </summary>
        private void CheckRestartMonitor()
        {

            //*** riavvio Folder monitor
            if (this.RestartFolderMonitor)
            {
                // Cleared before the restart is started, so one request causes at most one
                // restart.
                this.RestartFolderMonitor = false;
                // StartAsync is chained in the continuation, so the monitor starts only after the
                // stop task has finished.
                monitorService.StopAsync().ContinueWith(t => monitorService.StartAsync());
            }

        }

        private void CheckShowMessageCodeAfterUpdate()
        {

            // Both callbacks are empty, so dismissing the alert has no further effect here.
            ShowUpdateCompletedAlert showMessage = new ShowUpdateCompletedAlert(); 
            showMessage.answerSetCancelledCallback = () => { };
            showMessage.answerSetCallback = () => { };

            //*** mostra messaggi dopo avvenuto nuovo aggiornamento 
            if (this.ShowMessageAfterUpdateCode == 1) 
            {
                // Settings is opened first and the alert is broadcast after it, with the four
                // placeholders filled from the settings.
                broker.Broadcast(this, new ShowSettingsCommand());
                showMessage.Description = VELNORA.Desktop.Resources.Localization.Settings.UpdateCompletedOfflineFolderDisabled.Replace("{applicationName}", VELNORA.Desktop.Properties.Settings.Default.ApplicationName).Replace("{cloudName}", VELNORA.Desktop.Properties.Settings.Default.CloudName).Replace("{mediaHubFolderName}", VELNORA.Desktop.Properties.Settings.Default.MediaHubFolderName).Replace("{offlineFolderName}", VELNORA.Desktop.Properties.Settings.Default.OfflineFolderName);
                showMessage.Note = "";
                showMessage.OkButtonText = VELNORA.Desktop.Resources.Localization.Settings.OkButtonText;
                broker.Broadcast(this, showMessage);
            }
            else if (this.ShowMessageAfterUpdateCode == 2) 
            {
                broker.Broadcast(this, new ShowSettingsCommand());
                showMessage.Description = VELNORA.Desktop.Resources.Localization.Settings.UpdateCompletedOfflineFolderEnabled.Replace("{applicationName}", VELNORA.Desktop.Properties.Settings.Default.ApplicationName).Replace("{cloudName}", VELNORA.Desktop.Properties.Settings.Default.CloudName).Replace("{mediaHubFolderName}", VELNORA.Desktop.Properties.Settings.Default.MediaHubFolderName).Replace("{offlineFolderName}", VELNORA.Desktop.Properties.Settings.Default.OfflineFolderName);
                showMessage.Note = "";
                showMessage.OkButtonText = VELNORA.Desktop.Resources.Localization.Settings.OkButtonText;
                broker.Broadcast(this, showMessage);
            }

            //*** riporta a zero la posizione del codice di aggiornamento per un corretto funzionamento in caso di nuovi aggiornamenti
            this.ShowMessageAfterUpdateCode = 0; 
            // Clears the code kept in the configuration too, along with the local code, so the
            // same post-update message is not produced again.
            this.configuration.UpgradeCompletedExitCode = 0;
        }

        /// <summary>
        /// The first line is always the application name and the second the current status; the
        /// duration line is added only when requested and logged in.
        /// </summary>
        private String GetTooltipMessage(bool showDuration)
        {
            String message = String.Format("{0}\r\n{1}", ApplicationName, CurrentSyncStatus);
            if (this.configuration.IsLoggedIn)
            {
                if (showDuration)
                {
                    // The duration is the last value stored in LastUpdateDuration, formatted by
                    // GetTimeFromMSec.
                    message += String.Format("\r\n{0}: {1}", NotificationIcon.RefreshDuration, this.GetTimeFromMSec(this.syncService.LastUpdateDuration));
                }
            }

            return message;
        }

        /// <summary>
        /// Splits milliseconds into whole hours, minutes and seconds. For 3,725,000 ms: hours 1,
        /// minutes (3,725,000 − 3,600,000) / 60,000 = 2, seconds 5.
        /// </summary>
        private string GetTimeFromMSec(Int64 msec)
        {
            Int64 hours = msec / 1000 / 60 / 60;
            Int64 minutes = (msec - hours * 60 * 60 * 1000) / 1000 / 60;
            Int64 sec = (msec - hours * 60 * 60 * 1000 - minutes * 60 * 1000) / 1000;

            string res;

            // Seconds are shown only for spans under a minute, and with hours present only hours
            // and minutes appear; so 3,725,000 ms reads as 1 hour 2 minutes, 150,000 ms as 2
            // minutes and 45,000 ms as 45 seconds.
            if (hours == 0)
            {
                if (minutes > 0)
                {
                    res = string.Format("{0} {1}", minutes, NotificationIcon.TimeMinute);
                }
                else
                {
                    res = string.Format("{0} {1}", sec, NotificationIcon.TimeSecond);
                }
            }
            else
            {
                res = string.Format("{0} {1} {2} {3}", hours, NotificationIcon.TimeHour, minutes, NotificationIcon.TimeMinute);
            }

            return res;
        }

        /// <summary>
        /// Builds the tooltip: a header with the completed count, the total and, when possible, the
        /// remaining time, followed by one percentage line per item still in progress for the
        /// chosen direction.
        /// </summary>
        private string GetRealTimeReportLabel(bool upload)
        {
            StringBuilder sb = new StringBuilder();

            // Measured up to the last data event, not up to now, so the estimate reflects the
            // latest measured progress.
            TimeSpan duration = lastTransferTime - startTransferTime;
            
            if (duration != TimeSpan.Zero && transferedSize != 0)
            {
                // Speed in bytes per millisecond gives the remaining time in milliseconds; for
                // example 2,000,000 bytes in 4,000 ms is 500 per ms, so 8,000,000 remaining bytes
                // take 16,000 ms, shown as 16 seconds.
                double transferSpeed = transferedSize / duration.TotalMilliseconds;
                double remaining = totalTransferSize - transferedSize;
                Int64 remainingTime = (Int64)(remaining / transferSpeed);
            
                if (upload)
                {
                    sb.AppendFormat(NotificationIcon.UploadInProgressRemainingTime, ApplicationName, itemsUploaded.Count, totalItemsCount, GetTimeFromMSec(remainingTime));
                }
                else
                {
                    sb.AppendFormat(NotificationIcon.DownloadInProgressRemainingTime, ApplicationName, itemsDownloaded.Count, totalItemsCount, GetTimeFromMSec(remainingTime));
                }                
            }
            else if (upload)
            {
                sb.AppendFormat(NotificationIcon.UploadInProgress, ApplicationName, itemsUploaded.Count, totalItemsCount);
            }
            else
            {
                sb.AppendFormat(NotificationIcon.DownloadInProgress, ApplicationName, itemsDownloaded.Count, totalItemsCount);
            }

            Dictionary<String, ItemInfo> dicToUse;

            if (upload)
            {
                dicToUse = itemsToUpload;
            }
            else
            {
                dicToUse = itemsToDownload;
            }

            foreach (KeyValuePair<String, ItemInfo> item in dicToUse)
            {
                int percentage = 0;
                if (item.Value.TotalSize != 0)
                {
                    // Items whose total size is not known yet show 0; otherwise 250 of 1,000 bytes
                    // gives 25.
                    percentage = (int)((item.Value.Transfered * 100d) / item.Value.TotalSize);
                }

                if (upload)
                {
                    // The resource format uses {lb} for a line break, which is replaced by CR LF
                    // before formatting.
                    sb.AppendFormat(NotificationIcon.UploadingProgressFormat.Replace("{lb}", "\r\n"), item.Value.ItemName, percentage);
                }
                else
                {
                    sb.AppendFormat(NotificationIcon.DownloadingProgressFormat.Replace("{lb}", "\r\n"), item.Value.ItemName, percentage);
                }
                
            }

            return sb.ToString();
        }

        /// <summary>
        /// Keeps the upload and download lists in step with item messages and refreshes the
        /// tooltip; with an unknown total nothing is tracked.
        /// </summary>
        private void UpdateTooltip(SyncSourceItemChanged msg)
        {
            // The total checked here is the one stored by a source begin status or a previous item
            // message.
            if (totalItemsCount == -1)
            {
                return;
            }

            ItemInfo info;
            switch (msg.ActivityType)
            {
                case "UPLOADING":
                    if (!itemsToUpload.ContainsKey(msg.ItemKey))
                    {
                        info = new ItemInfo(msg.ItemName);
                        itemsToUpload.Add(msg.ItemKey, info);
                    }
                    Tooltip = GetRealTimeReportLabel(true);
                    break;
                case "UPLOADED":
                    if (itemsToUpload.ContainsKey(msg.ItemKey))
                    {
                        // A finished item moves from the pending list to the finished list; an
                        // item never seen as uploading is not counted.
                        itemsToUpload.Remove(msg.ItemKey);
                        if (!itemsUploaded.ContainsKey(msg.ItemKey))
                        {
                            itemsUploaded.Add(msg.ItemKey, msg.ItemName);
                        }
                    }
                    Tooltip = GetRealTimeReportLabel(true);

                    // When every expected item is done both lists are emptied, after the tooltip
                    // above has already shown the final count; for example with 3 items, the third
                    // UPLOADED shows 3 of 3 and then clears.
                    if (totalItemsCount - itemsUploaded.Count == 0)
                    {
                        itemsToUpload.Clear();
                        itemsUploaded.Clear();
                    }
                    break;
                case "DOWNLOADING":
                    if (!itemsToDownload.ContainsKey(msg.ItemKey))
                    {
                        info = new ItemInfo(msg.ItemName);
                        itemsToDownload.Add(msg.ItemKey, info);
                    }
                    Tooltip = GetRealTimeReportLabel(false);
                    break;
                case "DOWNLOADED":
                    if (itemsToDownload.ContainsKey(msg.ItemKey))
                    {
                        itemsToDownload.Remove(msg.ItemKey);
                        if (!itemsDownloaded.ContainsKey(msg.ItemKey))
                        {
                            itemsDownloaded.Add(msg.ItemKey, msg.ItemName);
                        }
                    }
                    Tooltip = GetRealTimeReportLabel(false);

                    if (totalItemsCount - itemsDownloaded.Count == 0)
                    {
                        itemsToDownload.Clear();
                        itemsDownloaded.Clear();
                    }
                    break;
            }
        }

        /// <summary>
        /// Per-item transfer state. As a struct it is copied on every dictionary read, which is why
        /// changes are written back with the indexer.
        /// </summary>
        public struct ItemInfo
        {
            public String ItemName;            
            public Int64 TotalSize;
            public Int64 Transfered;

            public ItemInfo(String name) {
                this.ItemName = name;
                this.TotalSize = 0;
                this.Transfered = 0;
            }
        }

        /// <summary>
        /// Builds the status text from the source's localized name and the given format, using only
        /// as many arguments as the values that are present.
        /// </summary>
        private void UpdateCurrentSyncStatus(String sourceKey, String format, int itemIndex = -1, int totalItemsCount = -1)
        {
            logger.Debug("Updating CurrentSyncStatus...");
            // The source key is looked up as a resource name in the source key mapping resources.
            String mapping = VELNORA.Desktop.Resources.Localization.SourcesKeyMapping.ResourceManager.GetString(sourceKey);
            if (string.IsNullOrWhiteSpace(mapping))
            {
                // Unmapped keys are shown in square brackets and logged as errors, so the status
                // still names the source.
                mapping = "[" + sourceKey + "]";
                logger.Error("UpdateCurrentSyncStatus: cannot map SourceKey: {0}.", sourceKey);
            }

            // Both known gives three format arguments, only the index gives two, and neither gives
            // just the name; a total without an index also falls to the name-only form.
            if (totalItemsCount != -1 && itemIndex != -1)
            {
                CurrentSyncStatus = string.Format(format, mapping, itemIndex, totalItemsCount);
            }
            else if (itemIndex != -1)
            {
                CurrentSyncStatus = string.Format(format, mapping, itemIndex);
            }
            else
            {
                CurrentSyncStatus = string.Format(format, mapping);
            }
            logger.Information("Updating menu sync status: \"{0}\"", CurrentSyncStatus);
        }

        /// <summary>
        /// Static so the constructor can call it while seeding the initial status; it returns the
        /// never-synchronized text when no update time is recorded.
        /// </summary>
        private static String GetLastUpdateLabelValue(ISyncService syncService)
        {
            DateTime? dateOfLastUpdate = syncService.GetLastUpdateTime()?.ToLocalTime();
            if (dateOfLastUpdate != null)
            {
            string day;
            // The comparison uses local dates, so an update at 23:50 yesterday still reads as
            // Yesterday until the next midnight.
            if (dateOfLastUpdate.Value.Date == DateTime.Now.Date)
            {
                day = VELNORA.Desktop.Resources.Localization.NotificationIcon.Today;
            }

            else if (dateOfLastUpdate.Value.Date == DateTime.Now.AddDays(-1).Date)
                {
                    day = VELNORA.Desktop.Resources.Localization.NotificationIcon.Yesterday;
                }

            else
                {
                    day = String.Format("{0:dd/MM/yyyy}", dateOfLastUpdate.Value);
                }

                // The format receives both the day text and the full local time, and the format
                // decides which parts of the time are shown.
                return String.Format(NotificationIcon.RefreshLastUpdateFormat, day, dateOfLastUpdate.Value);
            }
            else
            {
                return NotificationIcon.RefreshNeverSynched;
            }
        }

        /// <summary>
        /// A second call while the timer runs keeps the current frame instead of restarting the
        /// cycle.
        /// </summary>
        private void StartAnimation()
        {
            if (!animationTimer.IsEnabled)
            {
                progress = 0;
                animationTimer.Start();
            }
        }

        /// <summary>
        /// Always resets to the idle icon, so any case that wants a warning icon must set it after
        /// calling this.
        /// </summary>
        private void StopAnimation()
        {
            animationTimer.Stop();
            progress = 0;
            // DefaultValue is the NotifyIconUri value recorded by SetInitialPropertyValue in the
            // constructor.
            IconUri = GetPropertyMetadata(() => IconUri).DefaultValue;
        }
    }
}
