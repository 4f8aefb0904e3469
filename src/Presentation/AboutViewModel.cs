/*
 * Supplies the About window with fixed read-only values for its title, the program name and the
 * assembly version. It closes the window by broadcasting a request on the message broker instead
 * of touching the view.
 */
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Windows.Presentation;
using Topics.Radical.Windows.Presentation.Messaging;
using VELNORA.Desktop.Resources.Localization;

namespace VELNORA.Desktop.Presentation
{
    /// <summary>
    /// The About window: the program's name and version.
    /// </summary>
    class AboutViewModel : AbstractViewModel
    {
        private readonly IMessageBroker broker;

        public AboutViewModel(IMessageBroker broker)
        {
            this.broker = broker;
        }

        public string WindowTitle
        {
            get { return NotificationIcon.AboutLabel; }
        }

        public string ApplicationName
        {
            get { return Properties.Settings.Default.ApplicationName; }
        }

        public string Version
        {
            // Reads the version of the assembly holding this class; ToString gives all four parts,
            // e.g. 1.2.0.0.
            get { return typeof(AboutViewModel).Assembly.GetName().Version.ToString(); }
        }

        public void Close()
        {
            // The request carries this view model, so its handler can find the matching window.
            this.broker.Broadcast(this, new CloseViewRequest(this));
        }
    }
}
