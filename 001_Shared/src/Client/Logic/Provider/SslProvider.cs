using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Types.RsaKey;
using Shared.Ssl;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Key pairs and PKCS#12 bundles from the native shim.
/// </summary>
public class SslProvider : ISslProvider
{
    private const int KeySize = 2048;
    private const string PublicKeyBegin = "-----BEGIN PUBLIC KEY-----";

    /// <summary>
    /// The shim returns the private key PEM followed by the public key PEM.
    /// </summary>
    public RsaKeyPair GenerateKeyPair()
    {
        var pem = SslWrapper.shim_rsa_keygen(KeySize) ?? throw new InvalidOperationException("Key pair generation failed.");
        var publicStart = pem.IndexOf(PublicKeyBegin, StringComparison.Ordinal);
        if (publicStart < 0)
        {
            throw new FormatException("The generated key pair has no public key.");
        }

        return new RsaKeyPair(pem[publicStart..].Trim(), pem[..publicStart].Trim());
    }

    /// <summary>
    /// The signed certificate (PEM) with the key pair's private key, as base64 PKCS#12.
    /// </summary>
    public string CreateCertificate(RsaKeyPair keyPair, string signedCertificate)
    {
        return SslWrapper.shim_pkcs12_create(signedCertificate, keyPair.PrivateKey)
               ?? throw new InvalidOperationException("Creating the PKCS#12 bundle failed.");
    }
}
