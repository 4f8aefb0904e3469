/*
 * Drives the proxy credentials dialog's model through the test program context. An Ok with a blank
 * username keeps the dialog open and flags both fields. An Ok with both fields filled closes it
 * with a true result and writes both values into the configuration. Cancel on a newly resolved
 * model closes with a false result. Press checks each command's Can property before invoking it.
 */
using System.Linq;
using Topics.Radical.Windows.Presentation.Messaging;
using VELNORA.Desktop.Presentation;
using Xunit;
using static VELNORA.Tests.Jobs.WelcomeWizardTests;

namespace VELNORA.Tests.Jobs
{
    public class ProxyCredentialsTests
    {
        // The handler's callbacks need the WPF dialog; the dialog's model decides what they get.
        [Fact]
        public void Both_fields_are_required_ok_saves_them_and_cancel_closes_without_result()
        {
            using (var program = new ProgramContext())
            {
                var closes = program.Record<CloseViewRequest>();
                var proxy = program.Container.Resolve<SettingsProxyViewModel>();

                proxy.Username = " ";
                Press(proxy, "Ok");
                Assert.Empty(closes);
                Assert.NotEmpty(proxy["Username"]);
                Assert.NotEmpty(proxy["Password"]);

                proxy.Username = "bob";
                proxy.Password = "pr0xy";
                Press(proxy, "Ok");
                Assert.True(closes.Single().DialogResult);
                Assert.Equal(new[] { "bob", "pr0xy" }, new[] { program.Configuration.UsernameProxy, program.Configuration.PasswordProxy });

                Press(program.Container.Resolve<SettingsProxyViewModel>(), "Cancel");
                Assert.False(closes.Last().DialogResult);
            }
        }
    }
}
