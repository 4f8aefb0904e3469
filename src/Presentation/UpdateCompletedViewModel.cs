/*
 * Backs a dialog whose title is built from a localized template with the application name filled
 * in. Its description, note and OK caption are set by the creator, and it can open a configured
 * website. Enable and Cancel close the dialog by broadcasting a CloseViewRequest that carries true
 * or false as the dialog result.
 */
using VELNORA.ComponentModel;
using VELNORA.Desktop.Resources.Localization;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Diagnostics;
using Topics.Radical.Windows.Presentation;
using Topics.Radical.Windows.Presentation.Messaging;
using System;
using System.Diagnostics;

namespace VELNORA.Desktop.Presentation
{
	/// <summary>
	/// Handles UpdateCompletedView operations.
	/// </summary>
	public class UpdateCompletedViewModel : AbstractViewModel
	{
		private static readonly TraceSource logger = Tracing.GetDefaultSource();

		/// <summary>
		/// Static reference to the localized strings.
		/// </summary>
        private static readonly VELNORA.Desktop.Resources.Localization.Settings _localization = new VELNORA.Desktop.Resources.Localization.Settings();


		private readonly IMessageBroker broker;
		private readonly IApplicationConfiguration configuration;

		/// <summary>
		/// Initializes a new instance of the <see cref="UpdateCompletedViewModel" /> class.
		/// </summary>
		public UpdateCompletedViewModel(IMessageBroker broker, IApplicationConfiguration configuration)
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
			// Replaces each "{applicationName}" placeholder in the localized template with the
			// configured name; for example, a template "Quit {applicationName}?" with the name
			// "App" yields "Quit App?".
			get { return ShutdownConfirmation.WindowTitle.Replace("{applicationName}", Properties.Settings.Default.ApplicationName); }
		}

        /// <summary>
        /// Gets the localized string of this window.
        /// </summary>
        public VELNORA.Desktop.Resources.Localization.Settings LocalizationSettings
        {
            get { return _localization; }
        }

        private string _description;
        public string Description
        {
            get
            {
                // Null and empty both read as "", so bindings always get a string even when the
                // creator never set one.
                if (String.IsNullOrEmpty(_description)) return "";
                return _description;
            }
            set
            {
                _description = value;
            }
        }

        private string _note;
        public string Note
        {
            get
            {
                if (String.IsNullOrEmpty(_note)) return "";
                return _note;
            }
            set
            {
                _note = value;
            }
        }

        private string _okbutton;
        public string OkButtonText
        {
            get
            {
                // There is no localized fallback, so an OK caption that was never set shows as an
                // empty string.
                if (String.IsNullOrEmpty(_okbutton)) return "";
                return _okbutton;
            }
            set
            {
                _okbutton = value;
            }
        }

        public void OpenCloudNameWebSite()
        {
            // Opens the configured URI with the shell's default handler through Process.Start and
            // leaves the dialog open.
            Process.Start(Properties.Settings.Default.GoToWebsiteUri);
        }

        public void Enable()
        {
            logger.Debug("[Enable] button pressed, input)");

            broker.Broadcast(this, new CloseViewRequest(this) { DialogResult = true });
        }

        public void Cancel()
        {
            broker.Broadcast(this, new CloseViewRequest(this) { DialogResult = false });
        }

        #endregion
	}
}
