using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Tokens;
using Stratus.WindowsClient.External;
using Stratus.WindowsClient.SettingsManagement;
using static StratusWindowsClient.Tests.StandInSetup;

namespace StratusWindowsClient.Tests;

/// <summary>
/// Sign-in through the browser with the Controller stand-in as the identity provider: the client logic
/// with the desktop's browser handler (its callback server on port 29001), the shell's opener and the
/// browser of stubs/windows/tools, which signs in at the provider with what its form file says.
/// </summary>
[Collection(nameof(SecureStorage))]
public sealed class ExternalSignInTests : ControllerClientTest
{
    private static readonly string StandInFolder = Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!;

    public ExternalSignInTests()
        : base("controller", Path.Combine(AppContext.BaseDirectory, "controller-browser.json"))
    {
    }

    protected override ExternalAuthenticationHandler CreateExternalAuthenticationHandler() => new WindowsExternalAuthenticationHandler(false);

    /// <summary>
    /// Adds the profile of the identity provider and signs in through the browser, where the user
    /// types the given name and password.
    /// </summary>
    private void SignInThroughTheBrowser(string identityProvider, string username, string password)
    {
        TypeInTheBrowser(username, password);
        Ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = Controller.ProfileLink.Replace("idp=saml-idp", "idp=" + identityProvider) }));
        SignIn();
    }

    private static void TypeInTheBrowser(string username, string password)
    {
        Directory.CreateDirectory(Path.Combine(StandInFolder, "browser"));
        File.WriteAllText(Path.Combine(StandInFolder, "browser", "form"), $"username={username}\npassword={password}\n");
    }

    private void SignIn()
    {
        WaitFor(() => Factory.StatusProvider.GetPendingConsumerActions().OfType<ExternalLoginAction>().FirstOrDefault());
        Ui.ContractResponse(new LoginSamlContractLogic(new LoginSamlContract()));
    }

    private string SignedInUser() =>
        WaitFor(() => Ui.ContractResponse(new GetEntitlementsContractLogic(new EmptyContract())) is List<SiteEntitlements> { Count: > 0 }
            ? Factory.StatusProvider.SessionDetailsHandler.SessionDetails.Username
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

        var error = WaitFor(() => Factory.StatusProvider.GetPendingConsumerActions().OfType<ExternalLoginAction>()
                                          .FirstOrDefault()?.ErrorMessage?.Message);

        Assert.Equal("SAML sign-in failed.", error);
    }

    [Fact]
    public void TheStoredOidcRefreshTokenSignsTheRestartedClientInWithoutTheBrowser()
    {
        SignInThroughTheBrowser("oidc-idp", "alice", "alice-password");
        Assert.Equal("alice", SignedInUser());
        Assert.NotNull(OidcRefreshToken.CreateFromJson(Storage.FetchOidcRefreshToken("oidc-idp")));
        // Through the browser, bob's wrong password would get no token at all.
        TypeInTheBrowser("bob", "wrong");
        Restart();
        SignIn();

        Assert.Equal("alice", SignedInUser());
    }
}
