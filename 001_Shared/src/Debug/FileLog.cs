using Shared.Debug.Interfaces;

namespace Shared.Debug;

/// <summary>
/// Appends log lines to "&lt;logName&gt;.log" in the given directory, which is created when missing.
/// </summary>
public class FileLog : ILogger
{
    private readonly object _lock = new();
    private readonly string _path;

    public FileLog(string directory, string logName)
    {
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, logName + ".log");
    }

    public void Write(LogLevel level, string line)
    {
        lock (_lock)
        {
            File.AppendAllText(_path, line + Environment.NewLine);
        }
    }
}
