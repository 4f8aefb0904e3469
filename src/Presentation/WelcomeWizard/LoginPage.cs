/*
 * Drives the login step of the welcome wizard. It collects a username, password and server,
 * validates them, and then either logs in through the security service or first through the Wassup
 * service and then through the security service with the returned token. Every async result
 * continues on a scheduler captured from the calling thread's synchronization context. Retries
 * after proxy prompts, the single 417 retry and the terms-and-conditions prompt all hand work to
 * the dispatcher from a short-lived thread. The wizard advances with base.MoveNext only once
 * login, the server version check and terms acceptance all succeed. IsBusy, IsFault and FaultText
 * carry the page state to the view.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using VELNORA.ComponentModel;
using Topics.Radical.ComponentModel.Messaging;
using Topics.Radical.Windows.Presentation.Services.Validation;
using Topics.Radical.Validation;
using Topics.Radical.Windows.Presentation.ComponentModel;
using Topics.Radical.Windows.Presentation.Messaging;
using Topics.Radical.Windows.Presentation.Services;
using VELNORA.Desktop.ComponentModel;
using VELNORA.Desktop.Messaging;
using VELNORA.Helpers;
using Topics.Radical.Diagnostics;
using VELNORA.Desktop.Services;
using Topics.Radical.ComponentModel;
using VELNORA.Sapi.Constants;
using VELNORA.Desktop.Resources.Localization;
using System.Diagnostics;
using System.Threading;


namespace VELNORA.Desktop.Presentation.WelcomeWizard
{
	/// <summary>
	/// Concrete WelcomeWizard service login page
	/// </summary>
	class LoginPage : AbstractWelcomeWizardPage, ICanBeValidated, IDataErrorInfo
	{
		#region Private Fileds
		/// <summary>
		/// The disptach form the UI service
		/// </summary>
		private readonly Topics.Radical.ComponentModel.IDispatcher _dispatcher;

		/// <summary>
		/// Service to authenticate to the Sapi
		/// </summary>
		private readonly ISecurityService _securityService;

		/// <summary>
		/// Service to authenticate to the WassUp
		/// </summary>
		private readonly IWassupService _wassupService;

		/// <summary>
		/// Application configuration
		/// </summary>
		private readonly IApplicationConfiguration _appSettings;

		/// <summary>
		/// Log listener
		/// </summary>
		private static readonly TraceSource Logger = Tracing.GetDefaultSource();

		/// <summary>
		/// Broker for handling request to OM UI core
		/// </summary>
		private readonly IMessageBroker _broker;

		/// <summary>
		/// Localization object for this page
		/// </summary>
		private static readonly VELNORA.Desktop.Resources.Localization.WelcomeWizard _localization = new VELNORA.Desktop.Resources.Localization.WelcomeWizard();

		/// <summary>
		/// If we are retrying for an expectation failed, we remember it, so that
		/// we retry only once.
		/// </summary>
		private bool _retryingForExpectationFailed;
		#endregion

		/// <summary>
		/// Constructor
		/// </summary>
		public LoginPage(IMessageBroker broker, ISecurityService securityService, IApplicationConfiguration appSettings, IDispatcher dispatcher, IWassupService wassupService) : base()
		{
			this._broker = broker;
			this._securityService = securityService;
			this._appSettings = appSettings;
			this._dispatcher = dispatcher;
			this._retryingForExpectationFailed = false;
			this._wassupService = wassupService;

			// Blank stored credentials are not copied, so these fields stay unset and the
			// validation rules report them as missing.
			if (!string.IsNullOrWhiteSpace(_appSettings.Username))
			{
				SetInitialPropertyValue(() => this.Username, _appSettings.Username);
			}
			if (!string.IsNullOrWhiteSpace(_appSettings.Password))
			{
				SetInitialPropertyValue(() => this.Password, _appSettings.Password);
			}
			// The server is always seeded from configuration, even when blank, in which case the
			// "Missing server address." rule fails.
			SetInitialPropertyValue(() => this.Server, _appSettings.ServiceBaseUrl);
			// The server field starts hidden and only ShowServer can reveal it, because the setter
			// is private.
			SetInitialPropertyValue(() => this.IsServerVisible, false); //default value
		}

		/// <summary>
		/// The page is skipped when a login already exists or OAuth2 is configured. Setting
		/// IsSkipped also stops OnWizardFinished from overwriting the stored connection info.
		/// </summary>
		public override WizardNavigatingBehavior OnNavigatingTo(WizardNavigationDirection direction)
		{
			Logger.Information("Welcome Wizard - Navigating to Login Page");
			if (_appSettings.IsLoggedIn ||
				_appSettings.AuthenticationType == LoginType.OAuth2
			)
			{
				Logger.Information("Welcome Wizard - Skip LoginPage (user logged in or OAuth2)");

				//we set the Page to 'skipped'
				this.IsSkipped = true;
				return WizardNavigatingBehavior.SkipCurrentPage;
			}
			// Proxy credentials are reloaded from configuration on each non-skipped visit, which
			// replaces any credentials typed into an earlier proxy prompt.
			InternalProxyUsername = _appSettings.UsernameProxy;
			InternalProxyPassword = _appSettings.PasswordProxy;

			return base.OnNavigatingTo(direction);
		}

		#region Validation
		/// <summary>
		/// Each of the three rules fails on a null, empty or whitespace-only value, so a value of "
		/// " counts as missing.
		/// </summary>
		protected override IValidationService GetValidationService()
		{
			//Perform validation
			var b = new ValidatorBaseFactory();

			var validator = b.CreateValidator<LoginPage>()
				.AddRule(vm => vm.Username, ctx => string.IsNullOrWhiteSpace(ctx.Entity.Username) ? RuleEvaluation.Failed : RuleEvaluation.Succeeded, "Missing username")
				.AddRule(vm => vm.Password, ctx => string.IsNullOrWhiteSpace(ctx.Entity.Password) ? RuleEvaluation.Failed : RuleEvaluation.Succeeded, "Missing password")
				.AddRule(vm => vm.Server, ctx => string.IsNullOrWhiteSpace(ctx.Entity.Server) ? RuleEvaluation.Failed : RuleEvaluation.Succeeded, "Missing server address.")
				;
			var vs = new EntityValidationService<LoginPage>(this, validator);
			return vs;
		}
		#endregion
		#region Localization Properties
		public VELNORA.Desktop.Resources.Localization.WelcomeWizard Localization { get { return _localization; } }

		public string DismissFaultText
		{
			get { return VELNORA.Desktop.Resources.Localization.WelcomeWizard.DismissFaultText; }
		}
		#endregion

		#region Overriding Commands
		public override int Rank
		{
			get
			{
				return 10;
			}
		}
		public override string PageTitle
		{
			get
			{
				return VELNORA.Desktop.Resources.Localization.WelcomeWizard.LoginPage_Title;
			}
		}
		#endregion

		#region Customize Navigation
		/// <summary>
		/// Finish is disabled and hidden, so the only way forward is MoveNext, which triggers the
		/// login.
		/// </summary>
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

		public override string MovePreviousButtonLabel
		{
			get
			{
				return VELNORA.Desktop.Resources.Localization.WelcomeWizard.LoginPage_MovePreviousButtonLabel;
			}
		}
		public override string MoveNextButtonLabel
		{
			get
			{
				return VELNORA.Desktop.Resources.Localization.WelcomeWizard.LoginPage_MoveLoginButtonLabel;
			}
		}
		public override string CancelButtonLabel
		{
			get
			{
				return VELNORA.Desktop.Resources.Localization.WelcomeWizard.CancelButtonLabel;
			}
		}
		#endregion

		#region INavigation Implementation
		public override void OnNavigatedTo(WizardNavigationDirection direction)
		{
			Logger.Information("Welcome Wizard - Navigated to Login Page");
			base.OnNavigatedTo(direction);
			// Validation state is reset on arrival so that errors from an earlier visit are not
			// shown before the user acts.
			this.ValidationService.Reset();
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// The stored proxy credentials are used only when both are non-blank. For example, a user
		/// "proxy" with a blank password results in PerformLogin("", ""), which means no proxy
		/// credentials.
		/// </summary>
		private void PerformLogin()
		{
			if (!string.IsNullOrWhiteSpace(InternalProxyUsername) && !string.IsNullOrWhiteSpace(InternalProxyPassword))
			{
				PerformLogin(InternalProxyUsername, InternalProxyPassword);
				return;
			}
			PerformLogin("", "");
		}

		/// <summary>
		/// Proxy username
		/// </summary>
		private string InternalProxyUsername { get; set; }

		/// <summary>
		/// Proxy password
		/// </summary>
		private string InternalProxyPassword { get; set; }

		/// <summary>
		/// Only LoginType.Wassup takes the Wassup path; every other type goes straight to the Sapi
		/// login. OAuth2 never reaches this point because OnNavigatingTo skips the page.
		/// </summary>
		private void PerformLogin(string usernameProxy, string passwordProxy)
		{
			if (_appSettings.AuthenticationType == LoginType.Wassup)
			{
				WassupLogin(Server, Username, Password, usernameProxy, passwordProxy);
				return;
			} 
			SapiLogin(Server, Username, Password, usernameProxy, passwordProxy);
		}

		public void WassupLogin(string server, string username, string password, string proxyUser, string proxyPassword)
		{
			Logger.Information("Wassup Login...");
			// The scheduler must be captured before the async call so the continuation runs back
			// on this context. TaskScheduler.FromCurrentSynchronizationContext throws if the
			// calling thread has no synchronization context.
			var sch = TaskScheduler.FromCurrentSynchronizationContext();

			IsBusy = true;

			_wassupService.LoginAsync(server, username, password, proxyUser, proxyPassword).ContinueWith(t =>
			{
				// The session id is cleared on every completion of the Wassup call, whether it
				// succeeded, failed or needs a proxy.
				_appSettings.SessionId = "";
				if (t.IsFaulted)
				{
					var subject = string.Format("Wassup Login Error during LoginAsync: {0}", t.Exception);
					Logger.Error(subject, t.Exception);

					FaultText = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessageWassup;

					IsBusy = false;
					IsFault = true;
				}
				else
				{
					var completedInfo = t.Result;

					if (completedInfo.Succedeed)
					{
						Logger.Information("Wassup Login OK");
						// After a successful Wassup login, a Sapi login is chained. It uses the
						// stored WassupAuthToken as the username and a configured default
						// password. The new thread only hands the call to the dispatcher, so
						// SapiLogin captures its scheduler wherever the dispatcher runs it.
						var threadsso = new Thread(() =>
						{
							_dispatcher.Dispatch(() => 
							{
								SapiLogin(server, _appSettings.WassupAuthToken, VELNORA.Desktop.Properties.Wassup.Default.WassupDefaultPassword, proxyUser, proxyPassword);
							});
						});
						threadsso.Start();
					}
					else if (completedInfo.ProxyCredentialRequired)
					{
						//We hide the wizard, so that the progessbar won't be displayed
						IsBusy = true;
						Logger.Information("Retry Wassup Login for ProxyCredentialRequired (HTTP 407)");
						Action<ProxyCredentials> onCredentialsSet = cred =>
						{
							var thread = new Thread(() =>
							{
								_dispatcher.Dispatch(() =>
								{
									InternalProxyUsername = cred.Username;
									InternalProxyPassword = cred.Password;
									PerformLogin(cred.Username, cred.Password);
								});
							});
							thread.Start();
						};
						ShowProxyRequiredAlert alert = new ShowProxyRequiredAlert("text", onCredentialsSet)
						{
							CredentialsCancelledCallback = () => { return; }
						};
						_broker.Broadcast(this, alert);
					}
					else
					{
						// A 403 shows the invalid-login text. Codes 400, 401, 404 and 500, and
						// every other code, show the same Wassup message and differ only in the
						// log line.
						if (completedInfo.ServerErrorCode == 403)
						{
							Logger.Error("Wassup Login forbidden");
							FaultText = VELNORA.Desktop.Resources.Localization.WelcomeWizard.LoginPage_LoginIsInvalidErrorText;
						}
						else if (completedInfo.ServerErrorCode == 400 || //Bad request
							completedInfo.ServerErrorCode == 401 ||  //Unauthorized
							completedInfo.ServerErrorCode == 404 ||  //Not found
							completedInfo.ServerErrorCode == 500		//Internal error
						 )
						{
							Logger.Error("Wassup Login error");
							FaultText = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessageWassup;
						}
						else
						{
							Logger.Error("Wassup Login unknown error");
							//Unknown error
							FaultText = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessageWassup;
						}

						// Any failure path sets both flags so the view shows FaultText and hides
						// the progress state.
						IsBusy = false;
						IsFault = true;
					}
				
				}
			}, sch);
		}

		private void SapiLogin(string server, string username, string password, string usernameProxy, string passwordProxy)
		{
			Logger.Information("Sapi Login...");

			var sch = TaskScheduler.FromCurrentSynchronizationContext();

			IsBusy = true;
			// IsFault is cleared at the start so that a previous error is hidden while this
			// attempt runs.
			IsFault = false;
			_securityService.LoginAsync(server, username, password, usernameProxy, passwordProxy).ContinueWith(t =>
			{
				// An exception from LoginAsync is treated as an unreachable service, which is
				// separate from a completed but unsuccessful login.
				if (t.IsFaulted)
				{
					IsBusy = false;
					var subject = string.Format("Sapi Login Error during LoginAsync: {0}", t.Exception);
					Logger.Error(subject, t.Exception);

					FaultText = VELNORA.Desktop.Resources.Localization.Main.ServiceUnreachableErrorLoginText;
					IsFault = true;
				}
				else
				{
					var completedInfo = t.Result;
					Logger.Information("LoginAsync status.Succedeed: {0}", completedInfo.Succedeed);

					if (completedInfo.Succedeed)
					{
						// Once authenticated, server information is fetched with the same proxy
						// credentials. Its continuation also runs on the captured scheduler.
						this._securityService.GetServerInformation(usernameProxy, passwordProxy).ContinueWith(tt =>
						{
							if (tt.IsFaulted)
							{
								// The session is logged off before the fault is shown. The fault
								// fields are set in the log-off continuation, so they appear only
								// after log-off completes.
								this._securityService.LogoffAsync().ContinueWith(tas =>
								{
									Logger.Error("Sapi Login error, unable to connect to server");
									FaultText = VELNORA.Desktop.Resources.Localization.Settings.ServerNotCompatibleNotReachedMessage;
									IsBusy = false;
									IsFault = true;
								}, sch);
								return;
							}
							else
							{
								var infos = tt.Result;
								// A server reporting a version below the configured minimum causes
								// a log-off. The continuation then shows a message box, broadcasts
								// ApplicationShutdown and shuts down the WPF application.
								if (infos.ServerSapiVersion < VELNORA.Desktop.Properties.Settings.Default.ServerMinAllowedVersion)
								{
									Logger.Error("Server sapi version {0} lower than minimum allowed {1}", infos.ServerSapiVersion, VELNORA.Desktop.Properties.Settings.Default.ServerMinAllowedVersion);
									this._securityService.LogoffAsync().ContinueWith(tas =>
									{
										System.Windows.Forms.MessageBox.Show(VELNORA.Desktop.Resources.Localization.Settings.ServerNotCompatibleMessage);
										_broker.Broadcast(this, new ApplicationShutdown(Topics.Radical.Windows.Presentation.Boot.ApplicationShutdownReason.UserRequest));
										System.Windows.Application.Current.Shutdown();
									}, sch);
									return;
								}

                                //we must go to the next step but it must be done in the main UI thread
                                _appSettings.ServerSapiVersion = infos.ServerSapiVersion;
                                // The server version is saved before branching. The terms check,
                                // when enabled, calls MoveNext itself once it is satisfied.
                                if (VELNORA.Desktop.Properties.Settings.Default.ShowTermsAndConditionsUri)
								{
									CheckTermsAndConditionsAccepted(); //When done, it does the MoveNext
								}
								else
								{
									//We already complete the phase
									IsBusy = false;
									base.MoveNext();
								}
							}
						}, sch);
					}
					else
					{
						// Same proxy handling as the Wassup branch. The callback re-enters through
						// PerformLogin, so the configured authentication type decides the retry
						// path.
						if (completedInfo.ProxyCredentialRequired)
						{
							//We hide the wizard, so that the progessbar won't be displayed
							IsBusy = true;
							Logger.Information("Retry SAPI Login for ProxyCredentialRequired (HTTP 407)");
							Action<ProxyCredentials> onCredentialsSet = cred =>
							{
								var thread = new Thread(() =>
								{
									_dispatcher.Dispatch(() =>
									{
										InternalProxyUsername = cred.Username;
										InternalProxyPassword = cred.Password;
										PerformLogin(cred.Username, cred.Password);
									});
								});
								thread.Start();
							};
							ShowProxyRequiredAlert alert = new ShowProxyRequiredAlert("text", onCredentialsSet);
							alert.CredentialsCancelledCallback = () => { return; };
							_broker.Broadcast(this, alert);
						}
						else
						{
							// The flags are checked in a fixed order: PaymentRequired, then
							// Forbidden, then ExpectationFailed, then the server error code. The
							// first true flag decides the message.
							if (completedInfo.PaymentRequired)
							{
								Logger.Error("SAPI Login error: Payment Required");
								// The "{cloudName}" placeholder in the localized text is replaced
								// with the configured cloud name.
								FaultText = VELNORA.Desktop.Resources.Localization.WelcomeWizard.LoginPage_LoginPaymentRequiredErrorText.Replace(
									"{cloudName}", VELNORA.Desktop.Properties.Settings.Default.CloudName);

								IsBusy = false;
								IsFault = true;
							}
							else if (completedInfo.Forbidden)
							{
								Logger.Error("SAPI Login error: Forbidden");
								FaultText = VELNORA.Desktop.Resources.Localization.WelcomeWizard.LoginPage_LoginIsInvalidErrorText;

								IsBusy = false;
								IsFault = true;
							}
							else if (completedInfo.ExpectationFailed)
							{
								//We hide the wizard, so that the progessbar won't be displayed
								IsBusy = true;
								// The first 417 sets the flag and reruns PerformLogin() with the
								// stored proxy credentials. A later 417 while the flag is true
								// becomes a fault. Nothing here resets the flag, so this page
								// instance retries at most once.
								if (!this._retryingForExpectationFailed)
								{
									Logger.Information("Retry SAPI Login for ExpectationFailed error (HTTP 417): trying with Expect 100-continue set to false");
									this._retryingForExpectationFailed = true;
									var thread = new Thread(() =>
									{
										_dispatcher.Dispatch(() =>
										{
											PerformLogin();
										});
									});
									thread.Start();
								}
								else
								{
									IsBusy = false;
									Logger.Error("SAPI Login permanent error (HTTP status 417: {0}", completedInfo.Error.Message);
									FaultText = VELNORA.Desktop.Resources.Localization.WelcomeWizard.LoginPage_LoginIsInvalidErrorText;
									IsFault = true;
								}
							}
							else
							{
								// A code of -1 means the server sent no code. Codes 750 to 757 map
								// to their own messages, 758 is handled separately, and any other
								// code such as 401 gets the invalid-login text.
								if (completedInfo.ServerErrorCode != -1)
								{
									string msg = String.Empty;

									switch (completedInfo.ServerErrorCode)
									{
										case 750:
											msg = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessage750;
											break;
										case 751:
											msg = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessage751;
											break;
										case 752:
											msg = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessage752;
											break;
										case 753:
											msg = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessage753;
											break;
										case 754:
											msg = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessage754;
											break;
										case 755:
											msg = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessage755;
											break;
										case 756:
											msg = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessage756;
											break;
										case 757:
											msg = VELNORA.Desktop.Resources.Localization.LoginExtendedErrorMessages.LoginExtendedErrorMessage757;
											break;
										case 758:
											// Code 758 broadcasts an update alert and returns
											// without setting FaultText or IsFault, so no error is
											// shown on the page.
											this._broker.Broadcast(this, new ShowUpdateAvailableAlert());
											IsBusy = false;
											return;
										default:
											msg = VELNORA.Desktop.Resources.Localization.WelcomeWizard.LoginPage_LoginIsInvalidErrorText;
											break;
									}

									FaultText = msg;
								}
								else
								{
									FaultText = VELNORA.Desktop.Resources.Localization.WelcomeWizard.LoginPage_LoginIsInvalidErrorText;
								}

								// The logged text is the message chosen above, so the log matches
								// what the user sees.
								Logger.Error("SAPI Login error: {0}", FaultText);
								IsBusy = false;
								IsFault = true;
							}
						}
					}
				}

			}, sch);
		}

		/// <summary>
		/// Check if the T&C have already been accepted: if not, we ask an
		/// acceptation
		/// </summary>
		protected void CheckTermsAndConditionsAccepted()
		{
			//If the user already accepted the TAC, he won't accept them again and we go straight
			//to the next page
			if (_appSettings.HasTcAccepted)
			{
				// Terms were already accepted in this configuration, so the server is not queried
				// and the wizard advances at once.
				IsBusy = false;
				base.MoveNext();
			}
			else
			{
				Logger.Information("T&C not accepted, ask for them");

				//We hide the wizard, so that the progessbar won't be displayed
				IsBusy = true;

				// Stays busy while the server value is fetched. GetTACAsAccepted is handed to the
				// dispatcher from a new thread.
				var thread = new Thread(() =>
				{
					_dispatcher.Dispatch(() =>
					{
						GetTACAsAccepted();
					});
				});
				thread.Start();
			}
		}

		/// <summary>
		/// Get (server side) the Terms And Conditions value: if it is empty,
		/// the show the T&C pop-up
		/// </summary>
		public void GetTACAsAccepted()
		{
			// Captured here because both the profile lookup continuation and the log-off
			// continuation in the cancel callback use this scheduler.
			var sch = TaskScheduler.FromCurrentSynchronizationContext();

			IsBusy = true;

			this._securityService.GetProfileProperty(VELNORA.Desktop.Properties.Settings.Default.TermsAndConditionsParam).ContinueWith(t =>
			{
				// A failed lookup and an empty server value both show the popup. Only exactly ""
				// triggers it; any other result, including null, counts as accepted.
				string valTermsAndCond = "";

				if (t.IsFaulted)
				{
					Logger.Information("Login page: cannot get the T&C value; show the popup");
				}
				else
				{
					valTermsAndCond = t.Result;
				}

				if (valTermsAndCond == "")
				{
					Action<TACAnswer> onTermsAndConditionsResult = (cred) =>
					{
						var myThread = new Thread(() =>
						{
							_dispatcher.Dispatch(() =>
							{
								// Only an accepted answer goes on to SetTACAsAccepted. Any other
								// answer triggers no further call here.
								if (cred.Accepted)
								{
									this.SetTACAsAccepted();
								}
							});
						});
						myThread.Start();
					};

					ShowTermsAndConditionsAlert alert = new ShowTermsAndConditionsAlert(onTermsAndConditionsResult);
					// Closing the dialog starts a log-off and resets HasTcAccepted in its
					// continuation. IsBusy is cleared at once, without waiting for the log-off to
					// finish.
					alert.answerSetCancelledCallback = () =>
					{
						//If the user closes the TermsAndConditions dialog: logout
						this._securityService.LogoffAsync().ContinueWith(tas =>
						{
							//On considère que la variable _appSettings.HasTcAccepted reste à sa valeur initiale (c.a.d. "pas acceptée")
							_appSettings.HasTcAccepted = false;
						}, sch);

						IsBusy = false;
					};
					_broker.Broadcast(this, alert);
				}
				else
				{
					// The acceptance is cached locally so the next CheckTermsAndConditionsAccepted
					// skips the server query.
					_appSettings.HasTcAccepted = true;
					//We already complete the phase
					IsBusy = false;
					base.MoveNext();
				}
			}, sch);

		}

		/// <summary>
		/// Set server side the Terms And Conditions value to "OK"
		/// </summary>
		public void SetTACAsAccepted()
		{
			var sch = TaskScheduler.FromCurrentSynchronizationContext();

			IsBusy = true;

			// The stored value is the current UTC time in Unix milliseconds, which is never empty,
			// so a later GetTACAsAccepted reads it as accepted.
			string TACValue = Time.UnixTimestampInMillisecs(DateTime.UtcNow).ToString();

			this._securityService.UpdateProfileProperty(VELNORA.Desktop.Properties.Settings.Default.TermsAndConditionsParam, TACValue).ContinueWith(t =>
			{
				// A server failure, or a false result, is only logged. Acceptance is still
				// recorded locally and the wizard advances in every case.
				if (t.IsFaulted)
				{
					Logger.Error("Login Page: The set property on the server fails: leave the user to login however...");
				}
				else
				{
					bool isDone = t.Result;

					if (isDone == true)
					{
						Logger.Information("Login Page: The set property on the server OK");
					}
					else
					{
						Logger.Error("Login Page: Error set property: leave the user to login however...");
					}
				}

				_appSettings.HasTcAccepted = true;

				//We already complete the phase
				IsBusy = false;
				base.MoveNext();
			}, sch);
		}
		#endregion
		#region Overide MoveNext
		/// <summary>
		/// The Next button runs validation first. An invalid form shows its errors without
		/// contacting a server. A valid form starts the async login, and base.MoveNext is called
		/// later from a success path.
		/// </summary>
		protected override void MoveNext()
		{
			if (Validate())
				PerformLogin();
			else
				TriggerValidation();
		}
		#endregion
		#region Actions
		public string Username
		{
			get { return GetPropertyValue(() => Username); }
			set { SetPropertyValue(() => Username, value); }
		}

		public string Password
		{
			get { return GetPropertyValue(() => Password); }
			set { SetPropertyValue(() => Password, value); }
		}

		public bool IsServerVisible
		{
			get { return GetPropertyValue(() => IsServerVisible); }
			private set { SetPropertyValue(() => IsServerVisible, value); }
		}

		public void ShowServer()
		{
			IsServerVisible = true;
		}

		public string Server
		{
			get { return GetPropertyValue(() => Server); }
			set { SetPropertyValue(() => Server, value); }
		}

		/// <summary>
		/// Opens the configured account-creation URI through the shell.
		/// </summary>
		public void CreateAccount()
		{
			Process.Start(VELNORA.Desktop.Properties.Settings.Default.CreateAccountUri);
		}

		public bool ShowCreateAccount
		{
			get { return VELNORA.Desktop.Properties.Settings.Default.ShowCreateAccount; }
		}

		public bool ShowAccountRecovery
		{
			get { return VELNORA.Desktop.Properties.Settings.Default.ShowAccountRecovery; }
		}


		/// <summary>
		/// Opens the configured account-recovery URI through the shell.
		/// </summary>
		public void AccountRecovery()
		{
			Process.Start(VELNORA.Desktop.Properties.Settings.Default.AccountRecoveryUri);
		}


		/// <summary>
		/// Update the ApplicationConfiguration for some values
		/// </summary>
		public override void OnWizardFinished()
		{
			// Login state and connection info are saved only when the last attempt left no fault
			// and the page was not skipped. A skipped page keeps the existing configuration.
			base.OnWizardFinished();
			if (!IsFault && ! IsSkipped)
			{
				_appSettings.IsLoggedIn = true;
				_appSettings.SetConnectionInfo(this.Username, this.Password, this.Server);
			}
		}

		#endregion

		#region ICanBeValidated implementation

		/// <summary>
		/// These explicit interface members forward to the base class's validation so that callers
		/// using ICanBeValidated get the same rules.
		/// </summary>
		bool ICanBeValidated.Validate()
		{
			return base.Validate();
		}

		bool ICanBeValidated.Validate(ValidationBehavior behavior)
		{
			return base.Validate(behavior);
		}

		event EventHandler ICanBeValidated.Validated
		{
			add { base.Validated += value; }
			remove { base.Validated -= value; }
		}

		#endregion
	}
}
