using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders.Handler;
using StandIn;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SettingsManagement.Certificate;

namespace StratusWindowsClient.Tests;

/// <summary>
/// The desktop client's logic as LogicFactory joins it with its secure storage, against a Controller
/// stand-in started in-process, and the UI's calls through its contract logics.
/// </summary>
public abstract class ControllerClientTest : IDisposable
{
    private BusinessLogic _logic;
    private Task _loop;

    protected ControllerClientTest(string folder, string configPath = null)
    {
        Controller = ControllerStandIn.StartAsync(0, Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, folder), configPath).Result;
        Storage.WipeWithProfiles();
        Start();
    }

    protected ControllerStandIn Controller { get; }
    protected SecureStorage Storage { get; } = new(new CertificateManager("Evsatix"), new Keychain("Evsatix:"));
    protected LogicFactory Factory { get; private set; }
    protected EmpowerIncomingContractLogic Ui { get; private set; }

    /// <summary>
    /// The browser sign-ins' handler of each start; none by default.
    /// </summary>
    protected virtual ExternalAuthenticationHandler CreateExternalAuthenticationHandler() => null;

    private void Start()
    {
        Factory = LogicFactory.Proxy(new AppConfiguration(new FakeSettingsManager(), Storage)
        {
            ExternalAuthenticationHandler = CreateExternalAuthenticationHandler()
        }, () => null, new NullVersionUpdateLogic());
        _logic = Factory.CreateBusinessLogic(false);
        _loop = Task.Run(_logic.Start);
        Ui = new EmpowerIncomingContractLogic(Factory.StatusProvider, new DummyShortcutHandler());
    }

    private void Stop()
    {
        _logic.Shutdown();
        _loop.Wait();
        _logic.Dispose();
    }

    /// <summary>
    /// The client ends and starts again with what it stored.
    /// </summary>
    protected void Restart()
    {
        Stop();
        Start();
    }

    public virtual void Dispose()
    {
        Stop();
        Controller.DisposeAsync().AsTask().Wait();
    }
}
