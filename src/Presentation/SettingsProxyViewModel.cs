/*
 * Edits proxy credentials in a dialog. The constructor seeds Username and Password from the
 * application configuration as initial values. Ok runs data-annotation validation over the
 * Required properties; only on success does it write both values back through SetProxyInfo and ask
 * the broker to close the view with a true result. Cancel closes the view with a false result and
 * writes nothing. Log lines print HiddenSecret in place of the password.
 */
namespace VELNORA.Desktop.Presentation
{
    using VELNORA.ComponentModel;
    using VELNORA.Desktop.Resources.Localization;
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Diagnostics;
    using System.Linq.Expressions;
    using System.Windows;
    using Topics.Radical.Windows.Presentation;
    using Topics.Radical.Windows.Presentation.ComponentModel;
    using Topics.Radical.Windows.Presentation.Messaging;
    using Topics.Radical.Diagnostics;
    using Topics.Radical.ComponentModel.Messaging;
    using Topics.Radical.ComponentModel;
    using Topics.Radical.Windows.Presentation.Services.Validation;

    public class SettingsProxyViewModel
        : AbstractViewModel
    {
        private static readonly TraceSource logger = Tracing.GetDefaultSource();
        private static readonly SettingsProxy _localization = new SettingsProxy();
        private static readonly VELNORA.Desktop.Resources.Localization.Settings _localizationSettings = new VELNORA.Desktop.Resources.Localization.Settings();

        /// <summary>
        /// Logged in place of the real password, so the secret never reaches the trace output.
        /// </summary>
        private const string HiddenSecret = "***";

        public SettingsProxyViewModel(IMessageBroker broker, IApplicationConfiguration configuration)
        {
            this.broker = broker;
            this.configuration = configuration;

            logger.Debug("[SettingsProxyViewModel] SetInitialPropertyValue (user={0}, pass={1})", this.configuration.UsernameProxy, HiddenSecret);
                  
            this.SetInitialPropertyValue(() => Username, this.configuration.UsernameProxy);
            // A blank or whitespace-only stored password becomes null, so the Required rule
            // reports it as missing rather than accepting spaces.
            this.SetInitialPropertyValue(() => Password, string.IsNullOrWhiteSpace(this.configuration.PasswordProxy) ? null : this.configuration.PasswordProxy);
        }

        protected override IValidationService GetValidationService()
        {
            // Validation comes from the attributes on this class, so Validate in Ok checks the two
            // Required rules below.
            return new DataAnnotationValidationService<SettingsProxyViewModel>(this);
        }

        #region bindable properties

        /// <summary>
        /// With AllowEmptyStrings false, null, "" and whitespace-only strings all fail validation.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        public string Username
        {
            get { return this.GetPropertyValue(() => Username); }
            set { this.SetPropertyValue(() => Username, value); }
        }

        [Required(AllowEmptyStrings = false)]
        public string Password
        { 
            get { return this.GetPropertyValue(() => Password); }
            set { this.SetPropertyValue(() => Password, value); }
        }

        public string WindowTitle
        {
            get { return ShutdownConfirmation.WindowTitle.Replace("{applicationName}", Properties.Settings.Default.ApplicationName); }
        }
        public SettingsProxy Localization
        {
            get { return _localization; }
        }

        public VELNORA.Desktop.Resources.Localization.Settings LocalizationSettings
        {
            get { return _localizationSettings; }
        }

        #endregion

        #region commands
        public void Ok()
        {
            logger.Debug("[Ok] button pressed, input ({0}, {1})", Username, HiddenSecret);
            if (this.Validate())
            {
                // Reached only after both fields validate, so the configuration never receives an
                // empty username or password from this dialog.
                this.configuration.SetProxyInfo(Username, Password);
                logger.Debug("[Ok] input ({0}, {1}) validated, msg broadcasted", Username, HiddenSecret);

                this.broker.Broadcast(this, new CloseViewRequest(this) { DialogResult = true });
            }
            else
            {
                // The dialog stays open; TriggerValidation is called so the failed rules are
                // raised for the bound fields.
                this.TriggerValidation();
                logger.Debug("[Ok] input ({0}, {1}) not validated, triggered validation", Username, HiddenSecret);
            }
        }        

        public void Cancel()
        {
            // Closes the view with a negative result; the configuration keeps its earlier proxy
            // values.
            this.broker.Broadcast(this, new CloseViewRequest(this) { DialogResult = false });
        }
        #endregion

        private readonly IMessageBroker broker;
        private readonly IApplicationConfiguration configuration;
    }
}
