using System.Runtime.InteropServices;
using Shared.Client.Resources;
using Shared.Communication.Rpc.Factory;
using Shared.Service.Configurator.Contracts;
using StandIn;
using Stratus.WindowsClient;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SettingsManagement.Certificate;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using Stratus.WindowsClient.WindowsUtils.Registry;
using static StratusWindowsClient.Tests.StandInSetup;

namespace StratusWindowsClient.Tests;

/// <summary>
/// The `headless` verb through Program.Main, configured over its pipe as the configurator does, with
/// the VPN driver, Controller and Gateway stand-ins; SIGTERM stops it.
/// </summary>
[Collection("SecureStorage")]
public sealed class HeadlessApplicationTests : IDisposable
{
    private readonly ControllerStandIn _controller;
    private readonly GatewayStandIn _gateway;
    private readonly DriverStandIn _driver = DriverStandIn.Start("evsatixdriver");
    private readonly Task<int> _main;
    private bool _answered;

    public HeadlessApplicationTests()
    {
        RegistryManager.WriteRegValue(new RegistryQuery("HKLM", "Software\\EvsaTix\\Lite", "deviceId"), Guid.NewGuid().ToString());
        new ServiceSecureStorage(new CertificateManager("Evsatix"), new Keychain("EvsaTixService:")).WipeWithProfiles();
        var folder = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "headless-test");
        Directory.CreateDirectory(folder);
        _gateway = GatewayStandIn.StartAsync(ControllerCa.LoadOrCreate(folder), 0).Result;
        var port = _gateway.Port;
        // The policy names a client update, which no installer's signature passes here.
        Directory.CreateDirectory(Path.Combine(folder, "downloads"));
        File.WriteAllText(Path.Combine(folder, "downloads", "update.exe"), "#!/bin/sh\n");
        File.WriteAllText(Path.Combine(folder, "controller.json"), File.ReadAllText(ControllerStandIn.DefaultConfigPath)
                              .Replace("127.0.0.1:8443", $"127.0.0.1:{port}").Replace("\"profileName\": \"StandIn\",", "\"profileName\": \"StandIn\", \"clientUpdate\": \"update.exe\","));
        _controller = ControllerStandIn.StartAsync(0, folder, Path.Combine(folder, "controller.json")).Result;
        _main = Task.Run(() => Program.Main(["headless"]));
    }

    public void Dispose()
    {
        Stop();
        _driver.DisposeAsync().AsTask().Wait();
        _gateway.DisposeAsync().AsTask().Wait();
        _controller.DisposeAsync().AsTask().Wait();
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    /// <summary>
    /// SIGTERM, once the service answered (so that the service host, not the runtime, takes it); the exit code.
    /// </summary>
    private int Stop()
    {
        if (_answered && !_main.IsCompleted)
        {
            kill(Environment.ProcessId, 15);
        }

        return _main.Wait(TimeSpan.FromSeconds(20)) ? _main.Result : throw new TimeoutException("The service did not stop.");
    }

    private T Call<T>(string method, object contract = null)
    {
        using var rpc = JsonRpcFactory.CreateJsonRpc(new PipeClientFactory("evsatix.headless.service", 10).Create(), "configurator");
        rpc.StartListening();
        var result = (contract == null ? rpc.InvokeWithParameterObjectAsync<T>(method) : rpc.InvokeWithParameterObjectAsync<T>(method, contract)).Result;
        _answered = true;
        return result;
    }

    [Fact]
    public void TheConfiguredProfileSignsInThroughTheDriverUntilTheConfigurationIsRemoved()
    {
        var sent = Call<ConfigurationResponseContract>("send-config",
                                                       new ConfigurationContract { ProfileLink = _controller.ProfileLink, Username = "alice", Password = "alice-password" });
        Assert.All(sent.Results, result => Assert.True(result.Success));

        WaitFor(() => Call<StatusResponseContract>("get-status", new StatusContract()).Status == "Connected", "Connected");
        Assert.Equal("Stand-in Site", _driver.Deployments.Single()["sites"]![0]!["name"]!.GetValue<string>());
        Assert.Equal(["alice"], _gateway.Logins);
        WaitFor(() => Call<StatusResponseContract>("get-status", new StatusContract()).Errors.SequenceEqual([DisplayMessages.ClientUpdateStartError]), "the failed update");

        Assert.True(Call<GenericContract>("remove-config").Success);
        WaitFor(() => Call<StatusResponseContract>("get-status", new StatusContract()).Status == "Idle" && _driver.Undeployments == 1, "signed out");

        Assert.Equal(0, Stop());
    }
}
