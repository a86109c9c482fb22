/*
 * Command-line configurator for the background service. Run parses the get, set or reset verb and
 * sends the matching request through one shared ServiceContext. It then prints the reply and
 * returns an exit code. PLAP mode is read once from the registry when the type loads, and it picks
 * both the pipe service name and which set and reset option classes the parser accepts. Each Run*
 * method turns its options into a ServiceContext call plus a printable ConsoleOutput, and
 * ProcessCommand prints the result and derives the code from section names. Any exception, whether
 * from parsing or from the pipe call, is logged and becomes -1.
 */
using CommandLine;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Configurator.Contracts;
using Shared.Utility;
using Shared.Utility.Json;
using Stratus.WindowsClient.Application.Utility;
using Stratus.WindowsClient.Configurator.Options;
using Stratus.WindowsClient.Configurator.Print;
using Stratus.WindowsClient.Options.Parser;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using Stratus.WindowsClient.WindowsUtils.Registry;
using System;
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Configurator;
internal static class Configurator
{
    /// <summary>
    /// Returned when no printed section signals an error.
    /// </summary>
    private const int CommandSuccess = 0;
    /// <summary>
    /// Returned when a section named Error or Failure, or an Errors section with items, is built;
    /// parse failures, empty set requests and exceptions give -1 instead.
    /// </summary>
    private const int CommandError = 78;

    /// <summary>
    /// Static initializers run in textual order, so this field must stay above ServiceContext,
    /// whose factory method reads it.
    /// </summary>
    private static readonly bool IsPlap = CheckPlap();
    private static readonly ServiceContext ServiceContext = CreateServiceContext();

    private static bool CheckPlap()
    {
        // Only the exact string "1" selects PLAP; a missing value or any other text selects
        // headless mode.
        var isPlap = RegistryManager.ReadRegValue(RegistryQueries.RegistryIsPlap);

        return isPlap == "1";
    }

    private static ServiceContext CreateServiceContext()
    {
        // PLAP and headless modes address different service names through the pipe factory, so the
        // mode read above decides which service receives every request.
        var serviceName = IsPlap ? "evsatix.plap.service" : "evsatix.headless.service";

        return new ServiceContext(new PipeClientFactory(serviceName, 5));
    }

    private static void ParseDebugLogging(SharedOptions options)
    {
        // Replaces the global logger, so every later Log call in this process writes to the
        // configurator log file.
        Log.Logger = new FileLog(ProgramPaths.GetLogsPath(), "configurator");

        Log.Level = options.ConfiguratorLogLevel?.ToLogLevel() ?? LogLevel.Info;
        // A level stored in the registry overrides both the command-line option and the Info
        // default.
        if (LogUtil.ReadLogLevelRegistry(out var level))
        {
            Log.Level = level;
        }

        Log.Info($"Application Version: {Shared.Utility.Version.ApplicationVersion.Current().Version}");
    }

    public static int Run(string[] args)
    {
        int parseResult;
        try
        {
            if (IsPlap)
            {
                // The PLAP variants replace the set and reset verbs here; get is the same in both
                // modes.
                var result = WindowsCommandLineParser.Parse<GetOptions, SetPlapOptions, ResetPlapOptions>(args, Console.Out);
                // Runs only when a verb parsed, so logging is configured before any request is
                // sent.
                result.InnerParsed.WithParsed<SharedOptions>(ParseDebugLogging);

                // Only Profile and LogLevel are copied into a SetOptions, so the credential and
                // certificate fields stay null in the contract; the last lambda maps a failed
                // parse to -1.
                parseResult = result.MapResult(
                                                opts => RunGetOptions(opts),
                                                opts => RunSetOptions(new SetOptions { Profile = opts.Profile, LogLevel = opts.LogLevel }),
                                                opts => RunResetOptions(opts),
                                                _ => -1
                                               );
            }
            else
            {
                var result = WindowsCommandLineParser.Parse<GetOptions, SetOptions, ResetOptions>(args, Console.Out);
                result.InnerParsed.WithParsed<SharedOptions>(ParseDebugLogging);

                parseResult = result.MapResult(
                                                opts => RunGetOptions(opts),
                                                opts => RunSetOptions(opts),
                                                opts => RunResetOptions(opts),
                                                _ => -1
                                               );
            }
        }
        catch (UnauthorizedAccessException e)
        {
            // Access errors get a fixed privilege message on the console, and the exception text
            // only goes to the log.
            Log.Error($"Could not complete request: '{e.Message}'");
            Console.Error.WriteLine("Access Denied: The requested action requires elevated privileges.");
            parseResult = -1;
        }
        catch (Exception e)
        {
            Log.Error($"Could not complete request: '{e.Message}'");
            Console.Error.WriteLine($"Error occurred while processing the request: {e.Message}");
            parseResult = -1;
        }

        return parseResult;
    }


    /// <summary>
    /// Builds a ConfigurationContract from every set field; when the contract's IsEmpty is true it
    /// returns -1 without any request.
    /// </summary>
    private static int RunSetOptions(SetOptions options)
    {
        var contract = new ConfigurationContract
        {
            ProfileLink = options.Profile,
            Password = options.Password,
            Username = options.Username,
            AuthenticationCertificatePath = options.AuthenticationCertificatePath,
            AuthenticationCertificatePassword = options.AuthenticationCertificatePassword,
            LocalComputerCertificateName = options.LocalComputerCertificateName,
            LogLevel = options.LogLevel
        };

        if (contract.IsEmpty)
        {
            return -1;
        }

        var responseContract = ServiceContext.SendConfiguration(contract);
        var print = ConfigurationContractPrint.GetOutput(responseContract);
        return ProcessCommand(responseContract, print, options);
    }

    /// <summary>
    /// Checks status, then config, then details, and acts on the first flag that is set, so "get -s
    /// -d" sends only the plain status request. With no flag the response stays null,
    /// ProcessCommand throws, and Run turns that into -1.
    /// </summary>
    private static int RunGetOptions(GetOptions options)
    {
        object? response = null;
        ConsoleOutput? print = null;

        if (options.Status)
        {
            response = ServiceContext.GetStatus(); // object for generically matching result code
            print = StatusContractPrint.GetOutput(response as StatusResponseContract);
        }
        else if (options.Configuration)
        {
            response = ServiceContext.GetConfig(); // object for generically matching result code
            print = StoredConfigurationContractPrint.GetOutput(response as StoredConfigurationContract);
        }
        else if (options.Details)
        {
            response = ServiceContext.GetDetails(); // object for generically matching result code
            print = StatusContractPrint.GetOutput(response as StatusResponseContract);
        }

        return ProcessCommand(response, print, options);
    }

    /// <summary>
    /// Configuration takes precedence over service when both are given; with neither flag, the null
    /// response ends in -1 as in RunGetOptions.
    /// </summary>
    private static int RunResetOptions(ResetOptions options)
    {
        object? response = null;
        ConsoleOutput? print = null;

        if (options.Configuration)
        {
            response = ServiceContext.RemoveConfig();
            print = GenericContractPrint.GetOutput(response as GenericContract);
        }
        else if (options.Service)
        {
            response = ServiceContext.RequestReload();
            print = GenericContractPrint.GetOutput(response as GenericContract);
        }

        return ProcessCommand(response, print, options);
    }

    /// <summary>
    /// A null response means no flag selected a request, and a null console means no printer ran.
    /// With --json the raw contract is written as indented JSON, but the exit code is still taken
    /// from the sections already built. For example, a status reply with two Errors entries yields
    /// 78 in either mode.
    /// </summary>
    private static int ProcessCommand(object? response, ConsoleOutput? console, SharedOptions options)
    {
        if (response == null)
        {
            throw new Exception("Invalid command received. Run the command with --help for more information");
        }

        if (console == null)
        {
            throw new Exception("Command could not be processed");
        }

        Log.Info($"Printing result..");
        if (options.Json)
        {
            Console.WriteLine(response.ToJson(Serializer.IndentedJson));
        }
        else
        {
            ContractPrinter.Print(console);
        }

        // An "Error" or "Failure" section, or an "Errors" section with items, gives CommandError.
        return console.Sections.Exists(output => output.Name is "Error" or "Failure" || output.Name == "Errors" && output.Items.Count > 0)
                   ? CommandError
                   : CommandSuccess;
    }
}
