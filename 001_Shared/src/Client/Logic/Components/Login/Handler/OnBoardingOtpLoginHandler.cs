using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Second step of a sign-in that the Controller answered with an on-boarding request: the user
/// gives the one-time password for the seed in LoginData (for a push the literal "push" is sent,
/// and the request waits for the approval; the security key answers a FIDO2 challenge). Success
/// goes on to LoggingIn; a cancel, or an expired first sign-in, goes back to Login. The sign-in
/// runs off the caller's thread, so a cancel can come while it waits.
/// </summary>
public class OnBoardingOtpLoginHandler : LoginHandler<OnBoardingOtpAction>
{
    private readonly IControllerLoginApi _controllerLoginApi;
    private readonly LoginData _loginData;
    private readonly Fido2Handler _fido2Handler;
    private volatile bool _canceled;
    private volatile bool _validating;

    public OnBoardingOtpLoginHandler(IActionCenter actionCenter, IControllerLoginApi controllerLoginApi, LoginData loginData, Fido2Handler fido2Handler)
        : base(actionCenter)
    {
        _controllerLoginApi = controllerLoginApi;
        _loginData = loginData;
        _fido2Handler = fido2Handler;
    }

    protected override bool CanAutoLogin(bool allowAutoLogin)
    {
        return false;
    }

    protected override void DefaultActionData(OnBoardingOtpAction action)
    {
        var seed = _loginData.OnBoardingOtpSeed;
        action.Message = (seed as RadiusChallenge)?.ResponseMessage ?? _loginData.OnBoardingOtpMessage;
        action.Secret = (seed as SecretOtp)?.Secret;
        action.Barcode = (seed as SecretOtp)?.Barcode;
        action.OtpAuthUrl = (seed as SecretOtp)?.OtpAuthUrl;
        action.InputType = seed switch
        {
            SecretOtp secret => secret.InputType,
            RadiusChallenge challenge => challenge.InputType,
            NoSeed noSeed => noSeed.InputType,
            _ => null
        };
        action.Push = seed is PushOtp;
        action.FIDO2 = seed is FIDO2Otp;
        action.FIDO2PinRequired = (seed as FIDO2Otp)?.IsRegistrationFlow ?? false;
        action.WaitingPush = false;
        action.Otp = null;
    }

    protected override void HandleInput(OnBoardingOtpAction action)
    {
        string otp = action.Push ? "push" : action.Otp;
        action.Otp = null;
        if (string.IsNullOrEmpty(otp) && !action.FIDO2)
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.InvalidOtp);
            RequestNewInput(action);
            return;
        }

        _canceled = false;
        _validating = true;
        action.WaitingPush = action.Push;
        RequestNewInput(action, true);
        try
        {
            if (_loginData.OnBoardingOtpSeed is FIDO2Otp fido2)
            {
                // The key asks for its PIN when it registers.
                otp = _fido2Handler.Answer(fido2, action.Fido2Pin);
                action.Fido2Pin = null;
            }

            _controllerLoginApi.LoginWithOnBoardingOtp(_loginData, otp, () => _canceled);
            if (!_canceled)
            {
                Finish(LoginState.LoggingIn);
            }
        }
        catch (OnBoardingLoginException)
        {
            Log.Info("The first sign-in expired during on-boarding; signing in again.");
            Finish(new LoginHandlerResult(LoginState.Login, new ErrorMessage(DisplayMessages.LoginFailed)));
        }
        catch (NoEntitlementException)
        {
            // A SAML sign-in gets the exception itself; the user signs in again.
            Finish(new LoginHandlerResult(LoginState.Login, new ErrorMessage(DisplayMessages.NoEntitlementToken)));
        }
        catch (RadiusReinitializeException)
        {
            // The RADIUS challenge was used up; the user answers a new one.
            action.WaitingPush = false;
            action.ErrorMessage = new ErrorMessage(DisplayMessages.InvalidOtp);
            try
            {
                _loginData.OnBoardingOtpSeed = _controllerLoginApi.InitializeOnBoardingOtpSeed();
                DefaultActionData(action);
            }
            catch (ErrorMessageException errorMessageEx)
            {
                action.ErrorMessage = errorMessageEx.ErrorMessage;
            }

            RequestNewInput(action);
        }
        catch (ErrorMessageException errorMessageEx)
        {
            Log.Warn($"On-boarding OTP failed: '{errorMessageEx.Message}'");
            action.WaitingPush = false;
            action.ErrorMessage = errorMessageEx.ErrorMessage;
            RequestNewInput(action);
        }
        finally
        {
            _validating = false;
        }

        if (_canceled)
        {
            Finish(LoginState.Login);
        }
    }

    /// <summary>
    /// While the one-time password is being checked the cancel is only noted; the check then ends
    /// the step.
    /// </summary>
    protected override void HandleCancel(OnBoardingOtpAction action)
    {
        _canceled = true;
        if (!_validating)
        {
            Finish(LoginState.Login);
        }
    }

    protected override void RemoveErrorMessages(OnBoardingOtpAction action)
    {
        action.ExtraErrorMessage = null;
    }
}
