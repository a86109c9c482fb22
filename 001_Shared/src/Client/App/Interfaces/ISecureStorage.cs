using System;
using System.Collections.Generic;
using Shared.Client.Tokens;

namespace Shared.Client.App.Interfaces
{
    public interface ISecureStorage
    {
        void StoreCredentials(Credentials credentials, string profileId);
        Credentials FetchCredentials(string profileId);
        void RemoveCredentials(string profileId);
        /// <summary>
        /// Default: credentials count only when they are fetched and are neither null nor empty.
        /// </summary>
        bool HasCredentials(string profileId)
        {
            var credentials = FetchCredentials(profileId);
            return credentials != null && !credentials.IsNullOrEmpty();
        }

        bool HasCertificatePinDialogue => false;

        string FetchOidcRefreshToken(string id);
        void StoreOidcRefreshToken(string id, string data);
        void RemoveOidcRefreshToken(string id);
        void StoreOnBoardingCookie(string key, string value);
        string FetchOnBoardingCookie(string key);

        /// <summary>
        /// This stores a CA certificate. Caller needs to take care about overrides of system certificates.
        /// </summary>
        void StoreCaCertificate(string hostname, string base64EncodedCaCertificate);

        string FetchCaCertificate(string hostname, bool useSystemStore);
        void StoreNextCaCertificate(string hostname, string base64EncodedCaCertificate);
        string FetchNextCaCertificate(string hostname);
        void MigrateNextCaCertificate(string hostname, string previousOnBoardingPrefix, string nextOnBoardingPrefix);

        /// <summary>
        /// This stores a client certificate.
        /// </summary>
        /// <param name="distinguishedName">DistinguishedName is a string in PKCS#12 format, which includes serial number and the principal. It has to be the same, as in TLS authentication response to be recognized by empower native.</param>
        /// <param name="base64EncodedPkcs12">Certificate in PKCS#12 single blob format</param>
        void StoreClientCertificate(string distinguishedName, string base64EncodedPkcs12);

        string FetchClientCertificate(string distinguishedName);
        void RemoveClientCertificate(string distinguishedName);

        List<string> FetchProfileIds();
        void StoreProfile(string id, string data);
        string LoadProfile(string id);
        void RemoveProfile(string id);

        /// <summary>
        /// Stores profile configurations that should be created on startup.
        /// </summary>
        /// <param name="configuringCollectiveIdentifier">Url of the configuring DC.</param>
        /// <param name="data">Json of profile configuration to be created.</param>
        void StoreProfileConfiguration(string configuringCollectiveIdentifier, string data);

        /// <summary>
        /// Gets all profile configurations from persistent storage and deletes them.
        /// </summary>
        IEnumerable<(string configuringCollectiveIdentifier, string configurationJson )> GetAndDeleteProfileConfigurations();

        event Action OnReload;
        /// <summary>
        /// Does nothing by default; implementations that support blob import override it.
        /// </summary>
        void SaveFromBlob(string blob)
        {
        }

        void Wipe();
    }
}
