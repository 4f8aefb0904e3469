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
	/// Handles UpdateAvailableView operations.
	/// </summary>
	public class UpdateAvailableViewModel : AbstractViewModel
	{
		private static readonly TraceSource logger = Tracing.GetDefaultSource();

		/// <summary>
		/// Static reference to the localized strings.
		/// </summary>
        private static readonly VELNORA.Desktop.Resources.Localization.Settings _localization = new VELNORA.Desktop.Resources.Localization.Settings();


		private readonly IMessageBroker broker;
		private readonly IApplicationConfiguration configuration;

		/// <summary>
		/// Initializes a new instance of the <see cref="UpdateAvailableViewModel" /> class.
		/// </summary>
		public UpdateAvailableViewModel(IMessageBroker broker, IApplicationConfiguration configuration)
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

        public string UpdateAvailable
        {
            get { return VELNORA.Desktop.Resources.Localization.Settings.UpdateAvailableMessage; } 
        }

        public void Download()
        {
            logger.Debug("[Download] button pressed, input)");

            // Hands the configured URI to the shell, which opens its registered handler. If Start
            // throws, the dialog is not closed.
            Process.Start(Properties.Settings.Default.DownloadUpdateUri);

            // DialogResult true tells the opener the download was chosen; Cancel sends false.
            broker.Broadcast(this, new CloseViewRequest(this) { DialogResult = true });
        }

        public void Cancel()
        {
            broker.Broadcast(this, new CloseViewRequest(this) { DialogResult = false });
        }

        #endregion
	}
}
