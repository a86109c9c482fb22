using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// A login step that signs the profile's identity provider in to the Controller. The Controller
/// must have been initialized on the same IControllerLoginApi before Login or FetchProviderDetails.
/// </summary>
public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : class, ILoginAction, new()
{
    private readonly IControllerLoginApi _controllerLoginApi;
    private readonly AuthenticationDisplayMessages _displayMessages;

    protected ConnectLoginHandler(
        IActionCenter actionCenter,
        AppSettings appSettings,
        IControllerLoginApi controllerLoginApi,
        LoginData loginData,
        AuthenticationDisplayMessages displayMessages) : base(actionCenter)
    {
        _controllerLoginApi = controllerLoginApi;
        _displayMessages = displayMessages;
        AppSettings = appSettings;
        LoginData = loginData;
    }

    protected AppSettings AppSettings { get; }

    protected LoginData LoginData { get; }

    /// <summary>
    /// The Controller's description of the provider; throws ErrorMessageException when the
    /// Controller does not know it.
    /// </summary>
    protected ProviderNameObject FetchProviderDetails()
    {
        return _controllerLoginApi.GetProviderDetails(LoginData.IdentityProvider.Name)
               ?? throw new ErrorMessageException(DisplayMessages.InvalidIdentityProvider);
    }

    protected void Login()
    {
        _controllerLoginApi.Login(LoginData, _displayMessages);
    }

    /// <summary>
    /// Drops what a sign-in stored (its tokens and the Controller connection, which the next sign-in
    /// initializes again).
    /// </summary>
    protected void CleanUpLogin()
    {
        _controllerLoginApi.CleanUp();
    }

    protected IOtpSeed InitializeOnBoardingOtpSeed()
    {
        return _controllerLoginApi.InitializeOnBoardingOtpSeed();
    }

    /// <summary>
    /// Signs in and returns LoggingIn, or OnBoardingOtp once the seed for the on-boarding OTP is in
    /// LoginData. Returns null with the action's error set when the sign-in failed; during auto
    /// login a connection failure is rethrown so that the caller can try again.
    /// </summary>
    protected LoginState? TryLogin(T action)
    {
        try
        {
            Login();
            return LoginState.LoggingIn;
        }
        catch (OnBoardingOtpException onBoardingOtpException)
        {
            Log.Info("The Controller asks for a one-time password to on-board this device.");
            LoginData.OnBoardingOtpMessage = onBoardingOtpException.OtpMessage;
            try
            {
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                return LoginState.OnBoardingOtp;
            }
            catch (ErrorMessageException errorMessageEx)
            {
                action.ErrorMessage = errorMessageEx.ErrorMessage;
            }
        }
        catch (IOErrorMessageException ioEx)
        {
            action.ErrorMessage = ioEx.ErrorMessage;
            if (AutoLoginOngoing)
            {
                throw;
            }
        }
        catch (ErrorMessageException errorMessageEx)
        {
            Log.Warn($"Sign-in failed: '{errorMessageEx.Message}'");
            action.ErrorMessage = errorMessageEx.ErrorMessage;
        }

        return null;
    }
}
