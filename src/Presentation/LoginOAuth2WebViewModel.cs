/*
 * Runs an OAuth2 authorization-code sign-in, or a sign-out, through an embedded web browser bound
 * to this view model. The constructor either points the browser at a login URL carrying a fresh
 * random state value, or, when a stored token and logout URI exist, posts to the logout endpoint,
 * logs off and revokes the tokens. Each change of the navigated URL or page title is parsed for
 * code, state and error parameters. An accepted code is exchanged for tokens through the OAuth2
 * service, whose completion event stores them and starts the server login, version check and
 * account lookup. Continuations return to the UI scheduler captured in the constructor, and most
 * failures show a generic error and go back to the login page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Diagnostics;
using Topics.Radical.Linq;
using Topics.Radical.Windows.Presentation;
using Topics.Radical.Windows.Presentation.Boot;
using Topics.Radical.Windows.Presentation.ComponentModel;
using Topics.Radical.Windows.Presentation.Messaging;
using Topics.Radical.Windows.Presentation.Services.Validation;
using VELNORA.ComponentModel;
using VELNORA.Desktop.Messaging;
using VELNORA.OAuth2;
using VELNORA.Desktop.Properties;
using VELNORA.Desktop.Resources.Localization;
using VELNORA.Helpers;
using Environment = System.Environment;

namespace VELNORA.Desktop.Presentation
{
    using OAuth2 = VELNORA.Desktop.Properties.OAuth2;

    /// <summary>
    /// Implements IExpectViewClosedCallback so that OnViewClosed can remove the token-completion
    /// handler that the constructor subscribes.
    /// </summary>
    public class LoginOAuth2WebViewModel : AbstractViewModel, ICanBeValidated, IExpectViewClosedCallback
    {
        private static readonly TraceSource Logger = Tracing.GetDefaultSource();
        private readonly IMessageBroker _broker;
        private readonly ISecurityService _securityService;
        private readonly IOauth2Service _oauth2Service;

        private readonly IApplicationConfiguration _appSettings;
        private readonly Rest _rest;
        /// <summary>
        /// UI-thread scheduler passed to ContinueWith, so continuations can set bound properties
        /// and broadcast messages from the thread that created the view model.
        /// </summary>
        private TaskScheduler scheduler;
        /// <summary>
        /// Random state sent with the authorization request; a response is accepted only when its
        /// state equals this value. Null means no request is pending, and in URI mode
        /// OnBrowserNavigatedTo then ignores navigations.
        /// </summary>
        private string _authState;

        /// <summary>
        /// Non-empty once a code has been accepted; while set, OnBrowserNavigatedTo returns at
        /// once, so later navigations cannot start a second token exchange.
        /// </summary>
        public string AuthCode;

        /// <summary>
        /// Error fields from the last parsed response, cleared at the start of every
        /// ParseAuthorizationParams call.
        /// </summary>
        private string _authResponseErrorCode;
        private string _authResponseErrorDescription;
        private string _authResponseErrorUri;

        /// <summary>
        /// Token copies for the browser side: loaded from settings on logout, set from a successful
        /// token response, and emptied after revocation.
        /// </summary>
        public string AccessToken;
        public string RefreshToken;

        public string Username;

        /// <summary>
        /// Starts empty and is replaced by whatever the user enters in the proxy prompt. It is sent
        /// with token, logout and server-info requests, then copied to settings and reset after a
        /// success.
        /// </summary>
        private ProxyCredentials _proxyCreds;

        public LoginOAuth2WebViewModel(IMessageBroker broker, ISecurityService securityService, IOauth2Service oauth2Service, IApplicationConfiguration appSettings)
        {
            _broker = broker;
            _securityService = securityService;
            _oauth2Service = oauth2Service;
            _appSettings = appSettings;

            _proxyCreds = new ProxyCredentials("", "");

            _rest = new Rest(_appSettings);

            // Logs the protocols the process is already using, before the block below may change
            // them.
            Logger.Information("ServicePointManager-SecurityProtocol= {0}", ServicePointManager.SecurityProtocol);

            // Configuring TLS connection settings if SSL certificate check is disabled from config file
            if (!_oauth2Service.EnableSSLCertificateCheck)
            {
                Logger.Information("oauth service,enable ssl check: {0}", _oauth2Service.EnableSSLCertificateCheck);
                // These ServicePointManager settings are process-wide, so they apply to every
                // later HttpWebRequest in the application, not just the OAuth2 calls.
                ServicePointManager.Expect100Continue = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback 
                    = (sender, certificate, chain, sslPolicyErrors) => (sslPolicyErrors == SslPolicyErrors.None);
            }

            // We need the Synchronization Context so we can update the UI
            // when results come back from an async operation
            scheduler = TaskScheduler.FromCurrentSynchronizationContext();

            // The view pushes the navigated address and page title into these two properties, and
            // a change to either of them re-runs the response parsing.
            this.PropertyChanged += (o, e) =>
                {
                    if (e != null)
                    {
                        if (e.PropertyName == "WebBrowserNavigatedUrl" || e.PropertyName == "WebBrowserHtmlTitle")
                        {
                            OnBrowserNavigatedTo();
                        }
                    }
                };

            // Token exchange results arrive through this event rather than a return value;
            // OnViewClosed removes the handler.
            _oauth2Service.AccessTokenResponse_Completed += RequestAccessTokenCompleted;

            // Logout is chosen only when all four hold: a logout URI is configured, this is not
            // the first run, the user is logged in, and an access token is stored. For example,
            // IsLoggedIn true with an empty AccessToken leads to the login page.
            if (!(string.IsNullOrEmpty(OAuth2.Default.LogoutUri) || appSettings.IsFirstRun || !appSettings.IsLoggedIn || string.IsNullOrEmpty(appSettings.AccessToken)))
            {
                Logger.Information("oauth logout");

                Logger.Information("logout uri {0}", OAuth2.Default.LogoutUri);
                PointBrowserToLogoutPage();
            }
            else
            {
                Logger.Information("oauth login");
                PointBrowserToLoginPage();
            }
        }

        protected override IValidationService GetValidationService()
        {
            return new DataAnnotationValidationService<LoginOAuth2WebViewModel>(this);
        }

        public string WindowTitle
        {
            get
            {
                // Fills the {applicationName} placeholder of the localized title with the
                // configured application name.
                return ShutdownConfirmation.WindowTitle.Replace("{applicationName}",Properties.Settings.Default.ApplicationName);
            }
        }

        /// <summary>
        /// The view navigates to this address; it is set to an empty string when no authorize URI
        /// is configured.
        /// </summary>
        public string WebBrowserUrl
        {
            get { return GetPropertyValue(() => WebBrowserUrl); }
            set
            {
                SetPropertyValue(() => WebBrowserUrl, value);
            }
        }

        public string WebBrowserNavigatedUrl
        {
            get { return GetPropertyValue(() => WebBrowserNavigatedUrl); }
            set
            {
                SetPropertyValue(() => WebBrowserNavigatedUrl, value);
            }
        }

        public string WebBrowserHtmlTitle
        {
            get { return GetPropertyValue(() => WebBrowserHtmlTitle); }
            set
            {
                SetPropertyValue(() => WebBrowserHtmlTitle, value);
            }
        }

        public void PointBrowserToLoginPage()
        {
            // _authState is cleared before the title and URL, so any PropertyChanged those two
            // assignments raise re-enters OnBrowserNavigatedTo and finds nothing to parse.
            AuthCode = null;
            _authState = null;
            WebBrowserHtmlTitle = null;
            WebBrowserNavigatedUrl = null;

            AccessToken = null;
            RefreshToken = null;
            Username = null;

            // Proxy credentials are dropped, so a new login attempt starts without them until a
            // proxy asks again.
            _proxyCreds.Reset();

            if (string.IsNullOrWhiteSpace(OAuth2.Default.AuthorizeTokenUri))
            {
                Logger.Error("Internal error: missing AuthorizeTokenUri in configuration: sapi Login&type not completed?");
                WebBrowserUrl = "";
            }
            else
            {
                Logger.Information("[OAuth2] Auth request: pointing web browser to OAuth2 login page");
                // FormatLoginUrl also creates a new _authState, so each return to the login page
                // makes responses to any earlier request fail the state check.
                WebBrowserUrl = FormatLoginUrl().AbsoluteUri;
            }
        }

        public void PointBrowserToLogoutPage()
        {
            // Clears the pending authorization the same way as the login path, but keeps the
            // stored tokens for the logout and revoke requests.
            Logger.Debug("point browser to logout page:resetting oauth state...");
            AuthCode = null;
            _authState = null;
            WebBrowserHtmlTitle = null;
            WebBrowserNavigatedUrl = null;

            // Taken from settings, not from the response, because on this path no token exchange
            // has run in this view model.
            AccessToken = _appSettings.AccessToken;
            RefreshToken = _appSettings.RefreshToken;
            Username = null;

            // The {ACCESS_TOKEN} placeholder in the configured query is replaced by the stored
            // token. For example, "token={ACCESS_TOKEN}" with token "abc" becomes "token=abc".
            UriBuilder logoutUrl = new UriBuilder(_appSettings.ServiceBaseUrl)
            {
                Path = OAuth2.Default.LogoutUri,
                Query = OAuth2.Default.LogoutQueryString.Replace("{ACCESS_TOKEN}", AccessToken)
            };
            // GetLeftPart(UriPartial.Path) keeps scheme, host and path but drops the query, so the
            // token in the query string is not written to the log.
            Logger.Debug("Ready execute logout sapi: {0}", logoutUrl.Uri.GetLeftPart(UriPartial.Path));
            string result = "";
            try
            {
                // Synchronous POST: the calling thread waits here until the server responds or the
                // request fails.
                WebRequest request = _rest.CreatePostHttpRequest(logoutUrl.Uri, "", "",_proxyCreds.Username, _proxyCreds.Password, "");
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)request.GetResponse())
                {
                    using (Stream stream = httpWebResponse.GetResponseStream())
                    {
                        // The body is decoded as UTF-8 and only logged; nothing below depends on
                        // its content.
                        Encoding responseEncoding = Encoding.GetEncoding("utf-8");
                        StreamReader sr = new StreamReader(stream, responseEncoding);
                        result = sr.ReadToEnd();
                        sr.Close();
                        Logger.Debug("Response read of logout sapi: {0}", result);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the request step, and the local sign-out below still runs.
                var webex = ex as WebException;
            }
            // Local sign-out state is cleared whatever the server answered.
            _proxyCreds.Reset();// remove pwd from mem
            _appSettings.IsLoggedIn = false;
            _appSettings.SetConnectionInfo("", "");
            _appSettings.Firstname = "";
            _appSettings.Lastname = "";
            // RevokeAccessToken runs on the UI scheduler after LogoffAsync finishes, whether or
            // not that task faulted, since no continuation options are given.
            _securityService.LogoffAsync().ContinueWith(t => RevokeAccessToken(), scheduler);
            // The close request is broadcast at once, and RevokeAccessToken broadcasts it again
            // after a successful revocation.
            CloseDialog();
        }

        public void OnViewClosed()
        {
            // Without this, the service event would keep calling into a view model whose view is
            // gone.
            _oauth2Service.AccessTokenResponse_Completed -= RequestAccessTokenCompleted;
        }

        private void OnBrowserNavigatedTo()
        {
            // A code is already being exchanged; the reset methods clear AuthCode before a new
            // attempt.
            if (!string.IsNullOrEmpty(AuthCode)) return;

            string authorizationParams;
            //sapi return redirect for auth with param after # (eg: http://mysapiserver?...#code=f911d429-cb6e-45fd-ba3e-261505216214&state=v1nr310o&lang=en)
            //but som IdP return one after ? (eg: http://mysapiserver?...?code=f911d429-cb6e-45fd-ba3e-261505216214&state=v1nr310o&lang=en)
            //so we read both
            if (OAuth2.Default.RedirectUri == Constants.RedirectToHTMLTitle)
            {
                // In title mode there is no pending-state check before parsing; the state is still
                // compared inside ParseAuthorizationParams.
                Logger.Debug("[OAuth2] Auth request: parsing response from HTML title");
                authorizationParams = WebBrowserHtmlTitle;
            }
            else
            {
                // Nothing to parse while no authorization request is pending (the browser is being
                // pointed back to the login page) or once the address is cleared.
                if (string.IsNullOrEmpty(_authState) || string.IsNullOrEmpty(WebBrowserNavigatedUrl)) return;
                Logger.Debug("[OAuth2] Auth request: parsing response from URI fragment...param url:{0}", WebBrowserNavigatedUrl);
                // This constructor throws if the navigated address is not an absolute URI.
                Uri url = new Uri(WebBrowserNavigatedUrl);
                authorizationParams = url.Fragment;
                if (authorizationParams == string.Empty || authorizationParams == "#")
                {
                    authorizationParams = url.Query;
                }
            }

            var status = ParseAuthorizationParams(authorizationParams);

            switch (status)
            {
                // AuthCode stays set during the exchange, which blocks further parsing until a
                // reset.
                case AuthorizationStatus.AuthCodeAcquired:
                    Logger.Information("[OAuth2] Auth request: auth code acquired OK: {0}", AuthCode);
                    RequestAccessToken();
                    break;

                // Ordinary for the pages shown during sign-in, which carry no code; the browser is
                // left where it is.
                case AuthorizationStatus.AuthCodeNotFound:
                    Logger.Debug("[OAuth2] Auth request: auth code not found");
                    break;

                case AuthorizationStatus.StateDontMatch:
                    Logger.Error("[OAuth2] Auth request: state param don't match!");
                    ShowDefaultError();
                    PointBrowserToLoginPage();
                    break;

                case AuthorizationStatus.ResponseError:

                    var errorCode = _authResponseErrorCode;

                    // Declining the terms returns to the login page with no error message shown.
                    if (errorCode == Constants.AuthResponseErrorCodes.TsCsDisagreed)
                    {
                        Logger.Error("[OAuth2] Auth request: user did not agree with the Terms&Conditions, return to login page.");
                        PointBrowserToLoginPage();
                        break; //return early.
                    }

                    // Description replaces the code, and the URI is appended. For example, code
                    // "access_denied", description "denied" and URI "u" give "denied u"; this text
                    // is only logged, and the user sees the default error.
                    if (!string.IsNullOrEmpty(_authResponseErrorDescription))
                        errorCode = _authResponseErrorDescription;
                    if (!string.IsNullOrEmpty(_authResponseErrorUri))
                        errorCode = errorCode + " " + _authResponseErrorUri;

                    Logger.Error("[OAuth2] Auth request: error from Server: {0}", errorCode);
                    ShowDefaultError();
                    PointBrowserToLoginPage();
                    break;

                case AuthorizationStatus.GenericError:
                    Logger.Error("[OAuth2] Auth request: generic error");
                    ShowDefaultError();
                    PointBrowserToLoginPage();
                    break;
            }
        }

        /// <summary>
        /// Outcomes of ParseAuthorizationParams, checked in the order error, missing code, state
        /// mismatch, then acquired.
        /// </summary>
        public enum AuthorizationStatus
        {
            AuthCodeAcquired,
            AuthCodeNotFound,
            StateDontMatch,
            ResponseError,
            GenericError
        }

        /// <summary>
        /// Client certificate and header settings are copied from configuration on every call, and
        /// the current _proxyCreds are read each time, so a retry after the proxy prompt uses the
        /// newly entered credentials.
        /// </summary>
        private void RequestAccessToken()
        {
            Logger.Information("[OAuth2] Request access token...");
            _oauth2Service.UseSSLClientCert = OAuth2.Default.UseClientCertificate;
            _oauth2Service.ClientCertPasswd = OAuth2.Default.PasswdClientCertificate;
            _oauth2Service.AddClientId_SecredId_in_header = OAuth2.Default.ClientIdSecredIdInHeader;
            _oauth2Service.RequestAccessToken(
                AuthCode,
                OAuth2.Default.ClientId,
                OAuth2.Default.ClientSecret,
                OAuth2.Default.RedirectUri,
                _proxyCreds.Username,
                _proxyCreds.Password
                );
        }

        private void RequestAccessTokenCompleted(Object sender, AccessTokenResponseEventArgs e)
        {
            AccessTokenResponse response = e.Response;
            // A failed exchange either opens the proxy prompt and waits for its retry, or shows
            // the default error and restarts at the login page.
            if (response.Error != null)
            {
                Logger.Error("[OAuth2] Request access token: error occurred: {0}", response.Error.Message);

                if (HandleProxyRequired(response.Error as WebException, () => RequestAccessToken()))
                {
                    return;
                }

                ShowDefaultError();
                PointBrowserToLoginPage();
                return;
            }

            // When there is neither an error nor an access token, nothing further happens and the
            // dialog stays open.
            if (response.AccessToken != null)
            {
                Logger.Information("[OAuth2] Request access token OK");

                // Proxy credentials are persisted only after they have led to a successful token
                // request.
                if (!(_proxyCreds.IsNullOrEmpty()))
                {
                    Logger.Debug("Saving proxy credentials in config");
                    _appSettings.SetProxyInfo(_proxyCreds.Username, _proxyCreds.Password);
                    _proxyCreds.Reset();// remove pwd from mem
                }

                // saving some tokens info in the configuration
                // the access token is saved here but the checkin process is done
                // in the app server http filter
                _appSettings.AccessToken = response.AccessToken;
                // The old refresh token is kept when the response carries no new one; the property
                // below follows the same rule.
                if (!string.IsNullOrEmpty(response.RefreshToken))
                {
                    Logger.Information("[OAuth2] new refresh token found, updating old value");
                    _appSettings.RefreshToken = response.RefreshToken;
                }
                _appSettings.OAuth2ExpiresIn = response.ExpiresIn;
                _appSettings.OAuth2Scope = response.Scope;
                _appSettings.OAuth2ClientType = OAuth2.Default.ClientType;
                _appSettings.AccessTokenLastRefreshDate = response.LastRefreshDate;

                // update vars for web browser task
                AccessToken = response.AccessToken;
                if (!string.IsNullOrEmpty(response.RefreshToken))
                    RefreshToken = response.RefreshToken;

                // Only now, with the token stored in settings, does the application-server login
                // start.
                Login();
            }
        }

        /// <summary>
        /// Returns true only for a WebException whose HTTP response is 407, after broadcasting a
        /// credentials prompt. Null, non-HTTP errors and other status codes return false so the
        /// caller handles them.
        /// </summary>
        private bool HandleProxyRequired(WebException ex, Action retryConnectionCallback)
        {
            if (ex == null)
                return false;

            var resp = ex.Response as HttpWebResponse;
            if (resp == null)
                return false;

            if (resp.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                Logger.Information("[OAuth2] Proxy auth required: popup window to enter credentials then retry");
                Action<ProxyCredentials> credentialsEnteredCallback =
                    (cred) =>
                    {
                        Logger.Information("[OAuth2] proxy credentials entered by user: {0}: retry connection", cred.Username);
                        // The new credentials are stored before the retry so the retried request
                        // reads them.
                        _proxyCreds = cred;
                        retryConnectionCallback.Invoke();
                    };
                var credPanel = new ShowProxyRequiredAlert("", credentialsEnteredCallback);
                // Cancelling the prompt is treated as a failed login.
                credPanel.CredentialsCancelledCallback = () =>
                                {
                                    ShowDefaultError();
                                    PointBrowserToLoginPage();
                                };
                _broker.Broadcast(this, credPanel);
                return true;
            }
            return false;
        }

        private void Login()
        {
            Logger.Information("[OAuth2] SAPI Login...");
            // Passes the service base URL with an empty user name and password; the result
            // continuation runs on the UI scheduler.
            _securityService.LoginAsync(_appSettings.ServiceBaseUrl, "", "").ContinueWith(
                t =>
                {
                    // A faulted login shows the default error and restarts at the login page.
                    if (t.IsFaulted)
                    {
                        // ouch something bad happened
                        string errorMessage = string.Format("Error during LoginAsync: {0}", t.Exception);
                        Logger.Error(errorMessage, t.Exception);
                        ShowDefaultError();
                        PointBrowserToLoginPage();
                        return;
                    }

                    var loginResult = t.Result;
                    Logger.Debug("LoginAsync status.Succedeed: {0}", loginResult.Succedeed);
                    // On success, the server's version is checked before the account lookup and
                    // before the dialog closes.
                    if (loginResult.Succedeed)
                    {
                        // Get server info
                        _securityService.GetServerInformation(_proxyCreds.Username, _proxyCreds.Password).ContinueWith(
                            tt =>
                            {
                                // If server information can't be read, the session is logged off
                                // before the error is shown, so no half-logged-in state remains.
                                if (tt.IsFaulted)
                                {
                                    _securityService.LogoffAsync().ContinueWith(tas =>
                                    {
                                        _broker.Broadcast(
           this,
           new ShowErrorMessage(Resources.Localization.Settings.ServerNotCompatibleNotReachedMessage));
                                        PointBrowserToLoginPage();
                                    }, scheduler);
                                    return;
                                }

                                var serverInfo = tt.Result;

                                // A server older than the configured minimum logs off, shows a
                                // message, broadcasts a shutdown and ends the application.
                                if (serverInfo.ServerSapiVersion < Properties.Settings.Default.ServerMinAllowedVersion)
                                {
                                    _securityService.LogoffAsync().ContinueWith(tas =>
                                                                                    {
                                                                                        global::System.Windows.MessageBox.Show(Resources.Localization.Settings.ServerNotCompatibleMessage);
                                                                                        _broker.Broadcast(this, new ApplicationShutdown(ApplicationShutdownReason.UserRequest));
                                                                                        global::System.Windows.Application.Current.Shutdown();
                                                                                    }, scheduler);
                                    return;
                                }

                                //remember server sapi version
                                _appSettings.ServerSapiVersion = serverInfo.ServerSapiVersion;

                                // Ok SAPI server is supported: continue
                                Logger.Debug("get server version: {0}", _appSettings.ServerSapiVersion);

                                // The dialog is closed by GetUsernameFromSapi once the account
                                // lookup finishes.
                                GetUsernameFromSapi();
                            }, scheduler);
                        return;
                    }

                    // Payment-required and forbidden results get specific messages; any other
                    // failure gets the default error.
                    if (loginResult.PaymentRequired)
                    {
                        // Fills the {cloudName} placeholder with the configured cloud name.
                        string errorMsg = Resources.Localization.WelcomeWizard.LoginPage_LoginPaymentRequiredErrorText.Replace("{cloudName}", Properties.Settings.Default.CloudName);
                        _broker.Broadcast(this, new ShowErrorMessage(errorMsg));
                        PointBrowserToLoginPage();
                        return;
                    }

                    if (loginResult.Forbidden)
                    {
                        string errorMsg = Resources.Localization.WelcomeWizard.LoginPage_LoginIsInvalidErrorText;
                        _broker.Broadcast(this, new ShowErrorMessage(errorMsg));
                        PointBrowserToLoginPage();
                        return;
                    }

                    Logger.Debug("login completed but not succeded: cause {0}", loginResult.Error);
                    ShowDefaultError();
                    PointBrowserToLoginPage();
                }, scheduler);
        }

        private void GetUsernameFromSapi()
        {
            _securityService.GetUserAccountInfo().ContinueWith(task =>
                        {
                            // Username is reset first, so it stays empty when the lookup faults or
                            // returns no user id.
                            Username = "";
                            if (task.IsFaulted)
                            {
                                // ouch something bad happened
                                string errorMessage = string.Format("Error during GetUserAccountInfo: {0}", task.Exception);
                                Logger.Error(errorMessage, task.Exception);
                            }
                            else
                            {
                                var accountInfo = task.Result;

                                if (!string.IsNullOrEmpty(accountInfo.Userid))
                                {
                                    Logger.Information("Retrieved account userId: {0}", accountInfo.Userid);
                                    Username = accountInfo.Userid;
                                }

                                // First and last names in settings are overwritten only by
                                // non-empty values.
                                if (!string.IsNullOrEmpty(accountInfo.Firstname))
                                {
                                    Logger.Information("Retrieved user account first name, save to config: {0}", accountInfo.Firstname);
                                    _appSettings.Firstname = accountInfo.Firstname;
                                }

                                if (!string.IsNullOrEmpty(accountInfo.Lastname))
                                {
                                    Logger.Information("Retrieved user account last name, save to config: {0}", accountInfo.Lastname);
                                    _appSettings.Lastname = accountInfo.Lastname;
                                }
                            }

                            // Reached on both fault and success, so a failed account lookup does
                            // not block completing the login.
                            CloseDialog();
                        }, scheduler
            );
        }

        private void RevokeAccessToken()
        {
            Logger.Information("[OAuth2] Revoking tokens for logout...");
            // Revokes the token stored in settings, with empty proxy credentials for this call.
            _oauth2Service.RevokeAccessToken(
                OAuth2.Default.RevokeAccessTokenUri,
                _appSettings.AccessToken,
                OAuth2.Default.ClientId,
                OAuth2.Default.ClientSecret,
                "",
                "")
                .ContinueWith(
                t =>
                {
                    var response = t.Result;
                    // A non-success result only tries the proxy prompt and returns, so tokens are
                    // not cleared and the dialog is not closed here; a null result falls through
                    // to the clearing below.
                    if (response != null && !t.Result.Succedeed)
                    {
                        HandleProxyRequired(response.Error as WebException, () => RevokeAccessToken());
                        return;
                    }

                    Logger.Debug("[OAuth2] Revoke tokens done: resetting tokens in config");
                    // Chained assignment empties both the settings value and the local copy.
                    AccessToken = _appSettings.AccessToken = "";
                    RefreshToken = _appSettings.RefreshToken = "";

                    if (!(_proxyCreds.IsNullOrEmpty()))
                    {
                        Logger.Debug("Saving proxy credentials in config");
                        _appSettings.SetProxyInfo(_proxyCreds.Username, _proxyCreds.Password);
                        _proxyCreds.Reset();// remove pwd from mem
                    }

                    // Removes stored browser cookies for the configured domain so the next sign-in
                    // does not reuse the identity provider session.
                    DeleteCookies(OAuth2.Default.CookieDomain);

                    CloseDialog();
                });
        }

        private void CloseDialog()
        {
            _broker.Broadcast(this, new CloseViewRequest(this)
            {
                DialogResult = true,
            });
        }

        /// <summary>
        /// Deletes each top-level file in the Cookies folder that has a line whose lowercase form
        /// contains the domain; subfolders are skipped, not searched. An empty or null domain
        /// deletes nothing.
        /// </summary>
        private static void DeleteCookies(string domain)
        {
            if (String.IsNullOrEmpty(domain))
                return;

            string appDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Cookies);

            // The listing is copied to a list before any file is deleted inside the loop.
            foreach (var file in Directory.EnumerateFileSystemEntries(appDataDirectory).ToList())
            {
                var attributes = File.GetAttributes(file);
                if ((attributes & FileAttributes.Directory) == FileAttributes.Directory)
                    continue;

                bool containsTargetDomain = false;

                using (var sr = new StreamReader(file))
                {
                    string line = null;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Only the file text is lowered, so a domain such as "example.com" matches
                        // "Example.COM", but a domain configured with capitals never matches.
                        if (line.ToLower().Contains(domain))
                        {
                            containsTargetDomain = true;
                            break;
                        }
                    }
                }

                // Deletion happens after the reader is disposed, so the file is no longer open.
                if (containsTargetDomain)
                    File.Delete(file);
            }
        }

        private void ShowDefaultError()
        {
            // One localized message is used for every failure that has no message of its own.
            _broker.Broadcast(this, new ShowErrorMessage(Main.UnhandledErrorDuringLoginText));
        }

        private Uri FormatLoginUrl()
        {
            // GetRandomFileName returns eight random characters, a dot and three more; with the
            // dot removed the state is eleven characters.
            _authState = Path.GetRandomFileName().Replace(".", string.Empty);

            // Values are appended as configured with no URL encoding, so they must already be
            // valid in a query string.
            var queryString = Constants.AuthRequestParams.ResponseType + "=" + OAuth2.Default.ResponseType + "&" +
                              Constants.AuthRequestParams.ClientId + "=" + OAuth2.Default.ClientId + "&"
                              + Constants.AuthRequestParams.State + "=" + _authState;

            // Optional parameters are added only when configured.
            if (!string.IsNullOrEmpty(OAuth2.Default.RedirectUri))
                queryString += "&" + Constants.AuthRequestParams.RedirectUri + "=" + OAuth2.Default.RedirectUri;
            if (!string.IsNullOrEmpty(OAuth2.Default.Scope))
                queryString += "&" + Constants.AuthRequestParams.Scope + "=" + OAuth2.Default.Scope;
            if (!string.IsNullOrEmpty(OAuth2.Default.AccessType))
                queryString += "&" + Constants.AuthRequestParams.AccessType + "=" + OAuth2.Default.AccessType;
            if (!string.IsNullOrEmpty(OAuth2.Default.LoginUIType))
                queryString += "&" + Constants.AuthRequestParams.LoginUIType + "=" + OAuth2.Default.LoginUIType;
            if (!string.IsNullOrEmpty(OAuth2.Default.Strength))
                queryString += "&" + Constants.AuthRequestParams.Strength + "=" + OAuth2.Default.Strength;

            //language suffix pass to a potential sapi server or any other IdP that uses Lang query param to localize UI and content
            //length is 2 as we encode ISO 639-1 (http://www.loc.gov/standards/iso639-2/php/code_list.php)
            var ci = System.Globalization.CultureInfo.CurrentUICulture.Name;
            // Keeps the language part of the culture name, so "en-US" gives "en" and "fr" stays
            // "fr"; an empty culture name gives an empty lang value.
            var dashIndex = ci.IndexOf("-", StringComparison.Ordinal);
            if (dashIndex >= 0)
                ci = ci.Substring(0, dashIndex);
            queryString += "&" + Constants.AuthRequestParams.Lang + "=" + ci;

            // Replaces any query already in the configured authorize URI with the one built here.
            var builder = new UriBuilder(OAuth2.Default.AuthorizeTokenUri)
            {
                Query = queryString
            };

            Logger.Debug("[OAuth2] login web url: {0}", builder.Uri);

            return builder.Uri;
        }


        /// <summary>
        /// Strips one leading "#" or "?", splits on "&amp;" and assigns each chunk to the first
        /// parameter name it starts with, taking the text after its last "=". For
        /// "code=abc&amp;state=xyz" this sets AuthCode to "abc" and state to "xyz"; a chunk with no
        /// "=" yields the whole chunk.
        /// </summary>
        private AuthorizationStatus ParseAuthorizationParams(string response)
        {
            if (string.IsNullOrEmpty(response))
                return AuthorizationStatus.AuthCodeNotFound;

            Logger.Debug("[OAuth2] Parsing authorization code: {0}", response);

            if (response.StartsWith("#") || response.StartsWith("?"))
                response = response.Substring(1);

            string state = null;
            // AuthCode is not cleared here, so a code parsed earlier stays until a reset or a
            // state mismatch.
            _authResponseErrorCode = _authResponseErrorDescription = _authResponseErrorUri = null;

            var chunks = response.Split('&');

            foreach (string chunk in chunks)
            {
                if (chunk.StartsWith(Constants.AuthResponseParams.Code))
                    AuthCode = chunk.Split('=').Last();

                else if (chunk.StartsWith(Constants.AuthResponseParams.State))
                    state = chunk.Split('=').Last();

                else if (chunk.StartsWith(Constants.AuthResponseParams.Error))
                    _authResponseErrorCode = chunk.Split('=').Last();

                else if (chunk.StartsWith(Constants.AuthResponseParams.ErrorDescription))
                    _authResponseErrorDescription = chunk.Split('=').Last();

                else if (chunk.StartsWith(Constants.AuthResponseParams.ErrorUri))
                    _authResponseErrorUri = chunk.Split('=').Last();
            }

            // An error parameter wins even when a code is also present.
            if (_authResponseErrorCode != null)
            {
                return AuthorizationStatus.ResponseError;
            }

            if (string.IsNullOrEmpty(AuthCode))
            {
                return AuthorizationStatus.AuthCodeNotFound;
            }

            // Also fails when the response has no state at all, since state is then null while
            // _authState is set.
            if (_authState != state)
            {
                // Clears the rejected code so the early return in OnBrowserNavigatedTo does not
                // block later responses.
                AuthCode = null;
                return AuthorizationStatus.StateDontMatch;
            }

            return AuthorizationStatus.AuthCodeAcquired;
        }

        private long UnixTimestamp(DateTime utcDateTime)
        {
            // Seconds since 1970-01-01, truncated by the cast, and correct only for a UTC input;
            // for example 1970-01-02 00:00 gives 86400.
            return (long)(utcDateTime - new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
