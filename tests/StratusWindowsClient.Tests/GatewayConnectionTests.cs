/*
 * Runs the desktop client's business logic end to end against a test Controller and Gateway, and
 * also drives GatewayLogic alone over a control channel that answers every request at once. In the
 * first class, each test builds the client's own configuration with wiped secure storage. It
 * starts the logic loop on a background task and acts through EmpowerIncomingContractLogic as the
 * UI would. It then polls StatusProvider, the registry or the Gateway's records until the expected
 * state shows. Events that start at the Gateway are pushed as JSON-RPC messages through
 * SendToClientsAsync after a sign-in. The second class steps GatewayLogic by hand with Process at
 * a clock it advances itself, then reads the requests the channel recorded.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using StandIn;
using Stratus.WindowsClient.Application;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.WindowsUtils.Registry;
using static StratusWindowsClient.Tests.StandInSetup;

namespace StratusWindowsClient.Tests;

/// <summary>
/// A signed-in user's site through the proxy driver as the desktop client joins it, against the
/// Controller and Gateway stand-ins.
/// </summary>
[Collection("SecureStorage")]
public sealed class GatewayConnectionTests : GatewayTest
{
    /// <summary>
    /// Made once per test by the constructor; the sign-ins, the waits and the contract handlers all
    /// read StatusProvider from it.
    /// </summary>
    private readonly LogicFactory _factory;
    private readonly BusinessLogic _logic;
    /// <summary>
    /// The task running the logic's Start; Dispose waits on it only after Shutdown.
    /// </summary>
    private readonly Task _loop;
    private readonly EmpowerIncomingContractLogic _ui;

    public GatewayConnectionTests()
        : base("gateway-test", Config)
    {
        // The desktop client's own configuration, as `client` makes it.
        var application = new ProxyApplication(new ProxyOptions());
        application.SetupLog(LogLevel.Info);
        // The configuration's secure storage is wiped with its profiles before the logic starts.
        // Without the wipe, a profile or credentials stored by an earlier test of the same
        // collection could sign in on their own.
        var configuration = application.CreateConfiguration();
        ((Stratus.WindowsClient.SettingsManagement.SecureStorage)configuration.SecureStorage).WipeWithProfiles();
        _factory = configuration.LogicFactory;
        _logic = _factory.CreateBusinessLogic(false);
        // Start runs on a thread-pool task, so the constructor returns while the logic keeps
        // processing; tests observe it only through StatusProvider and the servers.
        _loop = Task.Run(_logic.Start);
        // Built on the same StatusProvider the logic updates, so its contract answers and the
        // waits see one state.
        _ui = new EmpowerIncomingContractLogic(_factory.StatusProvider, new DummyShortcutHandler());
    }

    /// <summary>
    /// The Controller's checks of the device: a file that exists and a script of its folder.
    /// </summary>
    private static string Config(string json)
    {
        // The scripts folder lies under the directory named by WINDOWS_STANDIN_DIR; with the
        // variable unset, Path.Combine throws on the null.
        var scripts = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "gateway-test", "scripts");
        Directory.CreateDirectory(scripts);
        // The script only echoes compliant, which the device-claims test expects back as the
        // antivirus claim.
        File.WriteAllText(Path.Combine(scripts, "antivirus.ps1"), "echo compliant\n");
        var config = JsonNode.Parse(json)!;
        // One on-demand claim, scriptsFolder, whose fileExists check points at the script just
        // written, so it holds true. The $$ raw string keeps the JSON braces literal and fills in
        // only {{scripts}}.
        config["onDemandClaims"] = JsonNode.Parse($$"""[{ "claimName": "scriptsFolder", "command": "fileExists", "parameters": { "path": "{{scripts}}/antivirus.ps1" } }]""");
        // Lists the script for the device to run; its output returns as a claim named after it.
        config["deviceScripts"] = new JsonArray("antivirus.ps1");
        // bob answers a gateway's second factor with a FIDO2 security key.
        var bob = config["users"]![0]!.DeepClone();
        (bob["name"], bob["password"], bob["fido2"]) = ("bob", "bob-password", true);
        // bob is a deep copy of the first user with name, password and fido2 replaced, appended so
        // that alice stays at index 0.
        config["users"]!.AsArray().Add(bob);
        return config.ToJsonString();
    }

    public override void Dispose()
    {
        // Shutdown comes first so that the Start running on _loop can return and Wait can finish;
        // the logic is disposed only after its loop has ended.
        _logic.Shutdown();
        _loop.Wait();
        _logic.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Signs in the way a person would: open the profile link, wait for the credentials form,
    /// submit, and wait for Connected. The password is always the user name plus -password, which
    /// fits alice and the bob added in Config.
    /// </summary>
    private void SignIn(string user = "alice")
    {
        _ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = Controller.ProfileLink }));
        // Credentials are sent only once the CredentialsLoginAction is pending, so they answer a
        // form that exists.
        WaitFor(() => _factory.StatusProvider.GetPendingConsumerActions().OfType<CredentialsLoginAction>().Any(), "the sign-in form");
        _ui.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract { Username = user, Password = user + "-password" }));
        WaitFor(() => _factory.StatusProvider.ConnectionStatus == ConnectionStatus.Connected, "Connected");
    }

    /// <summary>
    /// Covers the whole round of sign-in, suspend and resume: one Gateway login, the PAC address
    /// written, then closed on suspend and written again with a second login on resume.
    /// </summary>
    [Fact]
    public void TheSiteComesUpWithTheUsersLoginAndSuspendCloseAndResumeReopenItWithThePacAddress()
    {
        // The user's Internet Settings, which Windows always holds: the PAC address goes there.
        var pacAddress = new RegistryQuery("HKCU", "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", "AutoConfigURL");
        RegistryManager.WriteRegValue(new RegistryQuery("HKCU", pacAddress.Key + "\\Connections", "DefaultConnectionSettings"), new byte[24]);
        SignIn();
        // Exactly one Gateway login after the first sign-in; the second may come only with resume.
        Assert.Equal(["alice"], Gateway.Logins);
        // The PAC address as first written, kept to compare after resume.
        var pac = WaitFor(() => RegistryManager.ReadRegValue(pacAddress));

        // Suspend must reach Idle with Suspended set before Resume, so the resume starts from a
        // closed session.
        _ui.Suspend();
        WaitFor(() => _factory.StatusProvider.Suspended && _factory.StatusProvider.ConnectionStatus == ConnectionStatus.Idle, "suspended");
        _ui.Resume();

        // A count of 2 shows that resume made a new Gateway login.
        WaitFor(() => _factory.StatusProvider.ConnectionStatus == ConnectionStatus.Connected && Gateway.Logins.Count == 2, "Connected again");
        // The value written again must equal the one read before the suspend.
        WaitFor(() => RegistryManager.ReadRegValue(pacAddress) == pac, "the PAC address in the settings again");
    }

    [Fact]
    public void ASecondSignInServesThePacScriptAndTheProxyOnTheirPortsAgain()
    {
        SignIn();
        // Logging out between the sign-ins means the second sign-in must start the PAC server and
        // the proxy again on the same ports.
        _ui.Logout();
        SignIn();

        var pac = new HttpClient().GetStringAsync("http://127.0.0.1:3198/proxy.pac").Result;
        Assert.Contains("PROXY localhost:3128", pac);
        Assert.Contains("[\"10.20.0.0\", \"255.255.0.0\"]", pac);
    }

    [Fact]
    public async Task TheProfilesTheControllerConfiguresAreAppliedOnceTheUserAgrees()
    {
        // Another Controller of the group too, whose profile comes first.
        await using var other = await ControllerStandIn.StartAsync(0, Folder, Path.Combine(Folder, "controller.json"));
        // The admin-controlled settings list Other first and Pushed second; Pushed points at the
        // Controller that the session signs in to.
        Controller.Config.ProfileSettings = new JsonObject
        {
            ["controlledByAdmin"] = true,
            ["profiles"] = new JsonArray(new JsonObject { ["name"] = "Other", ["url"] = other.ProfileLink }, new JsonObject { ["name"] = "Pushed", ["url"] = Controller.ProfileLink })
        };
        SignIn();

        // The prompt asking the user to accept the configured profiles; the test answers it before
        // looking for them.
        WaitFor(() => _factory.StatusProvider.GetUserActionFromId("profile-configuration-update") is ProfileConfigurationUpdateAction, "the prompt");
        // Answering with only the prompt's id is the user's agreement.
        _ui.ContractResponse(new RespondProfileConfigurationUpdateContractLogic(new RespondGenericContract { Id = "profile-configuration-update" }));

        // The session stays on the profile it signed in with, now the configured one.
        WaitFor(() => _factory.StatusProvider.SetupLogic.ListProfiles().Count(profile => profile.Name is "Pushed" or "Other") == 2
                      && !_factory.StatusProvider.ProfileSelectionOngoing && _factory.StatusProvider.AppSettings.Setup.SelectedProfile?.Name == "Pushed",
                "the configured profiles, the signed-in one selected");
        // With profiles under admin control, opening a profile link again is turned down with this
        // message and adds no profile.
        Assert.Equal("Profiles are managed by your administrator.", _ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = Controller.ProfileLink })));
    }

    [Fact]
    public void ARefusedLoginIsTriedAgain()
    {
        // The Gateway is set to refuse the first login it gets.
        Gateway.LoginsToRefuse = 1;

        SignIn();

        // One login refused, one accepted.
        Assert.Equal(["alice"], Gateway.Logins);
        // The counter ends at -1 after the two attempts, while Logins holds only the accepted one.
        Assert.Equal(-1, Gateway.LoginsToRefuse);
    }

    [Fact]
    public void AShortcutThatCouldNotOpenBeforeTheSignInIsToldOnceSignedIn()
    {
        _ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = Controller.ProfileLink }));
        WaitFor(() => _factory.StatusProvider.GetPendingConsumerActions().OfType<CredentialsLoginAction>().Any(), "the sign-in form");

        // The shortcut is reported as failed to open while the form is still waiting, before any
        // credentials are sent.
        _factory.StatusProvider.ActionCenter.AppShortcutLaunched("rdp://10.20.0.12/", "Remote desktop", false);
        _ui.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract { Username = "alice", Password = "alice-password" }));

        // The notice is expected after the credentials are submitted; the test does not wait for
        // Connected first.
        WaitFor(() => _factory.StatusProvider.GetPendingConsumerActions().OfType<UnsupportedShortcutAction>().Any(), "the notice");
    }

    [Fact]
    public void TheDeviceClaimsWithTheControllersChecksAndScriptsGoWithTheLogin()
    {
        SignIn();

        // The claims that went with the first login.
        var claims = Gateway.DeviceClaims.First();
        // True because the fileExists check in Config points at the script it wrote.
        Assert.True(claims["scriptsFolder"]!.GetValue<bool>());
        // The antivirus claim carries the script's echo output under the script's name without its
        // extension.
        Assert.Equal("compliant", claims["antivirus"]!.GetValue<string>());
        // An os claim must be present as well, though Config sets up no check of that name.
        Assert.NotNull(claims["os"]);
    }

    [Fact]
    public void AGatewaysSecondFactorPromptIsAnsweredAtTheController()
    {
        SignIn();
        // A JSON-RPC request from the Gateway for a one-time code; its actionIdentifier becomes
        // the id of the MfaAction.
        Gateway.SendToClientsAsync("""
            {"jsonrpc":"2.0","id":"g1","method":"otp-authentication","params":{"message":"Second factor","claimSuffix":"mfa",
             "providerId":"dccdde80-332f-466b-9b94-1d1f8d53964d","actionIdentifier":"otp-1"}}
            """).Wait();
        WaitFor(() => _factory.StatusProvider.GetUserActionFromId("otp-1") is MfaAction, "the prompt");

        // A refused code must keep the prompt in place with an ErrorMessage, so the same id can be
        // answered again.
        _ui.ContractResponse(new RespondMfaContractLogic(new RespondMfaContract { Id = "otp-1", Pin = "000000" }));
        WaitFor(() => (_factory.StatusProvider.GetUserActionFromId("otp-1") as UserAction)?.ErrorMessage != null, "the refusal");
        _ui.ContractResponse(new RespondMfaContractLogic(new RespondMfaContract { Id = "otp-1", Pin = "123456" }));

        // Once a code is accepted, the action is gone from StatusProvider.
        WaitFor(() => _factory.StatusProvider.GetUserActionFromId("otp-1") == null, "the answered prompt to go");
    }

    [Fact]
    public void ARemovedSessionIsSignedOutAndTheSignInFormSaysWhy()
    {
        SignIn();
        // Completed with the logout message of the first credentials form that carries one.
        var why = new TaskCompletionSource<string>();
        // Subscribed before the message is sent, so the update cannot be missed; TrySetResult
        // ignores every update after the first.
        _factory.StatusProvider.OnPendingConsumerActionsUpdated += () =>
        {
            if (_factory.StatusProvider.GetPendingConsumerActions().OfType<CredentialsLoginAction>().FirstOrDefault()?.LogoutErrorMessage is { } message)
            {
                why.TrySetResult(message.Message);
            }
        };

        Gateway.SendToClientsAsync("""{"jsonrpc":"2.0","id":"s1","method":"session-removed","params":{"reason":"Removed by the administrator"}}""").Wait();

        // Waits at most 30 seconds for the reason; a timeout fails the test with an exception.
        Assert.Equal("Removed by the administrator", why.Task.WaitAsync(TimeSpan.FromSeconds(30)).Result);
        // The session must also have left Connected.
        Assert.NotEqual(ConnectionStatus.Connected, _factory.StatusProvider.ConnectionStatus);
    }

    [Fact]
    public void TheAppsOfAnAppUpdateArePushedToTheUi()
    {
        SignIn();
        var pushed = new TaskCompletionSource();
        // Subscribed before the update is sent; the handler completes the task only once the new
        // shortcut is in the store.
        _factory.StatusProvider.OnSendCurrentState += () =>
        {
            if (_factory.StatusProvider.AppShortcutStore.Shortcuts.Any(app => app.Url == "rdp://10.20.0.12/"))
            {
                pushed.TrySetResult();
            }
        };

        // An app-update request with one app, rdp-1, whose url the handler looks for.
        Gateway.SendToClientsAsync("""{"jsonrpc":"2.0","id":"a1","method":"app-update","params":{"apps":{"rdp-1":{"name":"Remote desktop","url":"rdp://10.20.0.12/"}}}}""").Wait();

        // Wait returns false after 30 seconds instead of throwing, so the assertion gives the
        // message.
        Assert.True(pushed.Task.Wait(TimeSpan.FromSeconds(30)), "The state with the new app was not sent.");
    }

    [Fact]
    public void SendLogsUploadsALogPackageToTheController()
    {
        SignIn();

        // The request's id, case-1, names the package that the Controller receives.
        Gateway.SendToClientsAsync("""{"jsonrpc":"2.0","id":"l1","method":"send-logs","params":{"id":"case-1","hostname":"support"}}""").Wait();

        // The package arrives in the test folder under logs, named after the request id.
        var package = Path.Combine(Folder, "logs", "case-1.zip");
        WaitFor(() => File.Exists(package), "the log package");
        using var zip = ZipFile.OpenRead(package);
        // At least one entry of the zip must lie under session/.
        Assert.Contains(zip.Entries, entry => entry.FullName.StartsWith("session/"));
    }

    [Fact]
    public void ASecurityKeyRegistersWithItsPinAndItsAssertionIsAccepted()
    {
        // bob is the user whose record Config set fido2 on.
        SignIn("bob");

        // No key is registered yet: the key makes a credential, and refuses a wrong PIN.
        Assert.True(SecurityKeyPrompt("fido-1").FIDO2);
        // A wrong PIN must be refused while keeping the prompt, so it can be answered again with
        // the right one.
        _ui.ContractResponse(new RespondMfaFido2PinContractLogic(new RespondMfaContract { Id = "fido-1", Pin = "0000" }));
        WaitFor(() => (_factory.StatusProvider.GetUserActionFromId("fido-1") as UserAction)?.ErrorMessage != null, "the refusal");
        _ui.ContractResponse(new RespondMfaFido2PinContractLogic(new RespondMfaContract { Id = "fido-1", Pin = "1234" }));
        // The right PIN makes a credential, and the prompt is removed.
        WaitFor(() => _factory.StatusProvider.GetUserActionFromId("fido-1") == null, "the registration");

        // The registered key's assertion, without a PIN.
        SecurityKeyPrompt("fido-2");
        // The assertion prompt is answered with its id alone, without a PIN.
        _ui.ContractResponse(new RespondMfaFido2ContractLogic(new RespondGenericContract { Id = "fido-2" }));
        WaitFor(() => _factory.StatusProvider.GetUserActionFromId("fido-2") == null, "the assertion to be accepted");
    }

    /// <summary>
    /// Sends a Gateway otp-authentication request whose JSON-RPC id and actionIdentifier are both
    /// the given id. It waits until the matching MfaAction is pending and returns it. The $$$ raw
    /// string keeps single and double braces literal and fills in only the triple-braced id.
    /// </summary>
    private MfaAction SecurityKeyPrompt(string id)
    {
        Gateway.SendToClientsAsync($$$"""
            {"jsonrpc":"2.0","id":"{{{id}}}","method":"otp-authentication","params":{"message":"Security key","claimSuffix":"mfa",
             "providerId":"dccdde80-332f-466b-9b94-1d1f8d53964d","actionIdentifier":"{{{id}}}"}}
            """).Wait();
        WaitFor(() => _factory.StatusProvider.GetUserActionFromId(id) is MfaAction, "the prompt");
        return (MfaAction)_factory.StatusProvider.GetUserActionFromId(id);
    }
}

/// <summary>
/// One gateway's logins as GatewayLogic sends them over a control channel that answers at once.
/// </summary>
public sealed class GatewayLogicTests
{
    /// <summary>
    /// The tokens GatewayLogic reads on each Process; tests swap them between passes.
    /// </summary>
    private readonly TokenProvider _tokens = new();
    /// <summary>
    /// Serves as both factory and client, so every request GatewayLogic makes is recorded in one
    /// place.
    /// </summary>
    private readonly AnsweringControlChannel _channel = new();
    private readonly GatewayLogic _gateway;
    /// <summary>
    /// Clock in seconds; Pass adds 60 before each call, so the first pass runs at 60.
    /// </summary>
    private double _now;

    public GatewayLogicTests()
    {
        // The gateway belongs to site hq, the site name every entitlement token here carries.
        _gateway = new GatewayLogic("hq", "gw1", "test", _channel, _tokens, new NoDeviceClaims(), new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive));
    }

    /// <summary>
    /// Each pass a minute after the last, when any retry delay is over.
    /// </summary>
    private void Pass() => _gateway.Process(new Time(_now += 60));

    /// <summary>
    /// A claims token whose raw token and token id are the same string.
    /// </summary>
    private static ClaimsToken Claims(string id) => new() { Token = id, Info = new ClaimsTokenInfo { TokenId = id } };

    /// <summary>
    /// Authorization data holding one entitlement token for site hq that expires at the given time.
    /// </summary>
    private static AuthorizationData Entitlement(string id, DateTime expires) => new()
    {
        Tokens = [new EntitlementToken { Raw = id, TokenInfo = new EntitlementTokenInfo { TokenId = id, ExpirationTime = expires }, SiteInfo = new SiteInfo { Name = "hq" } }]
    };

    [Fact]
    public void ALoginHeldForAnExpiredEntitlementTokenIsSentWithTheRenewedOne()
    {
        _tokens.ClaimsToken = Claims("c1");
        // Expired a minute ago.
        _tokens.AuthorizationData = Entitlement("e1", DateTime.Now.AddMinutes(-1));
        Pass();
        // Two passes with only an expired token send nothing: the login is held.
        Pass();

        Assert.False(_gateway.IsConnected);
        _tokens.AuthorizationData = Entitlement("e2", DateTime.Now.AddHours(1));
        Pass();

        // Only the renewed token's login went out, and the gateway counts as connected after it.
        Assert.Equal(["login e2"], _channel.Requests);
        Assert.True(_gateway.IsConnected);
    }

    [Fact]
    public void AClaimsTokenRefusedAgainAfterItsRefreshStopsTheLogins()
    {
        // Authentication data carrying claims token c1, with no entitlement token, so each login
        // request reads "login ".
        _tokens.AuthenticationData = new AuthenticationData(Claims("c1"), null, null, null, null, null, false, false, null, 0, false);
        _channel.LoginError = new ClaimsTokenInvalidException("ClaimsTokenInvalid", null, "c1");
        // The first login is refused with an invalid-claims error naming c1.
        Pass();
        // Waiting for the refreshed token.
        Pass();
        // The refreshed token, c2, is set to be refused as well.
        _channel.LoginError = new ClaimsTokenInvalidException("ClaimsTokenInvalid", null, "c2");
        _tokens.ClaimsToken = Claims("c2");
        // The second login, with c2, is refused.
        Pass();

        _tokens.ClaimsToken = Claims("c3");
        // A further token, c3, starts no more logins.
        Pass();

        // Exactly two logins in all: after the refreshed token is refused too, logins stop.
        Assert.Equal(["login ", "login "], _channel.Requests);
    }

    private sealed class AnsweringControlChannel : IControlChannelFactory, IControlChannelClient
    {
        public List<string> Requests { get; } = [];
        public Exception LoginError { get; set; }
        /// <summary>
        /// Always reports connected, so GatewayLogic never waits on the channel.
        /// </summary>
        public Connection Connection => Connection.Connected;

        /// <summary>
        /// Returns itself, so every request lands in Requests.
        /// </summary>
        public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic) => this;
        public void CleanUp() { }
        public void Dispose() { }

        /// <summary>
        /// Records "login " plus the entitlement token's id, with nothing after it when there is no
        /// token, and fails with LoginError when one is set.
        /// </summary>
        public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken) =>
            Answer("login " + entitlementToken?.TokenInfo.TokenId, LoginError);

        public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken) =>
            Answer("update-tokens", null);

        public IControlChannelRequestHandler SendUnreachableSites(IEnumerable<string> siteNames) => Answer("unreachable-sites", null);

        /// <summary>
        /// Records the request, then completes it at once through the handler's request callback.
        /// It succeeds when error is null and otherwise fails with that error, so the handler
        /// returned is already answered.
        /// </summary>
        private IControlChannelRequestHandler Answer(string request, Exception error)
        {
            Requests.Add(request);
            var handler = new ControlChannelRequestHandler("test");
            handler.CreateRequest()(new AsyncRequestResult<bool>(result: error == null, error: error), request);
            return handler;
        }
    }

    /// <summary>
    /// Never offers a device claims token and never raises DeviceClaimsUpdated.
    /// </summary>
    private sealed class NoDeviceClaims : IDeviceClaimsTokenConsumer
    {
#pragma warning disable CS0067
        public event Action<DeviceClaimsToken> DeviceClaimsUpdated;
#pragma warning restore CS0067
        public DeviceClaimsToken DeviceClaimsToken => null;
    }
}
