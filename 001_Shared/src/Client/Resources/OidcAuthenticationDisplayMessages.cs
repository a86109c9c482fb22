/*
 * Gives the OIDC sign-in failure text, looked up again on every read.
 */
namespace Shared.Client.Resources;

public class OidcAuthenticationDisplayMessages : AuthenticationDisplayMessages
{
    public override string AuthenticationFailed => I18NHelper.Localize("OidcAuthenticationDisplayMessages.AuthenticationFailed");
}
