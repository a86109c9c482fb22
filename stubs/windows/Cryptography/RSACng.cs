// Stand-in for System.Security.Cryptography.RSACng (an RSA key that Windows' CNG holds) on a host
// without CNG: the private key of a certificate in a personal store as GetRSAPrivateKey hands it out
// (RSACertificateExtensions.cs), the host's key behind it. Signing asks its CngKey first (a smart
// card's PIN, CngKey.cs).
namespace System.Security.Cryptography;

public sealed class RSACng : RSA
{
    private readonly RSA _key;

    internal RSACng(RSA key, string thumbprint)
    {
        _key = key;
        KeySizeValue = key.KeySize;
        Key = new CngKey(thumbprint);
    }

    public CngKey Key { get; }

    public override RSAParameters ExportParameters(bool includePrivateParameters) => _key.ExportParameters(includePrivateParameters);

    public override void ImportParameters(RSAParameters parameters) => _key.ImportParameters(parameters);

    public override byte[] SignHash(byte[] hash, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        Key.CheckPin();
        return _key.SignHash(hash, hashAlgorithm, padding);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _key.Dispose();
        }

        base.Dispose(disposing);
    }
}
