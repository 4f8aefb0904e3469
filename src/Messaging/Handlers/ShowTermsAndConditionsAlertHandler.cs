/*
 * Shows the terms and conditions view modally, owned by the main window when possible, and reports
 * the answer. Acceptance sends TACAnswer(true) to answerSetCallback, so that callback never
 * receives a refusal; closing any other way calls answerSetCancelledCallback when it is set.
 */
using Hardcodet.Wpf.TaskbarNotification;
using VELNORA.Desktop.Presentation;
using VELNORA.Desktop.Properties;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Messaging;
using Topics.Radical.Windows.Presentation.ComponentModel;
using System.Windows;
using System;

namespace VELNORA.Desktop.Messaging.Handlers
{
    class ShowTermsAndConditionsAlertHandler :
          AbstractMessageHandler<ShowTermsAndConditionsAlert>, INeedSafeSubscription
    {
        private readonly IConventionsHandler conventions;
        private readonly IViewResolver viewResolver;

        public ShowTermsAndConditionsAlertHandler(IViewResolver viewResolver, IConventionsHandler conventions)
        {
            this.viewResolver = viewResolver;
            this.conventions = conventions;
        }

        public override void Handle(object sender, ShowTermsAndConditionsAlert message)
        {
            var view = this.viewResolver.GetView<TermsAndConditionsView>();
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
            // A DialogResult of null or false both count as not accepted.
            if (view.DialogResult != null && view.DialogResult.Value)
            {
                message.answerSetCallback(new TACAnswer(true));
            }
            else
            {
                if (message.answerSetCancelledCallback != null)
                {
                    message.answerSetCancelledCallback();
                }
            }
        }
    }
}
