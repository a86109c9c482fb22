using System.IO.Compression;
using System.Text.Json.Nodes;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using StandIn;
using Stratus.WindowsClient.Application;
using Stratus.WindowsClient.Options;
using static StratusWindowsClient.Tests.StandInSetup;

namespace StratusWindowsClient.Tests;

/// <summary>
/// A signed-in user's site through the proxy driver as the desktop client joins it, against the
/// Controller and Gateway stand-ins.
/// </summary>
[Collection("SecureStorage")]
public sealed class GatewayConnectionTests : IDisposable
{
    private readonly string _folder;
    private readonly ControllerStandIn _controller;
    private readonly GatewayStandIn _gateway;
    private readonly LogicFactory _factory;
    private readonly BusinessLogic _logic;
    private readonly Task _loop;
    private readonly EmpowerIncomingContractLogic _ui;

    public GatewayConnectionTests()
    {
        _folder = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "gateway-test");
        Directory.CreateDirectory(Path.Combine(_folder, "scripts"));
        File.WriteAllText(Path.Combine(_folder, "scripts", "antivirus.ps1"), "echo compliant\n");
        _gateway = GatewayStandIn.StartAsync(ControllerCa.LoadOrCreate(_folder), 0).Result;
        var port = _gateway.Port;
        var config = JsonNode.Parse(File.ReadAllText(ControllerStandIn.DefaultConfigPath).Replace("127.0.0.1:8443", $"127.0.0.1:{port}"))!;
        config["onDemandClaims"] = JsonNode.Parse($$"""[{ "claimName": "scriptsFolder", "command": "fileExists", "parameters": { "path": "{{_folder}}/scripts/antivirus.ps1" } }]""");
        config["deviceScripts"] = new JsonArray("antivirus.ps1");
        // bob answers a gateway's second factor with a FIDO2 security key.
        var bob = config["users"]![0]!.DeepClone();
        (bob["name"], bob["password"], bob["fido2"]) = ("bob", "bob-password", true);
        config["users"]!.AsArray().Add(bob);
        File.WriteAllText(Path.Combine(_folder, "controller.json"), config.ToJsonString());
        _controller = ControllerStandIn.StartAsync(0, _folder, Path.Combine(_folder, "controller.json")).Result;
        // The desktop client's own configuration, as `client` makes it.
        var application = new ProxyApplication(new ProxyOptions());
        application.SetupLog(LogLevel.Info);
        var configuration = application.CreateConfiguration();
        ((Stratus.WindowsClient.SettingsManagement.SecureStorage)configuration.SecureStorage).WipeWithProfiles();
        _factory = configuration.LogicFactory;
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

    private void SignIn(string user = "alice")
    {
        _ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = _controller.ProfileLink }));
        WaitFor(() => _factory.StatusProvider.GetPendingConsumerActions().OfType<CredentialsLoginAction>().Any(), "the sign-in form");
        _ui.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract { Username = user, Password = user + "-password" }));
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
    public void TheProfilesTheControllerConfiguresAreAppliedOnceTheUserAgrees()
    {
        _controller.Config.ProfileSettings = new JsonObject
        {
            ["controlledByAdmin"] = true, ["profiles"] = new JsonArray(new JsonObject { ["name"] = "Pushed", ["url"] = _controller.ProfileLink })
        };
        SignIn();

        WaitFor(() => _factory.StatusProvider.GetUserActionFromId("profile-configuration-update") is ProfileConfigurationUpdateAction, "the prompt");
        _ui.ContractResponse(new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract { Id = "profile-configuration-update" }));

        WaitFor(() => _factory.StatusProvider.SetupLogic.ListProfiles().Any(profile => profile.Name == "Pushed"), "the configured profile");
        Assert.Equal("Profiles are managed by your administrator.", _ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = _controller.ProfileLink })));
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

    [Fact]
    public void TheDeviceClaimsWithTheControllersChecksAndScriptsGoWithTheLogin()
    {
        SignIn();

        var claims = _gateway.DeviceClaims.First();
        Assert.True(claims["scriptsFolder"]!.GetValue<bool>());
        Assert.Equal("compliant", claims["antivirus"]!.GetValue<string>());
        Assert.NotNull(claims["os"]);
    }

    [Fact]
    public void AGatewaysSecondFactorPromptIsAnsweredAtTheController()
    {
        SignIn();
        _gateway.SendToClientsAsync("""
            {"jsonrpc":"2.0","id":"g1","method":"otp-authentication","params":{"message":"Second factor","claimSuffix":"mfa",
             "providerId":"dccdde80-332f-466b-9b94-1d1f8d53964d","actionIdentifier":"otp-1"}}
            """).Wait();
        WaitFor(() => _factory.StatusProvider.GetUserActionFromId("otp-1") is MfaAction, "the prompt");

        _ui.ContractResponse(new RespondMfaContractLogic(new RespondMfaContract { Id = "otp-1", Pin = "000000" }));
        WaitFor(() => (_factory.StatusProvider.GetUserActionFromId("otp-1") as UserAction)?.ErrorMessage != null, "the refusal");
        _ui.ContractResponse(new RespondMfaContractLogic(new RespondMfaContract { Id = "otp-1", Pin = "123456" }));

        WaitFor(() => _factory.StatusProvider.GetUserActionFromId("otp-1") == null, "the answered prompt to go");
    }

    [Fact]
    public void SendLogsUploadsALogPackageToTheController()
    {
        SignIn();

        _gateway.SendToClientsAsync("""{"jsonrpc":"2.0","id":"l1","method":"send-logs","params":{"id":"case-1","hostname":"support"}}""").Wait();

        var package = Path.Combine(_folder, "logs", "case-1.zip");
        WaitFor(() => File.Exists(package), "the log package");
        using var zip = ZipFile.OpenRead(package);
        Assert.Contains(zip.Entries, entry => entry.FullName.StartsWith("session/"));
    }

    [Fact]
    public void ASecurityKeyRegistersWithItsPinAndItsAssertionIsAccepted()
    {
        SignIn("bob");

        // No key is registered yet: the key makes a credential, and refuses a wrong PIN.
        Assert.True(SecurityKeyPrompt("fido-1").FIDO2);
        _ui.ContractResponse(new RespondMfaFido2PinContractLogic(new RespondMfaContract { Id = "fido-1", Pin = "0000" }));
        WaitFor(() => (_factory.StatusProvider.GetUserActionFromId("fido-1") as UserAction)?.ErrorMessage != null, "the refusal");
        _ui.ContractResponse(new RespondMfaFido2PinContractLogic(new RespondMfaContract { Id = "fido-1", Pin = "1234" }));
        WaitFor(() => _factory.StatusProvider.GetUserActionFromId("fido-1") == null, "the registration");

        // The registered key's assertion, without a PIN.
        SecurityKeyPrompt("fido-2");
        _ui.ContractResponse(new RespondMfaFido2ContractLogic(new RespondGenericContract { Id = "fido-2" }));
        WaitFor(() => _factory.StatusProvider.GetUserActionFromId("fido-2") == null, "the assertion to be accepted");
    }

    private MfaAction SecurityKeyPrompt(string id)
    {
        _gateway.SendToClientsAsync($$$"""
            {"jsonrpc":"2.0","id":"{{{id}}}","method":"otp-authentication","params":{"message":"Security key","claimSuffix":"mfa",
             "providerId":"dccdde80-332f-466b-9b94-1d1f8d53964d","actionIdentifier":"{{{id}}}"}}
            """).Wait();
        WaitFor(() => _factory.StatusProvider.GetUserActionFromId(id) is MfaAction, "the prompt");
        return (MfaAction)_factory.StatusProvider.GetUserActionFromId(id);
    }
}
