using System.Linq;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Windows.Presentation.Boot;
using Topics.Radical.Windows.Presentation.Messaging;
using VELNORA.Desktop.Messaging;
using VELNORA.Desktop.Messaging.Handlers;
using VELNORA.Desktop.Presentation;
using Xunit;

namespace VELNORA.Tests.Jobs
{
    public class TrayMenuTests
    {
        // About and Exit go out as messages; the confirmation's answer (as the start's handler relays it) shows or ends the tray.
        [Fact]
        public void About_and_exit_are_asked_for_and_the_exit_answer_shows_or_ends_the_tray()
        {
            using (var program = new ProgramContext())
            {
                Assert.Contains(typeof(ShowAboutCommand), DialogTests.HandledMessages(program));
                Assert.Contains(typeof(ApplicationShutdownRequest), DialogTests.HandledMessages(program));
                var tray = program.Container.Resolve<ShellNotifyIconViewModel>();
                var about = program.Record<ShowAboutCommand>();
                var requests = program.Record<ApplicationShutdownRequest>();
                var closed = program.Record<CloseViewRequest>();

                // The start's exit handler, subscribed as Boot subscribes it. Its question (a WPF view,
                // which cannot load here) comes only after Exit has returned and hidden the tray.
                var handler = new ApplicationShutdownRequestHandler(null, program.Broker);
                program.Broker.Subscribe<ApplicationShutdownRequest>(handler, InvocationModel.Safe, handler.Handle);

                tray.ShowAbout();
                tray.Exit();
                Assert.Single(about);
                Assert.Single(requests);
                Assert.False(tray.IsVisible);

                var confirmation = program.Container.Resolve<ShutdownConfirmationViewModel>();
                confirmation.Cancel();
                program.Broker.Broadcast(this, new ApplicationShutdownCanceled());
                Assert.True(tray.IsVisible);

                confirmation.Ok();
                program.Broker.Broadcast(this, new ApplicationShutdown(ApplicationShutdownReason.UserRequest));
                program.Broker.Broadcast(this, new ApplicationShutdownCanceled());
                Assert.False(tray.IsVisible);
                Assert.Equal(new bool?[] { false, true }, closed.Select(c => c.DialogResult));
            }
        }
    }
}
