using System.Text.RegularExpressions;
using System.Web;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Resources;
using Shared.Client.Spa;

namespace Shared.Client.Url;

/// <summary>
/// Reads profile links. A profile link is the Controller's https address with the trust and
/// sign-in details as query parameters:
/// https://controller[:port]/?ca=&lt;SHA-256 of the CA certificate, hex&gt;&amp;idp=&lt;identity provider&gt;
/// [&amp;nextCa=&lt;hex&gt;][&amp;name=&lt;profile name&gt;][&amp;spaKeyName=&lt;name&gt;&amp;spaKey=&lt;key&gt;]
/// </summary>
public static class UrlFormatter
{
    private static readonly Regex Fingerprint = new("^[0-9a-fA-F]{64}$");

    /// <summary>
    /// The Controller's address (scheme, host and port) of a profile link. Throws UrlException when
    /// the link is not one, or when its collective is configured by an administrator.
    /// </summary>
    public static Uri ValidateControllerUrl(string url, IReadOnlyList<string> adminControlledCollectives, out ProfileUrlContract contract)
    {
        contract = null;
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host))
        {
            throw new UrlException($"'{url}' is not an https address.", DisplayMessages.InvalidControllerUrl);
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        var caFingerprint = query["ca"];
        var nextCaFingerprint = query["nextCa"];
        if (caFingerprint == null || !Fingerprint.IsMatch(caFingerprint)
                                  || (nextCaFingerprint != null && !Fingerprint.IsMatch(nextCaFingerprint)))
        {
            throw new UrlException($"'{url}' has no valid CA fingerprint.", DisplayMessages.InvalidControllerUrl);
        }

        if (string.IsNullOrEmpty(query["idp"]))
        {
            throw new UrlException($"'{url}' names no identity provider.", DisplayMessages.InvalidControllerUrl);
        }

        if (adminControlledCollectives?.Any(collective => string.Equals(collective, caFingerprint, StringComparison.OrdinalIgnoreCase)) == true)
        {
            throw new UrlException($"The collective of '{uri.Host}' is configured by an administrator.", DisplayMessages.ProfilesControlledByAdmin);
        }

        contract = new ProfileUrlContract
        {
            CaFingerprint = caFingerprint.ToLowerInvariant(),
            NextCaFingerprint = nextCaFingerprint?.ToLowerInvariant(),
            IdentityProviderName = query["idp"],
            ProfileName = query["name"],
            Spa = string.IsNullOrEmpty(query["spaKey"]) ? null : new SpaConfig { Name = query["spaKeyName"], Key = query["spaKey"] }
        };
        return new Uri(uri.GetLeftPart(UriPartial.Authority));
    }
}
