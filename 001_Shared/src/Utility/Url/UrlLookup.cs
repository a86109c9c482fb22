/*
 * Resolves the host of a URL and returns the URL with its host replaced by the first resolved
 * address, giving all addresses through ips. A host that already parses as an IP address skips
 * DNS, while other hosts go through DNSLookup with a 10-second timeout.
 */
using Shared.Debug;
using Shared.Extensions;
using System.Net;

namespace Shared.Utility.Url;

public static class UrlLookup
{
    public static System.Uri? Lookup(System.Uri? url, out IPAddress[]? ips)
    {
        ips = null;
        try
        {
            var checkedHost = url!.Host;
            Log.Info($"Resolving hostname '{checkedHost}'");
            if (IPAddress.TryParse(checkedHost, out var ipAddress))
            {
                // It's already an IP address in the URL and does not need DNS association
                ips = [ipAddress];
            }
            else
            {
                DNSLookup.Resolve(checkedHost, 10, out var result);
                checkedHost = result.AddressList[0].ToString();
                ips = result.AddressList;
                Log.Info($"Resolved IPs: {ips.ToArrayString()}");
            }
            var resolvedUrl = new UriBuilder(url)
            {
                Host = checkedHost,
            };
            return resolvedUrl.Uri;
        }
        catch (AggregateException e)
        {
            // Lookup failures surface from the task as an AggregateException, so the inner message
            // is logged. Any failure, including a null url, returns null.
            Log.Warn($"Lookup of '{url?.Host}' failed: {e.InnerException?.Message}");
        }
        catch (Exception e)
        {
            Log.Warn($"Lookup of '{url?.Host}' failed: {e.Message}");
        }
        return null;
    }

    public static System.Uri? Lookup(System.Uri? url)
    {
        return Lookup(url, out var _);
    }
}
