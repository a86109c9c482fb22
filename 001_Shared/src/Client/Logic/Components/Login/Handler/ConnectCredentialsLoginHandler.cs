using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Login handler for a username and password. Credentials the user asked to keep (remember me, or
/// keep credentials in the app settings, unless the Controller's keep-me-signed-in policy decides)
/// are stored per profile in the secure storage once the Controller accepted them; they are then
/// offered as stored credentials and used for auto login.
/// </summary>
public class ConnectCredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
{
    private readonly ISecureStorage _secureStorage;
    private readonly CredentialProvider _provider;
    private readonly string _profileId;

    public ConnectCredentialsLoginHandler(
        IActionCenter actionCenter,
        AppSettings appSettings,
        IControllerLoginApi controllerLoginApi,
        ISecureStorage secureStorage,
        LoginData loginData,
        CredentialProvider provider,
        string profileId) : base(actionCenter, appSettings, controllerLoginApi, loginData, new AuthenticationDisplayMessages())
    {
        _secureStorage = secureStorage;
        _provider = provider;
        _profileId = profileId;
    }

    private Credentials _storedCredentials;

    /// <summary>
    /// Counts the cancels, so that a sign-in under way sees that it was cancelled.
    /// </summary>
    private int _cancels;

    /// <summary>
    /// The credentials of the last sign-in of this session, else the stored ones, fetched once (a
    /// storage may hand them out only once).
    /// </summary>
    private Credentials StoredCredentials => _provider.Credentials ?? (_storedCredentials ??= _secureStorage.FetchCredentials(_profileId));

    protected override bool CanAutoLogin(bool allowAutoLogin)
    {
        return allowAutoLogin && StoredCredentials?.IsNullOrEmpty() == false;
    }

    /// <summary>
    /// The password never goes to the UI; stored credentials are only offered. Those of the storage
    /// were remembered, also at an earlier start, and stay so.
    /// </summary>
    protected override void DefaultActionData(CredentialsLoginAction action)
    {
        var stored = StoredCredentials;
        action.Username = stored?.Username;
        action.Password = null;
        action.UseStoredCredentials = stored?.IsNullOrEmpty() == false;
        action.RememberMe = _provider.RememberMe || (_provider.Credentials == null && action.UseStoredCredentials);
    }

    protected override void HandleInput(CredentialsLoginAction action)
    {
        var cancels = _cancels;
        var credentials = action.UseStoredCredentials ? StoredCredentials : new Credentials(action.Username, action.Password);
        action.Password = null;
        if (!action.Authenticating)
        {
            Log.Info("The sign-in was cancelled before it began.");
            return;
        }

        if (credentials == null || credentials.IsNullOrEmpty())
        {
            action.ErrorMessage = new ErrorMessage(DisplayMessages.InvalidPassword);
            RequestNewInput(action);
            return;
        }

        _provider.Credentials = credentials;
        _provider.RememberMe = action.RememberMe;

        var state = TryLogin(action);
        if (cancels != _cancels)
        {
            Log.Info("The cancelled sign-in ended; its result is dropped.");
            // Unless the user signs in again meanwhile, on the same Controller connection.
            if (!action.Authenticating)
            {
                CleanUpLogin();
            }

            return;
        }

        if (state == null)
        {
            if (action.UseStoredCredentials && _provider.Credentials == null)
            {
                // The Controller refused (and discarded) the remembered credentials: they are forgotten.
                _secureStorage.RemoveCredentials(_profileId);
                _storedCredentials = null;
                action.UseStoredCredentials = false;
            }

            RequestNewInput(action);
            return;
        }

        // The Controller accepted the credentials, also when it asks for on-boarding next.
        if (KeepSignedIn(action.RememberMe))
        {
            Log.Debug($"Storing credentials {credentials} of profile '{_profileId}'.");
            _secureStorage.StoreCredentials(credentials, _profileId);
        }
        else
        {
            _secureStorage.RemoveCredentials(_profileId);
        }

        Finish(state.Value);
    }

    private bool KeepSignedIn(bool rememberMe)
    {
        return LoginData.ForceKeepMeSignedIn switch
        {
            Toggle.Enabled => true,
            Toggle.Disabled => false,
            _ => rememberMe || AppSettings.KeepCredentials
        };
    }

    /// <summary>
    /// A sign-in under way is cancelled: the form is shown again, and the result that still comes
    /// is dropped.
    /// </summary>
    protected override void HandleCancel(CredentialsLoginAction action)
    {
        _cancels++;
        RequestNewInput(action);
    }

    protected override void RemoveErrorMessages(CredentialsLoginAction action)
    {
        //nothing to do
    }
}
