namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A sign-in request: the identity provider, what proves the user (password, SAML response,
/// OpenID Connect token or signed data) and the device.
/// </summary>
public class LoginContract
{
    public string ProviderName { get; set; }
    public string ProviderType { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string SamlResponse { get; set; }
    public string IdToken { get; set; }
    public string RefreshToken { get; set; }
    public SignedData SignedData { get; set; }
    public string DeviceId { get; set; }
    public string MachineName { get; set; }
    public string Platform { get; set; }
    public string OnBoardingCookie { get; set; }
    public OnBoardingOtp Otp { get; set; }
}
