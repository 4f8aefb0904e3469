/*
 * Keeps a single history window: if one is already open it is brought forward and restored from
 * minimized, otherwise a new one is resolved and shown without blocking.
 */
using System.Windows;
using VELNORA.Desktop.Presentation;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Messaging;
using Topics.Radical.Windows.Presentation.ComponentModel;
using System.Linq;


namespace VELNORA.Desktop.Messaging.Handlers 
{
    class ShowHistoryCommandHandler : AbstractMessageHandler<ShowHistoryCommand>, INeedSafeSubscription
    {
        readonly IViewResolver resolver;

        public ShowHistoryCommandHandler(IViewResolver resolver)
        {
            this.resolver = resolver;
        }

        public override void Handle(object sender, ShowHistoryCommand message)
        {

            // SingleOrDefault expects at most one open HistoryView; a second one would make it
            // throw.
            var view = Application.Current.Windows.OfType<HistoryView>().SingleOrDefault();
            if (view != null)
            {
                view.Activate();

                if (view.WindowState == WindowState.Minimized)
                {
                    view.WindowState = WindowState.Normal;
                }
            }
            else
            {
                resolver
                    .GetView<HistoryView>()
                    .Show();
            }             
        }
    }
}
