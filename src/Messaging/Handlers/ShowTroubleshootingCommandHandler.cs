/*
 * Opens the troubleshooting view as a modal dialog owned by the window hosting the message's
 * OwnerViewModel.
 */
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Messaging;
using Topics.Radical.Windows.Presentation.ComponentModel;
using VELNORA.Desktop.Presentation;
using System.Windows;

namespace VELNORA.Desktop.Messaging.Handlers 
{
    class ShowTroubleshootingCommandHandler : AbstractMessageHandler<ShowTroubleshootingCommand>, INeedSafeSubscription
    {

        readonly IViewResolver resolver;
        readonly IConventionsHandler conventions;
        
        public ShowTroubleshootingCommandHandler(IViewResolver resolver,
            IConventionsHandler conventions)
        {
            this.resolver = resolver;
            this.conventions = conventions;
        }

        public override void Handle(object sender, ShowTroubleshootingCommand message)
        {
            // The owner comes from the message, not the sender, and no exception around the owner
            // assignment is caught here.
            var owner = conventions.FindHostingWindowOf(message.OwnerViewModel);

            var view = resolver.GetView<TroubleshootingView>();
            view.Owner = owner;

            view.ShowDialog();   
        }
    }
}
