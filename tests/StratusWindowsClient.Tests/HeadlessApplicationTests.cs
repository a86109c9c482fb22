/*
 * Starts the program's headless mode through Program.Main and configures it over its named pipe
 * with JSON-RPC. It then polls get-status until the wanted status or errors show, checking the
 * Gateway's logins and the driver's deployments along the way. Every Call opens a fresh pipe
 * connection, so calls share no client state. The configurations sent carry the profile link and
 * either credentials or a certificate file with its password.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Client.Resources;
using Shared.Communication.Rpc.Factory;
using Shared.Service.Configurator.Contracts;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using static StratusWindowsClient.Tests.StandInSetup;

namespace StratusWindowsClient.Tests;

/// <summary>
/// The `headless` verb through Program.Main, configured over its pipe as the configurator does, with
/// the VPN driver, Controller and Gateway stand-ins; SIGTERM stops it.
/// </summary>
[Collection("SecureStorage")]
public sealed class HeadlessApplicationTests : ServiceTest
{
    /// <summary>
    /// Each Replace works only on the exact text it searches for, and on no match it changes
    /// nothing. The third adds a Certificate provider named user-certificate after the provider
    /// entry whose text it matches.
    /// </summary>
    public HeadlessApplicationTests()
        // The policy names a client update, which no installer's signature passes here.
        // alice also has a certificate of the Controller's CA (users/alice.p12), for its certificate provider.
        : base("headless-test", config => config.Replace("\"profileName\": \"StandIn\",", "\"profileName\": \"StandIn\", \"clientUpdate\": \"update.exe\",")
                                                .Replace("\"password\": \"alice-password\",", "\"password\": \"alice-password\", \"certificatePassword\": \"alice-p12\",")
                                                .Replace("1d1f8d53964d\" }", "1d1f8d53964d\" }, { \"name\": \"user-certificate\", \"type\": \"Certificate\", \"id\": \"5b0f6c1e-8d0a-4c43-9a53-4f3a2f0c7e11\" }"))
    {
        Directory.CreateDirectory(Path.Combine(Folder, "downloads"));
        // update.exe, matching the clientUpdate set above, is a shell line and not an installer,
        // so the update is expected to fail to start.
        File.WriteAllText(Path.Combine(Folder, "downloads", "update.exe"), "#!/bin/sh\n");
        Start("headless");
    }

    /// <summary>
    /// Opens a new pipe connection for each call and invokes the method with the contract as its
    /// parameter object, or with none when contract is null. It blocks for the result, and the
    /// connection is disposed on return. Answered is set only after a result arrives, so a call
    /// that throws leaves it as it was.
    /// </summary>
    private T Call<T>(string method, object contract = null)
    {
        using var rpc = JsonRpcFactory.CreateJsonRpc(new PipeClientFactory("evsatix.headless.service", 10).Create(), "configurator");
        rpc.StartListening();
        var result = (contract == null ? rpc.InvokeWithParameterObjectAsync<T>(method) : rpc.InvokeWithParameterObjectAsync<T>(method, contract)).Result;
        Answered = true;
        return result;
    }

    [Fact]
    public void TheConfiguredProfileSignsInThroughTheDriverUntilTheConfigurationIsRemoved()
    {
        var sent = Call<ConfigurationResponseContract>("send-config",
                                                       new ConfigurationContract { ProfileLink = Controller.ProfileLink, Username = "alice", Password = "alice-password" });
        // Every item of the configuration must be accepted.
        Assert.All(sent.Results, result => Assert.True(result.Success));

        WaitFor(() => Call<StatusResponseContract>("get-status", new StatusContract()).Status == "Connected", "Connected");
        // The driver got exactly one deployment, whose first site has this name.
        Assert.Equal("Stand-in Site", Driver.Deployments.Single()["sites"]![0]!["name"]!.GetValue<string>());
        Assert.Equal(["alice"], Gateway.Logins);
        // The errors must be exactly the client-update start error, since update.exe cannot be
        // started.
        WaitFor(() => Call<StatusResponseContract>("get-status", new StatusContract()).Errors.SequenceEqual([DisplayMessages.ClientUpdateStartError]), "the failed update");

        Assert.True(Call<GenericContract>("remove-config").Success);
        // Signing out must take the status to Idle and undeploy from the driver exactly once.
        WaitFor(() => Call<StatusResponseContract>("get-status", new StatusContract()).Status == "Idle" && Driver.Undeployments == 1, "signed out");
        // The credentials went with the configuration: the profile link alone does not sign in.
        Call<ConfigurationResponseContract>("send-config", new ConfigurationContract { ProfileLink = Controller.ProfileLink });
        // With only the link, the sign-in form is answered without credentials and the status
        // shows the invalid-password error.
        WaitFor(() => Call<StatusResponseContract>("get-status", new StatusContract()).Errors.Contains(DisplayMessages.InvalidPassword), "the form answered without credentials");
        // No second Gateway login took place.
        Assert.Equal(["alice"], Gateway.Logins);

        // The stopped process must exit with code 0.
        Assert.Equal(0, Stop());
    }

    [Fact]
    public void TheImportedCertificateSignsInWhenTheStoreHoldsOthers()
    {
        // Certificates of another CA, some of which the store lists before alice's.
        using var key = RSA.Create(2048);
        // Three self-signed certificates, bob1 to bob3, share one RSA key and are valid for a day;
        // none is alice's.
        var others = Enumerable.Range(1, 3).Select(i => new CertificateRequest($"CN=bob{i}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                                                        .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1))).ToList();
        var path = Path.Combine(Folder, "users", "alice.p12");
        // Loaded so that the finally block can take alice's certificate out of the user's store
        // too.
        using var alice = X509CertificateLoader.LoadPkcs12FromFile(path, "alice-p12");
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // The other certificates go into the store before the configuration is sent.
        others.ForEach(store.Add);
        try
        {
            // The link's idp is switched to the user-certificate provider added in the
            // constructor.
            var sent = Call<ConfigurationResponseContract>("send-config", new ConfigurationContract
            {
                ProfileLink = Controller.ProfileLink.Replace("idp=local", "idp=user-certificate"), AuthenticationCertificatePath = path, AuthenticationCertificatePassword = "alice-p12"
            });
            Assert.All(sent.Results, result => Assert.True(result.Success));

            WaitFor(() => Call<StatusResponseContract>("get-status", new StatusContract()).Status == "Connected", "Connected");
            Assert.Equal(["alice"], Gateway.Logins);
        }
        finally
        {
            // Runs even when the sign-in fails, so no certificate is left in the user's store.
            others.ForEach(store.Remove);
            store.Remove(alice);
        }
    }

    [Fact]
    public void ALinkThatCannotBeSetUpShowsItsErrorUntilALinkIsSetUp()
    {
        // The link's CA fingerprint is swapped for 64 zeros, and the status is then expected to
        // show only the certificate error.
        Call<ConfigurationResponseContract>("send-config", new ConfigurationContract { ProfileLink = Controller.ProfileLink.Replace(Controller.CaFingerprint, new string('0', 64)) });
        WaitFor(() => Call<StatusResponseContract>("get-status", new StatusContract()).Errors.SequenceEqual([DisplayMessages.InvalidCertificateError]), "the setup error");

        Call<ConfigurationResponseContract>("send-config", new ConfigurationContract { ProfileLink = Controller.ProfileLink, Username = "alice", Password = "alice-password" });
        // After the right link connects, the earlier setup error must have left the list.
        WaitFor(() => Call<StatusResponseContract>("get-status", new StatusContract()) is { Status: "Connected" } status && !status.Errors.Contains(DisplayMessages.InvalidCertificateError),
                "Connected without the setup error");
    }
}
