/*
 * Turns system changes in network availability into broker messages for the rest of the
 * application. The handler is built once in the constructor and kept in a field, so the same
 * delegate instance is attached when boot completes and detached at shutdown.
 * IsNetworkAvailableAsync answers a one-off query on a task instead.
 */
namespace VELNORA.Desktop.Services {
    using System.Net.NetworkInformation;
    using System.Threading.Tasks;
    using VELNORA.Desktop.ComponentModel;
    using System.ComponentModel.Composition;
    using Topics.Radical.ComponentModel.Messaging;
    using Topics.Radical.Windows.Presentation.Boot;
    using VELNORA.Messaging;
    using VELNORA.ComponentModel;

    /// <summary>
    /// Defines the Network Status Monitor services context.
    /// </summary>
    class NetworkStatusService : IExpectBootCallback, IExpectShutdownCallback, INetworkStatusService {
        private readonly NetworkAvailabilityChangedEventHandler onNetworkAvailabilityChanged;
        private readonly IMessageBroker broker;

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkStatusService"/> class.
        /// </summary>
        public NetworkStatusService(IMessageBroker broker) {
            this.broker = broker;
            // Either NetworkAvailableMessage or NetworkUnavailableMessage is broadcast, with this
            // service as the sender, depending on the IsAvailable flag of the event.
            this.onNetworkAvailabilityChanged = (s, e) => {
                if (e.IsAvailable) {
                    this.broker.Broadcast(this, new NetworkAvailableMessage());
                }
                else {
                    this.broker.Broadcast(this, new NetworkUnavailableMessage());
                }
            };
        }

        public void OnBootCompleted() {
            NetworkChange.NetworkAvailabilityChanged += this.onNetworkAvailabilityChanged;
        }

        public void OnShutdown(ApplicationShutdownReason reason) {
            // Removing the same delegate instance that was added is what detaches it from the
            // static event.
            NetworkChange.NetworkAvailabilityChanged -= this.onNetworkAvailabilityChanged;
        }

      
        /// <summary>
        /// Determines whether the network is available.
        /// </summary>
        /// <returns></returns>
        public Task<bool> IsNetworkAvailableAsync() {
            // The check runs on a task so callers can await it instead of blocking.
            return Task.Factory.StartNew(() => NetworkInterface.GetIsNetworkAvailable());
        }
    }
}
