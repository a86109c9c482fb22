/*
 * Tracks one PLAP login against a StatusProvider. It listens for pending consumer actions and
 * setup results, and stores the latest login action, any onboarding action and the last error in
 * shared fields. Initialize, Login, Onboard and RequestLogout change that state.
 * GetPlapLoginContract reads it back as a LoginContract. Login only succeeds after a ready action
 * has arrived, which IsInitialized reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Client.Service;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Exceptions;
using Stratus.WindowsClient.Plap.RpcService.Contracts;
using Stratus.WindowsClient.Utility;

namespace Stratus.WindowsClient.Plap.RpcService
{
    public class PlapLoginHandler : ServiceConfigHandler, IDisposable
    {
        /// <summary>
        /// Kinds of recorded error: Onboarding makes the status ErrorOnboarding and Generic makes
        /// it Error.
        /// </summary>
        private enum ErrorCode
        {
            Success,
            Generic,
            Onboarding
        }

        /// <summary>
        /// Sent to the caller by name through ToString, for example "OnboardingRequired".
        /// </summary>
        private enum LoginState
        {
            Stopped,
            Waiting,
            Success,
            OnboardingRequired,
            Error,
            ErrorOnboarding,
        }

        public enum InitializeStatusCode
        {
            Initializing,
            Initialized,
            AlreadyLoggedIn,
            OtherUserLoggedIn
        }

        /// <summary>
        /// Set by a setup-result message, by an action carrying errors, or by a failed response,
        /// and cleared by CleanState; its message becomes the contract's Error.
        /// </summary>
        private ServiceError<ErrorCode> _lastError;
        private readonly StatusProvider _statusProvider;
        private readonly IConfiguratorManager _configurationManager;
        /// <summary>
        /// Raised by Dispose; after that, HandleLoginAction ignores any action that arrives.
        /// </summary>
        private bool _stopRunning;
        private string SetupError { get; set; }
        /// <summary>
        /// Set when a login or onboarding pin is submitted and cleared on error or logout; while
        /// set and nothing else applies, the status is Waiting.
        /// </summary>
        private bool _loginOnGoing;
        /// <summary>
        /// True after Onboard submits a pin, which stops GetPlapLoginContract from showing the
        /// onboarding prompt again.
        /// </summary>
        private bool _onboarding;
        /// <summary>
        /// Last non-null pending login action; CleanState keeps it, so a ready action can be reused
        /// across Initialize calls.
        /// </summary>
        private ILoginAction _loginAction;
        private OnBoardingOtpAction _onboardingAction;

        protected override string GetError()
        {
            // Return the error reported by the setup.
            return SetupError;
        }

        /// <summary>
        /// Queried again on every access, so it reflects the provider's current pending actions.
        /// </summary>
        private ILoginAction PendingLoginAction => _statusProvider
            .GetPendingConsumerActions()
            .FindFirstLoginAction();

        public override bool Suspended => false; // not applicable for plap service.

        public PlapLoginHandler(
            StatusProvider statusProvider,
            IConfiguratorManager configurationManager)
            : base(statusProvider)
        {
            _statusProvider = statusProvider;
            _configurationManager = configurationManager;
            // Both subscriptions are removed again in Dispose.
            statusProvider.OnPendingConsumerActionsUpdated += ConsumerActionsUpdated;
            statusProvider.SetupLogic.OnInitializeSetupResult += HandleInitializeSetupResult;
        }


        /// <summary>
        /// Raises the flag HandleLoginAction checks and removes the event subscriptions made in the
        /// constructor.
        /// </summary>
        public void Dispose()
        {
            _stopRunning = true;
            _statusProvider.OnPendingConsumerActionsUpdated -= ConsumerActionsUpdated;
            _statusProvider.SetupLogic.OnInitializeSetupResult -= HandleInitializeSetupResult;
        }
        
        /// <summary>
        /// Resets errors and progress flags only; _loginAction and _onboardingAction survive, and
        /// Initialize clears the onboarding action itself.
        /// </summary>
        private void CleanState()
        {
            _statusProvider.CleanState();
            _statusProvider.ProfilesControlledByAdminCollectives = new List<string>();
            
            SetupError = null;
            _lastError = null;
            _onboarding = false;
            _loginOnGoing = false;
        }

        private void HandleInitializeSetupResult(string errorMessage)
        {
            // A null or empty message is ignored, so a successful setup does not wipe an error
            // recorded earlier.
            if (string.IsNullOrEmpty(errorMessage)) return;
            _lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, errorMessage);
            SetupError = errorMessage;
        }

        /// <summary>
        /// Resets state, fetches the setup and clears the profiles, then resubmits a login action
        /// if one is available. With no action, it logs out when the service is logged in, and
        /// otherwise waits for ConsumerActionsUpdated to supply one.
        /// </summary>
        private void SetConfigRenewed()
        {
            CleanState();
            _statusProvider.ClearProfiles();
            _statusProvider.SetupLogic.RetrieveSetupAsync();

            // The stored action takes priority over the pending one.
            var stored = _loginAction ?? PendingLoginAction;
            if (stored != null)
            {
                // Set before submitting, so a status read during submission shows Waiting rather
                // than Stopped.
                _loginOnGoing = true;
                stored.SubmitWithLinks(true);
            }
            else if (_statusProvider.ConnectionStatus.IsLoggedIn())
            {
                Log.Debug("No action exists and service is connected, logout!");
                RequestLogout();
            }
            else
                Log.Warn("No action exists, wait for service to respond with new");
        }

        public override void Reload()
        {
            Log.Info("Reloading configuration.");
            SetConfigRenewed();
        }

        /// <summary>
        /// True only for a non-null IAuthenticationsAction that is not authenticating; Initialize,
        /// IsInitialized and Login use it as the "ready for credentials" test.
        /// </summary>
        private bool CheckActionAuthenticating(ILoginAction loginAction)
        {
            return loginAction != null 
                && !loginAction.Authenticating
                && loginAction is IAuthenticationsAction;
        }

        /// <summary>
        /// Checks in order: same user already logged in gives AlreadyLoggedIn, and another active
        /// session gives OtherUserLoggedIn. Otherwise it resets state and returns Initialized if
        /// the stored action is ready. Failing that, it removes credentials, then logs out or
        /// reloads and returns Initializing.
        /// </summary>
        public InitializeStatusCode Initialize(
            string username, string domain,
            string loggedInPlapUser, bool userActiveSession)
        {
            if (CheckUserAlreadyLoggedIn(username, domain, loggedInPlapUser))
            {
                Log.Info("Requested user is already logged in.");
                return InitializeStatusCode.AlreadyLoggedIn;
            }
            else if (userActiveSession)
            {
                Log.Info("There is another user logged in already.");
                return InitializeStatusCode.OtherUserLoggedIn;
            }

            _onboardingAction = null;
            CleanState();

            // Tested after CleanState because CleanState keeps _loginAction.
            if (CheckActionAuthenticating(_loginAction))
            {
                Log.Debug("LoginAction is in good state.");
                return InitializeStatusCode.Initialized;
            }

            _configurationManager.RemoveCredentials();

            // True only when a logout was actually requested; the stale action is dropped, so
            // IsInitialized waits for a new one.
            if (RequestLogout())
            {
                Log.Warn("Service is connected but not from the requested user.");
                _loginAction = null;
            }
            else
            {
                Log.Info("Reloading service to get a login action.");
                Reload();
            }

            return InitializeStatusCode.Initializing;
        }

        /// <summary>
        /// Initialized requires both a disconnected service and a ready stored action.
        /// </summary>
        public InitializeStatusCode IsInitialized()
        {
            if (_statusProvider.ConnectionStatus.IsDisconnected() && CheckActionAuthenticating(_loginAction))
                return InitializeStatusCode.Initialized;

            return InitializeStatusCode.Initializing;
        }

        private bool CheckUserAlreadyLoggedIn(
            string username, string domain,
            string loggedInPlapUser)
        {
            var userString = WindowsUtils.WindowsUser.CreateUserString(username, domain);
            // Requires a logged-in service and a case-insensitive match of the built user string
            // against loggedInPlapUser.
            if (_statusProvider.ConnectionStatus.IsLoggedIn() &&
                string.Equals(userString, loggedInPlapUser, StringComparison.CurrentCultureIgnoreCase))
            {
                Log.Info($"Service is already logged in for user '{userString}', no need to reinitialize.");
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Returns true once the submission has started, not when the login succeeds; the outcome
        /// shows up later in GetPlapLoginContract.
        /// </summary>
        public bool Login(Credentials credentials)
        {
            Log.Debug($"Doing login with '{credentials}'");
            if (!CheckActionAuthenticating(_loginAction))
            {
                Log.Warn("Can't login, no action exists.");
                return false;
            }
                
            Log.Info($"Request to login for user '{credentials.Username}'");

            // Save credentials before login action is submitted
            _configurationManager.StoreCredentials(credentials);

            SetConfigRenewed();
            return true;
        }

        public bool RequestLogout()
        {
            // Returns false without doing anything when already disconnected; callers use the
            // result to tell whether a logout happened.
            if (_statusProvider.ConnectionStatus.IsDisconnected())
                return false;

            Log.Info("Logging out PLAP service.");
            // Cleared so the status no longer reports Waiting for a login that is being abandoned.
            _loginOnGoing = false;
            _statusProvider.Logout(true);
            return true;
        }

        protected override string GetConnectionStatus()
        {
            // LoggedIn and ConnectionLost get fixed texts; every other status is reported by its
            // enum name.
            return _statusProvider.ConnectionStatus switch
            {
                ConnectionStatus.LoggedIn => "Connected to 0 gateways.",
                ConnectionStatus.ConnectionLost => "Connected to some gateways but not all.",
                _ => _statusProvider.ConnectionStatus.ToString()
            };
        }

        public LoginContract GetPlapLoginContract()
        {
            // Handle onboarding contract if it exists.
            var contract = _onboardingAction is { Push: false } && !_onboarding
                ? GetOnboardingLoginContract()
                : GetLoginContract();

            Log.Debug("Current login status '" + contract.Status + "'");

            // Add errors.
            contract.Error = _lastError?.ErrorMessage != null ? _lastError?.ErrorMessage + "." : null;
            return contract;
        }

        private LoginContract GetOnboardingLoginContract()
        {
            Log.Debug("OnboardingAction found");
            var contract = new LoginContract
            {
                Status = LoginState.OnboardingRequired.ToString(),
                OnboardingSecret = _onboardingAction.Secret,
                OnboardingMessage = _onboardingAction.Message,
            };

            // OnboardingImage stays null when no barcode is present.
            if (!string.IsNullOrEmpty(_onboardingAction.Barcode))
            {
                contract.OnboardingImage = Graphics.ConvertToBitmap(_onboardingAction.Barcode);
            }

            return contract;
        }

        private LoginContract GetLoginContract()
        {
            // Order of precedence: Connected wins even over a recorded error, then an error, then
            // a login in progress, else Stopped.
            var status = LoginState.Success;
            var waitingMessage = "";

            if (_statusProvider.ConnectionStatus == ConnectionStatus.Connected)
            {
                Log.Debug("Service is connected");
                status = LoginState.Success;
            }
            else if (_lastError != null)
            {
                // An error of type Success matches no case and leaves the status at Success.
                switch (_lastError.ErrorType)
                {
                    case ErrorCode.Onboarding:
                        Log.Info("PLAP tried logging in using unsupported on-boarding '" + _lastError.ErrorMessage + "'");
                        status = LoginState.ErrorOnboarding;
                        break;
                    case ErrorCode.Generic:
                        Log.Info("There are errors '" + _lastError.ErrorMessage + "'.");
                        status = LoginState.Error;
                        break;
                }
            }
            else if (_loginOnGoing)
            {
                Log.Debug("Waiting for service to handle request!");
                status = LoginState.Waiting;
                // For a push onboarding, the action's own message is shown, or the default message
                // when it has none.
                if (_onboardingAction is { WaitingPush: true })
                {
                    // Waiting for onboard push.
                    Log.Debug("Waiting for push onboarding");
                    waitingMessage = _onboardingAction.Message ??
                                     DisplayMessages.DefaultOnBoardingOtpPushMessage;
                }
                else
                {
                    // Picks the text by whether the service already reports being logged in.
                    waitingMessage = _statusProvider.ConnectionStatus.IsLoggedIn()
                        ? "Connecting to Evsatix SDP"
                        : "Signing into Evsatix SDP";
                }
            }
            else
            {
                Log.Error("Service stopped unexpectedly.");
                status = LoginState.Stopped;
            }

            return new LoginContract
            {
                Status = status.ToString(),
                WaitingMessage = waitingMessage,
            };
        }

        /// <summary>
        /// Returns false when no onboarding action is stored. CleanState runs before the flags are
        /// set because it resets both of them to false.
        /// </summary>
        public bool Onboard(string pin)
        {
            if (_onboardingAction is null)
            {
                return false;
            }

            Log.Info("Submitting onboarding pin.");
            CleanState();
            _onboarding = true;
            _loginOnGoing = true;
            _onboardingAction.Otp = pin;
            _onboardingAction.Submit();
            return true;
        }

        private void ConsumerActionsUpdated()
        {
            var loginAction = PendingLoginAction;
            // A null pending action is ignored, so the previously stored action is kept.
            if (loginAction == null)
            {
                return;
            }
            
            Log.Debug($"Stored a loginaction '{loginAction.GetType()}' for PLAP service");
            _loginAction = loginAction;

            HandleLoginAction(loginAction);
        }

        /// <summary>
        /// The checks run in order: ignore while authenticating or disposed, record errors, store
        /// an onboarding action, wait on a ready action, and otherwise answer the action.
        /// </summary>
        private void HandleLoginAction(ILoginAction loginAction)
        {
            if (loginAction.Authenticating || _stopRunning)
            {
                Log.Trace("Service is authenticating or should be disposed");
            }
            // Record an error if the action has any kind of error.
            else if (loginAction.ErrorMessage.HasError())
            {
                Log.Trace("Login action contained errors");
                _lastError = new ServiceError<ErrorCode>(
                    ErrorCode.Generic, string.Join(" ",
                        loginAction.ErrorMessage));
                _loginOnGoing = false;
            }
            // Handle onboarding action.
            else if (loginAction is OnBoardingOtpAction onboardingAction)
            {
                Log.Debug("Got onboarding action");
                // The onboarding action is stored, not answered; Onboard submits the pin later.
                _onboardingAction = onboardingAction;
            }
            // Waiting for provider.
            else if (CheckActionAuthenticating(loginAction))
            {
                // A ready authentication action waits for Login to supply credentials.
                Log.Debug("Got authentication action");
            }
            else
                RespondToAction(loginAction);
        }

        /// <summary>
        /// Lets the action answer itself from the configuration manager. Only the two
        /// unsupported-provider exceptions are caught; they record an error, end the login and
        /// cancel the action. Any other exception propagates to whoever raised the update event.
        /// </summary>
        private void RespondToAction(ILoginAction loginAction)
        {
            // Respond to plaps login action and cancel it if the response fails.
            Log.Debug("Responding to action.");
            try
            {
                loginAction.PlapResponse(_configurationManager);
                return;
            }
            catch (OnboardingProviderNotSupportedException)
            {
                Log.Warn("On-boarding with two-factor authentication not supported in PLAP.");
                _lastError = new ServiceError<ErrorCode>(ErrorCode.Onboarding, "On-boarding not supported");
            }
            catch (ProviderNotSupportedException)
            {
                Log.Warn("Unsupported provider selected.");
                _lastError = new ServiceError<ErrorCode>(ErrorCode.Generic, "Unsupported provider");
            }

            _loginOnGoing = false;
            loginAction.Cancel();
        }
    }
}
