namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Which certificate must be renewed before the next connection.
/// </summary>
public enum CertificationForceUpdate
{
    NoUpdate,
    VpnCert,
    NextCaCert
}
