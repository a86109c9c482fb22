using System.Security.Cryptography.X509Certificates;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Tokens;
using Shared.Extensions;
using Stratus.WindowsClient.SettingsManagement;
using static StratusWindowsClient.Tests.StandInSetup;

namespace StratusWindowsClient.Tests;

/// <summary>
/// Sign-in with a user certificate imported into the user's store, against the Controller stand-in
/// whose CA issued it, through the client logic and the UI's contract logics.
/// </summary>
[Collection(nameof(SecureStorage))]
public sealed class CertificateSignInTests : ControllerClientTest
{
    /// <summary>
    /// The null-forgiving operator only quiets the compiler: if the variable is unset, Path.Combine
    /// throws when the class is first used.
    /// </summary>
    private static readonly string Folder = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "controller-certificate");
    // The smart cards of the stand-in for CNG keys, by thumbprint.
    private static readonly string Cards = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "smartcards");
    /// <summary>
    /// Thumbprints of the certificates this test imported; Dispose removes only these from the
    /// store, so certificates already in the store are left alone.
    /// </summary>
    private readonly List<string> _imported = [];
    /// <summary>
    /// xUnit makes a new instance for each test, so the link is sent once per test however often
    /// Form is called.
    /// </summary>
    private bool _linked;

    public CertificateSignInTests()
        : base("controller-certificate", Path.Combine(AppContext.BaseDirectory, "controller-certificate.json"))
    {
    }

    public override void Dispose()
    {
        base.Dispose();
        if (Directory.Exists(Cards))
        {
            Directory.Delete(Cards, true);
        }

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // The Where clause is evaluated before any Remove call, and only certificates whose
        // thumbprint this test recorded are matched.
        foreach (var certificate in store.Certificates.Where(certificate => _imported.Contains(certificate.Thumbprint)))
        {
            store.Remove(certificate);
        }
    }

    /// <summary>
    /// The certificate sign-in form of the profile link, once it waits on the user and is ready.
    /// </summary>
    private CertificateLoginAction Form(Func<CertificateLoginAction, bool> ready)
    {
        if (!_linked)
        {
            _linked = true;
            // A null answer means the link was accepted; a refused link answers with its message
            // (see ControllerSignInTests).
            Assert.Null(Ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = Controller.ProfileLink })));
        }

        // Skips a form that is still processing, so a caller never acts on the previous answer's
        // form; ready lets each step wait for the state it needs.
        return WaitFor(() => Factory.StatusProvider.GetPendingConsumerActions().OfType<CertificateLoginAction>().FirstOrDefault(form => !form.Processing && ready(form)));
    }

    /// <summary>
    /// Imports the PKCS#12 as the configurator has the secure storage import one; its thumbprint comes back.
    /// </summary>
    private string Import(byte[] pkcs12, string password)
    {
        Storage.StoreAuthenticationCertificate(pkcs12, password);
        // The thumbprint is read by loading the same bytes and password again, because
        // StoreAuthenticationCertificate does not return it.
        _imported.Add(X509CertificateLoader.LoadPkcs12(pkcs12, password).Thumbprint);
        return _imported[^1];
    }

    private string SignedInUser() => WaitFor(() => Factory.StatusProvider.SessionDetailsHandler.SessionDetails?.Username);

    [Fact]
    public void ACertificateOfTheControllersCaImportedWhileTheFormIsShownSignsItsUserIn()
    {
        // The form is shown before the import, so the certificate arrives while it is open and
        // only the refresh can bring it into the list.
        Form(_ => true);
        var thumbprint = Import(File.ReadAllBytes(Path.Combine(Folder, "users", "alice.p12")), "alice-p12");

        Ui.ContractResponse(new LoginCertificateRefreshLogic(new LoginCertificateContract { Refresh = true }));
        // The list as the UI gets it.
        Form(form => UiStateContract.FromAction(form).GetValueOrDefault("certificates") is List<SecureCertificate> list
                     && list.Exists(certificate => certificate.Id == thumbprint));
        Ui.ContractResponse(new LoginCertificateContractLogic(new LoginCertificateContract { Thumbprint = thumbprint }));

        Assert.Equal("alice", SignedInUser());
    }

    [Fact]
    public void ASmartCardAsksForItsPinAndAWrongPinIsShown()
    {
        var thumbprint = Import(File.ReadAllBytes(Path.Combine(Folder, "users", "alice.p12")), "alice-p12");
        // The card file named by the thumbprint holds "2468", the PIN this test later finds
        // accepted; "1111" is refused.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Cards).FullName, thumbprint), "2468");
        Form(form => form.Certificates.Exists(certificate => certificate.Id == thumbprint));

        Ui.ContractResponse(new LoginCertificateContractLogic(new LoginCertificateContract { Thumbprint = thumbprint }));
        Form(form => form.ShowPinUi);
        Ui.ContractResponse(new LoginCertificatePinContractLogic(new LoginCertificateContract { Pin = "1111" }));
        // The wrong PIN leaves the form open with an error instead of ending the sign-in, so the
        // second PIN goes to the same form.
        Assert.Equal("Signing in with the certificate failed.", Form(form => form.ErrorMessage != null).ErrorMessage.Message);
        Ui.ContractResponse(new LoginCertificatePinContractLogic(new LoginCertificateContract { Pin = "2468" }));

        Assert.Equal("alice", SignedInUser());
    }

    [Fact]
    public void ACachedPinThatTheCardRefusesIsForgottenAndThePinAskedFor()
    {
        var thumbprint = Import(File.ReadAllBytes(Path.Combine(Folder, "users", "alice.p12")), "alice-p12");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Cards).FullName, thumbprint), "2468");
        Ui.ContractResponse(new SetPinCachingContractLogic(new SetPinCachingContract { PinCaching = true }));
        // A wrong PIN is cached on purpose; the test expects it to be refused by the card, removed
        // from storage, and the PIN UI shown.
        Storage.StoreCertificatePin(thumbprint, "1111".ToSecureString());
        Form(form => form.Certificates.Exists(certificate => certificate.Id == thumbprint));

        Ui.ContractResponse(new LoginCertificateContractLogic(new LoginCertificateContract { Thumbprint = thumbprint }));

        Form(form => form.ShowPinUi);
        Assert.Null(Storage.FetchCertificatePin(thumbprint));
    }
}
