namespace WindowsShared.CommandLine;

/// <summary>
/// How a command line was parsed, decided by the first parse error.
/// </summary>
public enum WindowsParsedResult
{
    Success,
    NoVerb,
    VersionRequested,
    Error
}
