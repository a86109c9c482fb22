using System.Net;
using System.Net.Sockets;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Factory;
using Shared.Client.Tokens;
using StandIn;
using Stratus.WindowsClient.SettingsManagement;
using static StratusWindowsClient.Tests.StandInSetup;

namespace StratusWindowsClient.Tests;

/// <summary>
/// Profiles and sign-in with credentials against the Controller stand-in, through the client logic
/// as LogicFactory joins it with the secure storage of the desktop client and the UI's contract logics.
/// </summary>
[Collection(nameof(SecureStorage))]
public sealed class ControllerSignInTests : ControllerClientTest
{
    public ControllerSignInTests()
        : base("controller")
    {
    }

    /// <summary>
    /// A null answer means the link was accepted. The form must be pending before the credentials
    /// are sent, or the login contract would have no form to act on.
    /// </summary>
    private void SignIn(string password, bool rememberMe = false, string link = null)
    {
        Assert.Null(Ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = link ?? Controller.ProfileLink })));
        WaitFor(() => Form);
        Ui.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract { Username = "alice", Password = password, RememberMe = rememberMe }));
    }

    /// <summary>
    /// Null once no credentials form is pending, which WaitForSignIn takes as the sign-in being
    /// done.
    /// </summary>
    private CredentialsLoginAction Form => Factory.StatusProvider.GetPendingConsumerActions().OfType<CredentialsLoginAction>().FirstOrDefault();

    /// <summary>
    /// Until alice is signed in and the form is gone, the credentials kept or removed.
    /// </summary>
    private void WaitForSignIn() => WaitFor(() => Factory.StatusProvider.SessionDetailsHandler.SessionDetails?.Username == "alice"
                                                  && Form == null, "the sign-in");

    [Fact]
    public void ASignedInUserHasTheEntitlementsOfTheController()
    {
        SignIn("alice-password");

        var sites = WaitFor(() => Ui.ContractResponse(new GetEntitlementsContractLogic(new EmptyContract())) is List<SiteEntitlements> { Count: > 0 } list ? list : null);
        Assert.Equal(["intranet", "ssh"], sites.SelectMany(site => site.Entitlements).Select(entitlement => entitlement.Name).Order());
        Assert.Equal("alice", Factory.StatusProvider.SessionDetailsHandler.SessionDetails.Username);
    }

    [Fact]
    public void RememberedCredentialsSignInAgainAtEveryStart()
    {
        SignIn("alice-password", rememberMe: true);
        WaitForSignIn();

        // The client signs in again with no form answered, so the credentials must come from
        // storage; the second restart shows they were kept after a sign-in at start.
        Restart();
        WaitForSignIn();
        Restart();
        WaitForSignIn();
    }

    [Fact]
    public void AWrongPasswordIsShownOnTheForm()
    {
        SignIn("wrong");

        var error = WaitFor(() => Form?.ErrorMessage?.Message);

        Assert.Equal("Sign-in failed.", error);
        Assert.Equal(ConnectionStatus.Idle, Factory.StatusProvider.ConnectionStatus);
    }

    [Fact]
    public void AControllerWhoseCaIsNotTheLinksIsRefusedAndNothingIsStored()
    {
        // Only the CA fingerprint in the link is changed, to 64 zeros, so the link names a CA that
        // did not issue the Controller's certificate.
        var link = Controller.ProfileLink.Replace(Controller.CaFingerprint, new string('0', 64));
        // The ids are read before the refused link, so equal lists afterwards show that no profile
        // was added.
        var profiles = Storage.FetchProfileIds();

        Assert.Equal("The certificate of the Controller is not valid.", Ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = link })));
        Assert.Equal(profiles, Storage.FetchProfileIds());
    }

    [Fact]
    public async Task TheSelectedProfilesLinkAddedAgainStaysSelected()
    {
        // A second Controller of the same CA, added first: the profile added last is the selected one.
        await using var other = await ControllerStandIn.StartAsync(0, Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "controller"));
        Assert.Null(Ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = other.ProfileLink })));
        Assert.Null(Ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = Controller.ProfileLink })));
        WaitFor(() => Form);

        // The link of the already-selected profile is sent again.
        Assert.Null(Ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = Controller.ProfileLink })));

        // The form alone is not enough: loading and profile selection must both be over, and the
        // selected profile must still be the one on Controller's port.
        WaitFor(() => !Factory.StatusProvider.AppSettings.Setup.Loading && !Factory.StatusProvider.ProfileSelectionOngoing && Form != null
                      && Factory.StatusProvider.AppSettings.Setup.SelectedProfile?.ControllerUrl.Url.Port == Controller.Port, "the form of the profile added again");
    }

    [Fact]
    public void ARefusedLinkWithAutoLoginDoesNotMakeTheNextLinkSignIn()
    {
        // Auto-login is off from the start, so only the link's own AutoLogin flag could start a
        // sign-in.
        Factory.StatusProvider.Ready(new ReadyParams { AutoLogin = false });
        SignIn("alice-password", rememberMe: true);
        WaitForSignIn();

        // The link is refused, and its AutoLogin flag must not carry over to the next link, which
        // has none.
        Assert.Equal("The profile link is not valid.", Ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = "not a link", AutoLogin = true })));
        Assert.Null(Ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = Controller.ProfileLink })));

        // The remembered credentials are offered on the form, not used.
        WaitFor(() => Form is { UseStoredCredentials: true, Authenticating: false } && Factory.StatusProvider.SessionDetailsHandler.SessionDetails.Username == null,
                "the form with the remembered credentials");
    }

    [Fact]
    public void ACancelledSignInWhoseControllerAnswersLateLeavesNoUser()
    {
        using var relay = new HeldRelay(Controller.Port);
        // A refused sign-in first, so that only the second one's requests are held.
        SignIn("wrong", link: Controller.ProfileLink.Replace($":{Controller.Port}/", $":{relay.Port}/"));
        WaitFor(() => Form?.ErrorMessage);
        var details = Factory.StatusProvider.SessionDetailsHandler;
        using var signedIn = new ManualResetEventSlim();
        // The late answer is expected to set alice briefly; the test waits for that and then for
        // the user to be cleared.
        details.OnSessionDetailsUpdated += () => { if (details.SessionDetails.Username == "alice") signedIn.Set(); };

        // From now on, what the client sends waits in the relay until Open is set again.
        relay.Open.Reset();
        Ui.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract { Username = "alice", Password = "alice-password" }));
        WaitFor(() => relay.Held, "the sign-in at the Controller");
        Ui.ContractResponse(new CancelLoginContractLogic(new EmptyContract()));
        WaitFor(() => Form is { Authenticating: false }, "the form again");
        // The held request goes on only after the cancel has taken effect, so the Controller's
        // answer arrives late.
        relay.Open.Set();

        Assert.True(signedIn.Wait(TimeSpan.FromSeconds(20)), "The late answer did not come.");
        WaitFor(() => details.SessionDetails.Username == null, "no user");
        Assert.Equal(ConnectionStatus.Idle, Factory.StatusProvider.ConnectionStatus);

        // The next sign-in goes through.
        Ui.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract { Username = "alice", Password = "alice-password" }));
        WaitForSignIn();
    }

    [Fact]
    public void AWebStatusListenerAddedOnceTheProfileIsSelectedHearsItsUpdates()
    {
        Assert.Null(Ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = Controller.ProfileLink })));
        WaitFor(() => Form);
        var updates = 0;
        // The listener is added after the profile is selected, so it must receive updates raised
        // from then on.
        Factory.StatusProvider.OnWebStatusUpdated += () => updates++;

        Factory.StatusProvider.SessionDetailsHandler.OnPortalBannerShown();

        // The handler is called synchronously within OnPortalBannerShown, since the count is read
        // right after with no wait.
        Assert.Equal(1, updates);
    }

    /// <summary>
    /// Relays to the Controller; while Open is reset, what the client sends waits (Held tells that some did).
    /// </summary>
    private sealed class HeldRelay : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free loopback port; Port reads the one it chose.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

        public HeldRelay(int port)
        {
            _listener.Start();
            _ = Task.Run(async () =>
            {
                // The loop ends only when Dispose stops the listener and the pending accept
                // throws, which faults the task nobody awaits.
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    var server = new TcpClient("127.0.0.1", port);
                    // Only the client-to-Controller direction can be held; answers are always
                    // relayed at once.
                    _ = Pump(client.GetStream(), server.GetStream(), true);
                    _ = Pump(server.GetStream(), client.GetStream(), false);
                }
            });
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public ManualResetEventSlim Open { get; } = new(true);
        public bool Held { get; private set; }

        private async Task Pump(Stream from, Stream to, bool held)
        {
            var buffer = new byte[16384];
            int read;
            while ((read = await from.ReadAsync(buffer)) > 0)
            {
                // The |= keeps Held true once any client data has arrived while Open was reset,
                // even after it is released.
                Held |= held && !Open.IsSet;
                // Open.Wait blocks this pump's thread until Open is set, holding the bytes already
                // read.
                Open.Wait();
                await to.WriteAsync(buffer.AsMemory(0, read));
            }

            // When the source ends, the other stream is closed, so its reader sees the end of the
            // connection too.
            to.Close();
        }

        public void Dispose() => _listener.Stop();
    }
}
