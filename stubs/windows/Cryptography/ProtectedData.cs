// Stand-in for System.Security.Cryptography.ProtectedData (DPAPI) on a host without DPAPI: AES-GCM
// with one random key, kept in "dpapi.key" in the folder "dpapi" of the stand-in state, for every
// account and scope. The entropy is bound in as associated data, so data protected with one
// entropy does not unprotect with another (CryptographicException, as DPAPI throws).
using StandIn.Windows;

namespace System.Security.Cryptography;

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly Lazy<byte[]> Key = new(() =>
    {
        var file = Path.Combine(StandInState.Folder("dpapi"), "dpapi.key");
        if (!File.Exists(file))
        {
            File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(32));
        }

        return File.ReadAllBytes(file);
    });

    public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), result, optionalEntropy);
        return result;
    }
}
