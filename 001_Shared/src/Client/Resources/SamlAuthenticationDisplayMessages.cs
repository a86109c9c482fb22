/*
 * The SAML failure text is taken from DisplayMessages.SamlFailed.
 */
namespace Shared.Client.Resources;

public class SamlAuthenticationDisplayMessages : AuthenticationDisplayMessages
{
    public override string AuthenticationFailed => DisplayMessages.SamlFailed;
}
