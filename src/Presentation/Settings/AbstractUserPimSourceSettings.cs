/*
 * Backs a settings page for a sync source that depends on Outlook. Its enabled flag is true only
 * when the source is set to sync actively and the connector reports Outlook as both installed and
 * configured. When changes are accepted, the enabled state is saved as the sync behaviour. Once
 * acceptance is finished, each Outlook monitored folder is switched on or off to match.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using VELNORA.ComponentModel;
using VELNORA.Desktop.Properties;
using VELNORA.Desktop.Resources.Localization;
using VELNORA.Helpers;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Linq;
using Topics.Radical.Model;

namespace VELNORA.Desktop.Presentation.Settings
{
    abstract class AbstractUserPimSourceSettings : AbstractUserSettings
    {
        #region fields

        private static readonly TraceSource logger = Tracing.GetDefaultSource();

        protected readonly IPimSourceConfiguration sourceConfiguration;
        private readonly IOutlookConnector connector;

        public String OverlayText;
        #endregion

        #region constructors

        protected AbstractUserPimSourceSettings(IApplicationConfiguration configuration, IMessageBroker broker, ISyncService syncService, IOutlookConnector connector)
            : base(configuration, broker, syncService)
        {
            this.connector = connector;
            // Casts the opened configuration to the PIM variant; a different source kind under
            // this key throws.
            this.sourceConfiguration = (IPimSourceConfiguration)configuration.OpenSourceConfiguration(this.SourceKey);

            // The default is computed lazily when IsEnabled is first read, not in the constructor.
            this.GetPropertyMetadata(() => this.IsEnabled).WithDefaultValue(() =>
                                                                                {
                                                                                    var enabled = this.sourceConfiguration.SyncBehavior == SyncBehaviors.Active;
                                                                                    var connectorAvailable = this.connector.IsOutlookInstalled;
                                                                                    var connectorConfigured = this.connector.IsOutlookConfigured;
                                                                                    if (enabled)
                                                                                    {
                                                                                        if (!connectorAvailable || !connectorConfigured)
                                                                                        {
                                                                                            // Side effect: if the source is active but Outlook
                                                                                            // is missing or unconfigured, the stored behaviour
                                                                                            // is downgraded to PassivePreserve.
                                                                                            this.sourceConfiguration.SyncBehavior = SyncBehaviors.PassivePreserve;
                                                                                        }
                                                                                    }
                                                                                    return enabled && connectorAvailable && connectorConfigured;
                                                                                });
        }

        #endregion

        #region AbstractUserSettings

        public override bool DisableChanges
        {
            // Changes are also blocked whenever Outlook is not installed or not configured.
            get { return base.DisableChanges || !this.connector.IsOutlookInstalled || !this.connector.IsOutlookConfigured; }
        }

        #endregion

        protected override void OnAcceptingChanges(CancelEventArgs e)
        {
            base.OnAcceptingChanges(e);
            this.sourceConfiguration.SyncBehavior = this.IsEnabled ? SyncBehaviors.Active : SyncBehaviors.PassivePreserve;
        }

        /// <summary>
        /// Monitoring is adjusted only after the base acceptance completes, so it sees the saved
        /// IsEnabled value.
        /// </summary>
        protected override void OnChangesAccepted()
        {
            base.OnChangesAccepted();
            this.EnsureMonitoring();
        }

        protected void EnsureMonitoring()
        {
            this.sourceConfiguration.GetOutlookMonitoredFolders().ForEach(f =>
            {
                // A folder is enabled only when the source is enabled and a non-blank FolderPath
                // is configured.
                f.IsEnabled = IsEnabled && !string.IsNullOrWhiteSpace(this.sourceConfiguration.FolderPath);
            });
        }

        public bool IsEnabled
        {
            get { return this.GetPropertyValue(() => IsEnabled); }
            set { this.SetPropertyValue(() => IsEnabled, value); }
        }

        /// <summary>
        /// Not tracked by the memento, so toggling it from a derived class never marks settings as
        /// changed.
        /// </summary>
        [MementoPropertyMetadata(TrackChanges = false)]
        public bool CheckingFolder
        {
            get { return this.GetPropertyValue(() => CheckingFolder); }
            protected set { this.SetPropertyValue(() => this.CheckingFolder, value); }
        }
    }
}
