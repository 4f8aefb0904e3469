using System.Linq;
using System.Windows;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Messaging;
using Topics.Radical.Windows.Presentation.ComponentModel;
using VELNORA.ComponentModel;
using VELNORA.Desktop.Presentation;

namespace VELNORA.Desktop.Messaging.Handlers
{
    /// <summary>
    /// Keeps a single settings window. While a sync runs, the user is first asked whether to stop
    /// it; on yes the settings open once the sync has been cancelled.
    /// </summary>
    class ShowSettingsCommandHandler : AbstractMessageHandler<ShowSettingsCommand>, INeedSafeSubscription
    {
        private readonly IViewResolver resolver;
        private readonly ISyncService syncService;

        public ShowSettingsCommandHandler(IViewResolver resolver, ISyncService syncService)
        {
            this.resolver = resolver;
            this.syncService = syncService;
        }

        public override void Handle(object sender, ShowSettingsCommand message)
        {
            var view = Application.Current.Windows.OfType<SettingsView>().SingleOrDefault();
            if (view != null)
            {
                view.Activate();

                if (view.WindowState == WindowState.Minimized)
                {
                    view.WindowState = WindowState.Normal;
                }

                return;
            }

            if (this.syncService.IsSyncProcessRunning)
            {
                var answer = MessageBox.Show(Resources.Localization.Settings.CancelRefreshToSetSettingsConfirm,
                    Properties.Settings.Default.ApplicationName, MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (answer == MessageBoxResult.Yes)
                {
                    // Closes itself once the running sync has stopped.
                    this.resolver.GetView<CancelRefreshProgressView>().ShowDialog();
                }
            }

            this.resolver.GetView<SettingsView>().Show();
        }
    }
}
