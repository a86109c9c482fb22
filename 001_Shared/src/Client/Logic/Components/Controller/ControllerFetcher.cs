/*
 * Talks to the controller's REST API for the client. Each public method builds a request contract,
 * and optionally an authorization header from the caller's claims token, then sends it through the
 * wrapped IRestFetcher as a path prefixed with "GET:" or "POST:". Responses come back as contracts
 * that are turned into claims tokens, certificates, provider objects or OTP seeds. Not-acceptable
 * HTTP errors are rethrown as ControllerApiVersionIncompatibleException so callers can retry with
 * another API version. The only mutable state is a flag that switches later OTP seed setup to the
 * GET form once a controller rejects the POST form.
 */
using Shared.Client.Communication.Rpc;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Debug;
using Shared.Http.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Carries the finished "Bearer ..." value that every authenticated request passes to the
    /// fetcher as its header object.
    /// </summary>
    public class AuthorizationHeader
    {
        public string Authorization { get; set; }
    }

    public class ControllerFetcher : IControllerFetcher
    {
        //Remember to update ControllerCoreApi.ApiVersionInUse when changing anything!
        private const string UriAuthentication = "/authentication/";
        private const string UriAuthenticationRefresh = "/authentication/refresh-token";
        /// <summary>
        /// The {0} placeholder is filled by string.Format with the provider Guid, which takes its
        /// default hyphenated form.
        /// </summary>
        private const string UriInitializeOtpSeedGet = "/authentication/otp/initialize/?provider_id={0}";
        private const string UriInitializeOtpSeedPost = "/authentication/otp/initialize/";
        private const string UriOtpAuthentication = "/authentication/otp/";
        private const string UriInitializeOnBoardingOtpSeed = "/authentication/on-boarding/otp/initialize/";
        private const string UriOnBoardingOtpAuthentication = "/authentication/on-boarding/otp/";
        private const string UriAuthorization = "/authorization/";
        private const string UriEnterPassword = "/authentication/enter-password";
        private const string UriSignCertificate = "/certificate-authority/csr/client/";
        private const string UriCaCertificate = "/certificate-authority/ca/";
        private const string UriNextCaCertificate = "/certificate-authority/ca/next";
        private const string UriProviderNames = "/identity-providers/";
        private const string UriProviderNamesId = "/identity-providers/by-id/";
        private const string UriDeviceScriptsDownload = "/device-scripts/download";
        /// <summary>
        /// {0} is the log id and {1} the hostname; UploadLogs inserts both as given.
        /// </summary>
        private const string UriUploadLogs = "/logs/{0}?hostname={1}";

        private readonly IRestFetcher _fetcher;
        /// <summary>
        /// Set once a controller answers the POST OTP seed request with "not allowed". It is never
        /// cleared, so every later InitializeOtpSeed call on this instance goes straight to the GET
        /// form.
        /// </summary>
        private bool _oldController;

        public ControllerFetcher(IRestFetcher fetcher)
        {
            _fetcher = fetcher;
        }

        public void Connect()
        {
            _fetcher.Connect();
        }

        public void Dispose()
        {
            _fetcher?.Dispose();
        }

        /// <summary>
        /// With a device claims token, the contract carries both the user token and the serialized
        /// device token; without one, only ClaimsToken is set and UntrustedClaimsToken keeps its
        /// default. Only the header length is logged, never its content.
        /// </summary>
        private static AuthorizationHeader CreateAuthorizationHeader(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken = null)
        {
            AuthTokenContract claimsTokenContract;

            // This cannot be solved without breaking backward compability between versions.
            // There are multiple server using some of these fields
            if (deviceClaimsToken != null)
            {
                claimsTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token,
                    UntrustedClaimsToken = TokenParser.CreateDeviceClaimsToken(deviceClaimsToken)
                };
            }
            else
            {
                claimsTokenContract = new AuthTokenContract
                {
                    ClaimsToken = claimsToken.Token
                };
            }

            var authHeader = new AuthorizationHeader
            {
                Authorization = CreateAuthorizationBearer(claimsTokenContract)
            };
            Log.Debug($"AuthorizationHeader size={authHeader.Authorization.Length}");
            return authHeader;
        }

        /// <summary>
        /// Serializes the contract to UTF-8 JSON and Base64-encodes it, so the header is "Bearer "
        /// followed by encoded JSON, not a raw token string.
        /// </summary>
        private static string CreateAuthorizationBearer(AuthTokenContract claimsTokenContract)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(claimsTokenContract);
            return "Bearer " + Convert.ToBase64String(json);
        }

        /// <summary>
        /// The method and the path travel together in location, for example "GET:/authorization/".
        /// extraTimeout is passed through unchanged, and the default 0 adds nothing.
        /// </summary>
        private TOut Request<TOut, TIn>(string location, TIn data, AuthorizationHeader header = null, int extraTimeout = 0) where TOut : new()
        {
            try
            {
                return _fetcher.Fetch<TOut, TIn>(location, data, header, extraTimeout);
            }
            catch (HttpNotAcceptableException ex)
            {
                // The error body is parsed before rethrowing so the new exception can carry what
                // the controller reported. ControllerCoreApi reads MaxVersion from it to retry
                // GetCaCertificate.
                var body = NotAcceptableRestErrorContract.FromBody(ex.Body);
                throw new ControllerApiVersionIncompatibleException(ex.Message, ex, body);
            }
        }

        public void ResetConnection()
        {
            _fetcher.ResetConnection();
        }

        /// <summary>
        /// Always sends a POST. The claims token string is parsed through TokenParser, and every
        /// other response field is copied into AuthenticationData unchanged.
        /// </summary>
        private AuthenticationData RequestAuthenticationResponse<TContract>(TContract authenticationContract, AuthorizationHeader authorizationHeader, string location, int extraTimeout = 0)
        {
            AuthenticationResponseContract authenticationResponse = Request<AuthenticationResponseContract, TContract>("POST:" + location, authenticationContract, authorizationHeader, extraTimeout);
            return new AuthenticationData(
                TokenParser.ParseClaimsToken(authenticationResponse.ClaimsToken),
                authenticationResponse.OnDemandClaims,
                authenticationResponse.DeviceScriptChecksums,
                authenticationResponse.OnBoardingCookie,
                authenticationResponse.DnsServers,
                authenticationResponse.DnsSearchDomains,
                authenticationResponse.BlockLocalDnsRequests,
                authenticationResponse.EnforceWindowsNetworkProfileAsDomain,
                authenticationResponse.PasswordWarning,
                authenticationResponse.InactivityTimeoutMinutes,
                authenticationResponse.NetworkInactivityTimeoutEnabled);
        }

        /// <summary>
        /// The first call sends the user password in a POST body. If the controller refuses that
        /// method, the flag is set and the same request is retried as a GET, which carries only the
        /// provider id.
        /// </summary>
        public IOtpSeed InitializeOtpSeed(ClaimsToken claimsToken, Guid providerId, string password)
        {
            if (_oldController)
            {
                return OldInitializeOtpSeed(claimsToken, providerId);
            }
            Log.Trace("[InitializeOtpSeed]");
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);
            try
            {
                return Request<OtpInitializationResponseContract, object>("POST:" + UriInitializeOtpSeedPost,
                    new OtpInitializeRequestContract
                    {
                        UserPassword = password,
                        ProviderId = providerId.ToString()
                    }, authorizationHeader).ToSeed();
            }
            catch (HttpNotAllowedException)
            {
                _oldController = true;
                Log.Info("OTP initialization with POST is not supported on this controller. Will try GET.");
                return OldInitializeOtpSeed(claimsToken, providerId);
            }
        }
        
        /// <summary>
        /// The GET form has no body, so the password is not sent; the provider id goes in the query
        /// string.
        /// </summary>
        private IOtpSeed OldInitializeOtpSeed(ClaimsToken claimsToken, Guid providerId)
        {
            Log.Trace("[InitializeOtpSeed]");
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);
            return Request<OtpInitializationResponseContract, object>("GET:" + string.Format(UriInitializeOtpSeedGet, providerId), null,
                authorizationHeader).ToSeed();
        }

        /// <summary>
        /// The caller's onBoardingCookie is written into the login contract before sending. Without
        /// a claims token the request goes out with no authorization header.
        /// </summary>
        public AuthenticationData GetClaimsToken(IdentityProvider provider, DeviceInfo deviceInfo, ClaimsToken claimsToken, string onBoardingCookie)
        {
            Log.Debug($"Credentials '{provider}'");
            LoginContract loginContract = provider.CreateAuthenticationContract(deviceInfo);
            loginContract.OnBoardingCookie = onBoardingCookie;
            // For user portal server, claims will always be null.
            AuthorizationHeader authorizationHeader = null;
            if (claimsToken != null)
            {
                authorizationHeader = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(loginContract, authorizationHeader, UriAuthentication);
        }

        /// <summary>
        /// Only the new claims token is kept; the other fields of the authentication response are
        /// dropped.
        /// </summary>
        public ClaimsToken RefreshClaimsToken(ClaimsToken claimsToken)
        {
            Log.Debug("Refreshing ClaimsToken");
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);
            AuthenticationResponseContract authenticationResponse = Request<AuthenticationResponseContract, AuthTokenContract>("GET:" + UriAuthenticationRefresh, null, authorizationHeader);
            return TokenParser.ParseClaimsToken(authenticationResponse.ClaimsToken);
        }

        public AuthorizationData Authorize(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken)
        {
            // Adds 5 to the fetcher's normal timeout for this request only.
            var extraTimeout = 5;
            try
            {
                AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken, deviceClaimsToken);
                AuthorizationResponseContract authorizationResponse = Request<AuthorizationResponseContract, AuthTokenContract>("GET:" + UriAuthorization, null, authorizationHeader, extraTimeout);
                return TokenParser.ParseAuthorizationData(authorizationResponse);
            }
            catch (ArgumentNullException)
            {
                // The device claims token is logged to help find which value had the null key,
                // then the original exception is rethrown unchanged.
                Log.Error($"System.Text.Json claims there is a null key. {deviceClaimsToken}");
                throw;
            }
        }

        public IOtpSeed InitializeOnBoardingOtpSeed(IdentityProvider provider, DeviceInfo deviceInfo)
        {
            Log.Trace("[InitializeOnBoardingOtpSeed]");
            LoginContract loginContract = provider.CreateAuthenticationContract(deviceInfo);
            // Sent without an authorization header, because on-boarding happens before the device
            // has a claims token.
            return Request<OtpInitializationResponseContract, LoginContract>("POST:"+UriInitializeOnBoardingOtpSeed, loginContract, null).ToSeed();
        }

        /// <summary>
        /// Attaches the OTP and the RADIUS state to the login contract. The caller's timeout is
        /// passed on as the extra timeout for the POST.
        /// </summary>
        public AuthenticationData OnBoardWithOtp(IdentityProvider provider, ClaimsToken claimsToken, DeviceInfo deviceInfo, string otp, string onBoardingRadiusState, int extraTimeout)
        {
            Log.Trace("[OnBoardWithOtp]");
            LoginContract loginContract = provider.CreateAuthenticationContract(deviceInfo);
            loginContract.Otp = new OnBoardingOtp()
            {
                Otp = otp,
                State = onBoardingRadiusState
            };

            AuthorizationHeader authorizationHeader = null;
            if (claimsToken != null)
            {
                authorizationHeader = CreateAuthorizationHeader(claimsToken);
            }

            return RequestAuthenticationResponse(loginContract, authorizationHeader, UriOnBoardingOtpAuthentication, extraTimeout);

        }

        public ClaimsToken GetOtpAuthenticationClaimsToken(ClaimsToken claimsToken, OtpRequestInformation info)
        {
            Log.Debug($"'{info}'");
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);
            
            RemedyProperties properties = info.RemedyProperties;
            // A null or empty State picks the plain OtpContract. Any other State picks
            // RadiusOtpContract, which also sends State so the RADIUS exchange can continue.
            OtpContract otpContract = string.IsNullOrEmpty(info.State) ? 
                new OtpContract
                {
                    ClaimSuffix = properties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = properties.ProviderId
                } : 
                new RadiusOtpContract
                {
                    ClaimSuffix = properties.ClaimSuffix,
                    Otp = info.Otp,
                    ProviderId = properties.ProviderId,
                    State = info.State
                };

            // info.Timeout becomes the extra timeout, and only the claims token of the result is
            // returned.
            AuthenticationData authenticationData = RequestAuthenticationResponse(otpContract, authorizationHeader, UriOtpAuthentication, info.Timeout);

            return authenticationData.ClaimsToken;
        }

        public ClaimsToken GetEnterPasswordClaimsToken(ClaimsToken claimsToken, EnterPasswordInfo info)
        {
            Log.Debug($"'{info}'");
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);
            EnterPasswordContract enterPasswordContract = new EnterPasswordContract
            {
                ClaimSuffix = info.RemedyProperties.ClaimSuffix,
                SamlResponse = info.SamlToken,
                IdToken = info.IdToken,
                SignedData = info.SignedData,
                Password = info.Password,
                ProviderId = info.RemedyProperties.ProviderId != Guid.Empty ? info.RemedyProperties.ProviderId.ToString() : null
            };

            AuthenticationData authenticationData = RequestAuthenticationResponse(enterPasswordContract, authorizationHeader, UriEnterPassword);
            return authenticationData.ClaimsToken;
        }
        public string SignVpnCertificate(ClaimsToken claimsToken, string publicKey)
        {
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);
            PublicKeyContract publicKeyContract = new PublicKeyContract
            {
                PublicKey = publicKey,
            };
            CertificateContract response = Request<CertificateContract, PublicKeyContract>("POST:" + UriSignCertificate, publicKeyContract, authorizationHeader);
            // Returns null if the fetcher gives back no contract instead of throwing.
            return response?.Certificate;
        }

        public string GetCaCertificate()
        {
            Log.Debug("Retrieve CaCertificate");
            // Sent with no authorization header, so it can be used before any login, for example
            // by the short-lived fetcher ControllerCoreApi builds to fetch the CA.
            CertificateContract response = Request<CertificateContract, object>("GET:" + UriCaCertificate, null, null);
            return response?.Certificate;
        }

        public string GetNextCaCertificate(ClaimsToken claimsToken)
        {
            Log.Debug("Retrieve next CaCertificate");

            // Unlike the current CA, the next CA is requested with the caller's claims token.
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);

            CertificateContract response = Request<CertificateContract, object>("GET:" + UriNextCaCertificate, null, authorizationHeader);
            return response?.Certificate;
        }

        public ProviderNameObject GetProviderByName(string name)
        {
            try
            {
                // The name is escaped as one path segment, so "a/b" is sent as "a%2Fb". A 404
                // means no such provider and yields null.
                return Request<ProviderNameObject, object>($"GET:{UriProviderNames}{Uri.EscapeDataString(name)}", null);
            }
            catch (HttpNotFoundException)
            {
                return null;
            }
        }

        public ProviderNameObject GetProviderById(Guid id)
        {
            try
            {
                // Unlike the by-name lookup, an IOException also yields null here, so a broken
                // connection reads the same as an unknown id.
                return Request<ProviderNameObject, object>($"GET:{UriProviderNamesId}{Uri.EscapeDataString(id.ToString())}", null);
            }
            catch (Exception e) when (e is HttpNotFoundException or System.IO.IOException)
            {
                return null;
            }
        }

        public List<DeviceScriptFileContract> DownloadScripts(ClaimsToken claimsToken, IEnumerable<string> scriptsToDownload)
        {
            Log.Debug("Downloading scripts");

            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);

            // Each name is URL-encoded and repeated as its own name parameter. For example, ["a
            // b", "c"] gives "/device-scripts/download?name=a+b&name=c", and an empty list gives
            // "?name=" with no value.
            DeviceScriptFilesContract response = Request<DeviceScriptFilesContract, object>($"GET:{UriDeviceScriptsDownload}?name=" +
                                                                                            string.Join("&name=", scriptsToDownload.Select(WebUtility.UrlEncode)),
                                                                                            null, authorizationHeader);
            return response.Data;
        }

        public void UploadLogs(ClaimsToken claimsToken, string filePath, string id, string hostname)
        {
            Log.Debug($"Uploading logs");
            AuthorizationHeader authorizationHeader = CreateAuthorizationHeader(claimsToken);

            string url = string.Format(UriUploadLogs, id, hostname);
            // Goes straight to the fetcher's Upload, not through Request, so a not-acceptable
            // error here is not turned into ControllerApiVersionIncompatibleException.
            _fetcher.Upload(url, filePath, authorizationHeader);
        }
    }

    internal static class OtpSeedContractExtension
    {
        internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
        {
            // Matching is on the exact, case-sensitive Type string. Any other value, including
            // null, falls through to NoSeed, which is treated as a seed that is already set up.
            switch (otpInitializationResponseContract.Type)
            {
                case "Secret":
                    Log.Info("New OTP Secret is received.");
                    return new SecretOtp(otpInitializationResponseContract.Secret, otpInitializationResponseContract.Barcode, otpInitializationResponseContract.OtpAuthUrl, otpInitializationResponseContract.InputType);
                case "RadiusChallenge":
                    Log.Info($"Radius Challenge received. Message: {otpInitializationResponseContract.ResponseMessage}");
                    return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage, otpInitializationResponseContract.State, otpInitializationResponseContract.Timeout, otpInitializationResponseContract.InputType);
                case "Push":
                    Log.Info("Push OTP received.");
                    return new PushOtp(otpInitializationResponseContract.SendPassword, otpInitializationResponseContract.Timeout);
                case "Fido2":
                    Log.Info("FIDO2 OTP received.");
                    return new FIDO2Otp(otpInitializationResponseContract.Challenge, otpInitializationResponseContract.IsRegistrationFlow);
                default:
                    Log.Info("OTP seed is already initialized for this user.");
                    return new NoSeed(otpInitializationResponseContract.InputType);
            }
        }
    }
}
