/*
 * Runs the login web view as a modal dialog and reports the outcome through the message's
 * callback. The view is owned by the main window when there is one other than the view itself, and
 * failures while setting the owner are ignored. After the dialog closes, the code, tokens and user
 * name are read from the view's data context and passed on with a success flag.
 */
using Hardcodet.Wpf.TaskbarNotification;
using VELNORA.Desktop.Presentation;
using VELNORA.Desktop.Properties;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Diagnostics;
using Topics.Radical.Messaging;
using Topics.Radical.Windows.Presentation.ComponentModel;
using System.Windows;
using System;

namespace VELNORA.Desktop.Messaging.Handlers
{
    class ShowLoginOAuth2WebViewHandler :
          AbstractMessageHandler<ShowLoginOAuth2WebView>, INeedSafeSubscription
    {
        private readonly IConventionsHandler conventions;
        private readonly IViewResolver viewResolver;

        public ShowLoginOAuth2WebViewHandler(IViewResolver viewResolver, IConventionsHandler conventions)
        {
            this.viewResolver = viewResolver;
            this.conventions = conventions;
        }

        public override void Handle(object sender, ShowLoginOAuth2WebView message)
        {
            var view = this.viewResolver.GetView<LoginOAuth2WebView>();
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

            var vm = this.conventions.GetViewDataContext(view, this.conventions.DefaultViewDataContextSearchBehavior) as LoginOAuth2WebViewModel;
            
            

            view.ShowDialog();
            // An unset DialogResult counts as failure; the callback runs in both cases.
            var dialogResult = view.DialogResult != null && view.DialogResult.Value;
            message.LoginCompletedCallback(new OAuth2Results(dialogResult, vm.AuthCode,
                vm.AccessToken, vm.RefreshToken, vm.Username));
        }
    }
}
