using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Options.Parser;
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient;

/// <summary>
/// The start: the first argument chooses the application (client, configurator, headless, plap,
/// utility or updater).
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // The configurator has verbs of its own (get, set, reset), parsed by Configurator.Run.
        if (args.Length > 0 && args[0] == "configurator")
        {
            return Configurator.Configurator.Run(args[1..]);
        }

        var parser = WindowsCommandLineParser.Parse<ProxyOptions, ConfiguratorOptions, HeadlessOptions, PlapOptions,
            PlapBackwardCompatibilityOptions, UtilityOptions, UpdaterOptions>(args, Console.Out);

        return parser.MapResult(NotAvailable, NotAvailable, NotAvailable, NotAvailable, NotAvailable, NotAvailable, NotAvailable,
                                _ => parser.Result == WindowsParsedResult.VersionRequested ? 0 : -1);
    }

    private static int NotAvailable(object options)
    {
        Console.Error.WriteLine($"'{options.GetType().Name}' is not available in this build yet.");
        return -1;
    }
}
