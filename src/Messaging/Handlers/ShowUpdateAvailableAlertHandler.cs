/*
 * Shows the update-available view as a modal dialog, owned by the main window when there is one
 * other than the view, and ignores how it is closed. Exceptions while setting the owner are
 * swallowed so the dialog still opens.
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
    class ShowUpdateAvailableAlertHandler : 
        AbstractMessageHandler<ShowUpdateAvailableAlert>, INeedSafeSubscription
    {
        private readonly IConventionsHandler conventions;
        private readonly IViewResolver viewResolver;

        public ShowUpdateAvailableAlertHandler(IViewResolver viewResolver, IConventionsHandler conventions)
        {
            this.viewResolver = viewResolver;
            this.conventions = conventions;
        }

        public override void Handle(object sender, ShowUpdateAvailableAlert message)
        {
            var view = this.viewResolver.GetView<UpdateAvailableView>();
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

            // Blocks until closed; the result is not used.
            view.ShowDialog();
        }
    }
}
