/*
 * Provides a process-wide static log. Writes below Level are dropped, and the rest go to Logger
 * with a local timestamp and the level name in capitals. Changing Level raises OnLogLevelChanged
 * so listeners can follow it. Levels are compared by enum order: for example, with Level at Info,
 * Debug is below it and dropped, while Warn passes.
 */
using Shared.Debug.Interfaces;

namespace Shared.Debug;

public delegate void LogLevelChangedDelegate(LogLevel logLevel);

/// <summary>
/// The process-wide log: lines below <see cref="Level"/> are dropped, the rest go to
/// <see cref="Logger"/>.
/// </summary>
public static class Log
{
    private static LogLevel _level = LogLevel.Info;

    public static event LogLevelChangedDelegate OnLogLevelChanged;

    public static ILogger Logger { get; set; }

    /// <summary>
    /// The event fires only when the value actually changes, so setting the same level twice
    /// notifies once.
    /// </summary>
    public static LogLevel Level
    {
        get => _level;
        set
        {
            if (_level == value)
            {
                return;
            }

            _level = value;
            OnLogLevelChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// These checks let callers skip building costly messages that would be dropped anyway.
    /// </summary>
    public static bool IsDumpEnabled => Level <= LogLevel.Dump;
    public static bool IsTraceEnabled => Level <= LogLevel.Trace;
    public static bool IsDebugEnabled => Level <= LogLevel.Debug;

    public static void Dump(string message) => Write(LogLevel.Dump, message);
    public static void Trace(string message) => Write(LogLevel.Trace, message);
    public static void Debug(string message) => Write(LogLevel.Debug, message);
    public static void Info(string message) => Write(LogLevel.Info, message);
    public static void Warn(string message) => Write(LogLevel.Warn, message);
    public static void Error(string message) => Write(LogLevel.Error, message);
    public static void Fatal(string message) => Write(LogLevel.Fatal, message);

    private static void Write(LogLevel level, string message)
    {
        // Logger is read once into a local, so a concurrent reset to null cannot happen between
        // the check and the call.
        var logger = Logger;
        if (logger == null || level < Level)
        {
            return;
        }

        // The line looks like "yyyy-MM-dd HH:mm:ss.fff [WARN] message" and uses local time.
        logger.Write(level, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level.ToString().ToUpperInvariant()}] {message}");
    }
}
