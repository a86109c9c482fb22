/*
 * Builds a Site from an entitlement token's site and token info, paired with the given SPA
 * configuration.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Sites
{
    public static class SiteParser
    {
        public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
        {
            string siteName = entitlementToken.SiteInfo.Name;
            string siteShortName = entitlementToken.SiteInfo.ShortName;
            // Missing route lists become empty lists, so Site always receives non-null route
            // collections.
            var routes = entitlementToken.SiteInfo.Routes ?? new List<string>();
            var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? new List<string>();
            // The allocated addresses come from the token info, while everything else is read from
            // the site info.
            string siteIpv4 = entitlementToken.TokenInfo.AllocatedIpv4;
            string siteIpv6 = entitlementToken.TokenInfo.AllocatedIpv6;
            // Gateways gets no such fallback, so it must be non-null; each entry's VPN protocol
            // enum name is lowercased into a string.
            var gateways = entitlementToken.SiteInfo.Gateways.Select(
                gatewayInfo => new Gateway(
                    gatewayInfo.Name,
                    gatewayInfo.Host,
                    gatewayInfo.VpnProtocol.ToString().ToLower(),
                    gatewayInfo.Weight
                )
            ).ToList();
            bool entitlementBasedRouting = entitlementToken.SiteInfo.EntitlementBasedRouting;

            return new Site(
                siteName,
                siteShortName,
                siteIpv4,
                siteIpv6,
                gateways,
                entitlementBasedRouting,
                routes,
                excludedRoutes,
                spaConfigWithMode
            );
        }
    }
}
