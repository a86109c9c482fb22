using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller.Interfaces;

/// <summary>
/// Pins a Controller's CA and signs a user in to it.
/// </summary>
public interface IControllerLoginApi : IDisposable
{
    bool IsControllerInitialized();

    /// <summary>
    /// Fetches the Controller's CA certificate, checks it against the fingerprints of the profile
    /// link and finds the identity provider; must come before Login.
    /// </summary>
    void InitializeController(ControllerUrl controllerUrl, string caFingerprint, string identityProviderName, string nextCaFingerprint,
                              out IdentityProvider identityProvider, out string newCertificate, out string newCertificateFingerprint);

    void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages);

    void LoginWithOnBoardingOtp(LoginData loginData, string otp, Func<bool> isCanceled);

    ProviderNameObject GetProviderDetails(string providerName);

    IOtpSeed InitializeOnBoardingOtpSeed();

    void CleanUp();
}
