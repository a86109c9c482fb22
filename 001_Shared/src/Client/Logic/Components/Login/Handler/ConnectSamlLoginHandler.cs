/*
 * Drives a SAML login for one provider as one step of the shared login flow. Each HandleInput call
 * may download the redirect URL, retry an open browser flow, try a controller login with the
 * current token, or start a new provider flow through a handler from the factory. The handler's
 * callback HandleSamlHandlerInput sets _tryProviderLogin and requests processing, so the following
 * HandleInput evaluates the returned token. The state between calls lives in _providerHandler and
 * _tryProviderLogin. During autologin, IO errors are rethrown after the action is flagged, so the
 * caller can fall back to interactive input.
 */
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;
using Shared.Http.Exceptions;
using System;
using Shared.Client.App;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using ErrorMessage = Shared.Client.Logic.Components.Ui.Types.ErrorMessage;

namespace Shared.Client.Logic.Components.Login.Handler;

public class ConnectSamlLoginHandler : ConnectLoginHandler<ExternalLoginAction>
{
    private readonly Shared.Client.Logic.IdentityProviders.Handler.ProviderHandlerFactory _providerHandlerFactory;
    private readonly SamlProvider _provider;
    /// <summary>
    /// Non-null while an external SAML flow is open. Its presence selects the retry branch and
    /// skips a new login attempt.
    /// </summary>
    private Shared.Client.Logic.IdentityProviders.Handler.ProviderHandler _providerHandler;
    /// <summary>
    /// Set by the callback when the flow has returned. The next HandleInput then treats a failed
    /// validation as final.
    /// </summary>
    private bool _tryProviderLogin;

    public ConnectSamlLoginHandler(
        IActionCenter actionCenter,
        AppSettings appSettings,
        IControllerLoginApi controllerLoginApi,
        ProviderHandlerFactory providerHandlerFactory,
        LoginData loginData,
        SamlProvider provider) : base(actionCenter, appSettings, controllerLoginApi, loginData, new SamlAuthenticationDisplayMessages())
    {
        _providerHandlerFactory = providerHandlerFactory;
        _provider = provider;
    }

    /// <summary>
    /// Cancel aborts only a flow still waiting in the browser, not one whose result is pending
    /// validation.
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
        // Nothing is restored from storage here; only the provider name is set.
        action.Provider = _provider.Name;
    }

    protected override void CleanUp(ExternalLoginAction action)
    {
        _providerHandler?.CleanUp();
        _providerHandler = null;
        _tryProviderLogin = false;
    }

    protected override bool CanAutoLogin(bool allowAutoLogin)
    {
        // Autologin needs both the caller's permission and the AutoSaml setting.
        return allowAutoLogin && AppSettings.AutoSaml;
    }

    protected override void RemoveErrorMessages(ExternalLoginAction action)
    {
        //nothing to do
    }

    private void HandleExceptionsThatCanBeRetried(ExternalLoginAction action)
    {
        action.AutoLoginOngoing = true;
        RequestNewInput(action, true);
    }

    protected override void HandleInput(ExternalLoginAction action)
    {
        try
        {
            // Details are fetched only while no token is held, and only the redirect URL is taken
            // from them.
            if (string.IsNullOrEmpty(_provider.Token))
            {
                var providerNameObject = FetchProviderDetails();
                _provider.RedirectUrl = providerNameObject.RedirectUrl;
            }
        }
        catch (IOErrorMessageException ioEx)
        {
            // Outside autologin processing continues after the error is stored. During autologin
            // the exception propagates.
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
            action.ErrorMessage = new ErrorMessage(DisplayMessages.ControllerConnectionError);

            if (AutoLoginOngoing)
            {
                HandleExceptionsThatCanBeRetried(action);
                // The IO failure is wrapped, so autologin callers receive one exception type for
                // connection failures.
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

        // A flow is open and has not returned, so the existing handler retries with the same
        // provider instead of starting anew. The cast relies on the factory returning a
        // SamlHandler for a SamlProvider.
        if (_providerHandler != null && action.LoginInProgress && !_tryProviderLogin)
    {
            //Retry saml login action (user accidentaly entered something else than Android/IOS)
            RequestNewInput(action);
            try
            {
                ((SamlHandler)_providerHandler).Retry(_provider, action.LiveAppInstance);
            }
            catch (ErrorMessageException errorMessageEx)
            {
                Log.Warn($"SAML retry failed '{errorMessageEx.Message}'");
                action.ErrorMessage = errorMessageEx.ErrorMessage;
                RequestNewInput(action);
            }

            return;
        }


        // ValidateLogin runs only when no handler is open, because of short-circuit evaluation.
        // For example, a first call with no handler runs ValidateLogin; a false result with no
        // error starts a new flow below, while a false result with an error waits for user input.
        if (_providerHandler == null && !ValidateLogin(action) && !_tryProviderLogin)
        {
            //Login did not succeed
            if (action.ErrorMessage.HasError())
            {
                //If login did not succeed, do not retry the login until the user did something
                RequestNewInput(action);
                return;
            }

            action.LoginInProgress = true;
            _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider);

            try
            {
                // The result of RenewToken is not checked here, so the flow waits for the callback
                // to trigger the next HandleInput. The switch-user argument is always false for
                // SAML.
                _providerHandler.RenewToken(() => HandleSamlHandlerInput(action), action.LiveAppInstance, false, AutoLoginOngoing);
            }
            catch (IOErrorMessageException ioEx)
            {
                Log.Warn($"SAML login failed '{ioEx.Message}'");
                action.ErrorMessage = ioEx.ErrorMessage;
                if (AutoLoginOngoing)
                {
                    // Same steps as HandleExceptionsThatCanBeRetried, followed by a rethrow.
                    action.AutoLoginOngoing = true;
                    RequestNewInput(action, true);
                    throw;
                }

                action.LoginInProgress = false;
                CleanProviderHandler(); //Clean Provider handler after its no longer used
            }
            catch (ErrorMessageException errorMessageEx)
            {
                Log.Warn($"SAML login failed '{errorMessageEx.Message}'");
                action.ErrorMessage = errorMessageEx.ErrorMessage;
                action.LoginInProgress = false;
                CleanProviderHandler(); //Clean Provider handler after its no longer used
            }

            RequestNewInput(action);
            return;
        }

        // This branch is reached only when validation failed after a returned flow. A successful
        // ValidateLogin calls Finish, whose CleanUp has already cleared the flag.
        if (_tryProviderLogin)
        {
            action.LoginInProgress = false;
            _tryProviderLogin = false;

            if (!action.ErrorMessage.HasError())
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.PleaseContactYourAdministrator);
            }

            CleanProviderHandler();
            _provider.DiscardToken();
            RequestNewInput(action);
        }
    }

    /// <summary>
    /// Callback invoked when the external flow returns. It drops the handler and completes the
    /// pending task with NeedsProcessing, so the owner calls ProcessAsync and HandleInput validates
    /// the returned token.
    /// </summary>
    private void HandleSamlHandlerInput(ExternalLoginAction action)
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

    /**
    * returns false if the SAML login failed
    */
    private bool ValidateLogin(ExternalLoginAction action)
    {
        // Finish runs only after Login returns without throwing. HttpSeeOtherException returns
        // false without setting an error, so HandleInput starts a provider flow unless an earlier
        // error is still on the action.
        ErrorMessage errorMessage;
        try
        {
            Login();
            Finish(LoginState.LoggingIn);
            return true;
        }
        catch (HttpSeeOtherException)
        {
            //login failed, but HTTP See Other indicated some switch. Retry login
            return false;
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
                    // Couldn't get the username from the SAML Token.
                    // Will retry the on-boarding cookie for the username from the Controller
                    Log.Info(
                        "Couldn't get the username from the SAML Token. Will retry the on-boarding cookie for the username from the Controller");
                    // The recursion goes at most one level deep, because _provider.Username is no
                    // longer empty on the second pass.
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
            if (AutoLoginOngoing)
            {
                action.ErrorMessage = errorMessageEx.ErrorMessage;
                action.AutoLoginOngoing = true;
                RequestNewInput(action, true);
                throw;
            }
            // Outside autologin the error is assigned to the action at the end, like the other
            // failures.
            errorMessage = errorMessageEx.ErrorMessage;
        }
        catch (ErrorMessageException errorMessageEx)
        {
            errorMessage = errorMessageEx.ErrorMessage;
        }

        action.ErrorMessage = errorMessage;
        return false;
    }
}
