using Shared.Debug.Interfaces;

namespace Shared.Debug;

/// <summary>
/// Writes log lines to standard output, or to standard error when constructed with false.
/// </summary>
public class ConsoleLog : ILogger
{
    private readonly bool _standardOutput;

    public ConsoleLog(bool standardOutput)
    {
        _standardOutput = standardOutput;
    }

    public void Write(LogLevel level, string line)
    {
        (_standardOutput ? Console.Out : Console.Error).WriteLine(line);
    }
}
