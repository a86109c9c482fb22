/*
 * Checks small shared rules one at a time against fixed inputs: distinguished-name parsing, a JSON
 * date converter, the choice of OTP error text, building a site from an entitlement token, and
 * replacing a symbolic link with a real folder. Each test stands alone. Only the last one touches
 * the disk, under the folder named by WINDOWS_STANDIN_DIR.
 */
using System.Text.Json;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Sites;
using Shared.Client.Resources;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Utility;
using Shared.Utility.Json;

namespace StratusWindowsClient.Tests;

public class SharedRulesTests
{
    [Fact]
    public void CommonNamesComeFromTheDistinguishedName()
    {
        // CNs come back in the order they appear in the name, and other attributes are skipped.
        // The escaped comma in the O value does not split it.
        Assert.Equal(["bob", "users"], DistinguishedNameParsing.GetCns(@"CN=bob,CN=users,O=Example\, Inc"));
        // The escape is kept in the parsed value: index 1 is the O attribute, read as Example\,
        // Inc with its backslash.
        Assert.Equal(@"Example\, Inc", DistinguishedNameParsing.ParseDistinguishedName(@"CN=bob,O=Example\, Inc")[1].Value);
        // A null name gives an empty list, not an exception.
        Assert.Empty(DistinguishedNameParsing.GetCns(null));
    }

    [Fact]
    public void CommonNameAfterACommaAndSpaceIsFound()
    {
        // The space after the comma is not part of the attribute type, so CN is still recognised.
        Assert.Equal(["bob"], DistinguishedNameParsing.GetCns("O=Example, CN=bob"));
    }

    [Fact]
    public void NoFractionDatesAreWrittenInUtcAndReadBack()
    {
        var options = new JsonSerializerOptions { Converters = { new NoFractionDateTimeConverter() } };
        var utc = new DateTime(2024, 5, 6, 7, 8, 9, 123, DateTimeKind.Utc);

        Assert.Equal(utc, JsonSerializer.Deserialize<DateTime>(JsonSerializer.Serialize(utc, options), options));
        // A time of unspecified kind is written with the same digits and a Z, as if it were UTC.
        // The milliseconds (.123) are kept in the output.
        Assert.Equal("\"2024-05-06T07:08:09.123Z\"", JsonSerializer.Serialize(DateTime.SpecifyKind(utc, DateTimeKind.Unspecified), options));
        // A local time is turned back into the same UTC instant before writing, so the output
        // matches the UTC case.
        Assert.Equal("\"2024-05-06T07:08:09.123Z\"", JsonSerializer.Serialize(utc.ToLocalTime(), options));
    }

    [Fact]
    public void OtpErrorMessageDependsOnTheKindOfOtp()
    {
        // With the first flag set and the third clear, the message is the internal error. Setting
        // the third flag as well gives the additional-authentication text.
        Assert.Equal(DisplayMessages.InternalError, ControllerOtp.GetOtpErrorMessage(true, false, false));
        Assert.Equal(DisplayMessages.AdditionalAuthenticationFailed, ControllerOtp.GetOtpErrorMessage(true, false, true));
        Assert.Equal(DisplayMessages.InvalidOtp, ControllerOtp.GetOtpErrorMessage(false, false, true));
        // Makes sure the resource resolves to real text and not to its own member name.
        Assert.NotEqual("DisplayMessages.InvalidOtp", DisplayMessages.InvalidOtp);
    }

    [Fact]
    public void SiteIsBuiltFromItsEntitlementToken()
    {
        var token = new EntitlementToken
        {
            TokenInfo = new EntitlementTokenInfo { AllocatedIpv4 = "10.0.0.7" },
            SiteInfo = new SiteInfo
            {
                Name = "HQ", ShortName = "hq",
                Gateways = [new GatewayInfo { Name = "gw1", Host = "gw1.example:443", VpnProtocol = VpnProtocol.Dtls, Weight = 100 }]
            }
        };

        // Mode TCP is passed as the SPA setting. The token's Dtls enum value becomes the lowercase
        // protocol string dtls on the site's gateway.
        var site = SiteParser.CreateSite(token, new SpaConfigWithMode { Mode = "TCP" });

        Assert.Equal(("HQ", "10.0.0.7"), (site.Name, site.AllocatedIpv4));
        Assert.Equal(new Gateway("gw1", "gw1.example:443", "dtls", 100), Assert.Single(site.Gateways));
        // The token carries no routes, so the site has none.
        Assert.Empty(site.Routes);
    }

    [Fact]
    public void CreateDirectoryReplacesALinkWithAFolder()
    {
        // Requires WINDOWS_STANDIN_DIR to be set. Directory.CreateDirectory leaves an existing
        // folder in place, so reruns reuse it.
        var root = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "links")).FullName;
        var target = Directory.CreateDirectory(Path.Combine(root, "elsewhere")).FullName;
        var path = Path.Combine(root, "scripts");
        Directory.CreateSymbolicLink(path, target);

        Assert.True(Filesystem.IsLink(path));
        Filesystem.CreateDirectory(path);

        Assert.False(Filesystem.IsLink(path));
        Assert.True(Directory.Exists(path));
        // The link is replaced, not followed: the folder it pointed to still exists.
        Assert.True(Directory.Exists(target));
    }
}
