namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The user proving themselves again for a remedy: a password, a SAML response, an OpenID Connect
/// token or data signed with the certificate.
/// </summary>
public class EnterPasswordContract
{
    public string ClaimSuffix { get; set; }
    public string SamlResponse { get; set; }
    public string IdToken { get; set; }
    public SignedData SignedData { get; set; }
    public string Password { get; set; }
    public string ProviderId { get; set; }
}
