using Shared.Debug;

namespace Shared.Util;

public static class DnsSuffixExtensions
{
    /// <summary>
    /// True when one of the suffixes is the trusted suffix (case-insensitive, without a trailing dot).
    /// </summary>
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> suffixes, string trustedDnsSuffix, bool logWhatYouFind)
    {
        if (string.IsNullOrEmpty(trustedDnsSuffix))
        {
            return false;
        }

        var trusted = trustedDnsSuffix.TrimEnd('.');
        var match = suffixes.FirstOrDefault(suffix => string.Equals(suffix?.TrimEnd('.'), trusted, StringComparison.OrdinalIgnoreCase));
        if (match != null && logWhatYouFind)
        {
            Log.Info($"Found trusted DNS suffix '{match}'.");
        }

        return match != null;
    }
}
