namespace Stratus.WindowsClient.Utility;

/// <summary>
/// Turns an rdp URI ("rdp://host[:port]") into the argument line of mstsc.exe.
/// </summary>
public static class RdpUriParser
{
    /// <summary>
    /// Returns "/v:host[:port]", or null when the text is not an rdp URI with a valid host.
    /// </summary>
    public static string Parser(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var rdpUri)
            || rdpUri.Scheme != "rdp"
            || Uri.CheckHostName(rdpUri.Host) == UriHostNameType.Unknown)
        {
            return null;
        }

        return rdpUri.IsDefaultPort ? $"/v:{rdpUri.Host}" : $"/v:{rdpUri.Host}:{rdpUri.Port}";
    }
}
