/*
 * Shows each error text in a modal box with an OK button and error icon, titled with the
 * configured application name.
 */
using VELNORA.Desktop.Properties;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Messaging;
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows;

namespace VELNORA.Desktop.Messaging.Handlers 
{
    class ShowErrorMessageHandler : AbstractMessageHandler<ShowErrorMessage>, INeedSafeSubscription
    {
        public override void Handle(object sender, ShowErrorMessage message)
        {
            MessageBox.Show(message.MessageText, Settings.Default.ApplicationName,
                     MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
