using Shared.Debug;
using Shared.Extensions;
using Stratus.WindowsClient.Application;
using Stratus.WindowsClient.Application.Interfaces;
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

        return parser.MapResult<int>(options => Run(new ProxyApplication(options), options), NotAvailable,
                                options => Run(new HeadlessApplication(), options),
                                options => Run(new PlapApplication(), options), options => Run(new PlapApplication(), options),
                                options => Run(new UtilityApplication(options), options),
                                options => Run(new UpdaterApplication(), options),
                                _ => parser.Result == WindowsParsedResult.VersionRequested ? 0 : -1);
    }

    /// <summary>
    /// The log comes first, as the migration logs and the configuration may read the settings it loads.
    /// </summary>
    private static int Run(IWindowsApplication application, BaseClientOptions options)
    {
        application.SetupLog(options.LogLevel?.ToLogLevel() ?? LogLevel.Info);
        if (application.UpgradeRequired())
        {
            application.Migrate();
        }

        var configuration = application.CreateConfiguration();
        var requirements = application.CheckRequirements(configuration);
        if (requirements != 0)
        {
            return requirements;
        }

        if (application.CheckUpdateAvailable(configuration.VersionUpdateLogic))
        {
            return 0;
        }

        try
        {
            return application.Start(configuration);
        }
        catch (ApplicationException)
        {
            return -1;
        }
    }

    private static int NotAvailable(object options)
    {
        Console.Error.WriteLine($"'{options.GetType().Name}' is not available in this build yet.");
        return -1;
    }
}
