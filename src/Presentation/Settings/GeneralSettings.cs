using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;
using VELNORA.ComponentModel;
using VELNORA.Desktop.Messaging;
using VELNORA.Desktop.Presentation.Model;
using VELNORA.Messaging;
using VELNORA.Sapi.Constants;
using Topics.Radical.ComponentModel;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Diagnostics;
using Topics.Radical.Model;

namespace VELNORA.Desktop.Presentation.Settings
{
    /// <summary>
    /// The General page: the account, shown when signed in and entered when signed out, signing
    /// in and out, the autostart and sync balloon choices, and the log. The two choices are kept
    /// only when the settings are accepted; signing in or out takes effect at once.
    /// </summary>
    internal class GeneralSettings : AbstractUserSettings
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private static readonly TraceSource logger = Tracing.GetDefaultSource();
        private static readonly VELNORA.Desktop.Resources.Localization.GeneralSettings _localization = new VELNORA.Desktop.Resources.Localization.GeneralSettings();

        private readonly IMessageBroker broker;
        private readonly ISyncService syncService;
        private readonly ISecurityService securityService;
        private readonly IDispatcher dispatcher;

        public GeneralSettings(IApplicationConfiguration configuration, IMessageBroker broker, ISyncService syncService, ISecurityService securityService, IDispatcher dispatcher)
            : base(configuration, broker, syncService)
        {
            this.broker = broker;
            this.syncService = syncService;
            this.securityService = securityService;
            this.dispatcher = dispatcher;

            this.SetInitialPropertyValue(() => AutoStartOnWindowsLogon, IsAutoStartRegistered());
            this.SetInitialPropertyValue(() => ShowSyncBaloon, configuration.DefaultSyncBaloonCheckBoxValue);
            this.SetInitialPropertyValue(() => Account, this.CreateAccountModel());

            // The busy state gates the account button.
            this.GetPropertyMetadata(() => IsBusy)
                .AddCascadeChangeNotifications(() => CanAccountAction);

            // The troubleshooting window reports here when a log sending ends.
            this.broker.Subscribe<SendLogStatusChanged>(this, InvocationModel.Safe, (s, msg) =>
            {
                OnPropertyChanged(() => LastSendLogText);
            });
        }

        public VELNORA.Desktop.Resources.Localization.GeneralSettings Localization
        {
            get { return _localization; }
        }

        public override string SourceKey
        {
            get { return string.Empty; }
        }

        public override string Title
        {
            get { return VELNORA.Desktop.Resources.Localization.GeneralSettings.TitleLabel; }
        }

        public override string SettingImage
        {
            get { return "/selmevio;component/Resources/general-2x.png"; }
        }

        /// <summary>
        /// The page is always there, and comes before the source pages.
        /// </summary>
        public override bool IsAvailable
        {
            get { return true; }
        }

        public override int Priority
        {
            get { return -1; }
        }

        /// <summary>
        /// Open while signed out, so the user can sign in here; locked only while a
        /// synchronization runs.
        /// </summary>
        public override bool DisableChanges
        {
            get { return this.Configuration.IsLoggedIn && this.syncService.IsSyncProcessRunning; }
        }

        public string AutoStartOnWindowsLogonLabel
        {
            get { return VELNORA.Desktop.Resources.Localization.GeneralSettings.AutoStartOnWindowsLogon.Replace("{applicationName}", Properties.Settings.Default.ApplicationName); }
        }

        public bool AutoStartOnWindowsLogon
        {
            get { return this.GetPropertyValue(() => AutoStartOnWindowsLogon); }
            set { this.SetPropertyValue(() => AutoStartOnWindowsLogon, value); }
        }

        /// <summary>
        /// The tray shows its start and end balloons only when this is on and the
        /// EnableSyncBaloon setting allows them.
        /// </summary>
        public bool ShowSyncBaloon
        {
            get { return this.GetPropertyValue(() => ShowSyncBaloon); }
            set { this.SetPropertyValue(() => ShowSyncBaloon, value); }
        }

        public bool IsSyncBaloonChoiceVisible
        {
            get { return Properties.Settings.Default.EnableSyncBaloon; }
        }

        /// <summary>
        /// An EditAccountModel while signed out, a ReadonlyAccountModel while signed in.
        /// </summary>
        [MementoPropertyMetadata(TrackChanges = false)]
        public object Account
        {
            get { return this.GetPropertyValue(() => Account); }
            private set { this.SetPropertyValue(() => Account, value); }
        }

        public string AccountButtonText
        {
            get
            {
                return this.Configuration.IsLoggedIn
                    ? VELNORA.Desktop.Resources.Localization.GeneralSettings.EditAccountButtonText
                    : VELNORA.Desktop.Resources.Localization.GeneralSettings.LoginButtonText;
            }
        }

        [MementoPropertyMetadata(TrackChanges = false)]
        public bool IsBusy
        {
            get { return this.GetPropertyValue(() => IsBusy); }
            private set { this.SetPropertyValue(() => IsBusy, value); }
        }

        [MementoPropertyMetadata(TrackChanges = false)]
        public string BusyText
        {
            get { return this.GetPropertyValue(() => BusyText); }
            private set { this.SetPropertyValue(() => BusyText, value); }
        }

        /// <summary>
        /// Why the last sign-in failed; null when there is nothing to show.
        /// </summary>
        [MementoPropertyMetadata(TrackChanges = false)]
        public string ErrorText
        {
            get { return this.GetPropertyValue(() => ErrorText); }
            private set { this.SetPropertyValue(() => ErrorText, value); }
        }

        /// <summary>
        /// When the log was last sent and whether that worked; empty before the first sending.
        /// </summary>
        public string LastSendLogText
        {
            get
            {
                var date = this.Configuration.LastSendLogDate;
                if (string.IsNullOrEmpty(date))
                {
                    return string.Empty;
                }

                var format = this.Configuration.LastSendLogSuccessfull
                    ? VELNORA.Desktop.Resources.Localization.GeneralSettings.LastSendLog
                    : VELNORA.Desktop.Resources.Localization.GeneralSettings.LastSendLogFailed;
                return string.Format(format, date);
            }
        }

        public bool CanAccountAction
        {
            get { return !this.IsBusy; }
        }

        /// <summary>
        /// Signs out while signed in, signs in otherwise: through the OAuth2 web view when the
        /// configuration uses OAuth2, else on the service with the entered account.
        /// </summary>
        public void AccountAction()
        {
            this.ErrorText = null;

            if (this.Configuration.IsLoggedIn)
            {
                this.Logout();
            }
            else
            {
                this.Login();
            }
        }

        public void ViewLog()
        {
            this.broker.Broadcast(this, new ShowTroubleshootingCommand(this));
        }

        protected override void OnAcceptingChanges(CancelEventArgs e)
        {
            base.OnAcceptingChanges(e);

            this.Configuration.DefaultSyncBaloonCheckBoxValue = this.ShowSyncBaloon;

            if (this.AutoStartOnWindowsLogon != IsAutoStartRegistered())
            {
                SetAutoStart(this.AutoStartOnWindowsLogon);
            }
        }

        private object CreateAccountModel()
        {
            if (this.Configuration.IsLoggedIn)
            {
                var owner = string.Format("{0} {1}", this.Configuration.Firstname, this.Configuration.Lastname).Trim();
                return new ReadonlyAccountModel(
                    this.Configuration.Username,
                    VELNORA.Desktop.Resources.Localization.GeneralSettings.UsernameLabel,
                    owner,
                    VELNORA.Desktop.Resources.Localization.GeneralSettings.AccountOwnerLabel,
                    this.Configuration.ServiceBaseUrl,
                    VELNORA.Desktop.Resources.Localization.WelcomeWizard.LoginPage_ServerLabelText);
            }

            return new EditAccountModel(this.Configuration.Username, string.Empty, this.Configuration.ServiceBaseUrl);
        }

        private void Login()
        {
            if (this.Configuration.AuthenticationType == LoginType.OAuth2)
            {
                this.SetBusy(VELNORA.Desktop.Resources.Localization.GeneralSettings.BusyText);
                this.broker.Broadcast(this, new ShowLoginOAuth2WebView(result =>
                {
                    this.IsBusy = false;
                    if (result.Succedeed)
                    {
                        // OAuth2 keeps no password.
                        this.Configuration.SetConnectionInfo(result.Username ?? string.Empty, string.Empty);
                        this.OnLoggedIn();
                    }
                }));
                return;
            }

            var account = (EditAccountModel)this.Account;
            if (string.IsNullOrWhiteSpace(account.Username) || string.IsNullOrWhiteSpace(account.Password) || string.IsNullOrWhiteSpace(account.Server))
            {
                this.ErrorText = VELNORA.Desktop.Resources.Localization.GeneralSettings.LoginIsInvalidErrorText;
                return;
            }

            this.SapiLogin(account, this.Configuration.UsernameProxy ?? string.Empty, this.Configuration.PasswordProxy ?? string.Empty);
        }

        private void SapiLogin(EditAccountModel account, string proxyUser, string proxyPassword)
        {
            logger.Information("Settings: signing in as {0}", account.Username);
            this.SetBusy(VELNORA.Desktop.Resources.Localization.GeneralSettings.BusyText);

            this.securityService.LoginAsync(account.Server, account.Username, account.Password, proxyUser, proxyPassword)
                .ContinueWith(t => this.dispatcher.Dispatch(() => this.OnSapiLoginCompleted(t, account)));
        }

        private void OnSapiLoginCompleted(Task<LoginResult> task, EditAccountModel account)
        {
            this.IsBusy = false;

            if (task.IsFaulted)
            {
                logger.Error("Settings: sign-in failed", task.Exception);
                this.ErrorText = VELNORA.Desktop.Resources.Localization.Main.ServiceUnreachableErrorLoginText;
                return;
            }

            var result = task.Result;
            if (result.Succedeed)
            {
                this.Configuration.SetConnectionInfo(account.Username, account.Password, account.Server);
                this.OnLoggedIn();
            }
            else if (result.ProxyCredentialRequired)
            {
                // The proxy dialog saves what the user enters; the sign-in is then tried again
                // with it.
                this.broker.Broadcast(this, new ShowProxyRequiredAlert(string.Empty, cred => this.SapiLogin(account, cred.Username, cred.Password))
                {
                    CredentialsCancelledCallback = () => { }
                });
            }
            else if (result.PaymentRequired)
            {
                this.ErrorText = VELNORA.Desktop.Resources.Localization.WelcomeWizard.LoginPage_LoginPaymentRequiredErrorText.Replace("{cloudName}", Properties.Settings.Default.CloudName);
            }
            else if (result.ServerErrorCode == -1)
            {
                // No answer from the service at all.
                this.ErrorText = VELNORA.Desktop.Resources.Localization.Main.ServiceUnreachableErrorLoginText;
            }
            else
            {
                this.ErrorText = VELNORA.Desktop.Resources.Localization.GeneralSettings.LoginIsInvalidErrorText;
            }
        }

        private void Logout()
        {
            logger.Information("Settings: signing out");

            if (this.Configuration.AuthenticationType == LoginType.OAuth2)
            {
                // While signed in, the OAuth2 web view signs out: it revokes the tokens and
                // clears the account.
                this.SetBusy(VELNORA.Desktop.Resources.Localization.GeneralSettings.BusyTextLogout);
                this.broker.Broadcast(this, new ShowLoginOAuth2WebView(result =>
                {
                    this.IsBusy = false;
                    if (!this.Configuration.IsLoggedIn)
                    {
                        this.OnLoggedOut();
                    }
                }));
                return;
            }

            this.securityService.LogoffAsync();
            this.Configuration.IsLoggedIn = false;
            // The user name stays, so signing in again only needs the password.
            this.Configuration.SetConnectionInfo(this.Configuration.Username, string.Empty);
            this.OnLoggedOut();
        }

        /// <summary>
        /// The security service already announces the session when it opens, but before the
        /// configuration counts as signed in; listeners are told again once it does.
        /// </summary>
        private void OnLoggedIn()
        {
            this.Configuration.IsLoggedIn = true;
            this.OnAccountChanged();
            this.broker.Broadcast(this, new UserLoggedIn());
        }

        private void OnLoggedOut()
        {
            this.OnAccountChanged();
            this.broker.Broadcast(this, new UserLoggedOff());
        }

        private void OnAccountChanged()
        {
            this.Account = this.CreateAccountModel();
            OnPropertyChanged(() => AccountButtonText);
        }

        private void SetBusy(string text)
        {
            this.BusyText = text;
            this.IsBusy = true;
        }

        private static bool IsAutoStartRegistered()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
            {
                return key != null && key.GetValue(Properties.Settings.Default.ApplicationName) != null;
            }
        }

        /// <summary>
        /// Windows starts the programs listed under the user's Run key at sign-in.
        /// </summary>
        private static void SetAutoStart(bool enabled)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (enabled)
                {
                    key.SetValue(Properties.Settings.Default.ApplicationName, "\"" + Assembly.GetEntryAssembly().Location + "\"");
                }
                else
                {
                    key.DeleteValue(Properties.Settings.Default.ApplicationName, false);
                }
            }
        }
    }
}
