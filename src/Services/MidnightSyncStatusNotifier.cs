namespace VELNORA.Desktop.Services {
    using System;
    using System.Windows.Threading;
    using Topics.Radical.ComponentModel.Messaging;
    using Topics.Radical.Windows.Presentation.Boot;
    using VELNORA.Desktop.Messaging;

    /// <summary>
    /// Broadcasts UpdateSyncStatus just after each local midnight, so the "today" / "yesterday" of
    /// the last update shown by the tray follows the date.
    /// </summary>
    class MidnightSyncStatusNotifier : IExpectBootCallback, IExpectShutdownCallback {
        private readonly IMessageBroker broker;
        private readonly DispatcherTimer timer;

        public MidnightSyncStatusNotifier(IMessageBroker broker) {
            this.broker = broker;
            // Created on the thread that boots the program, so the ticks (and the broadcast) run
            // on that thread's dispatcher.
            this.timer = new DispatcherTimer();
            this.timer.Tick += (s, e) => {
                this.timer.Interval = TimeToNextMidnight(DateTime.Now);
                this.broker.Broadcast(this, new UpdateSyncStatus());
            };
        }

        public void OnBootCompleted() {
            this.timer.Interval = TimeToNextMidnight(DateTime.Now);
            this.timer.Start();
        }

        public void OnShutdown(ApplicationShutdownReason reason) {
            this.timer.Stop();
        }

        /// <summary>
        /// One second past the coming midnight, so the tick never lands on the old day.
        /// </summary>
        private static TimeSpan TimeToNextMidnight(DateTime now) {
            return now.Date.AddDays(1).AddSeconds(1) - now;
        }
    }
}
