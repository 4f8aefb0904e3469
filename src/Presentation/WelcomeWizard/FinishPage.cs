/*
 * Final step of the welcome wizard. The constructor takes its two checkbox values from saved
 * application settings. The page shows Back and Finish, makes Finish the default button, and hides
 * Next. When the wizard finishes, it broadcasts commands through the message broker to open the
 * settings, the media hub folder, or both. Its Rank is int.MaxValue, the largest value a rank can
 * hold.
 */
using System.Diagnostics;
using VELNORA.ComponentModel;
using VELNORA.Desktop.Messaging;
using VELNORA.Desktop.Resources.Localization;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Diagnostics;

namespace VELNORA.Desktop.Presentation.WelcomeWizard
{
    class FinishPage : AbstractWelcomeWizardPage
    {
        private static readonly TraceSource logger = Tracing.GetDefaultSource();

        static VELNORA.Desktop.Resources.Localization.WelcomeWizard _localization = new VELNORA.Desktop.Resources.Localization.WelcomeWizard();

        private readonly IMessageBroker _broker;
        private readonly IApplicationConfiguration _appConfig;
        private readonly IOutlookConnector _oulookConnector;

        public FinishPage(Topics.Radical.ComponentModel.Messaging.IMessageBroker broker, IApplicationConfiguration appConfig, IOutlookConnector oulookConnector)
        {
            _broker = broker;
            _appConfig = appConfig;
            _oulookConnector = oulookConnector;

            // The starting checkbox values are read from persisted settings, and nothing in this
            // class writes the user's choices back to them.
            this.OpenPreferencesOnFinish = Properties.Settings.Default.OpenPreferencesOnFinish;
            this.OpenMagicFolderOnFinish = Properties.Settings.Default.OpenMagicFolderOnFinish;
        }

        public override bool IsFinishDefaultButton => true;

        public override bool IsMoveNextDefaultButton => false;

        public VELNORA.Desktop.Resources.Localization.WelcomeWizard Localization => _localization;

        /// <summary>
        /// PIM support counts as enabled only when the connector reports Outlook as installed and
        /// the setting is on; either one being false turns it off.
        /// </summary>
        public bool EnablePimSupport => (_oulookConnector.IsOutlookInstalled && Properties.Settings.Default.EnablePimSupport);

        public bool EnableMediaSupport => Properties.Settings.Default.EnableMediaSupport;
        public override int Rank => int.MaxValue;
        public override string PageTitle => VELNORA.Desktop.Resources.Localization.WelcomeWizard.FinishPage_Title;

        public override string PageTitleImageUri => "";

        public override bool IsMoveNextVisible => false;

        public override bool IsMovePreviousVisible => true;

        public override string MovePreviousButtonLabel => VELNORA.Desktop.Resources.Localization.WelcomeWizard.MovePreviousButtonLabel;

        public override string FinishButtonLabel => VELNORA.Desktop.Resources.Localization.WelcomeWizard.FinishPage_StartTheAppLabel;

        /// <summary>
        /// Finishing is allowed on this page whatever the state of its checkboxes.
        /// </summary>
        protected override bool CanFinish => true;

        public override string CancelButtonLabel => VELNORA.Desktop.Resources.Localization.WelcomeWizard.CancelButtonLabel;

        public bool OpenPreferencesOnFinish
        {
            get { return GetPropertyValue<bool>(() => this.OpenPreferencesOnFinish); }
            set { SetPropertyValue<bool>(() => this.OpenPreferencesOnFinish, value); }
        }

        public bool OpenMagicFolderOnFinish
        {
            get { return GetPropertyValue<bool>(() => OpenMagicFolderOnFinish); }
            set { SetPropertyValue<bool>(() => OpenMagicFolderOnFinish, value); }
        }

        public override void OnWizardFinished()
        {
            logger.Information("Welcome Wizard - Finish Page");

            // The base class's finish handling runs before any commands are broadcast.
            base.OnWizardFinished();

            // The two flags are checked separately, so if both are true two messages are
            // broadcast: settings first, then the folder.
            if (this.OpenPreferencesOnFinish)
            {
                logger.Information("Welcome Wizard - Finish Page open preferences on finish");
                _broker.Broadcast(this, new ShowSettingsCommand());
            }

            if (this.OpenMagicFolderOnFinish)
            {
                logger.Information("Welcome Wizard - Finish Page open magic folder on finish");
                _broker.Broadcast(this, new OpenMagicFolderInExplorer());
            }
        }

        public string OpenMagicFolderOnFinishLabel
        {
            get
            {
                // Replaces the {mediaHubFolderName} token with the configured folder name; for
                // example, "Open {mediaHubFolderName}" with the setting "Media" becomes "Open
                // Media".
                return VELNORA.Desktop.Resources.Localization.WelcomeWizard.FinishPage_OpenMagicFolderOnFinishLabel.Replace("{mediaHubFolderName}", VELNORA.Desktop.Properties.Settings.Default.MediaHubFolderName);
            }
        }
    }
}
