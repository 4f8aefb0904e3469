/*
 * Base for a settings page tied to one configuration source. On construction it checks whether
 * SourceKey is among the configured sources and takes its position there as Priority. It listens
 * on the message broker for shutdown requests and cancellations to track IsShuttingDown. It also
 * listens for login, logoff and sync-status messages and re-raises DisableChanges and
 * DisableChangesReason, unless a shutdown is under way. OnLoaded asks the derived class whether to
 * alert and sets the overlay, text, alert status and icon to match. Broker subscriptions end on
 * OnClosed or on Dispose.
 */
using System;
using System.Diagnostics;
using System.Linq;
using VELNORA.ComponentModel;
using VELNORA.Desktop.ComponentModel;
using VELNORA.Desktop.Properties;
using Localization = VELNORA.Desktop.Resources.Localization;
using VELNORA.Messaging;
using VELNORA.Model;
using Topics.Radical.ComponentModel;
using Topics.Radical.ComponentModel.ChangeTracking;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Model;
using Topics.Radical.Windows.Presentation;
using Topics.Radical.Windows.Presentation.Messaging;

namespace VELNORA.Desktop.Presentation.Settings
{
    abstract class AbstractUserSettings : AbstractMementoViewModel, ComponentModel.IUserSettings
    {
        private static readonly TraceSource logger = Tracing.GetDefaultSource();

        protected readonly IApplicationConfiguration Configuration;

        /// <summary>
        /// The broker is used to subscribe to ApplicationShutdown notification. While an application is shutting down the setting changes should not trigger an model update.
        /// </summary>
        private readonly IMessageBroker broker;
        private readonly ISyncService syncService;

        /// <summary>
        /// When implemented on the derived class, indicates the source key of this setting.
        /// </summary>
        public abstract string SourceKey { get; }

        /// <summary>
        /// When implemented on the derived class, indicates the title whih needs to be shown within the UI.
        /// </summary>
        public abstract string Title { get; }

        /// <summary>
        /// When implemented on the derived class, indicates the URI to an image needs to be shown within the UI.
        /// </summary>
        public abstract string SettingImage { get; }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                broker.Unsubscribe(this);
            }
        }

        protected bool IsShuttingDown { get; private set; }

        protected AbstractUserSettings(IApplicationConfiguration configuration, IMessageBroker broker, ISyncService syncService)
            : base(ChangeTrackingRegistration.Tree)
        {
            this.IsClosed = false;
            this.Configuration = configuration;
            this.syncService = syncService;
            // Copied once so Contains and IndexOf work on the same snapshot.
            var sources = configuration.Sources.ToList();

            // SourceKey is abstract and read inside this base constructor, so the derived override
            // runs before the derived constructor body and must not rely on fields that
            // constructor sets.
            this.IsAvailable = sources.Contains(this.SourceKey);

            if (this.IsAvailable)
            {
                // Zero-based index: with sources A, B, C, a key B gets Priority 1. An unavailable
                // source keeps the default 0.
                this.Priority = sources.IndexOf(this.SourceKey);
            }

            // initialize the initial value for the IsAlertStatus property
            this.SetInitialPropertyValue(() => IsAlertStatus, false);

            // setup all property dependencies between IsAlertStatus and Icon properties
            this.GetPropertyMetadata(() => IsAlertStatus)
                .AddCascadeChangeNotifications(() => Icon);

            this.broker = broker;
            // IsShuttingDown is set here and cleared only by a shutdown-canceled message.
            this.broker.Subscribe<ApplicationShutdownRequest>(this, (s, msg) =>
            {
                this.IsShuttingDown = true;
            });

            // have to subscribe to cancel, in case someone would cancel the shutdown.
            this.broker.Subscribe<ApplicationShutdownCanceled>(this, (s, msg) =>
            {
                this.IsShuttingDown = false;
            });

            this.broker.Subscribe<UserLoggedIn>(this, InvocationModel.Safe, (s, msg) =>
            {
                if (this.IsShuttingDown) return;
                
                // Login re-raises only DisableChanges; logoff and sync-status changes also
                // re-raise DisableChangesReason.
                OnPropertyChanged(() => this.DisableChanges);
            });

            this.broker.Subscribe<UserLoggedOff>(this, InvocationModel.Safe, (s, msg) =>
            {
                if (this.IsShuttingDown) return;
                
                OnPropertyChanged(() => this.DisableChanges);
                OnPropertyChanged(() => this.DisableChangesReason);
            });

            this.broker.Subscribe<SyncProcessStatusChanged>(this, InvocationModel.Safe, (s, msg) =>
            {
                if (this.IsShuttingDown) return;
               
                OnPropertyChanged(() => this.DisableChanges);
                OnPropertyChanged(() => this.DisableChangesReason);
            });
        }

        /// <summary>
        /// When overriden on a derived class, indicates wheter or not, the settings should show an alert.
        /// </summary>
        protected virtual bool ShouldShowAlert()
        {
            return false;
        }

        /// <summary>
        /// When overriden in a deriving class, implements the logic for computing the alert overlay text.
        /// </summary>
        protected virtual string GetAlertOverlayText()
        {
            return string.Empty;
        }

        /// <summary>
        /// Alert state is computed only here, so later changes to the derived condition show up
        /// only on the next call.
        /// </summary>
        public virtual void OnLoaded()
        {
            var shouldShowAlert = this.ShouldShowAlert();
            this.IsAlertOverlayVisible = shouldShowAlert;

            // Setting IsAlertStatus also raises a change for Icon, through the cascade set up in
            // the constructor.
            this.IsAlertStatus = shouldShowAlert;

            if (shouldShowAlert)
            {
                this.AlertOverlayText = this.GetAlertOverlayText();
                // With an alert, the icon becomes the configured source warning icon; without one,
                // Icon is null.
                this.Icon = VELNORA.Desktop.Properties.Settings.Default.SourceWarningIconUri;
            }
            else
            {
                this.AlertOverlayText = string.Empty;
                this.Icon = null;
            }
        }

        [MementoPropertyMetadata(TrackChanges = false)]
        public string Icon
        {
            get
            {
                return this.GetPropertyValue(() => Icon);
            }
            protected set
            {
                this.SetPropertyValue(() => Icon, value);
            }
        }

        /// <summary>
        /// Gets a value indicating whether this source should show alert.
        /// </summary>
        [MementoPropertyMetadata(TrackChanges = false)]
        public bool IsAlertStatus
        {
            get
            {
                return this.GetPropertyValue(() => this.IsAlertStatus);
            }
            protected set
            {
                this.SetPropertyValue(() => this.IsAlertStatus, value);
            }
        }

        [MementoPropertyMetadata(TrackChanges = false)]
        public bool IsAlertOverlayVisible
        {
            get
            {
                return this.GetPropertyValue(() => IsAlertOverlayVisible);
            }

            protected set
            {
                this.SetPropertyValue(() => IsAlertOverlayVisible, value);
            }
        }

        /// <summary>
        /// Only hides the overlay; IsAlertStatus and Icon keep showing the alert.
        /// </summary>
        public virtual void HideAlertOverlay()
        {
            this.IsAlertOverlayVisible = false;
        }

        [MementoPropertyMetadata(TrackChanges = false)]
        public string AlertOverlayText
        {
            get
            {
                return this.GetPropertyValue(() => AlertOverlayText);
            }
            protected set
            {
                this.SetPropertyValue(() => AlertOverlayText, value);
            }
        }

        /// <summary>
        /// Zero-based position of SourceKey in the configured sources; 0 when the source is
        /// unavailable.
        /// </summary>
        public virtual int Priority { get; private set; }

        public virtual string DisableChangesReason
        {
            get
            {
                // Checked in order: a pending cancel wins over a running sync. Anything else,
                // including being logged in with no sync activity, yields the not-logged-in
                // message.
                if (this.Configuration.IsLoggedIn && this.syncService.IsCancelPending)
                {
                    return Localization.Settings.DisabledSettingsWhileCancelPending;
                }
                if (this.Configuration.IsLoggedIn && this.syncService.IsSyncProcessRunning)
                {
                    return Localization.Settings.DisabledSettingsSyncInProgressMessage;
                }
                return Localization.Settings.DisabledSettingsUserNotLoggedInMessage;
            }
        }

        public virtual bool DisableChanges
        {
            get
            {
                // Here this depends only on login state; the sync states named in
                // DisableChangesReason do not set it.
                return !Configuration.IsLoggedIn;
            }
        }

        public virtual bool IsAvailable { get; private set; }

        /// <summary>
        /// Must be assigned before MoveToMainPage is called, since that call goes straight to it.
        /// </summary>
        public IUserSettingsCoordinator Coordinator { get; set; }

        public void MoveToMainPage()
        {
            this.Coordinator.MoveToMainPage();
        }

        /// <summary>
        /// Re-raises DisableChangesReason at once so the text can switch to the cancel-pending
        /// message without waiting for a broker notification.
        /// </summary>
        public void CancelSync()
        {
            this.syncService.CancelPendingSyncProcess();
            OnPropertyChanged(() => DisableChangesReason);
        }

        /// <summary>
        /// After this, IsClosed is true and no broker messages reach this instance; Dispose
        /// unsubscribes again when disposing.
        /// </summary>
        public virtual void OnClosed()
        {
            IsClosed = true;
            broker.Unsubscribe(this);
        }

        protected bool IsClosed { get; private set; }

        public virtual void OnLeaving()
        {
        }

        public virtual void OnActivating()
        {
        }

        public string OfflineFolderPath
        {
            get
            {
                return this.Configuration.OfflineFolderPath;
            }
        }

        /// <summary>
        /// Returns the visibility name as a string, "Collapsed" or "Visible", chosen by the
        /// CollapsedDownloadMediaSection user setting.
        /// </summary>
        public virtual string CollapseDownloadSection
        {
            get
            {
                if (VELNORA.Desktop.Properties.Settings.Default.CollapsedDownloadMediaSection)
                    return "Collapsed";
                return "Visible";
            }
        }
    }
}
