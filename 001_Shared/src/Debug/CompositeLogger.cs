using Shared.Debug.Interfaces;

namespace Shared.Debug;

/// <summary>
/// Hands each line to every logger given; null entries are skipped.
/// </summary>
public class CompositeLogger : ILogger
{
    private readonly ILogger[] _loggers;

    public CompositeLogger(params ILogger[] loggers)
    {
        _loggers = loggers.Where(logger => logger != null).ToArray();
    }

    public void Write(LogLevel level, string line)
    {
        foreach (var logger in _loggers)
        {
            logger.Write(level, line);
        }
    }
}
