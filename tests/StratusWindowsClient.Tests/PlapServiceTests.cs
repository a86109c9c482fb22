using Shared.Communication.Rpc.Factory;
using Shared.Service.Configurator.Contracts;
using Stratus.WindowsClient.Plap.RpcService.Contracts;
using Stratus.WindowsClient.Plap.Configuration;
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
public sealed class PlapServiceTests : ServiceTest
{
    public PlapServiceTests()
        // The Windows user who logs on is the user the tests run as.
        : base("plap-test", config => config.Replace("\"alice\"", $"\"{Environment.UserName}\""))
    {
        RegistryManager.WriteRegValue(RegistryQueries.RegistryApplicationServiceExecutable, Path.Combine(AppContext.BaseDirectory, "StratusWindowsClient"));
        RegistryManager.WriteRegValue(RegistryQueries.RegistryApplicationUiExecutable, Path.Combine(
            Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator)[0], "standin-ui"));
        // The user's UI opens the intranet app once it has it, and what it hears goes to a file.
        SetEnvironment("STANDIN_UI_THEN", "--then --after intranet appTriggered intranet");
        SetEnvironment("STANDIN_UI_OUT", Path.Combine(Folder, "ui.out"));
        // The pre-logon service keeps its profiles in the user's profile file: none of an earlier test's.
        new PlapSecureStorage(new CertificateManager("Evsatix"), new Keychain("EvsaTixService:")).WipeWithProfiles();
    }

    private T Call<T>(string method, params object[] arguments)
    {
        using var rpc = JsonRpcFactory.CreateJsonRpc(new PipeClientFactory("evsatix.plap.service", 10).Create(), "credential provider");
        rpc.StartListening();
        // The configurator's calls take one object.
        var result = (arguments is [ConfigurationContract contract]
                          ? rpc.InvokeWithParameterObjectAsync<T>(method, contract)
                          : rpc.InvokeAsync<T>(method, arguments)).Result;
        Answered = true;
        return result;
    }

    private static string ServiceLog() => File.ReadAllText(Path.Combine(ProgramPaths.GetLogsPath(), "service.log"));

    private void SignIn(string user, string domain)
    {
        WaitFor(() => Call<StatusResponseContract>("request-initialize", user, domain).Status == "Initialized", "the sign-in form");
        Assert.True(Call<GenericContract>("request-login", user, domain, "alice-password").Success);
        WaitFor(() => Call<LoginContract>("get-login-status").Status == "Success", "the sign-in");
    }

    [Fact]
    public void TheLogonScreenSignsTheUserInAndNoOtherLoginIsTakenWhileTheUsersSessionRuns()
    {
        Start("plap");
        var (user, domain) = (Environment.UserName, Environment.UserDomainName);
        Assert.False(Call<GenericContract>("check-config").Success);
        Call<ConfigurationResponseContract>("send-config", new ConfigurationContract { ProfileLink = Controller.ProfileLink });
        Assert.True(Call<GenericContract>("check-config").Success);

        WaitFor(() => Call<StatusResponseContract>("request-initialize", user, domain).Status == "Initialized", "the sign-in form");
        Assert.True(Call<GenericContract>("request-login", user, domain, "wrong-password").Success);
        WaitFor(() => Call<LoginContract>("get-login-status").Status == "Error", "the refused sign-in");

        SignIn(user, domain);
        WaitFor(() => Driver.Deployments.Count == 1 && Gateway.Logins.Contains(user), "the site through the driver");
        // The password is held in memory only.
        Assert.Null(new Keychain("EvsaTixService:").GetCustomValue("Password"));

        kill(Environment.ProcessId, 10);
        WaitFor(() => ServiceLog().Contains("User process successfully started."), "the user's UI");
        Assert.False(Call<GenericContract>("request-login", user, domain, "alice-password").Success);

        kill(Environment.ProcessId, 12);
        WaitFor(() => Driver.Undeployments == 1, "the sign-out at the logoff");
    }

    /// <summary>
    /// Signs in, with the executable that the registry value names missing, and logs the user on.
    /// </summary>
    private void LogOnWithout(RegistryQuery executable)
    {
        RegistryManager.WriteRegValue(executable, Path.Combine(Folder, "missing"));
        Start("plap");
        Call<ConfigurationResponseContract>("send-config", new ConfigurationContract { ProfileLink = Controller.ProfileLink });
        SignIn(Environment.UserName, Environment.UserDomainName);

        kill(Environment.ProcessId, 10);
    }

    [Fact]
    public void AShortcutThatCannotStartRaisesTheUnsupportedShortcutPrompt()
    {
        // The service's executable, with which the user's shortcuts start, is not there.
        LogOnWithout(RegistryQueries.RegistryApplicationServiceExecutable);

        var heard = Path.Combine(Folder, "ui.out");
        WaitFor(() => File.Exists(heard) && File.ReadAllText(heard).Contains("\"type\":\"unsupportedShortcut\""), "the prompt of the shortcut that did not start");
        kill(Environment.ProcessId, 12);
    }

    [Fact]
    public void AUserUiThatCannotStartIsReportedAsNotStarted()
    {
        // The user's UI executable is not there.
        LogOnWithout(RegistryQueries.RegistryApplicationUiExecutable);

        WaitFor(() => ServiceLog().Contains("User process could not be started."), "the failed start of the user's UI");
        Assert.DoesNotContain("User process successfully started.", ServiceLog());
        kill(Environment.ProcessId, 12);
    }
}
