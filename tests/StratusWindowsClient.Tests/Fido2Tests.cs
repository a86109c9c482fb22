using System.Net;
using System.Net.Sockets;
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

namespace StratusWindowsClient.Tests;

/// <summary>
/// A gateway's second factor answered with the security key (libshim's stand-in) at the Controller
/// stand-in, by the desktop client as it joins its objects.
/// </summary>
[Collection("SecureStorage")]
public sealed class Fido2Tests : IDisposable
{
    private readonly ControllerStandIn _controller;
    private readonly GatewayStandIn _gateway;
    private readonly LogicFactory _factory;
    private readonly BusinessLogic _logic;
    private readonly Task _loop;
    private readonly EmpowerIncomingContractLogic _ui;

    public Fido2Tests()
    {
        var folder = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "fido2-test");
        Directory.CreateDirectory(folder);
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var config = JsonNode.Parse(File.ReadAllText(ControllerStandIn.DefaultConfigPath).Replace("127.0.0.1:8443", $"127.0.0.1:{port}"))!;
        config["users"]![0]!["fido2"] = true;
        File.WriteAllText(Path.Combine(folder, "controller.json"), config.ToJsonString());
        _controller = ControllerStandIn.StartAsync(0, folder, Path.Combine(folder, "controller.json")).Result;
        _gateway = GatewayStandIn.StartAsync(_controller.Ca, port).Result;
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

    private void WaitFor(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, $"Timed out waiting for {what}.");
            Thread.Sleep(50);
        }
    }

    private MfaAction Prompt(string id)
    {
        _gateway.SendToClientsAsync($$$"""
            {"jsonrpc":"2.0","id":"{{{id}}}","method":"otp-authentication","params":{"message":"Security key","claimSuffix":"mfa",
             "providerId":"dccdde80-332f-466b-9b94-1d1f8d53964d","actionIdentifier":"{{{id}}}"}}
            """).Wait();
        WaitFor(() => _factory.StatusProvider.GetUserActionFromId(id) is MfaAction, "the prompt");
        return (MfaAction)_factory.StatusProvider.GetUserActionFromId(id);
    }

    [Fact]
    public void TheKeyRegistersWithItsPinAndItsAssertionIsAccepted()
    {
        _ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = _controller.ProfileLink }));
        WaitFor(() => _factory.StatusProvider.GetPendingConsumerActions().OfType<CredentialsLoginAction>().Any(), "the sign-in form");
        _ui.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract { Username = "alice", Password = "alice-password" }));
        WaitFor(() => _factory.StatusProvider.ConnectionStatus == ConnectionStatus.Connected, "Connected");

        // No key is registered yet: the key makes a credential, and refuses a wrong PIN.
        Assert.True(Prompt("fido-1").FIDO2);
        _ui.ContractResponse(new RespondMfaFido2PinContractLogic(new RespondMfaContract { Id = "fido-1", Pin = "0000" }));
        WaitFor(() => (_factory.StatusProvider.GetUserActionFromId("fido-1") as UserAction)?.ErrorMessage != null, "the refusal");
        _ui.ContractResponse(new RespondMfaFido2PinContractLogic(new RespondMfaContract { Id = "fido-1", Pin = "1234" }));
        WaitFor(() => _factory.StatusProvider.GetUserActionFromId("fido-1") == null, "the registration");

        // The registered key's assertion, without a PIN.
        Prompt("fido-2");
        _ui.ContractResponse(new RespondMfaFido2ContractLogic(new RespondGenericContract { Id = "fido-2" }));
        WaitFor(() => _factory.StatusProvider.GetUserActionFromId("fido-2") == null, "the assertion to be accepted");
    }
}
