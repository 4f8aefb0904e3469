/*
 * Supplies the quit confirmation dialog's texts and closes the dialog through the message broker.
 * The title, intro, bullet and question texts pass through Fill, which puts in the application and
 * cloud names from the settings. The button labels are used as the resources give them. Ok and
 * Cancel each broadcast a CloseViewRequest for this view model.
 */
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Windows.Presentation;
using Topics.Radical.Windows.Presentation.Messaging;
using VELNORA.Desktop.Resources.Localization;

namespace VELNORA.Desktop.Presentation
{
    /// <summary>
    /// Asks whether to quit: Ok closes the dialog with true, Cancel with false.
    /// </summary>
    class ShutdownConfirmationViewModel : AbstractViewModel
    {
        private readonly IMessageBroker broker;

        public ShutdownConfirmationViewModel(IMessageBroker broker)
        {
            this.broker = broker;
        }

        public string WindowTitle { get { return Fill(ShutdownConfirmation.WindowTitle); } }

        public string IntroText { get { return Fill(ShutdownConfirmation.IntroText); } }

        public string Bullet001 { get { return Fill(ShutdownConfirmation.Bullet001); } }

        public string Bullet002 { get { return Fill(ShutdownConfirmation.Bullet002); } }

        public string Bullet003 { get { return Fill(ShutdownConfirmation.Bullet003); } }

        public string QuitQuestion { get { return Fill(ShutdownConfirmation.QuitQuestion); } }

        public string OkButtonText { get { return ShutdownConfirmation.OkButtonText; } }

        public string CancelButtonText { get { return ShutdownConfirmation.CancelButtonText; } }

        public void Ok()
        {
            this.broker.Broadcast(this, new CloseViewRequest(this) { DialogResult = true });
        }

        public void Cancel()
        {
            this.broker.Broadcast(this, new CloseViewRequest(this) { DialogResult = false });
        }

        /// <summary>
        /// Each placeholder is replaced everywhere it occurs, so "{cloudName} and {cloudName}" with
        /// CloudName "C" gives "C and C". Text without either placeholder comes back unchanged.
        /// </summary>
        private static string Fill(string text)
        {
            return text.Replace("{applicationName}", Properties.Settings.Default.ApplicationName)
                .Replace("{cloudName}", Properties.Settings.Default.CloudName);
        }
    }
}
