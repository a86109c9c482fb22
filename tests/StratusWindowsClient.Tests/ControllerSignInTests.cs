using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Factory;
using Shared.Client.Tokens;
using Stratus.WindowsClient.SettingsManagement;
using static StratusWindowsClient.Tests.StandInSetup;

namespace StratusWindowsClient.Tests;

/// <summary>
/// Profiles and sign-in with credentials against the Controller stand-in, through the client logic
/// as LogicFactory joins it with the secure storage of the desktop client and the UI's contract logics.
/// </summary>
[Collection(nameof(SecureStorage))]
public sealed class ControllerSignInTests : ControllerClientTest
{
    public ControllerSignInTests()
        : base("controller")
    {
    }

    private void SignIn(string password, bool rememberMe = false)
    {
        Assert.Null(Ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = Controller.ProfileLink })));
        WaitFor(() => Factory.StatusProvider.GetPendingConsumerActions().OfType<CredentialsLoginAction>().FirstOrDefault());
        Ui.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract { Username = "alice", Password = password, RememberMe = rememberMe }));
    }

    /// <summary>
    /// Until alice is signed in and the form is gone, the credentials kept or removed.
    /// </summary>
    private void WaitForSignIn() => WaitFor(() => Factory.StatusProvider.SessionDetailsHandler.SessionDetails?.Username == "alice"
                                                  && !Factory.StatusProvider.GetPendingConsumerActions().OfType<CredentialsLoginAction>().Any(), "the sign-in");

    [Fact]
    public void ASignedInUserHasTheEntitlementsOfTheController()
    {
        SignIn("alice-password");

        var sites = WaitFor(() => Ui.ContractResponse(new GetEntitlementsContractLogic(new EmptyContract())) is List<SiteEntitlements> { Count: > 0 } list ? list : null);
        Assert.Equal(["intranet", "ssh"], sites.SelectMany(site => site.Entitlements).Select(entitlement => entitlement.Name).Order());
        Assert.Equal("alice", Factory.StatusProvider.SessionDetailsHandler.SessionDetails.Username);
    }

    [Fact]
    public void RememberedCredentialsSignInAgainAtEveryStart()
    {
        SignIn("alice-password", rememberMe: true);
        WaitForSignIn();

        Restart();
        WaitForSignIn();
        Restart();
        WaitForSignIn();
    }

    [Fact]
    public void AWrongPasswordIsShownOnTheForm()
    {
        SignIn("wrong");

        var error = WaitFor(() => Factory.StatusProvider.GetPendingConsumerActions().OfType<CredentialsLoginAction>()
                                          .FirstOrDefault()?.ErrorMessage?.Message);

        Assert.Equal("Sign-in failed.", error);
        Assert.Equal(ConnectionStatus.Idle, Factory.StatusProvider.ConnectionStatus);
    }

    [Fact]
    public void AControllerWhoseCaIsNotTheLinksIsRefusedAndNothingIsStored()
    {
        var link = Controller.ProfileLink.Replace(Controller.CaFingerprint, new string('0', 64));
        var profiles = Storage.FetchProfileIds();

        Assert.Equal("The certificate of the Controller is not valid.", Ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = link })));
        Assert.Equal(profiles, Storage.FetchProfileIds());
    }
}
