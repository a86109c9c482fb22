// Stand-in (Linux host) for the identity providers of a browser sign-in (SAML and OpenID Connect) and
// for the Controller's check of what they answer. Each provider of type "Saml" or "Oidc" of the JSON
// file has its sign-in page on the Controller stand-in (/idp/<name>/sign-in, the provider's
// redirectUrl): a form for the user's name and password (the users of the file), whose answer the
// browser posts to the client's callback: a SAML response (XML signed by the CA, naming the user, or
// with the status AuthnFailed for a wrong password), or an id token and a refresh token (signed by
// the CA, naming the user), or error=access_denied.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn;

public sealed partial class ControllerStandIn
{
    private const string Protocol = "urn:oasis:names:tc:SAML:2.0:protocol";
    private const string Assertion = "urn:oasis:names:tc:SAML:2.0:assertion";
    private const string Success = "urn:oasis:names:tc:SAML:2.0:status:Success";
    private static readonly TimeSpan AssertionLifetime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan RefreshTokenLifetime = TimeSpan.FromDays(30);

    private void MapBrowserSignInEndpoints(WebApplication app)
    {
        // The sign-in page the browser opens (redirectUrl?callback=...): the form for the user.
        app.MapGet("/idp/{name}/sign-in", (string name, string callback) => BrowserProvider(name) is { } provider && callback != null
            ? FormPage(RedirectUrl(provider), false, ("hidden", "callback", callback), ("text", "username", ""), ("password", "password", ""))
            : Results.NotFound());

        // The user's answer, which the browser posts on to the client's callback.
        app.MapPost("/idp/{name}/sign-in", async (string name, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (BrowserProvider(name) is not { } provider || string.IsNullOrEmpty(form["callback"]))
            {
                return Results.NotFound();
            }

            var user = _config.Users.Find(u => u.Name == form["username"] && u.Password == form["password"]);
            var expires = DateTimeOffset.UtcNow.Add(RefreshTokenLifetime).ToUnixTimeSeconds();
            return FormPage(form["callback"], true, provider.Type == "Saml"
                ? [("hidden", "SAMLResponse", SamlResponse(provider, user?.Name))]
                : user == null
                    ? [("hidden", "error", "access_denied")]
                    : [("hidden", "id_token", OidcToken(provider, user.Name, "id", DateTimeOffset.UtcNow.Add(AssertionLifetime).ToUnixTimeSeconds())),
                       ("hidden", "refresh_token", OidcToken(provider, user.Name, "refresh", expires))]);
        });
    }

    /// <summary>
    /// Where the browser sign-in of the provider starts; null for a provider without one.
    /// </summary>
    private string RedirectUrl(ControllerIdentityProvider provider) =>
        provider.Type is "Saml" or "Oidc" ? ControllerUrl + "idp/" + Uri.EscapeDataString(provider.Name) + "/sign-in" : null;

    private ControllerIdentityProvider BrowserProvider(string name) =>
        _config.IdentityProviders.Find(p => p.Name == name && RedirectUrl(p) != null);

    /// <summary>
    /// E6 of a SAML provider: the user the signed response of this provider names while it is valid;
    /// without a response, 303: the sign-in goes through the browser.
    /// </summary>
    private IResult SamlSignIn(LoginRequest login, ControllerIdentityProvider provider)
    {
        if (string.IsNullOrEmpty(login.SamlResponse))
        {
            return Results.StatusCode(StatusCodes.Status303SeeOther);
        }

        var document = new XmlDocument { PreserveWhitespace = true };
        try
        {
            document.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(login.SamlResponse)));
        }
        catch (Exception e) when (e is FormatException or XmlException)
        {
            return Results.Unauthorized();
        }

        var names = new XmlNamespaceManager(document.NameTable);
        names.AddNamespace("p", Protocol);
        names.AddNamespace("a", Assertion);
        var signature = new SignedXml(document);
        if (document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl) is not [XmlElement signatureElement])
        {
            return Results.Unauthorized();
        }

        signature.LoadXml(signatureElement);
        var valid = signature.CheckSignature(Ca.Certificate, true)
                    && document.SelectSingleNode("/p:Response/a:Issuer", names)?.InnerText == provider.Name
                    && document.SelectSingleNode("/p:Response/p:Status/p:StatusCode/@Value", names)?.Value == Success
                    && DateTime.TryParse(document.SelectSingleNode("//a:Conditions/@NotOnOrAfter", names)?.Value, null,
                        System.Globalization.DateTimeStyles.AdjustToUniversal, out var notOnOrAfter) && notOnOrAfter > DateTime.UtcNow;
        var name = valid ? document.SelectSingleNode("//a:Assertion/a:Subject/a:NameID", names)?.InnerText : null;
        Console.WriteLine($"{provider.Name}: SAML response " + (valid ? "names " + name : "refused"));
        return SignIn(_config.Users.Find(u => u.Name == name), provider);
    }

    /// <summary>
    /// E6 of an OpenID Connect provider: the user the id token, or else the refresh token, of this
    /// provider names while it is valid.
    /// </summary>
    private IResult OidcSignIn(LoginRequest login, ControllerIdentityProvider provider)
    {
        var token = Ca.ReadVerifiedToken(login.IdToken ?? login.RefreshToken);
        var valid = token != null && (string)token["aud"] == provider.Name && (string)token["tokenUse"] == (login.IdToken != null ? "id" : "refresh")
                    && (long)token["exp"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Console.WriteLine($"{provider.Name}: {(login.IdToken != null ? "id" : "refresh")} token " + (valid ? "names " + token["sub"] : "refused"));
        return SignIn(valid ? _config.Users.Find(u => u.Name == (string)token["sub"]) : null, provider);
    }

    private string OidcToken(ControllerIdentityProvider provider, string username, string tokenUse, long exp) =>
        Ca.CreateToken(new { iss = RedirectUrl(provider), sub = username, aud = provider.Name, tokenUse, exp });

    /// <summary>
    /// A SAML response of the provider, signed (enveloped, the whole response) with the CA key: an
    /// assertion naming the user, or for none the status AuthnFailed; base64.
    /// </summary>
    private string SamlResponse(ControllerIdentityProvider provider, string username)
    {
        var now = DateTime.UtcNow;
        var document = new XmlDocument { PreserveWhitespace = true };
        var assertion = username == null
            ? ""
            : $"<saml:Assertion ID=\"_{Guid.NewGuid():N}\" Version=\"2.0\" IssueInstant=\"{now:s}Z\"><saml:Issuer>{WebUtility.HtmlEncode(provider.Name)}</saml:Issuer>"
              + $"<saml:Subject><saml:NameID>{WebUtility.HtmlEncode(username)}</saml:NameID></saml:Subject>"
              + $"<saml:Conditions NotBefore=\"{now:s}Z\" NotOnOrAfter=\"{now.Add(AssertionLifetime):s}Z\"/></saml:Assertion>";
        document.LoadXml($"<samlp:Response xmlns:samlp=\"{Protocol}\" xmlns:saml=\"{Assertion}\" ID=\"_{Guid.NewGuid():N}\" Version=\"2.0\" IssueInstant=\"{now:s}Z\">"
                         + $"<saml:Issuer>{WebUtility.HtmlEncode(provider.Name)}</saml:Issuer><samlp:Status><samlp:StatusCode Value=\""
                         + (username == null ? "urn:oasis:names:tc:SAML:2.0:status:AuthnFailed" : Success) + $"\"/></samlp:Status>{assertion}</samlp:Response>");
        using var key = Ca.Certificate.GetRSAPrivateKey();
        var signature = new SignedXml(document) { SigningKey = key };
        var reference = new Reference("");
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signature.AddReference(reference);
        signature.ComputeSignature();
        document.DocumentElement!.AppendChild(document.ImportNode(signature.GetXml(), true));
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(document.OuterXml));
    }

    /// <summary>
    /// A page with one form that posts the fields to action; autoPost: the page's script submits it.
    /// </summary>
    private static IResult FormPage(string action, bool autoPost, params (string Type, string Name, string Value)[] fields) => Results.Content(
        "<!DOCTYPE html>\n<html><body" + (autoPost ? " onload=\"document.forms[0].submit()\"" : "") + ">\n"
        + $"<form method=\"post\" action=\"{WebUtility.HtmlEncode(action)}\">\n"
        + string.Concat(fields.Select(f => $"<input type=\"{f.Type}\" name=\"{f.Name}\" value=\"{WebUtility.HtmlEncode(f.Value)}\">\n"))
        + "<input type=\"submit\" value=\"Continue\">\n</form></body></html>\n", "text/html; charset=utf-8");
}
