/*
 * This is the handler type for ICertificateProvider's VPN-certificate-changed event.
 */
namespace Shared.Client.Logic.Provider.Interfaces;

public delegate void VpnCertificateInfoUpdated();
