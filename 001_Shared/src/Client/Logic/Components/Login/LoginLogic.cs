using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Signs a session's user in to the Controller, driven by the session's ticks: picks the login
/// handler for the profile's identity provider, initializes the Controller connection before the
/// handler needs it, tries auto login first when allowed, then waits for the user. User input is
/// processed off the tick's thread. After a connection failure during auto login, auto login is
/// tried again (after 1 s, doubling up to 60 s) as long as the user has not acted.
/// </summary>
public class LoginLogic : IDisposable
{
    private readonly IActionCenter _actionCenter;
    private readonly AppSettings _appSettings;
    private readonly IControllerLoginApi _controllerLoginApi;
    private readonly ISecureStorage _secureStorage;
    private readonly ProviderHandlerFactory _providerHandlerFactory;
    private readonly Profile _profile;
    private readonly LoginData _loginData;
    private readonly Fido2Handler _fido2Handler;
    private readonly RetryTimer _autoLoginRetryTimer = new RetryTimerIncreasing(1, 60, RetryTimer.Behavior.Normal);

    private bool _allowAutoLogin;
    private bool _autoLoginRetryPending;
    private LoginState _state = LoginState.Login;
    private ILoginHandler _handler;
    private Task<LoginHandlerResult> _task;

    /// <summary>
    /// An SSO client signs in without the user whenever it can, like a session that should auto
    /// login.
    /// </summary>
    public LoginLogic(
        IActionCenter actionCenter,
        AppSettings appSettings,
        IControllerLoginApi controllerLoginApi,
        ISecureStorage secureStorage,
        ProviderHandlerFactory providerHandlerFactory,
        Profile profile,
        LoginData loginData,
        bool shouldAutoLogin,
        bool isSso,
        Fido2Handler fido2Handler)
    {
        _actionCenter = actionCenter;
        _appSettings = appSettings;
        _controllerLoginApi = controllerLoginApi;
        _secureStorage = secureStorage;
        _providerHandlerFactory = providerHandlerFactory;
        _profile = profile;
        _loginData = loginData;
        _allowAutoLogin = shouldAutoLogin || isSso;
        _fido2Handler = fido2Handler;
    }

    /// <summary>
    /// Returns true once the user is logged in. logoutErrorMessage is shown with the first prompt;
    /// removeCredentials (the last sign-out removed them) forbids signing in with what the
    /// provider still holds.
    /// </summary>
    public bool Process(ErrorMessage logoutErrorMessage, bool removeCredentials, Time currentTime)
    {
        if (_state == LoginState.LoggingIn)
        {
            return true;
        }

        if (_autoLoginRetryPending && _task is { IsCompleted: false } && _autoLoginRetryTimer.HasTimedOut(currentTime))
        {
            Log.Info("Trying auto login again.");
            _handler.Dispose();
            _handler = null;
        }

        if (_handler == null)
        {
            Begin(logoutErrorMessage, removeCredentials, currentTime);
        }

        // A result that is already in is acted on in the same tick.
        while (_task is { IsCompleted: true })
        {
            var result = Collect(_task);
            _task = null;
            _autoLoginRetryPending = false;
            Apply(result);
        }

        return _state == LoginState.LoggingIn;
    }

    private void Begin(ErrorMessage logoutErrorMessage, bool removeCredentials, Time currentTime)
    {
        if (removeCredentials)
        {
            Log.Info("Credentials were removed at sign-out; the user signs in again.");
            _loginData.IdentityProvider.DiscardToken(true);
            _allowAutoLogin = false;
        }

        _state = LoginState.Login;
        _handler = CreateLoginHandler();
        _task = null;
        _autoLoginRetryPending = false;
        ErrorMessage errorMessage = null;
        if (_allowAutoLogin)
        {
            try
            {
                InitializeController();
                if (_handler.AutoLogin(out var result, true))
                {
                    _task = Task.FromResult(result);
                    return;
                }

                errorMessage = result?.ErrorMessage;
            }
            catch (IOErrorMessageException ex)
            {
                Log.Warn($"Auto login could not reach the Controller: '{ex.Message}'");
                errorMessage = ex.ErrorMessage;
                // Not when the auto login was cancelled meanwhile.
                _autoLoginRetryPending = _allowAutoLogin;
                _autoLoginRetryTimer.RestartTimer(currentTime);
            }
            catch (Exception ex)
            {
                // Like a failed step of the user's sign-in (see Collect).
                Log.Warn($"Auto login failed: '{ex.Message}'");
                errorMessage = (ex as ErrorMessageException)?.ErrorMessage ?? new ErrorMessage(DisplayMessages.InternalError);
            }
        }

        if (!_autoLoginRetryPending)
        {
            _autoLoginRetryTimer.Reset();
        }

        _task = _handler.StartAsync(errorMessage, logoutErrorMessage);
    }

    private void Apply(LoginHandlerResult result)
    {
        Log.Debug($"Login step ended with '{result.LoginState}'");
        switch (result.LoginState)
        {
            case LoginState.LoggingIn:
                Log.Info($"Signed in to the Controller of {_profile.ToLogString()}.");
                _state = LoginState.LoggingIn;
                break;
            case LoginState.NeedsProcessing:
                var handler = _handler;
                _task = Task.Run(() =>
                {
                    InitializeController();
                    return handler.ProcessAsync();
                });
                break;
            case LoginState.OnBoardingOtp:
                _handler.Dispose();
                _state = LoginState.OnBoardingOtp;
                _handler = new OnBoardingOtpLoginHandler(_actionCenter, _controllerLoginApi, _loginData, _fido2Handler);
                _task = _handler.StartAsync();
                break;
            case LoginState.Login:
                Restart(result.ErrorMessage);
                break;
            default:
                // The handler was disposed; Dispose of this logic ends the sign-in.
                break;
        }
    }

    /// <summary>
    /// Back to the provider's login form, showing the error (also of a failed step or of a failed
    /// Controller initialization).
    /// </summary>
    private void Restart(ErrorMessage errorMessage)
    {
        _handler.Dispose();
        _state = LoginState.Login;
        _handler = CreateLoginHandler();
        _task = _handler.StartAsync(errorMessage);
    }

    private static LoginHandlerResult Collect(Task<LoginHandlerResult> task)
    {
        if (task.IsCompletedSuccessfully)
        {
            return task.Result;
        }

        var error = task.Exception?.InnerException;
        Log.Warn($"Login step failed: '{error?.Message}'");
        return new LoginHandlerResult(LoginState.Login,
            (error as ErrorMessageException)?.ErrorMessage ?? new ErrorMessage(DisplayMessages.InternalError));
    }

    /// <summary>
    /// The Controller's CA is checked against the profile's fingerprint and the provider looked up,
    /// once per connection.
    /// </summary>
    private void InitializeController()
    {
        if (_controllerLoginApi.IsControllerInitialized())
        {
            return;
        }

        _controllerLoginApi.InitializeController(_loginData.ControllerUrl, _profile.CaFingerprint, _loginData.IdentityProvider.Name, null,
            out _, out _, out _);
    }

    private ILoginHandler CreateLoginHandler()
    {
        return _loginData.IdentityProvider switch
        {
            CredentialProvider provider => new ConnectCredentialsLoginHandler(_actionCenter, _appSettings, _controllerLoginApi,
                _secureStorage, _loginData, provider, _profile.ExtractedId),
            CertificateIdentityProvider provider => new ConnectCertificateLoginHandler(_actionCenter, _appSettings, _controllerLoginApi,
                _secureStorage, _loginData, provider),
            SamlProvider provider => new ConnectSamlLoginHandler(_actionCenter, _appSettings, _controllerLoginApi,
                _providerHandlerFactory, _loginData, provider),
            OidcProvider provider => new ConnectOidcLoginHandler(_actionCenter, _appSettings, _controllerLoginApi, _secureStorage,
                _providerHandlerFactory, _loginData, provider),
            var provider => throw new NotSupportedException($"No sign-in for the identity provider {provider}.")
        };
    }

    /// <summary>
    /// No further automatic sign-in: a retry that waits is dropped, and the form stays for the user.
    /// </summary>
    public void CancelAutoLogin()
    {
        _allowAutoLogin = false;
        _autoLoginRetryPending = false;
    }

    /// <summary>
    /// Ends the sign-in and drops the Controller connection with any partial tokens; a later
    /// Process starts over.
    /// </summary>
    public void Dispose()
    {
        _handler?.Dispose();
        _handler = null;
        _task = null;
        _state = LoginState.Login;
        _controllerLoginApi.CleanUp();
    }
}
