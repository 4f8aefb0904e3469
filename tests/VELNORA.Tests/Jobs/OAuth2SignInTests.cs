using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Topics.Radical.Windows.Presentation.Messaging;
using VELNORA.ComponentModel;
using VELNORA.Desktop.Messaging;
using VELNORA.Desktop.Presentation;
using Xunit;
using static VELNORA.Tests.Jobs.WelcomeWizardTests;
using Main = VELNORA.Desktop.Resources.Localization.Main;
using OAuth2Settings = VELNORA.Desktop.Properties.OAuth2;
using Wizard = VELNORA.Desktop.Resources.Localization.WelcomeWizard;

namespace VELNORA.Tests.Jobs
{
    public class OAuth2SignInTests
    {
        [Fact]
        public async Task Browser_sign_in_gets_tokens_and_the_account_and_sign_out_revokes_them()
        {
            using (var program = new ProgramContext())
            try
            {
                // Prepare returns the recorded close requests, which show when the login view
                // closes.
                var closes = Prepare(program);
                program.Server.GrantSubscription("alice");
                var login = program.Container.Resolve<LoginOAuth2WebViewModel>();

                var authorize = new Uri(login.WebBrowserUrl);
                Assert.Equal(OAuth2Settings.Default.AuthorizeTokenUri, authorize.GetLeftPart(UriPartial.Path));
                // Each "name=value" pair is split at '=' and its value unescaped; for example
                // "response_type=code" gives the key response_type with the value code.
                var query = authorize.Query.Substring(1).Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
                Assert.Equal(new[] { "code", OAuth2Settings.Default.ClientId, OAuth2Settings.Default.RedirectUri }, new[] { query["response_type"], query["client_id"], query["redirect_uri"] });
                // The state must be present, since the redirect is matched against it.
                Assert.False(string.IsNullOrEmpty(query["state"]));

                // Setting the navigated URL acts as the browser arriving at the redirect with the
                // code and state.
                login.WebBrowserNavigatedUrl = SignInForm(program, authorize.Query.Substring(1));
                WaitFor(closes, c => c.ViewOwner == login);
                // The login view closes with a positive result.
                Assert.True(closes.Single().DialogResult);
                var configuration = program.Configuration;
                Assert.Equal(new[] { "alice", login.AccessToken, login.RefreshToken, "Alice" }, new[] { login.Username, configuration.AccessToken, configuration.RefreshToken, configuration.Firstname });
                Assert.Equal(4, configuration.ServerSapiVersion);
                Assert.False(string.IsNullOrEmpty(configuration.SessionId));

                // Resolving the view model while logged in signs out: tokens and names are cleared
                // and the login flag goes false.
                var token = configuration.AccessToken;
                configuration.IsLoggedIn = true;
                program.Container.Resolve<LoginOAuth2WebViewModel>();
                // The concatenation is "" only when both tokens are empty or null.
                Wait(() => configuration.AccessToken + configuration.RefreshToken == "");
                Assert.False(configuration.IsLoggedIn);
                Assert.Equal("", configuration.Username + configuration.Firstname);
                // Putting the old token back and logging in with it returns 401, so the service
                // revoked it on sign-out.
                configuration.AccessToken = token;
                Assert.Equal(401, (await program.Container.Resolve<ISecurityService>().LoginAsync(program.Url, "", "")).ServerErrorCode);
            }
            finally
            {
                OAuth2Settings.Default.Reload();
            }
        }

        [Fact]
        public void Refused_redirects_codes_and_accounts_show_their_error_and_restart_the_sign_in()
        {
            using (var program = new ProgramContext())
            try
            {
                Prepare(program);
                var errors = program.Record<ShowErrorMessage>();
                // The SSL certificate check setting is turned off before the view model is
                // resolved; finally reloads it.
                VELNORA.Properties.Settings.Default["OAuth2EnableSSLCertificateCheck"] = false;
                var login = program.Container.Resolve<LoginOAuth2WebViewModel>();
                Assert.NotEqual(SecurityProtocolType.Tls, ServicePointManager.SecurityProtocol);
                // Each navigation clears earlier errors and sets the page title as the view would.
                // A "#" or "?" start gets the redirect URI put in front. It then waits until the
                // view model moves the browser elsewhere, which restarts the sign-in, and returns
                // the single error shown or null.
                Func<string, string> navigate = url =>
                {
                    var before = login.WebBrowserUrl;
                    lock (errors)
                    {
                        errors.Clear();
                    }

                    // As the view: the login page's title is loaded before the browser is redirected.
                    login.WebBrowserHtmlTitle = "Sign in";
                    login.WebBrowserNavigatedUrl = url.StartsWith("#") || url.StartsWith("?") ? OAuth2Settings.Default.RedirectUri + url : url;
                    Wait(() => login.WebBrowserUrl != before);
                    lock (errors)
                    {
                        return errors.SingleOrDefault()?.MessageText;
                    }
                };

                var unhandled = Main.UnhandledErrorDuringLoginText;
                // A state the sign-in did not issue shows the unhandled error, and no code is
                // kept.
                Assert.Equal(unhandled, navigate("#code=c0de&state=f0reign"));
                Assert.Null(login.AuthCode);
                // An error sent in the query rather than the fragment is treated as unhandled.
                Assert.Equal(unhandled, navigate("?error=access_denied&error_description=no"));
                // The tcs_disagreed error shows no message, but the sign-in still restarts.
                Assert.Null(navigate("#error=tcs_disagreed&error_description=declined"));
                Assert.Equal(unhandled, navigate("#code=c0de&" + new Uri(login.WebBrowserUrl).Query.Split('&').Single(p => p.StartsWith("state="))));
                var fields = new Uri(login.WebBrowserUrl).Query.Substring(1).Split('&');
                // When the form is posted without its state, the resulting redirect is refused.
                Assert.Equal(unhandled, navigate(SignInForm(program, string.Join("&", fields.Where(p => !p.StartsWith("state="))))));
                var payment = Wizard.LoginPage_LoginPaymentRequiredErrorText.Replace("{cloudName}", "Cloud");
                // A complete form signs alice in, but this test grants no subscription, so the
                // payment-required text appears with {cloudName} replaced by "Cloud".
                Assert.Equal(payment, navigate(SignInForm(program, new Uri(login.WebBrowserUrl).Query.Substring(1))));
            }
            finally
            {
                OAuth2Settings.Default.Reload();
                VELNORA.Properties.Settings.Default.Reload();
            }
        }

        // The stand-in on a free port: the authorize and revoke addresses follow it for the test.
        internal static System.Collections.Generic.List<CloseViewRequest> Prepare(ProgramContext program)
        {
            OAuth2Settings.Default["AuthorizeTokenUri"] = program.Url + "oauth2/authorize";
            OAuth2Settings.Default["RevokeAccessTokenUri"] = program.Url + "oauth2/revoke";
            var profiles = Directory.CreateDirectory(Path.Combine(program.Server.DataFolder, "profiles")).FullName;
            // The profile file gives the account the first name Alice, which the sign-in test
            // checks.
            File.WriteAllText(Path.Combine(profiles, "alice.txt"), "firstname=Alice");
            // Only the server URL is set; the user name and password stay empty.
            program.Configuration.SetConnectionInfo("", "", program.Url);
            return program.Record<CloseViewRequest>();
        }

        // The browser posts the login form; the answer redirects to the redirect URI with code and state.
        internal static string SignInForm(ProgramContext program, string fields)
        {
            var request = (HttpWebRequest)WebRequest.Create(program.Url + "oauth2/authorize");
            request.Method = "POST";
            // Redirects are not followed, so the 302 answer and its Location header come back to
            // the caller.
            request.AllowAutoRedirect = false;
            request.ContentType = "application/x-www-form-urlencoded";
            using (var writer = new StreamWriter(request.GetRequestStream()))
            {
                // Fixed credentials are added to whatever fields the caller passes in.
                writer.Write(fields + "&username=alice&password=secret");
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                return response.Headers[HttpResponseHeader.Location];
            }
        }
    }
}
