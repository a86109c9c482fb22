namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Has the Controller sign the client's VPN certificate for a public key.
/// </summary>
public interface IVpnCertificateFetcher
{
    string SignVpnCertificate(string rsaPublicKey);
}
