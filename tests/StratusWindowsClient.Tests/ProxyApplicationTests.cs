/*
 * Runs the client verb of Program.Main on a background task and drives it through the JSON-RPC
 * pipe a UI would use, then checks single-instance refusal, saved settings, migrations and the
 * Windows proxy registry values. The static constructor writes a fresh device id into HKLM before
 * any test runs. RunningClient starts Main with a random name, connects to the pipe derived from
 * that name, and exposes currentState so the client's state push completes a task. The proxy tests
 * seed the Internet Settings values, apply an OsProxyConfig and read back bit 0x02 of
 * DefaultConnectionSettings.
 */
using System.Text.Json;
using Shared.Communication.Rpc.Factory;
using Shared.Proxy;
using Stratus.WindowsClient;
using Stratus.WindowsClient.Migration;
using Stratus.WindowsClient.Proxy;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.WindowsUtils.Registry;
using StreamJsonRpc;

namespace StratusWindowsClient.Tests;

/// <summary>
/// The `client` verb through Program.Main, with a UI over its pipe. Its secure storage is the one the
/// stand-ins' tests sign in with, so it runs apart from them.
/// </summary>
[Collection("SecureStorage")]
public class ProxyApplicationTests
{
    static ProxyApplicationTests()
    {
        RegistryManager.WriteRegValue(new RegistryQuery("HKLM", "Software\\EvsaTix\\Lite", "deviceId"), Guid.NewGuid().ToString());
    }

    private sealed class RunningClient : IDisposable
    {
        private readonly Task<int> _main;

        public RunningClient()
        {
            var name = Guid.NewGuid().ToString("N");
            // The same name goes into the pipe name below, so each client gets its own pipe.
            _main = Task.Run(() => Program.Main(["client", "-u", name]));
            // Passing this as the RPC target lets the client call currentState on this object.
            Rpc = JsonRpcFactory.CreateJsonRpc(new Stratus.WindowsClient.WindowsUtils.Pipe.PipeClientFactory($"evsatix.ui.{name}", 10).Create(), "ui", this);
            Rpc.StartListening();
        }

        public JsonRpc Rpc { get; }

        public TaskCompletionSource<JsonElement> State { get; } = new();

        // ReSharper disable once InconsistentNaming, UnusedMember.Local
        public void currentState(JsonElement state) => State.TrySetResult(state.Clone());

        /// <summary>
        /// Quits through the UI and returns the exit code.
        /// </summary>
        public int Quit()
        {
            Rpc.NotifyAsync("quit").Wait();
            // Allows Main 20 seconds to return after the quit notification and returns its exit
            // code; otherwise it throws.
            return _main.Wait(TimeSpan.FromSeconds(20)) ? _main.Result : throw new TimeoutException("The client did not quit.");
        }

        public void Dispose() => Rpc.Dispose();
    }

    [Fact]
    public void TheClientServesTheUiUntilItQuits()
    {
        using var client = new RunningClient();

        client.Rpc.InvokeAsync("ready", false).Wait();

        // After ready the client must push its state within ten seconds, and that state's profiles
        // must be an array.
        Assert.True(client.State.Task.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(JsonValueKind.Array, client.State.Task.Result.GetProperty("profiles").ValueKind);
        Assert.Equal(0, client.Quit());
    }

    [Fact]
    public void ASecondClientIsRefused()
    {
        using var client = new RunningClient();
        client.Rpc.InvokeAsync("ready", false).Wait();

        // A second Main with a different name still returns -1 while the first runs, so the
        // refusal does not depend on the pipe name.
        Assert.Equal(-1, Program.Main(["client", "-u", "second"]));
        client.Quit();
    }

    [Fact]
    public void ASettingOfTheUiIsKept()
    {
        using (var client = new RunningClient())
        {
            client.Rpc.InvokeAsync("setAutoStart", true).Wait();
            client.Quit();
        }

        // Reload drops the cached settings so the value is read from what the quitting client
        // saved.
        Torlavio.Stratus.WindowsClient.Properties.Application.Default.Reload();
        Assert.True(new SettingsManager().AutoStart);
        // Turning on auto start also writes a Run entry for the current user.
        Assert.NotNull(RegistryManager.ReadRegValue(new RegistryQuery("HKCU", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", "EvsaTix")));
    }

    private sealed class ApplicationMigration() : MigrationTemplate(1)
    {
        public bool Ran { get; private set; }

        /// <summary>
        /// Ran is checked right after Migrate returns, so this relies on Migrate having waited for
        /// the returned tasks.
        /// </summary>
        public override IEnumerable<Task> MigrationApplication() => [Task.Run(() => Ran = true)];
    }

    [Fact]
    public void TheApplicationsMigrationRunsItsApplicationTasks()
    {
        var migration = new ApplicationMigration();
        migration.Migrate(MigrateType.Application);
        Assert.True(migration.Ran);
    }

    private static readonly RegistryQuery ProxyServer = new("HKCU", "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "ProxyServer");
    private static readonly RegistryQuery ProxyEnable = new("HKCU", ProxyServer.Key, "ProxyEnable");
    private static readonly RegistryQuery ConnectionSettings = new("HKCU", ProxyServer.Key + "\\Connections", "DefaultConnectionSettings");

    private static OsProxyConfig Proxy(bool enabled) => new() { HttpProxy = new ProxyProperties("127.0.0.1", "3128", enabled) };

    /// <summary>
    /// Decodes the value's hex string and tests bit 0x02 of byte 8; the 24-byte seed makes sure
    /// that byte exists.
    /// </summary>
    private static bool ManualProxyBit() => (Convert.FromHexString(RegistryManager.ReadRegValue(ConnectionSettings))[8] & 0x02) != 0;

    [Fact]
    public void EnablingTheProxySetsTheManualProxyBitAndDisablingClearsIt()
    {
        RegistryManager.WriteRegValue(ProxyEnable, 0);
        RegistryManager.WriteRegValue(ConnectionSettings, new byte[24]);

        new WindowsProxyAutoConfig().SetOsProxyConfig(Proxy(true));
        Assert.True(ManualProxyBit());
        new WindowsProxyAutoConfig().SetOsProxyConfig(Proxy(false));
        Assert.False(ManualProxyBit());
        // Removes the proxy server value so later tests start without one.
        RegistryManager.RemoveRegValue(ProxyServer);
    }

    [Fact]
    public void TheProxyIsSetWhenTheConnectionsKeyHoldsNoSettings()
    {
        RegistryManager.RemoveRegValue(ProxyServer);
        RegistryManager.WriteRegValue(ProxyEnable, 0);
        RegistryManager.WriteRegValue(ConnectionSettings, new byte[24]);
        // Writing and then removing the value leaves the Connections key present but without
        // DefaultConnectionSettings.
        RegistryManager.RemoveRegValue(ConnectionSettings);

        new WindowsProxyAutoConfig().SetOsProxyConfig(Proxy(true));
        // The proxy server is stored as host and port joined by a colon.
        Assert.Equal("127.0.0.1:3128", RegistryManager.ReadRegValue(ProxyServer));
        new WindowsProxyAutoConfig().SetOsProxyConfig(Proxy(false));
        RegistryManager.RemoveRegValue(ProxyServer);
    }
}
