using System.Runtime.InteropServices;
using StandIn;
using Stratus.WindowsClient;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SettingsManagement.Certificate;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace StratusWindowsClient.Tests;

/// <summary>
/// A service verb through Program.Main with the VPN driver, Controller and Gateway stand-ins, from a
/// wiped service storage; SIGTERM stops it.
/// </summary>
public abstract class ServiceTest : GatewayTest
{
    protected readonly DriverStandIn Driver = DriverStandIn.Start("evsatixdriver");
    private Task<int> _main;

    /// <summary>
    /// Set once the service answered a call, so that the service host, not the runtime, takes SIGTERM.
    /// </summary>
    protected bool Answered;

    /// <param name="folderName">the stand-ins' folder in the stand-in folder</param>
    /// <param name="config">the Controller stand-in's JSON file from the default one, which names the gateway's port</param>
    protected ServiceTest(string folderName, Func<string, string> config)
        : base(folderName, config)
    {
        RegistryManager.WriteRegValue(new RegistryQuery("HKLM", "Software\\EvsaTix\\Lite", "deviceId"), Guid.NewGuid().ToString());
        new ServiceSecureStorage(new CertificateManager("Evsatix"), new Keychain("EvsaTixService:")).WipeWithProfiles();
    }

    protected void Start(string verb) => _main = Task.Run(() => Program.Main([verb]));

    public override void Dispose()
    {
        Stop();
        Driver.DisposeAsync().AsTask().Wait();
        base.Dispose();
    }

    [DllImport("libc", SetLastError = true)]
    protected static extern int kill(int pid, int signal);

    /// <summary>
    /// SIGTERM, once the service answered; the exit code.
    /// </summary>
    protected int Stop()
    {
        if (Answered && !_main.IsCompleted)
        {
            kill(Environment.ProcessId, 15);
        }

        return _main.Wait(TimeSpan.FromSeconds(20)) ? _main.Result : throw new TimeoutException("The service did not stop.");
    }
}
