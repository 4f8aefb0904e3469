/*
 * Tests the welcome wizard model against the test server. The tests cover the login page's
 * validation, the payment fault and the retry after a subscription is granted, and passing over
 * the login page when already signed in. They also check the text shown for each kind of login
 * refusal. OpenWizard installs UiContext so callbacks posted while the wizard is built wait until
 * it exists, and OpenLoginPage moves it onto the login page. Press, Wait and WaitFor are also used
 * by other test classes through a static import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Topics.Radical.Windows.Presentation.Messaging;
using VELNORA.Desktop.Messaging;
using VELNORA.Desktop.Presentation;
using VELNORA.Desktop.Presentation.WelcomeWizard;
using Xunit;
using static VELNORA.Tests.Service.ServiceTestContext;
using Extended = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages;
using Main = VELNORA.Desktop.Resources.Localization.Main;
using Texts = VELNORA.Desktop.Resources.Localization.WelcomeWizard;

namespace VELNORA.Tests.Jobs
{
    public class WelcomeWizardTests
    {
        [Fact]
        public void Wizard_asks_the_server_validates_and_logs_in_then_finishes()
        {
            using (var program = new ProgramContext())
            {
                var closes = program.Record<CloseViewRequest>();
                var settings = program.Record<ShowSettingsCommand>();
                var wizard = OpenLoginPage(program);
                var login = (LoginPage)wizard.CurrentPage;

                // A blank server with untouched username and password flags all three fields.
                login.Server = " ";
                Press(login, "MoveNext");
                Assert.Equal(new[] { "Missing username", "Missing password", "Missing server address." }, new[] { login["Username"], login["Password"], login["Server"] });

                login.Username = "alice";
                login.Password = "secret";
                login.Server = program.Url;
                Press(login, "MoveNext");
                // alice has no subscription yet, so the login faults with the payment text, its
                // {cloudName} filled with Cloud.
                Wait(() => login.IsFault);
                Assert.Equal(Texts.LoginPage_LoginPaymentRequiredErrorText.Replace("{cloudName}", "Cloud"), login.FaultText);

                Press(login, "DismissFault");
                program.Server.GrantSubscription("alice");
                // Zeroing the stored version shows that the retried login asks the server again
                // and stores 4.
                program.Configuration.ServerSapiVersion = 0;
                Press(login, "MoveNext");
                Wait(() => wizard.CurrentPage is FinishPage);
                Assert.Equal(4, program.Configuration.ServerSapiVersion);

                Press(wizard.CurrentPage, "Finish");
                Assert.True(program.Configuration.IsLoggedIn);
                Assert.Equal("alice", program.Configuration.Username);
                // Finish asks for the settings window once and closes the wizard with a true
                // result.
                Assert.Single(settings);
                Assert.True(closes.Single(c => c.ViewOwner == wizard).DialogResult);
            }
        }

        [Fact]
        public void A_signed_in_account_passes_over_the_login_page_both_ways_and_cancel_closes_without_result()
        {
            using (var program = new ProgramContext())
            {
                program.SignIn();
                var closes = program.Record<CloseViewRequest>();
                var wizard = OpenWizard(program);
                // The wizard asks the server for its version when built; waiting for 4 makes sure
                // that reply is in before moving on.
                Wait(() => program.Configuration.ServerSapiVersion == 4);

                // With an account already signed in, MoveNext goes from the welcome page straight
                // to the finish page, and MovePrevious straight back.
                Press(wizard.CurrentPage, "MoveNext");
                Assert.IsType<FinishPage>(wizard.CurrentPage);
                Press(wizard.CurrentPage, "MovePrevious");
                Assert.IsType<WelcomePage>(wizard.CurrentPage);
                Press(wizard.CurrentPage, "MoveNext");
                Assert.IsType<FinishPage>(wizard.CurrentPage);

                Press(wizard.CurrentPage, "Cancel");
                Assert.False(closes.Single(c => c.ViewOwner == wizard).DialogResult);
            }
        }

        [Fact]
        public void Login_refusals_show_the_text_of_their_cause()
        {
            using (var program = new ProgramContext())
            using (var refuser = new Refuser())
            {
                var updates = program.Record<ShowUpdateAvailableAlert>();
                var proxies = program.Record<ShowProxyRequiredAlert>();
                var login = (LoginPage)OpenLoginPage(program).CurrentPage;
                login.Username = "alice";
                login.Password = "wrong";

                // Sets the refuser's reply, retries the login and returns the fault text, or null
                // when the login ended with an update alert instead of a fault; DismissFault
                // readies the page for the next case.
                Func<string, int, int, string> refusal = (server, s, c) =>
                {
                    refuser.Status = s;
                    refuser.Code = c;
                    login.Server = server;
                    Press(login, "MoveNext");
                    Wait(() => login.IsFault || (updates.Count == 1 && !login.IsBusy));
                    var text = login.IsFault ? login.FaultText : null;
                    login.DismissFault();
                    return text;
                };
                Assert.Equal(Texts.LoginPage_LoginIsInvalidErrorText, refusal(program.Url, 0, 0));
                // A free port with nothing listening gives the unreachable text.
                Assert.Equal(Main.ServiceUnreachableErrorLoginText, refusal("http://127.0.0.1:" + FreePort() + "/", 0, 0));
                Assert.Equal(Extended.LoginExtendedErrorMessage751, refusal(refuser.Url, 400, 751));
                Assert.Equal(Texts.LoginPage_LoginIsInvalidErrorText, refusal(refuser.Url, 403, 403));
                // Code 758 shows no fault but the one update alert counted below.
                Assert.Null(refusal(refuser.Url, 400, 758));
                Assert.Single(updates);

                // A 407 asks for proxy credentials through an alert and leaves the login busy with
                // no fault.
                refuser.Status = 407;
                Press(login, "MoveNext");
                WaitFor(proxies, p => true);
                Assert.True(login.IsBusy);
                Assert.False(login.IsFault);
            }
        }

        private static WelcomeWizardViewModel OpenLoginPage(ProgramContext program)
        {
            // Clears the saved username and password, points at the test server and marks the
            // terms accepted before the wizard is built.
            program.Configuration.SetConnectionInfo("", "", program.Url);
            program.Configuration.HasTcAccepted = true;
            var wizard = OpenWizard(program);
            Assert.IsType<WelcomePage>(wizard.CurrentPage);
            Wait(() => program.Configuration.ServerSapiVersion == 4);
            Press(wizard.CurrentPage, "MoveNext");
            Assert.IsType<LoginPage>(wizard.CurrentPage);
            return wizard;
        }

        // The completions the pages ask for run once the wizard is built, as on the UI thread.
        private static WelcomeWizardViewModel OpenWizard(ProgramContext program)
        {
            // Post holds every callback until Free is set, so completions queued while Resolve
            // builds the wizard run only after it returns.
            var ui = new UiContext();
            SynchronizationContext.SetSynchronizationContext(ui);
            var wizard = program.Container.Resolve<WelcomeWizardViewModel>();
            ui.Free.Set();
            return wizard;
        }

        // As the view's AutoCommandBinding: the command runs only when its Can property allows it.
        internal static void Press(object viewModel, string command)
        {
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // Looks up CanX among non-public members too; a command without a Can property counts
            // as enabled.
            var can = viewModel.GetType().GetProperty("Can" + command, Flags);
            Assert.True(can == null || (bool)can.GetValue(viewModel), command + " is disabled");
            // Only a parameterless overload is invoked; an exception from the command arrives
            // wrapped in TargetInvocationException.
            viewModel.GetType().GetMethod(command, Flags, null, Type.EmptyTypes, null).Invoke(viewModel, null);
        }

        internal static void Wait(Func<bool> condition)
        {
            // Gives the condition 10 seconds, then fails the assertion.
            Assert.True(SpinWait.SpinUntil(condition, 10000));
        }

        internal static void WaitFor<T>(List<T> recorded, Func<T, bool> match)
        {
            // Scans the list under a lock on the list itself, so entries added under the same lock
            // are seen whole.
            Wait(() => { lock (recorded) { return recorded.Any(match); } });
        }

        internal sealed class UiContext : SynchronizationContext
        {
            public readonly ManualResetEventSlim Free = new ManualResetEventSlim();

            public override void Post(SendOrPostCallback d, object state)
            {
                // base.Post queues to the thread pool; each callback waits for Free, then installs
                // this context on its worker so posts it makes come back here.
                base.Post(s => { this.Free.Wait(); SetSynchronizationContext(this); d(s); }, state);
            }

            public override SynchronizationContext CreateCopy()
            {
                // Returns the same instance so every copy shares Free.
                return this;
            }
        }
    }
}
