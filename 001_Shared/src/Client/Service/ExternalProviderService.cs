namespace Shared.Client.Service;

/// <summary>
/// Receives the answers of identity providers that a browser sign-in sends back to the client.
/// Callback contract (the Controller and identity provider follow it):
/// <list type="bullet">
/// <item>The browser is opened at the provider's RedirectUrl with the query parameter
/// <c>callback</c> added; its value is the URL-encoded address to send the browser back to:
/// <c>http://127.0.0.1:&lt;port&gt;/saml</c> for SAML, <c>http://127.0.0.1:&lt;port&gt;/oidc</c>
/// for OpenID Connect. For a user switch, OpenID Connect also gets <c>prompt=login</c>.</item>
/// <item>The sign-in ends with the browser posting an <c>application/x-www-form-urlencoded</c>
/// form to that address: <c>/saml</c> with the field <c>SAMLResponse</c> (the base64 SAML
/// response, as in the SAML HTTP-POST binding); <c>/oidc</c> with <c>id_token</c> and, when there
/// is one, <c>refresh_token</c>. Other fields are ignored.</item>
/// <item>The client answers 200 with a short page once it took the answer, 400 when the field is
/// missing or an answer was already taken, 404 for another path, 405 for a method other than
/// POST, 415 for a body that is not such a form.</item>
/// </list>
/// </summary>
public class ExternalProviderService(Action<string> onSamlResponse, Action<string, string> onOidcTokens)
{
    public const string CallbackParameter = "callback";
    public const string SamlPath = "/saml";
    public const string OidcPath = "/oidc";

    private int _answered;

    /// <summary>
    /// Takes one posted form; false when it is not an answer that this service waits for. Only the
    /// first answer is taken.
    /// </summary>
    public bool Receive(string path, IReadOnlyDictionary<string, string> form)
    {
        string samlResponse = null;
        string idToken = null;
        bool isAnswer = path switch
        {
            SamlPath => onSamlResponse != null && form.TryGetValue("SAMLResponse", out samlResponse) && !string.IsNullOrEmpty(samlResponse),
            OidcPath => onOidcTokens != null && form.TryGetValue("id_token", out idToken) && !string.IsNullOrEmpty(idToken),
            _ => false
        };
        if (!isAnswer || Interlocked.Exchange(ref _answered, 1) == 1)
        {
            return false;
        }

        if (samlResponse != null)
        {
            onSamlResponse(samlResponse);
        }
        else
        {
            onOidcTokens(idToken, form.GetValueOrDefault("refresh_token"));
        }

        return true;
    }
}
