/*
 * Checks the network status service. Its asynchronous availability must equal
 * NetworkInterface.GetIsNetworkAvailable, and availability changes raised by reflection must
 * become broker messages only between OnBootCompleted and OnShutdown.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using Topics.Radical.Windows.Presentation.Boot;
using VELNORA.ComponentModel;
using VELNORA.Messaging;
using Xunit;

namespace VELNORA.Tests.Jobs
{
    public class NetworkStatusTests
    {
        // Availability asked asynchronously; OS availability changes broadcast after boot, not after shutdown.
        [Fact]
        public async Task Availability_changes_are_broadcast_after_boot_and_not_after_shutdown()
        {
            using (var program = new ProgramContext())
            {
                var service = program.Container.Resolve<INetworkStatusService>();
                Assert.Equal(NetworkInterface.GetIsNetworkAvailable(), await service.IsNetworkAvailableAsync());
                var up = program.Record<NetworkAvailableMessage>();
                var down = program.Record<NetworkUnavailableMessage>();

                // Raised before boot, this change is not broadcast.
                RaiseAvailabilityChanged(true);
                program.Container.ResolveAll<IExpectBootCallback>().Single(c => ReferenceEquals(c, service)).OnBootCompleted();
                // False, true and true after boot give one unavailable and two available messages,
                // so a repeated value is broadcast again.
                RaiseAvailabilityChanged(false);
                RaiseAvailabilityChanged(true);
                RaiseAvailabilityChanged(true);
                program.Container.ResolveAll<IExpectShutdownCallback>().Single(c => ReferenceEquals(c, service)).OnShutdown(ApplicationShutdownReason.UserRequest);
                // After shutdown the change is not broadcast, so the counts stay 2 and 1.
                RaiseAvailabilityChanged(false);

                Assert.Equal(2, up.Count);
                Assert.Single(down);
            }
        }

        /// <summary>
        /// Raises NetworkChange.NetworkAvailabilityChanged as Mono does on an OS change (its LinuxNetworkChange keeps the handlers).
        /// </summary>
        private static void RaiseAvailabilityChanged(bool available)
        {
            // When the static field is null, there are no handlers and nothing is raised.
            var change = typeof(NetworkChange).GetField("networkChange", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var handlers = change == null ? null : (Delegate)change.GetType().GetField("AvailabilityChanged", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(change);
            // The event args have a non-public constructor, so they are built through Activator
            // with NonPublic.
            var args = Activator.CreateInstance(typeof(NetworkAvailabilityEventArgs), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { available }, null);
            foreach (var handler in handlers == null ? new Delegate[0] : handlers.GetInvocationList())
            {
                try
                {
                    // A handler's exception reaches here wrapped in TargetInvocationException and
                    // is caught for each handler, so the remaining handlers still run.
                    handler.DynamicInvoke(null, args);
                }
                catch (TargetInvocationException)
                {
                    // handlers left by other tests' programs
                }
            }
        }
    }
}
