/*
 * Tests sign-in through LoginLogic and ConnectCredentialsLoginHandler with in-memory fakes for the
 * Controller's login API, the action center and the secure storage. The fake API records its calls
 * in order and accepts one password. It can hold a sign-in in flight through its Answer event, so
 * cancellation can be tested. Forms posted by the logic land in FakeActionCenter.LastRequest,
 * where a test fills and submits them, while stored credentials are read back from
 * FakeSecureStorage by profile id.
 */
using System.Runtime.CompilerServices;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Http.Exceptions;

namespace StratusWindowsClient.Tests;

public class LoginTests
{
    /// <summary>
    /// Only the password "secret" signs in.
    /// </summary>
    private readonly FakeControllerLoginApi _controller = new() { AcceptedPassword = "secret" };
    private readonly FakeActionCenter _actionCenter = new();
    private readonly FakeSecureStorage _storage = new();
    /// <summary>
    /// The provider whose Credentials the fake Controller checks on Login.
    /// </summary>
    private readonly CredentialProvider _provider = new() { Name = "users" };
    private readonly Profile _profile;
    private readonly LoginData _loginData;

    public LoginTests()
    {
        _profile = new Profile("test", new ControllerUrl(new Uri("https://controller.test"), null), "ab12", _provider);
        _loginData = new LoginData { ControllerUrl = _profile.ControllerUrl, IdentityProvider = _provider };
    }

    /// <summary>
    /// The action center, fake API, storage, profile and login data are shared by every logic a
    /// test creates.
    /// </summary>
    private LoginLogic CreateLoginLogic(bool shouldAutoLogin) =>
        new(_actionCenter, FakeControllerLoginApi.AppSettings(), _controller, _storage, null, _profile, _loginData, shouldAutoLogin, false, null);

    /// <summary>
    /// Calls Process every 10 ms for up to five seconds. It returns true as soon as Process reports
    /// done or the condition holds, and false on timeout.
    /// </summary>
    private static bool ProcessUntil(LoginLogic logic, Func<bool> done)
    {
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < deadline)
        {
            if (logic.Process(null, false, Time.GetTimeInSecondsSinceStart()) || done())
            {
                return true;
            }

            Thread.Sleep(10);
        }

        return false;
    }

    [Fact]
    public void StoredCredentialsSignInWithoutTheUserAfterTheControllerIsInitialized()
    {
        _storage.StoreCredentials(new Credentials("alice", "secret"), _profile.ExtractedId);

        // One Process pass completes the auto sign-in with the stored credentials, and Calls shows
        // InitializeController ran before Login.
        Assert.True(CreateLoginLogic(shouldAutoLogin: true).Process(null, false, Time.GetTimeInSecondsSinceStart()));
        Assert.Equal(["InitializeController", "Login"], _controller.Calls);
    }

    [Fact]
    public void AcceptedCredentialsAreStoredWhenTheUserAsksToBeRemembered()
    {
        var logic = CreateLoginLogic(shouldAutoLogin: false);
        // Without auto sign-in the first pass returns false and posts the credentials form.
        Assert.False(logic.Process(null, false, Time.GetTimeInSecondsSinceStart()));

        var action = Assert.IsType<CredentialsLoginAction>(_actionCenter.LastRequest);
        action.Username = "alice";
        action.Password = "secret";
        action.RememberMe = true;
        action.SubmitWithProcessing();

        // The condition is always false, so this is true only when Process itself reports the
        // sign-in done.
        Assert.True(ProcessUntil(logic, () => false));
        Assert.Equal("secret", _storage.FetchCredentials(_profile.ExtractedId)?.Password);
        // The password is cleared from the form once used.
        Assert.Null(action.Password);
    }

    [Fact]
    public void ACancelledSignInShowsTheFormAgainAndItsLateResultIsDropped()
    {
        var logic = CreateLoginLogic(shouldAutoLogin: false);
        logic.Process(null, false, Time.GetTimeInSecondsSinceStart());
        var action = Assert.IsType<CredentialsLoginAction>(_actionCenter.LastRequest);
        // With Answer reset, Login blocks, so the sign-in stays in flight while the test cancels
        // it.
        _controller.Answer.Reset();
        action.Username = "alice";
        action.Password = "secret";
        action.RememberMe = true;
        action.SubmitWithProcessing();
        // Waits until Login has been entered.
        Assert.True(ProcessUntil(logic, () => _controller.Calls.Contains("Login")));

        action.Cancel();
        Assert.False(action.Authenticating);
        // Releases the blocked Login, which then succeeds late.
        _controller.Answer.Set();

        // The late success must not complete the sign-in: Process stays false for the whole five
        // seconds.
        Assert.False(ProcessUntil(logic, () => false));
        // The same form is still the pending request.
        Assert.Same(action, _actionCenter.LastRequest);
        // Remember-me was not honoured for the dropped result.
        Assert.Null(_storage.FetchCredentials(_profile.ExtractedId));
    }

    [Fact]
    public void RejectedStoredCredentialsEndAutoLoginInTheLoginState()
    {
        _storage.StoreCredentials(new Credentials("alice", "old"), _profile.ExtractedId);
        // The handler is used without LoginLogic, so the fake Controller is initialized by hand;
        // its Login throws otherwise.
        _controller.InitializeController(null, null, null, null, out _, out _, out _);
        var handler = new ConnectCredentialsLoginHandler(_actionCenter, FakeControllerLoginApi.AppSettings(), _controller, _storage,
            _loginData, _provider, _profile.ExtractedId);

        // The old password fails, so auto sign-in returns false.
        Assert.False(handler.AutoLogin(out var result, true));
        Assert.Equal(LoginState.Login, result.LoginState);
        Assert.Equal(DisplayMessages.LoginFailed, result.ErrorMessage.Message);
        // The rejected credentials are gone from the provider and from storage.
        Assert.Null(_provider.Credentials);
        Assert.Null(_storage.FetchCredentials(_profile.ExtractedId));
    }
}

/// <summary>
/// Accepts one password.
/// </summary>
internal class FakeControllerLoginApi : IControllerLoginApi
{
    public string AcceptedPassword { get; init; }
    public List<string> Calls { get; } = new();

    /// <summary>
    /// A sign-in is answered once this is set.
    /// </summary>
    public ManualResetEventSlim Answer { get; } = new(true);
    /// <summary>
    /// Set only by InitializeController and cleared by CleanUp; Login throws while it is false.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// GetUninitializedObject builds an AppSettings without running any constructor, so all its
    /// fields hold their default values.
    /// </summary>
    public static AppSettings AppSettings() => (AppSettings)RuntimeHelpers.GetUninitializedObject(typeof(AppSettings));

    public bool IsControllerInitialized() => _initialized;

    /// <summary>
    /// Records the call and marks the Controller initialized, returning no identity provider and no
    /// new certificate.
    /// </summary>
    public void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, string nextCaFingerprint,
        out IdentityProvider identityProvider, out string newCertificate, out string newCertificateFingerprint)
    {
        Calls.Add(nameof(InitializeController));
        _initialized = true;
        identityProvider = null;
        newCertificate = newCertificateFingerprint = null;
    }

    /// <summary>
    /// Records the call before blocking on Answer, so a test can see Login entered while it still
    /// waits.
    /// </summary>
    public void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages)
    {
        Calls.Add(nameof(Login));
        Answer.Wait();
        if (!_initialized)
        {
            throw new InvalidOperationException();
        }

        // Succeeds only for a CredentialProvider whose credentials carry AcceptedPassword;
        // anything else discards the provider's token and throws the AuthenticationFailed message.
        if (loginData.IdentityProvider is CredentialProvider provider && provider.Credentials?.Password == AcceptedPassword)
        {
            return;
        }

        loginData.IdentityProvider.DiscardToken(true);
        throw new ErrorMessageException(displayMessages.AuthenticationFailed);
    }

    /// <summary>
    /// Any provider name is answered as a SAML provider with a fixed redirect URL.
    /// </summary>
    public ProviderNameObject GetProviderDetails(string providerName) =>
        new() { Name = providerName, Type = SamlProvider.ProviderType, RedirectUrl = "https://idp.test/sso?app=1" };

    public void LoginWithOnBoardingOtp(LoginData loginData, string otp, Func<bool> isCanceled) => throw new NotSupportedException();
    public IOtpSeed InitializeOnBoardingOtpSeed() => throw new NotSupportedException();
    /// <summary>
    /// Clears the initialization, so a later Login throws until InitializeController runs again.
    /// </summary>
    public void CleanUp() => _initialized = false;
    public void Dispose() => throw new NotSupportedException();
}

internal class FakeActionCenter : IActionCenter
{
    /// <summary>
    /// The last form posted by the logic.
    /// </summary>
    public ILoginAction LastRequest { get; private set; }

#pragma warning disable CS0067
    public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
    public event WeblinkActivatedDelegate OnSendWeblink;
    public event SamlLinkDelegate OnSendSamlLink;
    public event SendCurrentStateDelegate OnSendCurrentState;
    public event Action<string, string, bool> OnAppShortcutLaunched;
#pragma warning restore CS0067

    public AppShortcutStore AppShortcutStore => null;
    public List<IAction> GetPendingConsumerActions() => throw new NotSupportedException();
    /// <summary>
    /// Reports no user action for any id.
    /// </summary>
    public IUserAction GetUserActionFromId(string id) => null;
    public void AppShortcutLaunched(string uri, string source, bool succeeded) => throw new NotSupportedException();
    public void RequestNewInput(ILoginAction action) => LastRequest = action;

    /// <summary>
    /// A form is cleared only while it is still the last one, so removing an older form leaves a
    /// newer one in place.
    /// </summary>
    public void RemoveRequest(ILoginAction action, bool notify)
    {
        if (LastRequest == action)
        {
            LastRequest = null;
        }
    }

    public void CleanUp() => throw new NotSupportedException();
}

/// <summary>
/// Keeps credentials and profiles in memory, and has no CA certificate; nothing else is needed by the sign-in and the setup.
/// </summary>
internal class FakeSecureStorage : ISecureStorage
{
    /// <summary>
    /// Credentials by profile id; storing again for the same id replaces the entry.
    /// </summary>
    private readonly Dictionary<string, Credentials> _credentials = new();
    private readonly Dictionary<string, string> _profiles = new();

    public void StoreCredentials(Credentials credentials, string profileId) => _credentials[profileId] = credentials;
    /// <summary>
    /// Null when the profile has no credentials.
    /// </summary>
    public Credentials FetchCredentials(string profileId) => _credentials.GetValueOrDefault(profileId);
    public void RemoveCredentials(string profileId) => _credentials.Remove(profileId);
    public string FetchOidcRefreshToken(string id) => throw new NotSupportedException();
    public void StoreOidcRefreshToken(string id, string data) => throw new NotSupportedException();
    public void RemoveOidcRefreshToken(string id) => throw new NotSupportedException();

#pragma warning disable CS0067
    public event Action OnReload;
#pragma warning restore CS0067
    public void StoreOnBoardingCookie(string key, string value) => throw new NotSupportedException();
    public string FetchOnBoardingCookie(string key) => throw new NotSupportedException();
    public void StoreCaCertificate(string hostname, string base64EncodedCaCertificate) => throw new NotSupportedException();
    /// <summary>
    /// Always null: no CA certificate is ever stored.
    /// </summary>
    public string FetchCaCertificate(string hostname, bool useSystemStore) => null;
    public void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate) => throw new NotSupportedException();
    public string FetchNextCaCertificate(string hostname) => throw new NotSupportedException();
    public void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix) => throw new NotSupportedException();
    public void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12) => throw new NotSupportedException();
    public string FetchClientCertificate(string distinguishedName) => throw new NotSupportedException();
    public void RemoveClientCertificate(string distinguishedName) => throw new NotSupportedException();
    public List<string> FetchProfileIds() => _profiles.Keys.ToList();
    public void StoreProfile(string id, string data) => _profiles[id] = data;
    public string LoadProfile(string id) => _profiles.GetValueOrDefault(id);
    public void RemoveProfile(string id) => throw new NotSupportedException();
    public void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data) => throw new NotSupportedException();
    /// <summary>
    /// There are never pending profile configurations.
    /// </summary>
    public IEnumerable<(string configuringCollectiveIdentifier, string configurationJson)> GetAndDeleteProfileConfigurations() => [];
    public void Wipe() => throw new NotSupportedException();
}
