using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// The user's answer to an enter-password remedy: a password, a SAML response, an OpenID Connect
/// token or data signed with the certificate.
/// </summary>
public class EnterPasswordInfo
{
    public RemedyProperties RemedyProperties { get; set; }
    public string Password { get; set; }
    public string SamlToken { get; set; }
    public string IdToken { get; set; }
    public SignedData SignedData { get; set; }

    public override string ToString() =>
        $"{nameof(RemedyProperties)}: {RemedyProperties}, {nameof(Password)}: {(string.IsNullOrEmpty(Password) ? "" : "***")}, " +
        $"SAML: {!string.IsNullOrEmpty(SamlToken)}, ID token: {!string.IsNullOrEmpty(IdToken)}, signed: {SignedData != null}";
}
