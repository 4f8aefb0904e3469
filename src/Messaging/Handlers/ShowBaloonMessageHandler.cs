using System.Windows;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Messaging;

namespace VELNORA.Desktop.Messaging.Handlers
{
    /// <summary>
    /// Shows the balloon on the tray icon; clicking it runs the message's Callback.
    /// </summary>
    class ShowBaloonMessageHandler : AbstractMessageHandler<ShowBaloonMessage>, INeedSafeSubscription
    {
        public override void Handle(object sender, ShowBaloonMessage message)
        {
            var trayIcon = ((App)Application.Current).TrayIcon;
            trayIcon.ShowBalloon(message.MessageTitle, message.MessageText, message.Icon, message.Callback);
        }
    }
}
