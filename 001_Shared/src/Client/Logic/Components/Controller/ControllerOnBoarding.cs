/*
 * Builds the key under which a device's on-boarding cookie is stored, joining a prefix derived
 * from the CA certificate's SHA-256 thumbprint, the provider's user section and the device ID with
 * hyphens.
 */
using System.Text.RegularExpressions;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller;

public static class ControllerOnBoarding
{
    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, IdentityProvider? provider, DeviceInfo? deviceInfo)
    {
        var userSection = provider!.CreateDistinguishedOnBoardingCookieKey();
        return DistinguishedOnBoardingCookieKey(caCertificate, userSection, deviceInfo);
    }

    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, string? userSection, DeviceInfo? deviceInfo)
    {
        // Without a user section no key exists, so null is returned.
        if (string.IsNullOrEmpty(userSection))
        {
            return null;
        }

        var prefix = GetOnBoardingPrefix(caCertificate);

        return $"{prefix}-{userSection}-{deviceInfo!.DeviceId}";
    }

    public static string GetOnBoardingPrefix(string? caCertificate)
    {
        var hashLower = caCertificate!.GetSha256ThumbprintLower();

        // Inserts a colon after every character pair except the last; for example, thumbprint
        // 'ab12cd' gives 'onboardingcookie-ab:12:cd'.
        return "onboardingcookie-" + Regex.Replace(hashLower.ToLower(), "(..(?!$))", "$1:");
    }
}
