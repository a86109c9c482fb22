using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Factory;
using Shared.Client.Tokens;
using StandIn;
using Stratus.WindowsClient.External;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SettingsManagement.Certificate;
using static StratusWindowsClient.Tests.StandInSetup;

namespace StratusWindowsClient.Tests;

/// <summary>
/// Sign-in through the browser with the Controller stand-in as the identity provider: the client logic
/// with the desktop's browser handler (its callback server on port 29001), the shell's opener and the
/// browser of stubs/windows/tools, which signs in at the provider with what its form file says.
/// </summary>
[Collection(nameof(SecureStorage))]
public sealed class ExternalSignInTests : IDisposable
{
    private static readonly string StandInFolder = Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!;
    private readonly ControllerStandIn _controller = ControllerStandIn.StartAsync(0, Path.Combine(StandInFolder, "controller"), ConfigPath()).Result;
    private readonly SecureStorage _storage = new(new CertificateManager("Evsatix"), new Keychain("Evsatix:"));
    private LogicFactory _factory;
    private BusinessLogic _logic;
    private Task _loop;
    private EmpowerIncomingContractLogic _ui;

    public ExternalSignInTests()
    {
        _storage.WipeWithProfiles();
    }

    private static string ConfigPath()
    {
        var folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "stubs", "StandIn", "controller-browser.json")))
        {
            folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar))!;
        }

        return Path.Combine(folder, "stubs", "StandIn", "controller-browser.json");
    }

    public void Dispose()
    {
        StopClient();
        _controller.DisposeAsync().AsTask().Wait();
    }

    private void StopClient()
    {
        _logic?.Shutdown();
        _loop?.Wait();
        _logic?.Dispose();
    }

    /// <summary>
    /// Starts the client, adds the profile of the identity provider and signs in through the browser,
    /// where the user types the given name and password.
    /// </summary>
    private void SignInThroughTheBrowser(string identityProvider, string username, string password)
    {
        Directory.CreateDirectory(Path.Combine(StandInFolder, "browser"));
        File.WriteAllText(Path.Combine(StandInFolder, "browser", "form"), $"username={username}\npassword={password}\n");
        _factory = LogicFactory.Proxy(new AppConfiguration(new FakeSettingsManager(), _storage)
        {
            ExternalAuthenticationHandler = new WindowsExternalAuthenticationHandler(false)
        }, () => null, new NullVersionUpdateLogic());
        _logic = _factory.CreateBusinessLogic(false);
        _loop = Task.Run(_logic.Start);
        _ui = new EmpowerIncomingContractLogic(_factory.StatusProvider, new DummyShortcutHandler());

        _ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = _controller.ProfileLink.Replace("idp=saml-idp", "idp=" + identityProvider) }));
        WaitFor(() => _factory.StatusProvider.GetPendingConsumerActions().OfType<ExternalLoginAction>().FirstOrDefault());
        _ui.ContractResponse(new LoginSamlContractLogic(new LoginSamlContract()));
    }

    private string SignedInUser() =>
        WaitFor(() => _ui.ContractResponse(new GetEntitlementsContractLogic(new EmptyContract())) is List<SiteEntitlements> { Count: > 0 }
            ? _factory.StatusProvider.SessionDetailsHandler.SessionDetails.Username
            : null);

    [Fact]
    public void TheSamlResponseTheBrowserPostsToTheCallbackSignsTheUserIn()
    {
        SignInThroughTheBrowser("saml-idp", "alice", "alice-password");

        Assert.Equal("alice", SignedInUser());
    }

    [Fact]
    public void ASamlResponseTheControllerRefusesIsShownOnTheForm()
    {
        SignInThroughTheBrowser("saml-idp", "alice", "wrong");

        var error = WaitFor(() => _factory.StatusProvider.GetPendingConsumerActions().OfType<ExternalLoginAction>()
                                          .FirstOrDefault()?.ErrorMessage?.Message);

        Assert.Equal("SAML sign-in failed.", error);
    }

    [Fact]
    public void TheStoredOidcRefreshTokenSignsTheRestartedClientInWithoutTheBrowser()
    {
        SignInThroughTheBrowser("oidc-idp", "alice", "alice-password");
        Assert.Equal("alice", SignedInUser());
        Assert.NotNull(OidcRefreshToken.CreateFromJson(_storage.FetchOidcRefreshToken("oidc-idp")));
        StopClient();

        // Through the browser, bob's wrong password would get no token at all.
        SignInThroughTheBrowser("oidc-idp", "bob", "wrong");

        Assert.Equal("alice", SignedInUser());
    }
}
