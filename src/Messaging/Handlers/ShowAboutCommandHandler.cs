/*
 * Handles ShowAboutCommand by searching the application's open windows for an AboutView, and
 * resolves a new view only when none is found.
 */
using System.Linq;
using System.Windows;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Messaging;
using Topics.Radical.Windows.Presentation.ComponentModel;
using VELNORA.Desktop.Presentation;

namespace VELNORA.Desktop.Messaging.Handlers
{
    /// <summary>
    /// Shows the About window, bringing the open one forward instead of opening a second.
    /// </summary>
    class ShowAboutCommandHandler : AbstractMessageHandler<ShowAboutCommand>, INeedSafeSubscription
    {
        private readonly IViewResolver resolver;

        public ShowAboutCommandHandler(IViewResolver resolver)
        {
            this.resolver = resolver;
        }

        public override void Handle(object sender, ShowAboutCommand message)
        {
            // SingleOrDefault throws InvalidOperationException if more than one AboutView is open.
            // This handler creates one only when none is found.
            var view = Application.Current.Windows.OfType<AboutView>().SingleOrDefault();
            if (view != null)
            {
                view.Activate();
            }
            else
            {
                // Show is modeless, so Handle returns without waiting for the window to close.
                this.resolver.GetView<AboutView>().Show();
            }
        }
    }
}
