using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Factory;
using Shared.Client.Tokens;
using StandIn;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SettingsManagement.Certificate;

namespace StratusWindowsClient.Tests;

/// <summary>
/// Profiles and sign-in with credentials against the Controller stand-in, through the client logic
/// as LogicFactory joins it with the secure storage of the desktop client and the UI's contract logics.
/// </summary>
[Collection(nameof(SecureStorage))]
public sealed class ControllerSignInTests : IDisposable
{
    private readonly ControllerStandIn _controller =
        ControllerStandIn.StartAsync(0, Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "controller")).Result;
    private readonly SecureStorage _storage = new(new CertificateManager("Evsatix"), new Keychain("Evsatix:"));
    private readonly LogicFactory _factory;
    private readonly BusinessLogic _logic;
    private readonly Task _loop;
    private readonly EmpowerIncomingContractLogic _ui;

    public ControllerSignInTests()
    {
        _storage.WipeWithProfiles();
        _factory = LogicFactory.Proxy(new AppConfiguration(new FakeSettingsManager(), _storage), () => null, new NullVersionUpdateLogic());
        _logic = _factory.CreateBusinessLogic(false);
        _loop = Task.Run(_logic.Start);
        _ui = new EmpowerIncomingContractLogic(_factory.StatusProvider, new DummyShortcutHandler());
    }

    public void Dispose()
    {
        _logic.Shutdown();
        _loop.Wait();
        _logic.Dispose();
        _controller.DisposeAsync().AsTask().Wait();
    }

    private T WaitFor<T>(Func<T> read) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        T value;
        while ((value = read()) == null && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(50);
        }

        return value ?? throw new TimeoutException();
    }

    private void SignIn(string password)
    {
        Assert.Null(_ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = _controller.ProfileLink })));
        WaitFor(() => _factory.StatusProvider.GetPendingConsumerActions().OfType<CredentialsLoginAction>().FirstOrDefault());
        _ui.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract { Username = "alice", Password = password }));
    }

    [Fact]
    public void ASignedInUserHasTheEntitlementsOfTheController()
    {
        SignIn("alice-password");

        var sites = WaitFor(() => _ui.ContractResponse(new GetEntitlementsContractLogic(new EmptyContract())) is List<SiteEntitlements> { Count: > 0 } list ? list : null);
        Assert.Equal(["intranet", "ssh"], sites.SelectMany(site => site.Entitlements).Select(entitlement => entitlement.Name).Order());
        Assert.Equal("alice", _factory.StatusProvider.SessionDetailsHandler.SessionDetails.Username);
    }

    [Fact]
    public void AWrongPasswordIsShownOnTheForm()
    {
        SignIn("wrong");

        var error = WaitFor(() => _factory.StatusProvider.GetPendingConsumerActions().OfType<CredentialsLoginAction>()
                                          .FirstOrDefault()?.ErrorMessage?.Message);

        Assert.Equal("Sign-in failed.", error);
        Assert.Equal(ConnectionStatus.Idle, _factory.StatusProvider.ConnectionStatus);
    }

    [Fact]
    public void AControllerWhoseCaIsNotTheLinksIsRefusedAndNothingIsStored()
    {
        var link = _controller.ProfileLink.Replace(_controller.CaFingerprint, new string('0', 64));
        var profiles = _storage.FetchProfileIds();

        Assert.Equal("The certificate of the Controller is not valid.", _ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = link })));
        Assert.Equal(profiles, _storage.FetchProfileIds());
    }
}
