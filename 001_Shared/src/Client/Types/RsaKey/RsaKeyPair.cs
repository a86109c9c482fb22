namespace Shared.Client.Types.RsaKey;

/// <summary>
/// An RSA key pair, both keys PEM encoded.
/// </summary>
public class RsaKeyPair(string publicKey, string privateKey)
{
    public string PublicKey { get; } = publicKey;
    public string PrivateKey { get; } = privateKey;
}
