using System.Runtime.InteropServices;
using Shared.Communication.Rpc.Factory;
using Shared.Service.Configurator.Contracts;
using StandIn;
using Stratus.WindowsClient;
using Stratus.WindowsClient.Plap.RpcService.Contracts;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SettingsManagement.Certificate;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using Stratus.WindowsClient.WindowsUtils.Registry;
using static StratusWindowsClient.Tests.StandInSetup;

namespace StratusWindowsClient.Tests;

/// <summary>
/// The `plap` verb through Program.Main, driven over its pipe as the logon screen's credential
/// provider drives it, with the VPN driver, Controller and Gateway stand-ins; SIGUSR1 and SIGUSR2 are
/// the session logon and logoff of the user the tests run as, SIGTERM stops it.
/// </summary>
[Collection("SecureStorage")]
public sealed class PlapServiceTests : IDisposable
{
    private readonly ControllerStandIn _controller;
    private readonly GatewayStandIn _gateway;
    private readonly DriverStandIn _driver = DriverStandIn.Start("evsatixdriver");
    private readonly Task<int> _main;
    private static bool _answered;

    public PlapServiceTests()
    {
        RegistryManager.WriteRegValue(new RegistryQuery("HKLM", "Software\\EvsaTix\\Lite", "deviceId"), Guid.NewGuid().ToString());
        RegistryManager.WriteRegValue(RegistryQueries.RegistryApplicationServiceExecutable, Path.Combine(AppContext.BaseDirectory, "StratusWindowsClient"));
        RegistryManager.WriteRegValue(RegistryQueries.RegistryApplicationUiExecutable, Path.Combine(
            Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)[0], "standin-ui"));
        new ServiceSecureStorage(new CertificateManager("Evsatix"), new Keychain("EvsaTixService:")).WipeWithProfiles();
        var folder = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "plap-test");
        Directory.CreateDirectory(folder);
        _gateway = GatewayStandIn.StartAsync(ControllerCa.LoadOrCreate(folder), 0).Result;
        var port = _gateway.Port;
        // The Windows user who logs on is the user the tests run as.
        File.WriteAllText(Path.Combine(folder, "controller.json"), File.ReadAllText(ControllerStandIn.DefaultConfigPath)
                              .Replace("127.0.0.1:8443", $"127.0.0.1:{port}").Replace("\"alice\"", $"\"{Environment.UserName}\""));
        _controller = ControllerStandIn.StartAsync(0, folder, Path.Combine(folder, "controller.json")).Result;
        _main = Task.Run(() => Program.Main(["plap"]));
    }

    public void Dispose()
    {
        if (_answered && !_main.IsCompleted)
        {
            kill(Environment.ProcessId, 15);
        }

        _main.Wait(TimeSpan.FromSeconds(20));
        _driver.DisposeAsync().AsTask().Wait();
        _gateway.DisposeAsync().AsTask().Wait();
        _controller.DisposeAsync().AsTask().Wait();
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    private static T Call<T>(string method, params object[] arguments)
    {
        using var rpc = JsonRpcFactory.CreateJsonRpc(new PipeClientFactory("evsatix.plap.service", 10).Create(), "credential provider");
        rpc.StartListening();
        // The configurator's calls take one object.
        var result = (arguments is [ConfigurationContract contract]
                          ? rpc.InvokeWithParameterObjectAsync<T>(method, contract)
                          : rpc.InvokeAsync<T>(method, arguments)).Result;
        _answered = true;
        return result;
    }

    private static string ServiceLog() => File.ReadAllText(Path.Combine(ProgramPaths.GetLogsPath(), "service.log"));

    [Fact]
    public void TheLogonScreenSignsTheUserInAndNoOtherLoginIsTakenWhileTheUsersSessionRuns()
    {
        var (user, domain) = (Environment.UserName, Environment.UserDomainName);
        Assert.False(Call<GenericContract>("check-config").Success);
        Call<ConfigurationResponseContract>("send-config", new ConfigurationContract { ProfileLink = _controller.ProfileLink });
        Assert.True(Call<GenericContract>("check-config").Success);

        WaitFor(() => Call<StatusResponseContract>("request-initialize", user, domain).Status == "Initialized", "the sign-in form");
        Assert.True(Call<GenericContract>("request-login", user, domain, "wrong-password").Success);
        WaitFor(() => Call<LoginContract>("get-login-status").Status == "Error", "the refused sign-in");

        WaitFor(() => Call<StatusResponseContract>("request-initialize", user, domain).Status == "Initialized", "the sign-in form again");
        Assert.True(Call<GenericContract>("request-login", user, domain, "alice-password").Success);
        WaitFor(() => Call<LoginContract>("get-login-status").Status == "Success", "the sign-in");
        WaitFor(() => _driver.Deployments.Count == 1 && _gateway.Logins.Contains(user), "the site through the driver");

        kill(Environment.ProcessId, 10);
        WaitFor(() => ServiceLog().Contains("User process successfully started."), "the user's UI");
        Assert.False(Call<GenericContract>("request-login", user, domain, "alice-password").Success);

        kill(Environment.ProcessId, 12);
        WaitFor(() => _driver.Undeployments == 1, "the sign-out at the logoff");
    }
}
