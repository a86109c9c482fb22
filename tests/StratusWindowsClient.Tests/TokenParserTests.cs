/*
 * Round-trips tokens through TokenParser. Claims and entitlement tokens are built by a local
 * helper with a fixed header and signature part, then parsed back. Malformed claims tokens must
 * raise FormatException. Device claims are encoded into a token whose payload is decoded here by
 * hand. Both the helper and the decoding use base64url, so no padding and no + or / characters
 * appear.
 */
using System.Text;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;

namespace StratusWindowsClient.Tests;

public class TokenParserTests
{
    /// <summary>
    /// Encodes the payload as base64url: standard base64 with the trailing = removed and + and /
    /// replaced by - and _.
    /// </summary>
    private static string Jwt(string payloadJson) =>
        "eyJhbGciOiJIUzI1NiJ9." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payloadJson)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".c2ln";

    [Fact]
    public void ClaimsAndEntitlementTokensAreRead()
    {
        var claims = TokenParser.ParseClaimsToken(Jwt("""{"tokenId":"c1","username":"bob","distinguishedName":"CN=bob,OU=local","expirationTime":"2030-01-01T00:00:00Z"}"""));
        Assert.Equal(("c1", "bob", "CN=bob,OU=local"), (claims.Info.TokenId, claims.Info.Username, claims.Info.DistinguishedName));

        var entitlement = Jwt("""
            {"tokenInfo":{"tokenId":"e1","allocatedIpv4":"10.0.0.7"},
             "siteInfo":{"name":"HQ","gateways":[{"name":"gw1","host":"gw1.example:443","vpnProtocol":"Dtls","weight":100}],"apiVersion":18},
             "siteEntitlements":{"entitlements":[{"name":"web","policyNames":["Staff"]}]}}
            """);
        var data = TokenParser.ParseAuthorizationData(new AuthorizationResponseContract { EntitlementTokens = [entitlement], HelpUrl = "https://help.example" });

        var token = Assert.Single(data.Tokens);
        // The parsed token keeps its raw text exactly as it was given.
        Assert.Equal(entitlement, token.Raw);
        // The protocol string Dtls is read into the enum, and apiVersion 18 into
        // SiteInfo.ApiVersion.
        Assert.Equal(("e1", "10.0.0.7", VpnProtocol.Dtls, 18), (token.TokenInfo.TokenId, token.TokenInfo.AllocatedIpv4, token.SiteInfo.Gateways[0].VpnProtocol, token.SiteInfo.ApiVersion));
        Assert.Equal("HQ", Assert.Single(data.SiteEntitlements).SiteName);
        // Only entitlement tokens are given, so no claims token is parsed.
        Assert.Null(data.ClaimsToken);
        Assert.Equal("https://help.example", data.HelpUrl);
    }

    [Theory]
    [InlineData("not-a-token")]
    [InlineData("a.!!!.c")]
    [InlineData("a.eyJ1c2VybmFtZSI6ImJvYiJ9.c")]
    public void MalformedClaimsTokenIsAFormatError(string token)
    {
        // Whether the token lacks parts or its payload cannot be read as claims, the error must be
        // FormatException. Assert.Throws matches that exact type, not a subclass.
        Assert.Throws<FormatException>(() => TokenParser.ParseClaimsToken(token));
    }

    [Fact]
    public void DeviceClaimsTravelAsAnUnsignedToken()
    {
        var claims = new DeviceClaimsToken();
        claims.AddClaim("os", "linux");

        var parts = TokenParser.CreateDeviceClaimsToken(claims).Split('.');

        Assert.Equal(3, parts.Length);
        // The third part, the signature, is empty.
        Assert.Equal("", parts[2]);
        // Pads the text back to a multiple of four before decoding. The 14-byte payload encodes to
        // 20 characters, 19 after trimming, and (19 + 3) / 4 * 4 gives 20.
        var payload = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1].Replace('-', '+').Replace('_', '/').PadRight((parts[1].Length + 3) / 4 * 4, '=')));
        Assert.Equal("""{"os":"linux"}""", payload);
    }
}
