/*
 * Holds the CA certificate and the client VPN certificate for a controller connection, and raises
 * an update event whenever either property is assigned. The CA certificate is read from secure
 * storage by controller host and, only when it is absent and allowed, fetched from the controller.
 * A pending next CA certificate is stored separately and leaves the current one alone. The VPN
 * certificate is taken from storage unless a forced VPN update is set; otherwise a new RSA key
 * pair is generated, its public key is signed by the controller, and the combined result is cached
 * and stored.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Client.Types.RsaKey;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;

namespace Shared.Client.Logic.Provider
{
    public class CertificateProvider : ICertificateProvider
    {
        private readonly ISecureStorage _secureStorage;
        private readonly ITokenProvider _tokenProvider;
        private readonly ISslProvider _sslProvider;

        private string _caCertificate;
        private string _vpnCertificate;

        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider, ISslProvider sslProvider)
        {
            _secureStorage = secureStorage;
            _tokenProvider = tokenProvider;
            _sslProvider = sslProvider;
        }
        /// <summary>
        /// Uses a new SslProvider for key pair generation and certificate assembly.
        /// </summary>
        public CertificateProvider(ISecureStorage secureStorage, ITokenProvider tokenProvider) : this(secureStorage, tokenProvider, new SslProvider()) { }

        public event VpnCertificateInfoUpdated OnVpnCertificateUpdated;
        public event CaCertificateInfoUpdated OnCaCertificateUpdated;
        /// <summary>
        /// Read by RetrieveVpnCertificate: VpnCert makes it skip the stored certificate, and a
        /// successful signing resets it to NoUpdate.
        /// </summary>
        public CertificationForceUpdate CertificationForceUpdate { get; set; }

        public string CaCertificate
        {
            get
            {
                return _caCertificate;
            }
            // Raises OnCaCertificateUpdated on every assignment, even when the value is unchanged.
            set
            {
                _caCertificate = value;
                OnCaCertificateUpdated?.Invoke();
            }
        }

        public string VpnCertificate
        {
            get { return _vpnCertificate; }
            // Only retrieval, the signing fallback and CleanLoginTokens assign it, and each
            // assignment raises OnVpnCertificateUpdated.
            private set
            {
                _vpnCertificate = value;
                OnVpnCertificateUpdated?.Invoke();
            }
        }

        /// <summary>
        /// Returns null when the certificate came from storage and the fetched certificate
        /// otherwise, so a non-null result means the controller supplied it. In both cases
        /// CaCertificate is assigned and its event fires. It reads the storage argument, not the
        /// injected _secureStorage.
        /// </summary>
        public string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage, bool throwIfNotStoredInSystem)
        {
            string certificate = storage.FetchCaCertificate(controllerUrl.Url.Host, throwIfNotStoredInSystem);

            // If the certificate is available, return it immediately
            if (!string.IsNullOrEmpty(certificate))
            {
                Log.Info("CA certificate found in the storage for '" + controllerUrl.Url.Host + "'.");
                CaCertificate = certificate;
                return null;
            }

            // With throwIfNotStoredInSystem the controller is never asked, so a missing stored
            // certificate ends in CertificateInvalidException.
            if (throwIfNotStoredInSystem)
            {
                Log.Warn("No CA certificate found in storage. Since Protection Profiles mode is enabled, aborting connection.");
                throw new CertificateInvalidException(false);
            }

            // If the certificate doesn't exist, retrieve it from the controller
            Log.Info("No CA certificate found in storage. Retrieving from controller.");
            CaCertificate = fetcher.GetCaCertificate(controllerUrl);
            return CaCertificate;
        }

        public void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher)
        {
            // No need to flag the info as updated since the old one stays as the current until the upgrade happens.

            try
            {
                Log.Info("Checking next CA certificate.");

                string controllerCertificate = fetcher.GetNextCaCertificate();

                Log.Info("Received a next CA certificate. Storing it.");
                // Goes into the next-certificate slot for the host; CaCertificate keeps its
                // current value.
                _secureStorage.StoreNextCaCertificate(controllerUrl.Url.Host, controllerCertificate);
            }
            catch (HttpNotFoundException)
            {
                // no next cert
                Log.Info("No next CA certificate in the system.");
            }
        }

        public void CleanLoginTokens()
        {
            // Clears only the in-memory certificate and raises the event; the stored copy is
            // removed by RemoveClientCertificate.
            VpnCertificate = null;
        }

        /// <summary>
        /// Gives an empty SpaConfig when the site has no SPA key; otherwise the name is SpaKeyName,
        /// or the site Id when that is null.
        /// </summary>
        public SpaConfig GetSpa(EntitlementToken entitlementToken)
        {
            var spaInfo = new SpaConfig();
            if (entitlementToken.SiteInfo.SpaKey != null)
            {
                spaInfo.Name = entitlementToken.SiteInfo.SpaKeyName ?? entitlementToken.SiteInfo.Id;
                spaInfo.Key = entitlementToken.SiteInfo.SpaKey;
            }

            return spaInfo;
        }

        /// <summary>
        /// Returns true when a stored or newly signed certificate is in place and false when
        /// signing failed. It reads from the storage argument but writes a new certificate to the
        /// injected _secureStorage under storageName. A claims token is needed, because its
        /// DistinguishedName is read first.
        /// </summary>
        public bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ISecureStorage storage, string storageName)
        {
            string userDistinguishedName = _tokenProvider.ClaimsToken.Info.DistinguishedName;
            string certificate = storage.FetchClientCertificate(storageName);


            // Example: a stored certificate with CertificationForceUpdate set to VpnCert skips
            // this branch and leads to key generation.
            if (!string.IsNullOrEmpty(certificate) && CertificationForceUpdate != CertificationForceUpdate.VpnCert)
            {
                VpnCertificate = certificate;
                Log.Info("VPN certificate found in secure storage for '" + userDistinguishedName + "'.");
                return true;
            }

            Log.Info(VpnCertificate == null
                ? "No VPN certificate found in secure storage for '" + userDistinguishedName + "'. Generating a new key pair."
                : "VPN certificate needs to be updated for '" + userDistinguishedName + "'. Generating a new key pair.");

            RsaKeyPair keypair = _sslProvider.GenerateKeyPair();
            Log.Info("A new key pair for VPN certificate was generated. Asking controller to create a certificate out of it.");


            if (!SignVpnCertificate(keypair.PublicKey, out string vpnCertificate, fetcher))
            {
                // The fallback is the stored value, which is null or empty when storage held none,
                // and assigning it still raises the event.
                Log.Error("VPN certificate signing for '" + userDistinguishedName + "' has failed.");
                // At this point, try using the old certificate.
                VpnCertificate = certificate;
                return false;
            }

            Log.Info("New VPN certificate for '" + userDistinguishedName + "' is retrieved from controller.");
            Log.Debug(vpnCertificate);

            // Reset only after a successful signing, so a failed attempt keeps forcing renewal on
            // the next call.
            CertificationForceUpdate = CertificationForceUpdate.NoUpdate;


            Log.Info("VPN certificate retrieved for " + userDistinguishedName + ".");
            // The key pair and the signed certificate are combined, and that combined value is
            // both cached and stored.
            VpnCertificate = _sslProvider.CreateCertificate(keypair, vpnCertificate);

            _secureStorage.StoreClientCertificate(storageName, VpnCertificate);

            return true;
        }

        /// <summary>
        /// A null reply from the fetcher counts as a failed signing.
        /// </summary>
        private static bool SignVpnCertificate(string rsaPublicKey, out string vpnCertificate, IVpnCertificateFetcher fetcher)
        {
            vpnCertificate = fetcher.SignVpnCertificate(rsaPublicKey);

            return vpnCertificate != null;
        }

        /// <summary>
        /// Builds the storage name from the controller URL and the claims token's distinguished
        /// name; without a claims token nothing is removed.
        /// </summary>
        public void RemoveClientCertificate(ControllerUrl controllerUrl)
        {
            if (_tokenProvider.ClaimsToken == null)
            {
                // No saved token, nothing to remove
                return;
            }

            string storageName = ControllerCertificate.CreateCertificateStorageName(controllerUrl, _tokenProvider.ClaimsToken.Info.DistinguishedName);
            _secureStorage.RemoveClientCertificate(storageName);
        }
    }
}
