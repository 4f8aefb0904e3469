/*
 * Shows the update-completed view modally and routes the user's answer to the message's callbacks.
 * The owner is the main window when available, and failures to set it are logged at debug level.
 * The message's texts are copied into the view model before showing, and any exception from the
 * dialog or either callback is logged and swallowed.
 */
using System;
using System.Diagnostics;
using System.Windows;
using VELNORA.Desktop.Presentation;
using VELNORA.Desktop.Properties;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Diagnostics;
using Topics.Radical.Messaging;
using Topics.Radical.Windows.Presentation.ComponentModel;
namespace VELNORA.Desktop.Messaging.Handlers
{
    class ShowUpdateCompletedAlertHandler :
          AbstractMessageHandler<ShowUpdateCompletedAlert>, INeedSafeSubscription
    {
        private readonly IConventionsHandler conventions;
        private readonly IViewResolver viewResolver;

        public ShowUpdateCompletedAlertHandler(IViewResolver viewResolver, IConventionsHandler conventions)
        {
            this.viewResolver = viewResolver;
            this.conventions = conventions;
        }

        private static readonly TraceSource logger = Tracing.GetDefaultSource();

        public override void Handle(object sender, ShowUpdateCompletedAlert message)
        {
            var view = this.viewResolver.GetView<UpdateCompletedView>();
            try
            {
                var owner = Application.Current.MainWindow;
                if (owner != null && owner != view)
                {
                    view.Owner = owner;
                    view.ShowInTaskbar = false;
                }
            }
            catch (Exception e)
            {
                logger.Debug("Exception setting the owner: {0}", e.Message);
            }

            // The view's DataContext must be an UpdateCompletedViewModel; the cast throws
            // otherwise, outside any try block.
            var model = (UpdateCompletedViewModel)view.DataContext;
            model.Description = message.Description;
            model.Note = message.Note;
            model.OkButtonText = message.OkButtonText;
            

            try
            {
                var dialogResult = view.ShowDialog();
                // Only an explicit true calls answerSetCallback, which has no null check; false or
                // null goes to answerSetCancelledCallback when set.
                if (dialogResult.HasValue && dialogResult.Value)
                {
                    message.answerSetCallback();
                }
                else
                {
                    if (message.answerSetCancelledCallback != null)
                    {
                        message.answerSetCancelledCallback();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Debug("Exception getting the result of the show dialog: {0}", e.Message);
            }
        }
    }
}
