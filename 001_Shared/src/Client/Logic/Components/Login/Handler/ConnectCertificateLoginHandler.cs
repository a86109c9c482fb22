using System.Security;
using System.Security.Cryptography;
using System.Text;
using Shared.Client.App;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler;

/// <summary>
/// Login handler for a certificate of the user or the computer. The Controller gets SignedData:
/// Data is the sign-in time (UTC, ISO 8601 "o" format) as UTF-8, Signature the RSA PKCS#1 SHA-512
/// signature of Data by the certificate's key, Certificate the certificate's DER; all base64.
/// Signing goes through the secure storage, which must be an ISignableSecureCertificate. A PIN is
/// asked for when the key needs one; with PIN caching it is kept once the sign-in succeeded.
/// </summary>
public class ConnectCertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
{
    private readonly ISignableSecureCertificate _certificateStore;
    private readonly CertificateIdentityProvider _provider;

    public ConnectCertificateLoginHandler(
        IActionCenter actionCenter,
        AppSettings appSettings,
        IControllerLoginApi controllerLoginApi,
        ISecureStorage secureStorage,
        LoginData loginData,
        CertificateIdentityProvider provider) : base(actionCenter, appSettings, controllerLoginApi, loginData, new AuthenticationDisplayMessages())
    {
        _certificateStore = secureStorage as ISignableSecureCertificate;
        _provider = provider;
    }

    /// <summary>
    /// Only a certificate chosen, and remembered, at an earlier sign-in of this session is used
    /// without the user.
    /// </summary>
    protected override bool CanAutoLogin(bool allowAutoLogin)
    {
        return allowAutoLogin && _certificateStore != null && _provider.RememberMe && _provider.SecureCertificate != null;
    }

    protected override void DefaultActionData(CertificateLoginAction action)
    {
        action.Certificates = _certificateStore?.FetchAuthenticationCertificates() ?? new List<SecureCertificate>();
        action.SelectedCertificate = action.Certificates.Find(certificate => certificate.Id == _provider.SecureCertificate?.Id);
        action.RememberMe = _provider.RememberMe;
        action.UsePinCaching = AppSettings.PinCaching;
        action.Pin = null;
        action.ShowPinUi = false;
    }

    protected override void HandleInput(CertificateLoginAction action)
    {
        if (action.CleanPin)
        {
            action.CleanPin = false;
            action.Pin = null;
        }

        // A refreshed list, a cancelled PIN or no choice yet: the user picks again.
        var certificate = action.SelectedCertificate;
        if (action.Refresh || action.CancelPinUi || certificate == null)
        {
            if (action.Refresh)
            {
                action.Certificates = _certificateStore?.FetchAuthenticationCertificates() ?? new List<SecureCertificate>();
                action.SetCertificateThumbprint(certificate?.Id);
            }

            action.Refresh = false;
            action.CancelPinUi = false;
            action.ShowPinUi = false;
            RequestNewInput(action);
            return;
        }

        if (_certificateStore == null)
        {
            Log.Warn("The secure storage cannot sign with certificates.");
            action.ErrorMessage = new ErrorMessage(DisplayMessages.CertificateFailed);
            RequestNewInput(action);
            return;
        }

        var cachedPin = action.Pin == null && AppSettings.PinCaching ? _certificateStore.FetchCertificatePin(certificate.Id) : null;
        var signedData = Sign(_certificateStore, certificate, action.Pin ?? cachedPin, out bool pinNeeded);
        if (signedData == null)
        {
            if (cachedPin != null)
            {
                // A cached PIN that the card refuses is forgotten; the user is asked for the PIN.
                _certificateStore.RemoveCertificatePin(certificate.Id);
            }

            if (pinNeeded || cachedPin != null)
            {
                action.ShowPinUi = true;
            }
            else
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.CertificateFailed);
            }

            RequestNewInput(action);
            return;
        }

        _provider.SecureCertificate = certificate;
        _provider.SignedData = signedData;
        _provider.RememberMe = action.RememberMe;

        var state = TryLogin(action);
        if (state == null)
        {
            if (cachedPin != null)
            {
                // A cached PIN that no longer works is not tried again.
                _certificateStore.RemoveCertificatePin(certificate.Id);
            }

            action.Pin = null;
            RequestNewInput(action);
            return;
        }

        if (action.Pin != null && AppSettings.PinCaching)
        {
            _certificateStore.StoreCertificatePin(certificate.Id, action.Pin);
        }

        action.Pin = null;
        action.ShowPinUi = false;
        Finish(state.Value);
    }

    /// <summary>
    /// The sign-in proof of the certificate (also what a remedy asks for); null when signing
    /// failed, or with pinNeeded when the key needs a PIN that was not given.
    /// </summary>
    internal static SignedData Sign(ISignableSecureCertificate certificateStore, SecureCertificate certificate, SecureString pin, out bool pinNeeded)
    {
        pinNeeded = false;
        byte[] data = Encoding.UTF8.GetBytes(DateTime.UtcNow.ToString("o"));
        byte[] signature;
        try
        {
            if (pin != null)
            {
                signature = certificateStore.SignSecureCertificateDataUsingPin(certificate, data, pin);
            }
            else if (certificateStore.GetSmartCardProperties(certificate).PinRequired)
            {
                pinNeeded = true;
                return null;
            }
            else
            {
                signature = certificateStore.SignSecureCertificateData(certificate, data, out pinNeeded);
            }
        }
        catch (CryptographicException ex)
        {
            Log.Warn($"Signing with certificate '{certificate.Id}' failed: {ex.Message}");
            return null;
        }

        byte[] der = certificateStore.FetchSecureCertificateDer(certificate);
        if (signature == null || der == null)
        {
            return null;
        }

        return new SignedData
        {
            Data = Convert.ToBase64String(data),
            Signature = Convert.ToBase64String(signature),
            Certificate = Convert.ToBase64String(der)
        };
    }

    protected override void HandleCancel(CertificateLoginAction action)
    {
        // nothing is pending between two inputs
    }

    protected override void RemoveErrorMessages(CertificateLoginAction action)
    {
        //nothing to do
    }
}
