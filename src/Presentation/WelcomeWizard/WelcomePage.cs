/*
 * Drives the first page of the welcome wizard. It fills in the server address and a welcome text
 * chosen by media support, and it can query the security service for server information when the
 * page is built. The query's completion handler records the server SAPI version. It also routes a
 * 407 proxy response to a credentials prompt that retries the query, and resumes a MoveNext the
 * user pressed while the answer was pending. MoveNext either advances the wizard or, for OAuth2
 * when not logged in, opens a login view whose success callback advances past the override. The
 * flags isMoveNextClicked, serverInfoRetrieved and isMovedNextDone tie these paths together.
 */
using VELNORA.Desktop.Messaging;
using System;
using System.Net;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Diagnostics;
using VELNORA.Desktop.ComponentModel;
using VELNORA.Sapi.Constants;
using System.Diagnostics;

namespace VELNORA.Desktop.Presentation.WelcomeWizard
{
    internal class WelcomePage : AbstractWelcomeWizardPage
    {
        private static readonly TraceSource logger = Tracing.GetDefaultSource();
        private static VELNORA.Desktop.Resources.Localization.WelcomeWizard _localization = new VELNORA.Desktop.Resources.Localization.WelcomeWizard();

        private readonly IMessageBroker broker;
        private readonly VELNORA.ComponentModel.ISecurityService securityService;
        private readonly VELNORA.ComponentModel.IApplicationConfiguration appSettings;
        /// <summary>
        /// Set by the first MoveNext call and never cleared, so the completion handler knows to
        /// advance the wizard once the server answers.
        /// </summary>
        private bool isMoveNextClicked = false;
        /// <summary>
        /// Keeps base.MoveNext from running twice through the override; OnNavigatedTo resets it
        /// when the page is shown again.
        /// </summary>
        private bool isMovedNextDone = false;
        /// <summary>
        /// Set on every answer from the server information query, error or not; MoveNext waits on
        /// it only when QueryServerInfoAtFirstRun is on.
        /// </summary>
        private bool serverInfoRetrieved = false;
        private string Username;
        /// <summary>
        /// Starts with an empty name and password, which GetServerInformation passes on until the
        /// proxy prompt supplies others.
        /// </summary>
        private ProxyCredentials ProxyCreds;
        public VELNORA.Desktop.Resources.Localization.WelcomeWizard Localization { get { return _localization; } }
        public WelcomePage(IMessageBroker broker, VELNORA.ComponentModel.ISecurityService securityService, VELNORA.ComponentModel.IApplicationConfiguration appSettings)
        {
            this.broker = broker;
            this.securityService = securityService;
            this.appSettings = appSettings;
            this.ProxyCreds = new ProxyCredentials("", "");
            this.serverInfoRetrieved = false;
            this.SetInitialPropertyValue(() => this.Server, this.appSettings.ServiceBaseUrl);
            // Both texts get the configured cloud name in place of {cloudName}; the PIM-only text
            // is used when EnableMediaSupport is false.
            string welcomeText = VELNORA.Desktop.Resources.Localization.WelcomeWizard.WelcomePage_WelcomeText.Replace("{cloudName}", Properties.Settings.Default.CloudName);
            string welcomeTextPIMOnly = VELNORA.Desktop.Resources.Localization.WelcomeWizard.WelcomePage_WelcomeTextPIMOnly.Replace("{cloudName}", Properties.Settings.Default.CloudName);
            logger.Information("Media support: {0}", (EnableMediaSupport ? "enabled" : "disabled"));
            this.SetInitialPropertyValue(() => this.WelcomeText, (EnableMediaSupport ? welcomeText : welcomeTextPIMOnly));
            logger.Information("Authentication type = {0}", Properties.Settings.Default.DefaultAuthenticationType);
            // The default authentication type copied here later decides whether MoveNext opens the
            // OAuth2 login instead of advancing.
            appSettings.AuthenticationType = Properties.Settings.Default.DefaultAuthenticationType;

            if (Properties.Settings.Default.QueryServerInfoAtFirstRun)
            {
                GetServerInformation();
                // Handles the first query and every retry started after proxy credentials are
                // entered. The service is shared, so the page stops listening once its own query
                // is answered: later queries of other callers must not move the wizard.
                EventHandler<VELNORA.ComponentModel.GetServerInformationCompletedEventArgs> completed = null;
                completed = (obj, args) =>
                {
                    IsBusy = false;
                    serverInfoRetrieved = true;
                    var result = args.ServerInformation;
                    if (result.Error != null)
                    {
                        logger.Error("Get server information SAPI failed: {0}", result.Error.Message);
                        // On a 407 answer the handler stays attached and returns, so the retried
                        // query started from the prompt comes back here; any other error falls
                        // through and the wizard goes on without server data.
                        if (this.HandleProxyRequired(result.Error as WebException, GetServerInformation))
                        {
                            return;
                        }
                        else
                        {
                            logger.Error("Get server information SAPI failed: {0}. No proxy error so move next anyway", result.Error.Message);
                            IsBusy = false;
                            securityService.GetServerInformation_Completed -= completed;
                            // Resumes the MoveNext that found the answer still pending and only
                            // showed the busy state.
                            if (isMoveNextClicked) MoveNext();
                        }
                    }
                    else
                    {
                        logger.Information("Get server information SAPI returned OK");
                        // Copies the server's version whenever it differs from the stored one:
                        // stored 0 and answer 3 gives 3, while stored 3 and answer 3 leaves it as
                        // is.
                        if (appSettings.ServerSapiVersion == 0 || appSettings.ServerSapiVersion != result.ServerSapiVersion)
                        {
                            appSettings.ServerSapiVersion = result.ServerSapiVersion;
                        }
                        IsBusy = false;
                        securityService.GetServerInformation_Completed -= completed;
                        if (isMoveNextClicked) MoveNext();
                    }
                };
                securityService.GetServerInformation_Completed += completed;
            }
        }

        private void GetServerInformation()
        {
            logger.Information("Get server information SAPI...");
            securityService.GetServerInformation(ProxyCreds.Username, ProxyCreds.Password);
        }

        /// <summary>
        /// Returns true only when the failure is a WebException carrying an HTTP response with
        /// status 407. In that case the credentials prompt is broadcast and the caller must wait
        /// for its callbacks. A null exception, a missing response or any other status returns
        /// false.
        /// </summary>
        private bool HandleProxyRequired(WebException ex, Action retryConnectionCallback)
        {
            if (ex == null)
            {
                return false;
            }
            HttpWebResponse hwr = ex.Response as HttpWebResponse;
            if (hwr == null)
            {
                return false;
            }
            if (hwr.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired)
            {
                // popup window to enter credentials.
                logger.Information("Proxy auth required: popup window to enter credentials then retry");
                Action<ProxyCredentials> credentialsProvidedCallback = cred =>
                {
                    IsBusy = true;
                    logger.Information("Proxy credentials entered by user: {0}/{1}: retry connection", cred.Username, "***");
                    // Only non-empty credentials are saved to settings, but whatever was entered
                    // becomes ProxyCreds for the retry.
                    if (!cred.IsNullOrEmpty())
                    {
                        logger.Debug("Saving proxy credentials for future use ({0}/{1})", cred.Username, "***");
                        this.appSettings.SetProxyInfo(cred.Username, cred.Password);
                    }
                    this.ProxyCreds = cred;
                    retryConnectionCallback();
                };

                var message = new ShowProxyRequiredAlert("", credentialsProvidedCallback);
                // When the prompt is cancelled, the unreachable-service error is shown and Cancel
                // is called on the page, so no retry happens.
                message.CredentialsCancelledCallback = () =>
                {
                    IsBusy = false;
                    ShowNetworkError();
                    this.Cancel();
                };
                this.broker.Broadcast(this, message);
                return true;
            }
            else
            {
                return false;
            }
        }

        private void ShowNetworkError()
        {
            var message = new ShowErrorMessage(VELNORA.Desktop.Resources.Localization.Main.ServiceUnreachableErrorLoginText);
            this.broker.Broadcast(this, message);
        }

        public string ServerInformation
        {
            get { return GetPropertyValue(() => this.ServerInformation); }
            set { SetPropertyValue(() => this.ServerInformation, value); }
        }

        public override void OnNavigatedTo(WizardNavigationDirection direction)
        {
            logger.Information("Welcome Wizard - Navigated to Welcome Page");
            base.OnNavigatedTo(direction);
            // Clearing the flag on arrival lets the override call base.MoveNext again after the
            // user comes back to this page.
            isMovedNextDone = false;
        }

        protected override void MoveNext()
        {
            isMoveNextClicked = true;
            // While the first-run query is unanswered, only busy is shown; the completion handler
            // then calls MoveNext again, which takes the else branch because serverInfoRetrieved
            // is set by then.
            if (Properties.Settings.Default.QueryServerInfoAtFirstRun && !serverInfoRetrieved)
            {
                base.IsBusy = true;
            }
            else
            {
                // The lock keeps the check and the setting of isMovedNextDone together when
                // MoveNext is reached both from the button and from the completion handler.
                lock (this)
                {
                    if (appSettings.IsLoggedIn || appSettings.AuthenticationType != LoginType.OAuth2)
                    {
                        if (!isMovedNextDone)
                        {
                            base.MoveNext();
                        }
                    }
                    else
                    {
                        // isMovedNextDone is still set below, so a later call through this branch
                        // never reaches base.MoveNext; advancing after a successful login goes
                        // through MoveNextBase instead.
                        OpenWindowToOAuth2Login();
                    }
                    isMovedNextDone = true;
                }
            }
        }

        public override int Rank
        {
            get
            {
                return 0;
            }
        }

        public override string PageTitle
        {
            get
            {
                return VELNORA.Desktop.Resources.Localization.WelcomeWizard.WelcomePage_Title.Replace("{cloudName}", Properties.Settings.Default.CloudName);
            }
        }

        public string HeaderText
        {
            get
            {
                return VELNORA.Desktop.Resources.Localization.WelcomeWizard.WelcomePage_HeaderText;
            }
        }

        protected override bool CanFinish
        {
            get
            {
                return false;
            }
        }

        public override bool IsFinishVisible
        {
            get
            {
                return false;
            }
        }

        protected override bool CanMovePrevious
        {
            get
            {
                return false;
            }
        }

        public override bool IsMovePreviousVisible
        {
            get
            {
                return false;
            }
        }

        public override string MoveNextButtonLabel
        {
            get
            {
                return VELNORA.Desktop.Resources.Localization.WelcomeWizard.WelcomePage_MoveNextButtonLabel;
            }
        }

        public string Server
        {
            get { return GetPropertyValue(() => this.Server); }
            set { SetPropertyValue(() => this.Server, value); }
        }

        public string WelcomeText
        {
            get { return GetPropertyValue(() => this.WelcomeText); }
            set { SetPropertyValue(() => this.WelcomeText, value); }
        }

        public override string CancelButtonLabel
        {
            get
            {
                return VELNORA.Desktop.Resources.Localization.WelcomeWizard.CancelButtonLabel;
            }
        }

        public override void OnWizardFinished()
        {
            base.OnWizardFinished();

            // A faulted or skipped wizard leaves IsLoggedIn unchanged; otherwise an OAuth2 run
            // counts as logged in once the wizard finishes.
            if (!IsFault && !IsSkipped && (appSettings.AuthenticationType == LoginType.OAuth2))
            {
                this.appSettings.IsLoggedIn = true;
            }
        }

        public bool EnableMediaSupport
        {
            get
            {
                return VELNORA.Desktop.Properties.Settings.Default.EnableMediaSupport;
            }
        }

        public void OpenWindowToOAuth2Login()
        {
            logger.Information("Opening OAuth2 Login Window...");
            IsBusy = true;
            // The callback runs when the login view reports back; until then the page stays busy.
            broker.Broadcast(this, new ShowLoginOAuth2WebView((result) =>
            {
                IsBusy = false;

                if (result.Succedeed == true)
                {
                    // A null user name is stored as empty, and the connection info is saved with
                    // an empty password.
                    Username = result.Username == null ? "" : result.Username;
                    appSettings.SetConnectionInfo(Username, "");
                    logger.Information("OAuth2 Login OK");
                    MoveNextBase();
                }
                else
                {
                    // On failure the page only clears busy; the OAuth2 branch of MoveNext does not
                    // check isMovedNextDone, so pressing next again reopens the login view.
                    logger.Error("oauth login fails,remain ");
                }
            }));
        }

        /// <summary>
        /// Calls the base MoveNext directly and skips the override's checks; going through the
        /// override while IsLoggedIn is still false would open the login window again.
        /// </summary>
        private void MoveNextBase()
        {
            base.MoveNext();
        }
    }
}
