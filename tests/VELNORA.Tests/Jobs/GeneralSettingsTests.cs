/*
 * Drives the general settings page against the test server. The first test logs in through the
 * edit form, checks the read-only account view, the log commands and the balloon setting saved on
 * Ok, then logs out. The second test maps each refused login to its error text. The third signs in
 * through the welcome wizard and the OAuth2 web view, then logs in and out from the page. Press,
 * Wait and WaitFor come from the statically imported test classes.
 */
using System;
using Topics.Radical.ComponentModel;
using VELNORA.ComponentModel;
using VELNORA.Desktop.ComponentModel;
using VELNORA.Desktop.Messaging;
using VELNORA.Desktop.Presentation;
using VELNORA.Desktop.Presentation.Model;
using VELNORA.Desktop.Presentation.Settings;
using VELNORA.Desktop.Presentation.WelcomeWizard;
using VELNORA.Messaging;
using VELNORA.Sapi.Constants;
using Xunit;
using static VELNORA.Tests.Jobs.WelcomeWizardTests;
using static VELNORA.Tests.Service.ServiceTestContext;
using Main = VELNORA.Desktop.Resources.Localization.Main;
using OAuth2Settings = VELNORA.Desktop.Properties.OAuth2;
using Texts = VELNORA.Desktop.Resources.Localization.GeneralSettings;
using Wizard = VELNORA.Desktop.Resources.Localization.WelcomeWizard;

namespace VELNORA.Tests.Jobs
{
    public class GeneralSettingsTests
    {
        [Fact]
        public void Account_is_entered_to_log_in_and_shown_until_log_out_and_the_choices_and_log_are_offered()
        {
            using (var program = new ProgramContext())
            {
                var configuration = program.Configuration;
                // The subscription is granted first, so the login succeeds instead of getting the
                // payment-required refusal the next test sees.
                program.Server.GrantSubscription("alice");
                // With an empty username and password and the test server's address, the page
                // opens with the login button and an editable account.
                configuration.SetConnectionInfo("", "", program.Url);
                var troubleshooting = program.Record<ShowTroubleshootingCommand>();
                var general = Open(program);
                var window = new SettingsViewModel(program.Broker, new IUserSettings[] { general });
                Assert.Equal(Texts.LoginButtonText, general.AccountButtonText);

                var entered = Assert.IsType<EditAccountModel>(general.Account);
                entered.Username = "alice";
                entered.Password = "secret";
                Press(general, "AccountAction");
                // AccountAction completes asynchronously; the wait ends when the page swaps in the
                // read-only account model.
                Wait(() => general.Account is ReadonlyAccountModel);
                Assert.True(configuration.IsLoggedIn);
                Assert.Equal("alice", ((ReadonlyAccountModel)general.Account).DisplayName);
                Assert.Equal(Texts.EditAccountButtonText, general.AccountButtonText);

                Press(general, "ViewLog");
                Assert.Single(troubleshooting);
                var changed = 0;
                // The counter shows that the SendLogStatusChanged broadcast raises exactly one
                // LastSendLogText change.
                general.PropertyChanged += (s, e) => changed += e.PropertyName == "LastSendLogText" ? 1 : 0;
                configuration.LastSendLogDate = "2026-08-01 10:00";
                configuration.LastSendLogSuccessfull = true;
                program.Broker.Broadcast(this, new SendLogStatusChanged());
                Assert.Equal(1, changed);
                Assert.Equal(string.Format(Texts.LastSendLog, "2026-08-01 10:00"), general.LastSendLogText);

                // Pressed again while logged in, the same command logs out and gives back an edit
                // model that keeps the username.
                Press(general, "AccountAction");
                Assert.False(configuration.IsLoggedIn);
                Assert.Equal("alice", Assert.IsType<EditAccountModel>(general.Account).Username);

                general.ShowSyncBaloon = !configuration.DefaultSyncBaloonCheckBoxValue;
                Press(window, "Ok");
                Assert.Equal(general.ShowSyncBaloon, configuration.DefaultSyncBaloonCheckBoxValue);
            }
        }

        [Fact]
        public void Refused_log_ins_show_their_cause_and_leave_the_account_logged_out()
        {
            using (var program = new ProgramContext())
            {
                program.Configuration.SetConnectionInfo("", "", program.Url);
                var general = Open(program);
                var account = (EditAccountModel)general.Account;
                // Each attempt fills the form, presses the account action and returns the
                // ErrorText it waits for.
                Func<string, string, string> logIn = (password, server) =>
                {
                    account.Username = "alice";
                    account.Password = password;
                    account.Server = server;
                    Press(general, "AccountAction");
                    Wait(() => general.ErrorText != null);
                    return general.ErrorText;
                };

                // A blank password and a wrong one both give the invalid-login text.
                Assert.Equal(Texts.LoginIsInvalidErrorText, logIn(" ", program.Url));
                Assert.Equal(Texts.LoginIsInvalidErrorText, logIn("wrong", program.Url));
                // The right password on an account without a subscription gives the
                // payment-required text, with its placeholder filled with Cloud.
                Assert.Equal(Wizard.LoginPage_LoginPaymentRequiredErrorText.Replace("{cloudName}", "Cloud"), logIn("secret", program.Url));
                // Refuser, set to 403 for both Status and Code, also yields the invalid-login
                // text.
                using (var refuser = new Refuser { Status = 403, Code = 403 })
                {
                    Assert.Equal(Texts.LoginIsInvalidErrorText, logIn("secret", refuser.Url));
                }

                // An address on the port FreePort returns gives the unreachable-service text.
                Assert.Equal(Main.ServiceUnreachableErrorLoginText, logIn("secret", "http://127.0.0.1:" + FreePort() + "/"));
                Assert.False(program.Configuration.IsLoggedIn);
                Assert.IsType<EditAccountModel>(general.Account);
            }
        }

        [Fact]
        public void OAuth2_accounts_log_in_and_out_through_the_web_view()
        {
            // The using and the try/finally share one body, so the settings changed below are
            // reloaded even when an assertion fails.
            using (var program = new ProgramContext())
            try
            {
                var closes = OAuth2SignInTests.Prepare(program);
                program.Server.GrantSubscription("alice");
                // The saved default authentication type is changed here and restored by Reload in
                // the finally block.
                VELNORA.Desktop.Properties.Settings.Default["DefaultAuthenticationType"] = LoginType.OAuth2;
                var windows = program.Record<ShowLoginOAuth2WebView>();

                // As ShowLoginOAuth2WebViewHandler: the web view's model, its browser, the callback once it closes.
                program.Broker.Subscribe<ShowLoginOAuth2WebView>(this, (s, m) =>
                {
                    var web = program.Container.Resolve<LoginOAuth2WebViewModel>();
                    if (web.WebBrowserUrl != null)
                    {
                        // The start URL's query, without its leading question mark, goes to the
                        // sign-in form helper, and the URL it returns is set as the one the
                        // browser reached.
                        web.WebBrowserNavigatedUrl = OAuth2SignInTests.SignInForm(program, new Uri(web.WebBrowserUrl).Query.Substring(1));
                    }

                    // The callback runs only after the web view has closed, and it passes on the
                    // codes and username the view model collected.
                    WaitFor(closes, c => c.ViewOwner == web);
                    m.LoginCompletedCallback(new OAuth2Results(true, web.AuthCode, web.AccessToken, web.RefreshToken, web.Username));
                });

                // Next is pressed before the server's version is known: its answer opens the sign-in,
                // and the welcome page must not answer the sign-in's own server queries (nor later ones).
                var ui = new UiContext();
                // This context is current while the wizard is resolved and MoveNext is pressed;
                // Free is set only afterwards.
                System.Threading.SynchronizationContext.SetSynchronizationContext(ui);
                var wizard = program.Container.Resolve<WelcomeWizardViewModel>();
                Press(wizard.CurrentPage, "MoveNext");
                ui.Free.Set();
                Wait(() => wizard.CurrentPage is FinishPage);
                var general = Open(program);
                Press(general, "AccountAction");
                Assert.True(program.Configuration.IsLoggedIn);
                Assert.Equal("alice", Assert.IsType<ReadonlyAccountModel>(general.Account).DisplayName);
                Press(general, "AccountAction");
                Assert.False(program.Configuration.IsLoggedIn);
                Assert.IsType<EditAccountModel>(general.Account);
                // Three web-view requests are expected across the wizard and the page's two
                // presses.
                Assert.Equal(3, windows.Count);
            }
            finally
            {
                // Reload discards the in-memory setting changes, so later tests see the stored
                // values.
                OAuth2Settings.Default.Reload();
                VELNORA.Desktop.Properties.Settings.Default.Reload();
            }
        }

        // The container cannot build the other pages (they need WPF), so this one is built with its services.
        internal static GeneralSettings Open(ProgramContext program)
        {
            var c = program.Container;
            return new GeneralSettings(program.Configuration, program.Broker, c.Resolve<ISyncService>(), c.Resolve<ISecurityService>(), c.Resolve<IDispatcher>());
        }
    }
}
