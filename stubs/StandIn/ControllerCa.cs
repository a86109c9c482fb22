// Stand-in (Linux host) for the Controller's certificate authority and its configuration: the CA
// the Controller stand-in creates on first start (ca.crt and ca.key, PEM, in its folder), the
// certificates it issues (its own HTTPS certificate, the VPN client certificates) and the tokens it
// signs (RS256 with the CA key); and the JSON file of users, identity providers and sites.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace StandIn;

/// <summary>
/// The CA of the Controller stand-in, kept as ca.crt and ca.key (PEM) in its folder.
/// </summary>
public sealed class ControllerCa : IDisposable
{
    private static readonly JsonSerializerOptions PayloadJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private ControllerCa(X509Certificate2 certificate)
    {
        Certificate = certificate;
    }

    /// <summary>
    /// The CA certificate with its private key.
    /// </summary>
    public X509Certificate2 Certificate { get; }

    /// <summary>
    /// The certificate as E1 sends it: base64 DER.
    /// </summary>
    public string Base64Der => Convert.ToBase64String(Certificate.RawData);

    /// <summary>
    /// SHA-256 of the DER bytes, lower-case hex: the ca= of the profile link.
    /// </summary>
    public string Fingerprint => Convert.ToHexStringLower(SHA256.HashData(Certificate.RawData));

    public static ControllerCa LoadOrCreate(string folder)
    {
        Directory.CreateDirectory(folder);
        var certificatePath = Path.Combine(folder, "ca.crt");
        var keyPath = Path.Combine(folder, "ca.key");
        // Two stand-ins started together on one folder (the Controller and the Gateway) make one CA:
        // the first makes it under the lock, the other waits for it and loads it.
        using var guard = LockFile(Path.Combine(folder, "ca.lock"));
        if (!File.Exists(certificatePath) || !File.Exists(keyPath))
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=StandIn Controller CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(certificatePath, ca.ExportCertificatePem());
        }

        return new ControllerCa(X509Certificate2.CreateFromPemFile(certificatePath, keyPath));
    }

    private static FileStream LockFile(string path)
    {
        while (true)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>
    /// The HTTPS certificate for 127.0.0.1 and localhost, with its private key.
    /// </summary>
    public X509Certificate2 IssueServerCertificate()
    {
        var key = RSA.Create(2048);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(System.Net.IPAddress.Loopback);
        names.AddDnsName("localhost");
        using var certificate = Issue("CN=127.0.0.1", key, "1.3.6.1.5.5.7.3.1", names.Build());
        return certificate.CopyWithPrivateKey(key);
    }

    /// <summary>
    /// A VPN client certificate for the given public key.
    /// </summary>
    public X509Certificate2 IssueClientCertificate(string subject, RSA publicKey) => Issue(subject, publicKey, "1.3.6.1.5.5.7.3.2", null);

    /// <summary>
    /// header.payload.signature, each base64url; the payload is the object as camelCase JSON, the
    /// signature RS256 (RSA PKCS#1 v1.5, SHA-256) with the CA key over "header.payload".
    /// </summary>
    public string CreateToken(object payload)
    {
        var signed = Base64Url.EncodeToString("{\"alg\":\"RS256\",\"typ\":\"JWT\"}"u8) + "."
                     + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(payload, PayloadJson));
        using var key = Certificate.GetRSAPrivateKey()!;
        return signed + "." + Base64Url.EncodeToString(key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    /// <summary>
    /// The payload of a token that this CA signed (RS256 over "header.payload"), or null when the
    /// token is malformed or its signature does not verify.
    /// </summary>
    public JsonObject ReadVerifiedToken(string token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
        {
            return null;
        }

        try
        {
            using var key = Certificate.GetRSAPublicKey()!;
            return key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                ? JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])) as JsonObject
                : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }

    private X509Certificate2 Issue(string subject, RSA key, string usage, X509Extension alternativeNames)
    {
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(usage)], false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Certificate, true, false));
        if (alternativeNames != null)
        {
            request.CertificateExtensions.Add(alternativeNames);
        }

        var notAfter = DateTimeOffset.UtcNow.AddYears(1);
        return request.Create(Certificate, DateTimeOffset.UtcNow.AddDays(-1), notAfter < Certificate.NotAfter ? notAfter : Certificate.NotAfter, RandomNumberGenerator.GetBytes(16));
    }

    public void Dispose()
    {
        Certificate.Dispose();
    }
}

/// <summary>
/// The Controller stand-in's JSON file (camelCase): the profile name of the link, the users with
/// their entitlements, the identity providers (the first one goes into the link) and the sites.
/// </summary>
public sealed class ControllerConfig
{
    public string ProfileName { get; set; }

    /// <summary>
    /// Minutes of user inactivity after which the client signs out; 0: never.
    /// </summary>
    public int InactivityTimeoutMinutes { get; set; }

    /// <summary>
    /// The DNS suffix of the networks where the client suspends itself; null: none.
    /// </summary>
    public string TrustedNetworkCheckDnsSuffix { get; set; }

    /// <summary>
    /// The message the client shows after sign-in; null: none.
    /// </summary>
    public string MessageOfTheDay { get; set; }

    /// <summary>
    /// The checks the client answers in its device claims (claimName, command, parameters).
    /// </summary>
    public List<JsonObject> OnDemandClaims { get; set; } = [];

    /// <summary>
    /// File names of the device scripts in the folder "scripts" of the stand-in's folder; each
    /// script's output becomes the claim named after the file without its extension.
    /// </summary>
    public List<string> DeviceScripts { get; set; } = [];

    /// <summary>
    /// The client update the policy names: a file name in the folder "downloads" of the stand-in's folder,
    /// served at /downloads/&lt;name&gt;; null: none.
    /// </summary>
    public string ClientUpdate { get; set; }

    /// <summary>
    /// The profiles an administrator configures for the client (controlledByAdmin, force, silent, profiles with
    /// name and url), sent with the entitlement tokens as written; null: none.
    /// </summary>
    public JsonObject ProfileSettings { get; set; }

    /// <summary>
    /// The Controller's policy for the client (showAddAndRemoveProfiles, keepMeSignedIn, ...), sent with the
    /// entitlement tokens as written; null: none.
    /// </summary>
    public JsonObject ClientSettings { get; set; }

    public List<ControllerUser> Users { get; set; } = [];
    public List<ControllerIdentityProvider> IdentityProviders { get; set; } = [];
    public List<ControllerSite> Sites { get; set; } = [];
}

public sealed class ControllerUser
{
    public string Name { get; set; }
    public string Password { get; set; }

    /// <summary>
    /// The one-time code the user answers a gateway's second-factor prompt with.
    /// </summary>
    public string Otp { get; set; }

    /// <summary>
    /// The user answers a gateway's second-factor prompt with a FIDO2 security key (ControllerFido2.cs).
    /// </summary>
    public bool Fido2 { get; set; }

    /// <summary>
    /// The public key of the user's registered security key (base64url DER SubjectPublicKeyInfo); null:
    /// the key registers at the next prompt.
    /// </summary>
    public string Fido2PublicKey { get; set; }

    /// <summary>
    /// The password of the user's certificate (users/&lt;name&gt;.p12 in the folder); null: none.
    /// </summary>
    public string CertificatePassword { get; set; }

    /// <summary>
    /// The second factor the user on-boards a device with at sign-in: "totp" (with TotpSecret), "radius"
    /// (a challenge answered with Otp) or "push"; null: none.
    /// </summary>
    public string OnBoarding { get; set; }

    /// <summary>
    /// The base32 TOTP secret (RFC 6238, 30 s, 6 digits) of an on-boarding with "totp".
    /// </summary>
    public string TotpSecret { get; set; }

    /// <summary>
    /// The warning sent with the sign-in ({ "message": …, "expires": … }); null: none.
    /// </summary>
    public JsonObject PasswordWarning { get; set; }

    public List<ControllerEntitlement> Entitlements { get; set; } = [];
}

/// <summary>
/// One entitlement of a user on the site named by Site.
/// </summary>
public sealed class ControllerEntitlement
{
    public string Name { get; set; }
    public string Site { get; set; }
    public List<ControllerAppShortcut> AppShortcuts { get; set; } = [];
}

public sealed class ControllerAppShortcut
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Url { get; set; }
}

public sealed class ControllerIdentityProvider
{
    public string Name { get; set; }
    public string Type { get; set; } = "Credentials";
    public Guid Id { get; set; }
}

/// <summary>
/// A site as its entitlement tokens describe it; AllocatedIpv4 is the address the tokens give the
/// client there.
/// </summary>
public sealed class ControllerSite
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string ShortName { get; set; }
    public List<string> Routes { get; set; } = [];
    public string AllocatedIpv4 { get; set; }
    public int ApiVersion { get; set; } = 1;
    public bool EntitlementBasedRouting { get; set; }
    public List<ControllerGateway> Gateways { get; set; } = [];
}

/// <summary>
/// A gateway of a site: Host is "address:port".
/// </summary>
public sealed class ControllerGateway
{
    public string Name { get; set; }
    public string Host { get; set; }
    public string VpnProtocol { get; set; } = "Tls";
    public int Weight { get; set; } = 1;
}
