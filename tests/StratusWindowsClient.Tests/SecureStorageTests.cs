using Shared.Client.Tokens;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SettingsManagement.Certificate;

namespace StratusWindowsClient.Tests;

[Collection(nameof(SecureStorage))]
public class SecureStorageTests
{
    /// <summary>
    /// A profile (DPAPI file) and a password (DPAPI in the Credential Manager) stored by one run are
    /// read back by the next; the password is not kept in plain text.
    /// </summary>
    [Fact]
    public void ProfileAndCredentialsSurviveANewInstance()
    {
        var id = Guid.NewGuid().ToString();
        var first = new SecureStorage(new CertificateManager("Evsatix"), new Keychain("Evsatix:"));
        first.StoreProfile(id, "{\"name\":\"office\"}");
        first.StoreCredentials(new Credentials("alice", "secret-password"), id);

        var next = new SecureStorage(new CertificateManager("Evsatix"), new Keychain("Evsatix:"));
        Assert.Contains(id, next.FetchProfileIds());
        Assert.Equal("{\"name\":\"office\"}", next.LoadProfile(id));
        var (username, password) = next.FetchCredentials(id);
        Assert.Equal(("alice", "secret-password"), (username, password));
        Assert.NotEqual("secret-password", Keychain.GetCredentials(id).Password);
        // The services share the profile files: they must not find this one.
        next.RemoveProfile(id);
    }

    /// <summary>
    /// Removing credentials leaves empty ones, and a wipe removes only its own prefix's values.
    /// </summary>
    [Fact]
    public void KeychainRemovesCredentialsAndWipesOnlyItsPrefix()
    {
        var id = Guid.NewGuid().ToString();
        Keychain.StoreCredentials(new Credentials("bob", "pw"), id);
        Assert.Equal("bob", Keychain.GetCredentials(id).Username);
        Keychain.RemoveCredentials(id);
        Assert.True(Keychain.GetCredentials(id).IsNullOrEmpty());

        var wiped = new Keychain($"Wiped{id}:");
        var kept = new Keychain($"Kept{id}:");
        wiped.StoreCustomValue("cookie", "a");
        kept.StoreCustomValue("cookie", "b");
        wiped.Wipe();
        Assert.Null(wiped.GetCustomValue("cookie"));
        Assert.Equal("b", kept.GetCustomValue("cookie"));
    }

    /// <summary>
    /// With no next CA stored, a migration leaves the host's CA in place.
    /// </summary>
    [Fact]
    public void MigratingWithoutANextCaKeepsTheCurrentOne()
    {
        var host = Guid.NewGuid().ToString("N") + ".example";
        var storage = new SecureStorage(new CertificateManager("Evsatix"), new Keychain("Evsatix:"));
        storage.StoreCaCertificate(host, "Q0E=");

        storage.MigrateNextCaCertificate(host, "current", "next");
        Assert.Equal("Q0E=", storage.FetchCaCertificate(host, false));
        storage.RemoveCaCertificate(host);
    }
}
