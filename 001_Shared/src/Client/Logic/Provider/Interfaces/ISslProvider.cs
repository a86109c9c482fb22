using Shared.Client.Types.RsaKey;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Makes key pairs and PKCS#12 bundles (base64) for the VPN certificate.
/// </summary>
public interface ISslProvider
{
    RsaKeyPair GenerateKeyPair();

    string CreateCertificate(RsaKeyPair keyPair, string signedCertificate);
}
