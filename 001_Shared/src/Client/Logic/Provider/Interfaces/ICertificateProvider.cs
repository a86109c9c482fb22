/*
 * Declares what a session's certificate holder offers: the Controller CA certificate and the
 * client VPN certificate, change events for each, the means to fetch and remove them, and the
 * entitlement-token SPA lookup.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// Holds the Controller's CA certificate and the client's VPN certificate of a session.
/// </summary>
public interface ICertificateProvider
{
    event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
    event CaCertificateInfoUpdated OnCaCertificateUpdated;

    CertificationForceUpdate CertificationForceUpdate { get; set; }

    string CaCertificate { get; set; }

    string VpnCertificate { get; }

    /// <summary>
    /// It takes a flag saying whether to throw when the certificate is not stored in the system.
    /// The fetcher and storage are passed in per call, so they are not held by the provider.
    /// </summary>
    string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem);

    void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher);

    void CleanLoginTokens();

    SpaConfig GetSpa(EntitlementToken entitlementToken);

    /// <summary>
    /// The bool reports the outcome of the retrieval, and the certificate is kept under storageName
    /// in the given storage.
    /// </summary>
    bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName);

    void RemoveClientCertificate(ControllerUrl controllerUrl);
}
