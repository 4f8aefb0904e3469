/*
 * Backs a dialog that shows caller-supplied text with an OK button, an optional Cancel button and
 * an action that opens a configured website. The text properties are plain fields that whoever
 * creates the view model fills in. Their getters turn null into an empty string, except
 * CancelButtonText, which falls back to a localized default. Enable and Cancel close the dialog
 * the same way, by broadcasting a CloseViewRequest through the broker, and differ only in the
 * DialogResult they carry, true or false.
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
	/// Handles OfflineMessageView operations.
	/// </summary>
	public class OfflineMessageViewModel : AbstractViewModel
	{
		private static readonly TraceSource logger = Tracing.GetDefaultSource();

		/// <summary>
		/// Static reference to the localized strings.
		/// </summary>
        private static readonly VELNORA.Desktop.Resources.Localization.Settings _localization = new VELNORA.Desktop.Resources.Localization.Settings();


		private readonly IMessageBroker broker;
		private readonly IApplicationConfiguration configuration;

		/// <summary>
		/// Initializes a new instance of the <see cref="OfflineMessageViewModel" /> class.
		/// </summary>
		public OfflineMessageViewModel(IMessageBroker broker, IApplicationConfiguration configuration)
		{
			this.broker = broker;
			this.configuration = configuration;
		}

		#region Properties

		/// <summary>
		/// Gets the title of the message box window.
		/// </summary>
		public string WindowTitle
		{ get; set; }

        /// <summary>
        /// Gets the localized string of this window.
        /// </summary>
        public VELNORA.Desktop.Resources.Localization.Settings LocalizationSettings
        {
            // Returns the one static instance, so every dialog of this type binds to the same
            // localized strings object.
            get { return _localization; }
        }

        #region Text

        private string _description;
        public string Description
        {
            get
            {
                // Null and empty both read as "", so bindings always receive a string even when
                // the creator never set one.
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
                if (String.IsNullOrEmpty(_okbutton)) return "";
                return _okbutton;
            }
            set
            {
                _okbutton = value;
            }
        }

        private string _cancelbuttontext;
        public string CancelButtonText
        {
            get
            {
                // An unset or empty value falls back to the localized Cancel caption, unlike the
                // other text properties, which fall back to an empty string.
                if (String.IsNullOrEmpty(_cancelbuttontext)) return VELNORA.Desktop.Resources.Localization.Settings.CancelButtonText;
                return _cancelbuttontext;
            }
            set
            {
                _cancelbuttontext = value;
            }
        }

        private bool _cancelbutton;
        public bool HasCancelButton
        {
            get
            {
                // Starts as false, the default for a bool field, so the creator must set it to
                // offer the Cancel choice.
                return _cancelbutton;
            }
            set
            {
                _cancelbutton = value;
            }
        }

        #endregion

        public void OpenCloudNameWebSite()
        {
            // Hands the configured URI to Process.Start, which opens it with the shell's default
            // handler; the dialog stays open.
            Process.Start(Properties.Settings.Default.GoToWebsiteUri);
        }

        public void Enable()
        {
            logger.Debug("[Enable] button pressed, input)");

            // A true DialogResult marks the confirm path; Cancel sends the same request with
            // false.
            broker.Broadcast(this, new CloseViewRequest(this) { DialogResult = true });
        }

        public void Cancel()
        {
            broker.Broadcast(this, new CloseViewRequest(this) { DialogResult = false });
        }

        #endregion
	}
}
