/*
 * Drives an OIDC login for one provider as one step of the shared login flow. Each HandleInput
 * call may fetch provider details, retry an open browser flow, validate tokens with the
 * controller, or start a new provider flow through a handler from the factory. DefaultActionData
 * seeds the username and refresh token from secure storage before the first input. The fields
 * _providerHandler, _tryProviderLogin, _switchUser and _blockRetry carry state between calls. The
 * handler's callback HandleHandlerInput marks that the external flow returned, so the next
 * HandleInput validates the result. During autologin, retryable errors are rethrown after the
 * action is flagged.
 */
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using System;
using ErrorMessage = Shared.Client.Logic.Components.Ui.Types.ErrorMessage;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Uses ExternalLoginAction, so the base class creates one such action and reuses it for every
/// prompt of this handler.
/// </summary>
public class ConnectOidcLoginHandler : ConnectLoginHandler<ExternalLoginAction>
{
    private readonly Shared.Client.Logic.IdentityProviders.Handler.ProviderHandlerFactory _providerHandlerFactory;
    private readonly OidcProvider _provider;

    private readonly ISecureStorage _secureStorage;
    /// <summary>
    /// Live handler for the current external flow, or null when no flow is open. HandleInput sets
    /// it, and CleanProviderHandler or CleanUp releases it.
    /// </summary>
    private Shared.Client.Logic.IdentityProviders.Handler.ProviderHandler _providerHandler;
    /// <summary>
    /// Set by the handler callback once the external flow has returned. The next HandleInput then
    /// treats a failed validation as final, and cancel is ignored while it is set.
    /// </summary>
    private bool _tryProviderLogin;
    /// <summary>
    /// Keeps a user switch request after action.SwitchUser is reset, so the later RenewToken and
    /// Retry calls still receive it.
    /// </summary>
    private bool _switchUser;
    /// <summary>
    /// Suppresses the retry branch while RenewToken runs and for about one second after it. Input
    /// that arrives while the browser is being prepared therefore does not restart the flow.
    /// </summary>
    private bool _blockRetry;

    public ConnectOidcLoginHandler(
        IActionCenter actionCenter,
        AppSettings appSettings,
        IControllerLoginApi controllerLoginApi,
        ISecureStorage secureStorage,
        ProviderHandlerFactory providerHandlerFactory,
        LoginData loginData,
        OidcProvider provider) : base(actionCenter, appSettings, controllerLoginApi, loginData, new OidcAuthenticationDisplayMessages())
    {
        _providerHandlerFactory = providerHandlerFactory;
        _provider = provider;
        _secureStorage = secureStorage;
    }

    /// <summary>
    /// Cancel aborts only a flow that is still open and has not reported back. Once the callback
    /// has set _tryProviderLogin, the result is left for HandleInput to evaluate.
    /// </summary>
    protected override void HandleCancel(ExternalLoginAction action)
    {
        if (!_tryProviderLogin && action.LoginInProgress)
        {
            CleanProviderHandler();
            action.LoginInProgress = false;
            RequestNewInput(action);
        }
    }

    protected override void DefaultActionData(ExternalLoginAction action)
    {
        try
        {
            // The stored value is looked up by provider name. A null token leaves the username and
            // refresh token null through the null-conditional access. A FormatException skips the
            // remaining assignments, including the provider name.
            var token = OidcRefreshToken.CreateFromJson(_secureStorage.FetchOidcRefreshToken(_provider.Name));
            action.Username = token?.Username;
            action.Provider = _provider.Name;
            _provider.RefreshToken = token?.RefreshToken;
        }
        catch (FormatException)
        {
            Log.Warn("Stored RefreshToken not properly formatted.");
        }
    }


    /// <summary>
    /// Runs from the base Finish, so every finished login releases the provider handler and clears
    /// the returned-flow flag.
    /// </summary>
    protected override void CleanUp(ExternalLoginAction action)
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
        _tryProviderLogin = false;
    }

    /// <summary>
    /// Autologin needs both the caller's permission and the AutoSaml setting, the same setting the
    /// SAML handler checks.
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin)
    {
        return allowAutoLogin && AppSettings.AutoSaml;
    }

    protected override void RemoveErrorMessages(ExternalLoginAction action)
    {
        //nothing to do
    }

    private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action)
    {
        // Passing authenticating as true lets the prompt through even though RequestNewInput drops
        // other prompts while autologin is ongoing. Every caller rethrows right after this call.
        action.AutoLoginOngoing = true;
        RequestNewInput(action, true);
    }

    protected override void HandleInput(ExternalLoginAction action)
    {
        try
        {
            // Provider details are downloaded only while no tokens are held.
            if (!_provider.HasTokens)
            {
                var providerNameObject = FetchProviderDetails();
                _provider.UpdateDetails(providerNameObject);
            }
        }
        catch (IOErrorMessageException ioEx)
        {
            // Outside autologin the error is only stored and processing continues below. During
            // autologin the exception propagates to the caller.
            action.ErrorMessage = ioEx.ErrorMessage;
            if (AutoLoginOngoing)
            {
                HandleExceptionsThatCanBeRetried(action);
                throw;
            }
        }
        catch (ErrorMessageException errorMessageEx)
        {
            action.ErrorMessage = errorMessageEx.ErrorMessage;
            RequestNewInput(action);
            return;
        }
        catch (System.IO.IOException ioEx)
        {
            Log.Warn($"Failed to connect to Controller to download additional provider details: '{ioEx.Message}'");
            // During autologin, plain IO failures are wrapped in IOErrorMessageException, so
            // callers see one exception type for retryable connection errors.
            action.ErrorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);

            if (AutoLoginOngoing)
            {
                HandleExceptionsThatCanBeRetried(action);
                throw new IOErrorMessageException(action.ErrorMessage.Message);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Failed to download additional provider details: '{ex.Message}'");
            action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
            RequestNewInput(action);
            return;
        }

        if (action.SwitchUser)
        {
            // The refresh token is dropped both in memory and in secure storage, so the next
            // renewal cannot reuse the previous account's token.
            _provider.RefreshToken = null;
            action.Username = null;
            _secureStorage.RemoveOidcRefreshToken(_provider.Name);
            _switchUser = action.SwitchUser; //Register switch for token renewal
            action.SwitchUser = false; //Reset value to false again
        }

        // A flow is already open and has not returned, so the existing handler is asked to retry
        // instead of a second flow being started. The cast relies on the factory returning an
        // OidcHandler for an OidcProvider.
        if (!_blockRetry && _providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
        {
            //Retry login action (user accidentaly entered something else than Android/IOS)
            RequestNewInput(action);
            try
            {
                ((OidcHandler)_providerHandler).Retry(_switchUser, action.LiveAppInstance);
            }
            catch (ErrorMessageException errorMessageEx)
            {
                Log.Warn($"OIDC retry failed '{errorMessageEx.Message}'");
                action.ErrorMessage = errorMessageEx.ErrorMessage;
                RequestNewInput(action);
            }

            return;
        }

        Log.Debug($"providerHandler is null: {_providerHandler == null}");
        // ValidateLogin is evaluated first, so existing tokens can finish the login here. An open
        // handler or a returned flow also ends this branch without starting a new flow.
        if (ValidateLogin(action) || _tryProviderLogin || _providerHandler != null)
        {
            //Login already happened or the provider login returned
            if (_tryProviderLogin)
            {
                // The flow returned but validation still failed, so the attempt is abandoned. The
                // tokens are discarded, and a contact-administrator message is shown unless a
                // specific error was already set.
                action.LoginInProgress = false;
                action.Username = null;
                _tryProviderLogin = false;

                if (!action.ErrorMessage.HasError())
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
                }

                CleanProviderHandler();
                _provider.DiscardToken();
                RequestNewInput(action);
            }

            return;
        }

        if (action.ErrorMessage.HasError() && !action.AutoLoginOngoing)
        {
            //If login did not succeed, do not retry the login until the user did something (except when autologin is active)
            RequestNewInput(action);
            return;
        }

        //Login did not succeed, try provider login
        action.LoginInProgress = true;
        // A new handler is created for every new flow. HandleHandlerInput is passed in as the
        // callback the handler invokes when the external flow reports back.
        _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider);

        try
        {
            _blockRetry = true; //retry could be triggered while preparing for OIDC browser. Ignore the retry.
            // A true result means tokens were obtained without waiting for the callback, so the
            // login is validated immediately. A false result leaves the handler running until the
            // callback fires.
            if (_providerHandler.RenewToken(() => HandleHandlerInput(action), action.LiveAppInstance, _switchUser,
                    AutoLoginOngoing))
            {
                _blockRetry = false;
                CleanProviderHandler(); //Clean Provider handler after its no longer used
                //Renew token succeeded already. Retry login if things changed

                if (ValidateLogin(action))
                {
                    return;
                }

                // Tokens were renewed but validation failed. The error that ValidateLogin stored
                // on the action is shown by the RequestNewInput call below.
                action.LoginInProgress = false;
            }

            // The flag is lifted by a thread-pool continuation after 1000 ms, not synchronously.
            // Retry therefore stays blocked for that window even after RenewToken has returned.
            System.Threading.Tasks.Task.Delay(1000).ContinueWith(_ => _blockRetry = false, System.Threading.Tasks.TaskScheduler.Default); //Wait 1s until retry works again

            if (string.IsNullOrEmpty(_provider.RefreshToken))
            {
                //OIDC swithUser, start OIDC flow
                action.Username = null; //Reset username in case the OIDC login name is different
            }
        }
        catch (IOErrorMessageException ioEx)
        {
            Log.Warn($"OIDC login failed '{ioEx.Message}'");
            action.ErrorMessage = ioEx.ErrorMessage;
            // Autologin rethrows with the action flagged. Interactive login instead resets the
            // flow and shows the error.
            if (AutoLoginOngoing)
            {
                HandleExceptionsThatCanBeRetried(action);
                throw;
            }

            action.LoginInProgress = false;
            action.Username = null; //Reset username in case the OIDC login name is different
            CleanProviderHandler(); //Clean Provider handler after its no longer used
        }
        catch (ErrorMessageException errorMessageEx)
        {
            Log.Warn($"OIDC login failed '{errorMessageEx.Message}'");
            action.ErrorMessage = errorMessageEx.ErrorMessage;
            action.LoginInProgress = false;
            action.Username = null; //Reset username in case the OIDC login name is different
            CleanProviderHandler(); //Clean Provider handler after its no longer used
        }

        RequestNewInput(action);
        return;
    }


    /// <summary>
    /// Callback invoked when the external flow returns. It sets _tryProviderLogin, drops the
    /// handler and completes the pending task with NeedsProcessing. The owner then calls
    /// ProcessAsync, whose HandleInput validates the new tokens.
    /// </summary>
    private void HandleHandlerInput(ExternalLoginAction action)
    {
        _tryProviderLogin = true;

        action.LoginInProgress = false;
        CleanProviderHandler(); //Clean Provider handler after its no longer used


        RequestNewInput(action, true);
        RequireProcessing();
    }

    private void CleanProviderHandler()
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
    }


    /// <summary>
    /// Returns true when the controller login finished this handler, either as logged in or in the
    /// on-boarding OTP state. A false result leaves the error on the action. Without tokens it
    /// returns false without contacting the controller.
    /// </summary>
    private bool ValidateLogin(ExternalLoginAction action)
    {
        //Do not log in until we have tokens
        if (!_provider.HasTokens)
        {
            Log.Debug("OIDC tokens missing, don't try logging in yet.");
            return false;
        }

        ErrorMessage errorMessage;
        try
        {
            Login();
            Finish(LoginState.LoggingIn);
            return true;
        }
        catch (OnBoardingOtpException onBoardingOtpException)
        {
            // The controller asks for an on-boarding OTP instead of completing a direct login.
            LoginData.OnBoardingOtpMessage = onBoardingOtpException.OtpMessage;

            try
            {
                if (!string.IsNullOrEmpty(onBoardingOtpException.Username) &&
                    string.IsNullOrEmpty(_provider.Username))
                {
                    // Couldn't get the username from the id-Token.
                    // Will retry the on-boarding cookie for the username from the Controller
                    Log.Info(
                        "Couldn't get the username from the  IdToken. Will retry the on-boarding cookie for the username from the Controller");
                    // The recursion goes at most one level deep. Once the username is set,
                    // _provider.Username is no longer empty, so a second OnBoardingOtpException
                    // goes straight to seeding the OTP.
                    _provider.Username = onBoardingOtpException.Username;
                    return ValidateLogin(action);
                }

                // If seeding throws ErrorMessageException, the validation is reported as failed
                // with that error.
                LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                Finish(LoginState.OnBoardingOtp);
                return true;
            }
            catch (ErrorMessageException errorMessageEx)
            {
                errorMessage = errorMessageEx.ErrorMessage;
            }
        }
        catch (IOErrorMessageException errorMessageEx)
        {
            action.ErrorMessage = errorMessageEx.ErrorMessage;
            if (AutoLoginOngoing)
            {
                HandleExceptionsThatCanBeRetried(action);
                throw;
            }

            return false;
        }
        catch (ErrorMessageException errorMessageEx)
        {
            errorMessage = errorMessageEx.ErrorMessage;
        }

        action.ErrorMessage = errorMessage;
        return false;
    }
}
