/*
 * Resolves a host within timeout seconds, for any address family if the OS supports IPv6 and IPv4
 * only otherwise. A timeout throws IOException.
 */
using System.Net;
using System.Net.Sockets;

namespace Shared.Utility.Url;

public static class DNSLookup
{
    public static void Resolve(string host, int timeout, out IPHostEntry entry)
    {
        var op = Dns.GetHostEntryAsync(host, Socket.OSSupportsIPv6 ? AddressFamily.Unspecified : AddressFamily.InterNetwork);
        var success = op.Wait(timeout * 1000);
        if (!success)
        {
            throw new System.IO.IOException($"Timeout when looking up '{host}'.");
        }
        entry = op.Result;
    }
}
