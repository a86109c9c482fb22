using System.Text;
using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// Reads the tokens of the Controller. A token is a JSON Web Token ("header.payload.signature",
/// base64url); the client reads the payload and leaves the signature to the gateways. The payload
/// of a claims token is a <see cref="ClaimsTokenInfo"/>, that of an entitlement token an
/// <see cref="EntitlementToken"/>, both in camelCase JSON.
/// </summary>
public static class TokenParser
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>
    /// Throws FormatException when the text is not a claims token.
    /// </summary>
    public static ClaimsToken ParseClaimsToken(string token)
    {
        var info = ReadPayload<ClaimsTokenInfo>(token);
        if (string.IsNullOrEmpty(info.TokenId))
        {
            throw new FormatException("The claims token has no id.");
        }

        return new ClaimsToken { Token = token, Info = info };
    }

    public static EntitlementToken ParseEntitlementToken(string token)
    {
        var entitlementToken = ReadPayload<EntitlementToken>(token);
        if (entitlementToken.TokenInfo == null || entitlementToken.SiteInfo == null)
        {
            throw new FormatException("The entitlement token has no token or site information.");
        }

        entitlementToken.Raw = token;
        entitlementToken.SiteEntitlements ??= new SiteEntitlements();
        entitlementToken.SiteEntitlements.SiteName ??= entitlementToken.SiteInfo.Name;
        return entitlementToken;
    }

    public static AuthorizationData ParseAuthorizationData(AuthorizationResponseContract response)
    {
        var tokens = (response.EntitlementTokens ?? []).Select(ParseEntitlementToken).ToList();
        return new AuthorizationData
        {
            Tokens = tokens,
            SiteEntitlements = tokens.Select(token => token.SiteEntitlements).ToList(),
            ClaimsToken = string.IsNullOrEmpty(response.ClaimsToken) ? null : ParseClaimsToken(response.ClaimsToken),
            RingfenceRules = response.RingfenceRules,
            ProxyAutoConfigUrl = response.ProxyAutoConfigUrl,
            ProxyAutoConfigPersist = response.ProxyAutoConfigPersist,
            TrustedNetworkCheckDnsSuffix = response.TrustedNetworkCheckDnsSuffix,
            ClientSettings = response.ClientSettings,
            ProfileSettings = response.ProfileSettings,
            HelpUrl = response.HelpUrl,
            MessageOfTheDay = response.MessageOfTheDay,
            ClientUpdateUrl = response.ClientUpdateUrl,
            ForceClientUpdate = response.ForceClientUpdate
        };
    }

    /// <summary>
    /// The device claims as an unsigned token ("alg": "none") whose payload is the claims object.
    /// </summary>
    public static string CreateDeviceClaimsToken(DeviceClaimsToken deviceClaimsToken)
    {
        var header = Base64UrlEncode("{\"alg\":\"none\",\"typ\":\"JWT\"}"u8.ToArray());
        var payload = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(deviceClaimsToken.Plain, Options));
        return $"{header}.{payload}.";
    }

    private static T ReadPayload<T>(string token)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 })
        {
            throw new FormatException("A token has three parts separated by dots.");
        }

        try
        {
            return JsonSerializer.Deserialize<T>(Base64UrlDecode(parts[1]), Options)
                   ?? throw new FormatException("The token has no payload.");
        }
        catch (JsonException e)
        {
            throw new FormatException("The token payload is not valid JSON.", e);
        }
    }

    private static string Base64UrlEncode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
    }
}
