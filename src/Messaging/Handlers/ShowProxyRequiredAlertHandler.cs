/*
 * Asks for proxy credentials through the proxy settings view, shown modally over the main window
 * when there is one. On an accepted dialog the credentials are read back from the application
 * configuration, not from the view, and handed to CredentialsSetCallback; any other outcome calls
 * CredentialsCancelledCallback if one was set.
 */
using Hardcodet.Wpf.TaskbarNotification;
using VELNORA.Desktop.Presentation;
using VELNORA.Desktop.Properties;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Messaging;
using Topics.Radical.Windows.Presentation.ComponentModel;
using System.Windows;
using System;
using VELNORA.ComponentModel;

namespace VELNORA.Desktop.Messaging.Handlers
{
    class ShowProxyRequiredAlertHandler :
          AbstractMessageHandler<ShowProxyRequiredAlert>, INeedSafeSubscription
    {
        private readonly IConventionsHandler conventions;
        private readonly IViewResolver viewResolver;
        private readonly IApplicationConfiguration _configuration;

        public ShowProxyRequiredAlertHandler(IViewResolver viewResolver, 
                                             IConventionsHandler conventions,
                                             IApplicationConfiguration configuration)
        {
            this.viewResolver = viewResolver;
            this.conventions = conventions;
            _configuration = configuration;
        }

        public override void Handle(object sender, ShowProxyRequiredAlert message)
        {
            var view = this.viewResolver.GetView<SettingsProxyView>();
            // Any exception while choosing the owner is ignored and the dialog is still shown.
            try
            {
                var owner = Application.Current.MainWindow;
                if (owner != null && owner != view)
                {
                    view.Owner = owner;
                    view.ShowInTaskbar = false;
                }
            }
            catch (Exception)
            {

            }

            view.ShowDialog();
            var dialogResult = view.DialogResult;
            if (dialogResult != null && view.DialogResult.Value)
            {
                // CredentialsSetCallback is invoked without a null check, so it must be supplied.
                message.CredentialsSetCallback(new ProxyCredentials(_configuration.UsernameProxy,
                                                                    _configuration.PasswordProxy));
            }
            else
            {
                if (message.CredentialsCancelledCallback != null)
                {
                    message.CredentialsCancelledCallback();
                }
            }
        }
    }
}
