// Stand-in (Linux host) for the Controller's sign-in with a user certificate: its CA issues every
// user of the JSON file with a certificatePassword a certificate (CN=<user>, client authentication)
// as users/<user>.p12 in its folder, and a sign-in whose SignedData its CA's certificate signed is
// the certificate's user.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn;

public sealed partial class ControllerStandIn
{
    /// <summary>
    /// No endpoint of its own (the sign-in is POST /authentication/): writes the PKCS#12 of each
    /// certificate user that has none yet.
    /// </summary>
    private void MapCertificatesEndpoints(WebApplication app)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_folder, "users")).FullName;
        foreach (var user in _config.Users.Where(u => u.CertificatePassword != null && !File.Exists(Path.Combine(folder, u.Name + ".p12"))))
        {
            using var key = RSA.Create(2048);
            using var certificate = Ca.IssueClientCertificate("CN=" + user.Name, key);
            using var withKey = certificate.CopyWithPrivateKey(key);
            File.WriteAllBytes(Path.Combine(folder, user.Name + ".p12"), withKey.Export(X509ContentType.Pkcs12, user.CertificatePassword));
        }
    }

    /// <summary>
    /// The user named by the CN of a certificate that the CA issued and whose key signed Data (RSA
    /// PKCS#1, SHA-512); else 401 with the error body the client reads.
    /// </summary>
    private IResult CertificateSignIn(JsonObject signedData, ControllerIdentityProvider provider)
    {
        try
        {
            var signed = signedData?.Deserialize<SignedDataRequest>(Json);
            using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(signed?.Certificate));
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.CustomTrustStore.Add(Ca.Certificate);
            using var key = certificate.GetRSAPublicKey();
            var user = _config.Users.Find(u => u.CertificatePassword != null && u.Name == certificate.GetNameInfo(X509NameType.SimpleName, false));
            if (user != null && chain.Build(certificate) && key != null
                && key.VerifyData(Convert.FromBase64String(signed.Data), Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1))
            {
                Console.WriteLine($"certificate sign-in: {certificate.Subject} ({certificate.Thumbprint}) is {user.Name}");
                return SignIn(user, provider);
            }

            Console.WriteLine($"certificate sign-in: {certificate.Subject} ({certificate.Thumbprint}) refused");
        }
        catch (Exception e) when (e is ArgumentNullException or FormatException or JsonException or CryptographicException)
        {
            Console.WriteLine("certificate sign-in: " + e.Message);
        }

        return Results.Json(new { message = "The certificate is not valid." }, statusCode: StatusCodes.Status401Unauthorized);
    }

    /// <summary>
    /// The client's SignedData, all base64: Data, its Signature and the Certificate's DER.
    /// </summary>
    public sealed record SignedDataRequest(string Data, string Signature, string Certificate);
}
