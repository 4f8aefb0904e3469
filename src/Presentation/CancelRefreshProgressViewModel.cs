/*
 * Shows a progress window that stops any running sync before it lets itself close. When the view
 * appears, OnViewShown cancels the sync on a worker task. It then returns to the UI thread, clears
 * cancelClose and broadcasts a close request. Until then, OnViewClosing refuses every attempt to
 * close.
 */
using System.ComponentModel;
using Topics.Radical.Windows.Presentation;
using VELNORA.ComponentModel;
using Topics.Radical.ComponentModel.Messaging;
using System.Threading.Tasks;
using Topics.Radical.Windows.Presentation.Messaging;
using Topics.Radical.Windows.Presentation.ComponentModel;
using VELNORA.Desktop.Resources.Localization;

namespace VELNORA.Desktop.Presentation
{
    internal class CancelRefreshProgressViewModel : AbstractViewModel, IExpectViewClosingCallback, IExpectViewShownCallback
    {
        private static readonly VELNORA.Desktop.Resources.Localization.Settings _localization = new VELNORA.Desktop.Resources.Localization.Settings();

        private readonly ISyncService syncService;
        private readonly IPushNotificationService pushService;
        private readonly IMessageBroker broker;

        public CancelRefreshProgressViewModel(ISyncService syncService, IPushNotificationService pushService, IMessageBroker broker)
        {
            this.syncService = syncService;
            this.pushService = pushService;
            this.broker = broker;
        }

        public string WindowTitle
        {
            get { return VELNORA.Desktop.Properties.Settings.Default.ApplicationName; }
        }

        public VELNORA.Desktop.Resources.Localization.Settings Localization
        {
            get
            {
                return CancelRefreshProgressViewModel._localization;
            }
        }

        /// <summary>
        /// Starts true so every close attempt, the user's included, is refused until the sync
        /// cancellation has finished.
        /// </summary>
        bool cancelClose = true;
        public void OnViewShown()
        {
            // Captured here, on the UI thread that raised OnViewShown, so the continuation that
            // sets the flag and broadcasts runs back on that thread.
            var uiScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            Task.Factory
                .StartNew(() => 
                { 
                    if (syncService.IsSyncProcessRunning) 
                    { 
                        // Blocks the worker thread until the cancellation completes, so the
                        // continuation runs only after the sync has stopped.
                        syncService.CancelPendingSyncProcess().Wait();
                    }
                })
                .ContinueWith(t => 
                {
                    // Cleared before broadcasting, because the close request leads to
                    // OnViewClosing, which would otherwise cancel it; with no continuation
                    // options, this also runs if the worker task faulted.
                    cancelClose = false;
                    broker.Broadcast(this, new CloseViewRequest(this));
                }, uiScheduler);
        }

        public void OnViewClosing(CancelEventArgs e)
        {
            e.Cancel = cancelClose;
        }
    }
}
