namespace Shared.Debug;

/// <summary>
/// Log levels from the most to the least verbose; a lower value logs more.
/// </summary>
public enum LogLevel
{
    Dump,
    Trace,
    Debug,
    Info,
    Warn,
    Error,
    Fatal
}
