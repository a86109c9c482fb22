/*
 * Declares the command-line verbs the client accepts, for the CommandLineParser library: each
 * [Verb] class is one mode, and its [Option] properties are filled from the arguments after that
 * verb. Shared options come through inheritance: BaseClientOptions supplies the log level to every
 * verb except the configurator, and SharedServiceOptions adds logging and UI connection settings
 * for the client and proxy verbs.
 */
using CommandLine;
using CommandLine.Text;

namespace Stratus.WindowsClient.Options;

[Verb("updater", HelpText = "Run client as updater service (only use for Windows services)")]
public class UpdaterOptions : BaseClientOptions
{
    /// <summary>
    /// The [Usage] property is looked up on the verb type, so `new static` re-exposes the protected
    /// base examples publicly for this verb's help.
    /// </summary>
    [Usage]
    public new static IEnumerable<Example> Examples => BaseClientOptions.Examples;
}

[Verb("client", HelpText = "Run as standard client")]
public class ClientOptions : SharedServiceOptions
{
}

[Verb("client", HelpText = "Run as proxy client")]
public class ProxyOptions : SharedServiceOptions
{
}

[Verb("configurator", HelpText = "Run client as headless configurator")]
public class ConfiguratorOptions
{
    /// <summary>
    /// Does not derive from BaseClientOptions, so this verb has no loglevel option and an empty
    /// example list.
    /// </summary>
    [Usage]
    public static IEnumerable<Example> Examples => new List<Example>();
}

[Verb("headless", HelpText = "Run client as headless service (only use for Windows services)")]
public class HeadlessOptions : BaseClientOptions
{
    [Usage]
    public new static IEnumerable<Example> Examples => BaseClientOptions.Examples;
}

[Verb("plap", HelpText = "Run client as Windows SSO service (only use for Windows services)")]
public class PlapOptions : BaseClientOptions
{
    [Usage]
    public new static IEnumerable<Example> Examples => BaseClientOptions.Examples;
}

/// <summary>
/// Hidden from the verb list. Because it inherits PlapOptions, an argument of --plap yields the
/// same options as plap, and a type check for PlapOptions also matches it.
/// </summary>
[Verb("--plap", HelpText = "Run client as Windows SSO service (only use for Windows services)", Hidden = true)]
public class PlapBackwardCompatibilityOptions : PlapOptions
{
}

[Verb("utility", HelpText = "Use for extra utility options", Hidden = true)]
public class UtilityOptions : BaseClientOptions
{
    /// <summary>
    /// Options are declared per verb, so -w and -c here do not clash with the same letters in
    /// SharedServiceOptions.
    /// </summary>
    [Option('w', "waitforwindows", Required = false, Default = false, HelpText = "Wait for Windows Tray to load and then return")]
    public bool WaitForWindows { get; set; }
    
    [Option('o', "openprocess", Required = false, Default = null, HelpText = "Open process")]
    public string? OpenProcess { get; set; }
    
    [Option('r', "rdp", Required = false, Default = null, HelpText = "Rdp Process for Windows")]
    public string? Rdp { get; set; }
    
    [Option('s', "ssh", Required = false, Default = null, HelpText = "Ssh Process for Windows")]
    public string? Ssh { get; set; }

    [Option('m', "smb", Required = false, Default = null, HelpText = "Smb Process for Windows")]
    public string? Smb { get; set; }
    
    [Option('c', "stdout", Required = false, Default = false, HelpText = "Client logs to stdout")]
    public bool LogToConsole { get; set; }
}

public class BaseClientOptions
{
    /// <summary>
    /// Null when not given. The accepted names appear only in the help text; nothing here checks
    /// them.
    /// </summary>
    [Option('l', "loglevel", Required = false, Default = null, HelpText = "Specify loglevel (\"info\", \"debug\", \"trace\")")]
    public string? LogLevel { get; set; }

    [Usage]
    protected static IEnumerable<Example> Examples => new List<Example>
    {
        new("Use debug log level", new BaseClientOptions { LogLevel = "debug" })
    };
}

public class SharedServiceOptions : BaseClientOptions
{
    [Option('f', "nofilelogging", Required = false, Default = false, HelpText = "Client doesn't log to file")]
    public bool NoLogToFile { get; set; }

    [Option('c', "stdout", Required = false, Default = false, HelpText = "Client logs to stdout")]
    public bool LogToConsole { get; set; }
    
    [Option('u', "pipeargs", Required = false, Default = null, HelpText = "Define pipe name for UI and service communication")]
    public string? UiPipeArgs { get; set; }
    
    [Option('w', "websocket", Required = false, Default = false, HelpText = "Use websocket for UI to connect")]
    public bool Websocket { get; set; }
    
    [Usage]
    public new static IEnumerable<Example> Examples => BaseClientOptions.Examples;
}
