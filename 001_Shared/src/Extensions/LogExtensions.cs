using System.Runtime.CompilerServices;
using Shared.Debug;

namespace Shared.Extensions;

public static class LogExtensions
{
    /// <summary>
    /// Prefixes a message with the name of the object that logs it and the calling member.
    /// </summary>
    public static string CreateCallerLog(this string name, string message, [CallerMemberName] string caller = "")
    {
        return $"{name}.{caller}: {message}";
    }

    /// <summary>
    /// Maps a level name such as "info", "debug" or "trace" (any case) to its level; null when the
    /// name is unknown.
    /// </summary>
    public static LogLevel? ToLogLevel(this string level)
    {
        return Enum.TryParse<LogLevel>(level, true, out var parsed) && Enum.IsDefined(parsed) ? parsed : null;
    }
}
