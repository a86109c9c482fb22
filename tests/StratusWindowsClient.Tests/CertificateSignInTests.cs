using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Factory;
using Shared.Client.Tokens;
using StandIn;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SettingsManagement.Certificate;

namespace StratusWindowsClient.Tests;

/// <summary>
/// Sign-in with a user certificate imported into the user's store, against the Controller stand-in
/// whose CA issued it, through the client logic and the UI's contract logics.
/// </summary>
[Collection(nameof(SecureStorage))]
public sealed class CertificateSignInTests : IDisposable
{
    private static readonly string Folder = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "controller-certificate");
    // The smart cards of the stand-in for CNG keys, by thumbprint.
    private static readonly string Cards = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "smartcards");
    private readonly ControllerStandIn _controller =
        ControllerStandIn.StartAsync(0, Folder, Path.Combine(AppContext.BaseDirectory, "controller-certificate.json")).Result;
    private readonly SecureStorage _storage = new(new CertificateManager("Evsatix"), new Keychain("Evsatix:"));
    private readonly List<string> _imported = [];
    private readonly LogicFactory _factory;
    private readonly BusinessLogic _logic;
    private readonly Task _loop;
    private readonly EmpowerIncomingContractLogic _ui;
    private bool _linked;

    public CertificateSignInTests()
    {
        _storage.WipeWithProfiles();
        _factory = LogicFactory.Proxy(new AppConfiguration(new FakeSettingsManager(), _storage), () => null, new NullVersionUpdateLogic());
        _logic = _factory.CreateBusinessLogic(false);
        _loop = Task.Run(_logic.Start);
        _ui = new EmpowerIncomingContractLogic(_factory.StatusProvider, new DummyShortcutHandler());
    }

    public void Dispose()
    {
        _logic.Shutdown();
        _loop.Wait();
        _logic.Dispose();
        _controller.DisposeAsync().AsTask().Wait();
        if (Directory.Exists(Cards))
        {
            Directory.Delete(Cards, true);
        }

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        foreach (var certificate in store.Certificates.Where(certificate => _imported.Contains(certificate.Thumbprint)))
        {
            store.Remove(certificate);
        }
    }

    private static T WaitFor<T>(Func<T> read) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        T value;
        while ((value = read()) == null && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(50);
        }

        return value ?? throw new TimeoutException();
    }

    /// <summary>
    /// The certificate sign-in form of the profile link, once it waits on the user and is ready.
    /// </summary>
    private CertificateLoginAction Form(Func<CertificateLoginAction, bool> ready)
    {
        if (!_linked)
        {
            _linked = true;
            Assert.Null(_ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = _controller.ProfileLink })));
        }

        return WaitFor(() => _factory.StatusProvider.GetPendingConsumerActions().OfType<CertificateLoginAction>().FirstOrDefault(form => !form.Processing && ready(form)));
    }

    /// <summary>
    /// Imports the PKCS#12 as the configurator has the secure storage import one; its thumbprint comes back.
    /// </summary>
    private string Import(byte[] pkcs12, string password)
    {
        _storage.StoreAuthenticationCertificate(pkcs12, password);
        _imported.Add(X509CertificateLoader.LoadPkcs12(pkcs12, password).Thumbprint);
        return _imported[^1];
    }

    private string SignedInUser() => WaitFor(() => _factory.StatusProvider.SessionDetailsHandler.SessionDetails?.Username);

    [Fact]
    public void ACertificateOfTheControllersCaImportedWhileTheFormIsShownSignsItsUserIn()
    {
        Form(_ => true);
        var thumbprint = Import(File.ReadAllBytes(Path.Combine(Folder, "users", "alice.p12")), "alice-p12");

        _ui.ContractResponse(new LoginCertificateRefreshLogic(new LoginCertificateContract { Refresh = true }));
        // The list as the UI gets it.
        Form(form => UiStateContract.FromAction(form).GetValueOrDefault("certificates") is List<SecureCertificate> list
                     && list.Exists(certificate => certificate.Id == thumbprint));
        _ui.ContractResponse(new LoginCertificateContractLogic(new LoginCertificateContract { Thumbprint = thumbprint }));

        Assert.Equal("alice", SignedInUser());
    }

    [Fact]
    public void ASmartCardAsksForItsPinAndAWrongPinIsShown()
    {
        var thumbprint = Import(File.ReadAllBytes(Path.Combine(Folder, "users", "alice.p12")), "alice-p12");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Cards).FullName, thumbprint), "2468");
        Form(form => form.Certificates.Exists(certificate => certificate.Id == thumbprint));

        _ui.ContractResponse(new LoginCertificateContractLogic(new LoginCertificateContract { Thumbprint = thumbprint }));
        Form(form => form.ShowPinUi);
        _ui.ContractResponse(new LoginCertificatePinContractLogic(new LoginCertificateContract { Pin = "1111" }));
        Assert.Equal("Signing in with the certificate failed.", Form(form => form.ErrorMessage != null).ErrorMessage.Message);
        _ui.ContractResponse(new LoginCertificatePinContractLogic(new LoginCertificateContract { Pin = "2468" }));

        Assert.Equal("alice", SignedInUser());
    }

    [Fact]
    public void ACertificateNotOfTheControllersCaIsRefused()
    {
        using var key = RSA.Create(2048);
        using var selfSigned = new CertificateRequest("CN=alice", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var thumbprint = Import(selfSigned.Export(X509ContentType.Pkcs12, "pw"), "pw");
        Form(form => form.Certificates.Exists(certificate => certificate.Id == thumbprint));

        _ui.ContractResponse(new LoginCertificateContractLogic(new LoginCertificateContract { Thumbprint = thumbprint }));

        Assert.Equal("Sign-in failed.", Form(form => form.ErrorMessage != null).ErrorMessage.Message);
        Assert.Null(_factory.StatusProvider.SessionDetailsHandler.SessionDetails?.Username);
    }
}
