/*
 * Shows the offline alert as a modal dialog built from the message's texts and reports how it
 * closed. The view model is filled while the view is resolved, and the owner is the window hosting
 * the message's sender.
 */
using Hardcodet.Wpf.TaskbarNotification;
using VELNORA.Desktop.Presentation;
using VELNORA.Desktop.Properties;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Messaging;
using Topics.Radical.Validation;
using Topics.Radical.Windows.Presentation.ComponentModel;
using System.Windows;


namespace VELNORA.Desktop.Messaging.Handlers
{
    class ShowOfflineFolderAlertHandler : AbstractMessageHandler<ShowOfflineFolderAlert>, INeedSafeSubscription
    {

        private readonly IConventionsHandler conventions;
        private readonly IViewResolver viewResolver;

        public ShowOfflineFolderAlertHandler(IViewResolver viewResolver, IConventionsHandler conventions)
        {
            this.viewResolver = viewResolver;
            this.conventions = conventions;
        }

        public override void Handle(object sender, ShowOfflineFolderAlert message)
        {
            var view = this.viewResolver.GetView<OfflineMessageView, OfflineMessageViewModel>((vm) =>
            {
                vm.WindowTitle = message.WindowTitle;
                vm.Description = message.Description;
                vm.Note = message.Note;
                vm.OkButtonText = message.OkButtonText;
                vm.HasCancelButton = message.HasCancelButton;
                vm.CancelButtonText = message.CancelButtonText;
            });

            var owner = conventions.FindHostingWindowOf(sender);

            view.Owner = owner;
            view.ShowInTaskbar = false;
            view.ShowDialog();


            // Passed unchanged, so the callback sees null when the dialog closed without a result;
            // the message's default callback ignores it.
            message.ResultCallback(view.DialogResult);
        }
    }
}
