namespace Shared.Debug.Interfaces;

/// <summary>
/// A destination for log lines that <see cref="Log"/> has already filtered and formatted.
/// </summary>
public interface ILogger
{
    void Write(LogLevel level, string line);
}
