using System.Net;
using System.Net.Sockets;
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
using Shared.Proxy;
using StandIn;
using Stratus.WindowsClient.Proxy;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SettingsManagement.Certificate;

namespace StratusWindowsClient.Tests;

/// <summary>
/// A signed-in user's site through the proxy driver as the desktop client joins it, against the
/// Controller and Gateway stand-ins.
/// </summary>
[Collection(nameof(SecureStorage))]
public sealed class GatewayConnectionTests : IDisposable
{
    private readonly ControllerStandIn _controller;
    private readonly GatewayStandIn _gateway;
    private readonly LogicFactory _factory;
    private readonly BusinessLogic _logic;
    private readonly Task _loop;
    private readonly EmpowerIncomingContractLogic _ui;

    public GatewayConnectionTests()
    {
        var folder = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "gateway-test");
        Directory.CreateDirectory(folder);
        var port = FreePort();
        var config = Path.Combine(folder, "controller.json");
        File.WriteAllText(config, File.ReadAllText(ControllerStandIn.DefaultConfigPath).Replace("127.0.0.1:8443", $"127.0.0.1:{port}"));
        _controller = ControllerStandIn.StartAsync(0, folder, config).Result;
        _gateway = GatewayStandIn.StartAsync(_controller.Ca, port).Result;
        var storage = new SecureStorage(new CertificateManager("Evsatix"), new Keychain("Evsatix:"));
        storage.Wipe();
        _factory = LogicFactory.Proxy(new AppConfiguration(new FakeSettingsManager(), storage), () => new ProxyVpnDriver(new WindowsProxyAutoConfig()),
                                      new NullVersionUpdateLogic());
        _logic = _factory.CreateBusinessLogic(false);
        _loop = Task.Run(_logic.Start);
        _ui = new EmpowerIncomingContractLogic(_factory.StatusProvider, new DummyShortcutHandler());
    }

    public void Dispose()
    {
        _logic.Shutdown();
        _loop.Wait();
        _logic.Dispose();
        _gateway.DisposeAsync().AsTask().Wait();
        _controller.DisposeAsync().AsTask().Wait();
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private void WaitFor(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, $"Timed out waiting for {what}.");
            Thread.Sleep(50);
        }
    }

    private void SignIn()
    {
        _ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = _controller.ProfileLink }));
        WaitFor(() => _factory.StatusProvider.GetPendingConsumerActions().OfType<CredentialsLoginAction>().Any(), "the sign-in form");
        _ui.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract { Username = "alice", Password = "alice-password" }));
        WaitFor(() => _factory.StatusProvider.ConnectionStatus == ConnectionStatus.Connected, "Connected");
    }

    [Fact]
    public void TheSiteComesUpWithTheUsersLoginAndSuspendCloseAndResumeReopenIt()
    {
        SignIn();
        Assert.Equal(["alice"], _gateway.Logins);

        _ui.Suspend();
        WaitFor(() => _factory.StatusProvider.Suspended && _factory.StatusProvider.ConnectionStatus == ConnectionStatus.Idle, "suspended");
        _ui.Resume();

        WaitFor(() => _factory.StatusProvider.ConnectionStatus == ConnectionStatus.Connected && _gateway.Logins.Count == 2, "Connected again");
    }

    [Fact]
    public void ARefusedLoginIsTriedAgain()
    {
        _gateway.LoginsToRefuse = 1;

        SignIn();

        // One login refused, one accepted.
        Assert.Equal(["alice"], _gateway.Logins);
        Assert.Equal(-1, _gateway.LoginsToRefuse);
    }
}
