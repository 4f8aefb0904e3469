using System;
using System.Windows.Threading;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Messaging;
using Topics.Radical.Windows.Presentation.Boot;
using Topics.Radical.Windows.Presentation.ComponentModel;
using Topics.Radical.Windows.Presentation.Messaging;
using VELNORA.Desktop.Presentation;

namespace VELNORA.Desktop.Messaging.Handlers
{
    /// <summary>
    /// Asks for confirmation before the program exits: OK broadcasts ApplicationShutdown (the
    /// program then ends), anything else broadcasts ApplicationShutdownCanceled.
    /// </summary>
    class ApplicationShutdownRequestHandler : AbstractMessageHandler<ApplicationShutdownRequest>, INeedSafeSubscription
    {
        private readonly IViewResolver resolver;
        private readonly IMessageBroker broker;

        public ApplicationShutdownRequestHandler(IViewResolver resolver, IMessageBroker broker)
        {
            this.resolver = resolver;
            this.broker = broker;
        }

        public override void Handle(object sender, ApplicationShutdownRequest message)
        {
            // Asked once the broadcast has returned, so the sender's own steps (the tray hides its
            // icon) come before the answer's messages.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(this.Confirm));
        }

        private void Confirm()
        {
            var view = this.resolver.GetView<ShutdownConfirmationView>();
            var confirmed = view.ShowDialog();

            if (confirmed == true)
            {
                this.broker.Broadcast(this, new ApplicationShutdown(ApplicationShutdownReason.UserRequest));
            }
            else
            {
                this.broker.Broadcast(this, new ApplicationShutdownCanceled());
            }
        }
    }
}
