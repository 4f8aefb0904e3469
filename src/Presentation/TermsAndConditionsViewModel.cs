using VELNORA.ComponentModel;
using VELNORA.Desktop.Resources.Localization;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Diagnostics;
using Topics.Radical.Windows.Presentation;
using Topics.Radical.Windows.Presentation.Messaging;
using System.Diagnostics;

namespace VELNORA.Desktop.Presentation
{
	/// <summary>
	/// Handles the terms and conditions view operations.
	/// </summary>
	public class TermsAndConditionsViewModel : AbstractViewModel
	{
		private static readonly TraceSource logger = Tracing.GetDefaultSource();

		/// <summary>
		/// Static reference to the localized strings.
		/// </summary>
        private static readonly VELNORA.Desktop.Resources.Localization.Settings _localization = new VELNORA.Desktop.Resources.Localization.Settings();


		private readonly IMessageBroker broker;
		private readonly IApplicationConfiguration configuration;

		/// <summary>
		/// Initializes a new instance of the <see cref="TermsAndConditionsViewModel" /> class.
		/// </summary>
		public TermsAndConditionsViewModel(IMessageBroker broker, IApplicationConfiguration configuration)
		{
			this.broker = broker;
			this.configuration = configuration;
		}

		#region Properties

		/// <summary>
		/// Gets the title of the message box window.
		/// </summary>
		public string WindowTitle
		{
			// The title comes from the ShutdownConfirmation resource, with "{applicationName}"
			// replaced by the configured name.
			get { return ShutdownConfirmation.WindowTitle.Replace("{applicationName}", Properties.Settings.Default.ApplicationName); }
		}

        /// <summary>
        /// Gets the localized string of this window.
        /// </summary>
        public VELNORA.Desktop.Resources.Localization.Settings LocalizationSettings
        {
            get { return _localization; }
        }

        public string TermsAndCondition
        {
            get { return VELNORA.Desktop.Resources.Localization.Settings.TermsAndConditionsMessage; } 
        }

        /// <summary>
        /// Only opens the terms URI through the shell; it neither accepts nor closes the dialog.
        /// </summary>
        public void AcceptTermsAndConditions()
        {
            Process.Start(Properties.Settings.Default.TermsAndConditionsUri);
        }

        public void Accept()
        {
            logger.Debug("[Accept] button pressed, input)");

            // Nothing is stored here; the true DialogResult is the only sign of acceptance, and
            // Cancel sends false.
            broker.Broadcast(this, new CloseViewRequest(this) { DialogResult = true });
        }

        public void Cancel()
        {
            broker.Broadcast(this, new CloseViewRequest(this) { DialogResult = false });
        }

        #endregion
	}
}
