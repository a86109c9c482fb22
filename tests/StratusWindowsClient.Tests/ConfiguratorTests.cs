/*
 * Runs Program.Main with the configurator verb against a named-pipe server in the test process.
 * The server answers over JSON-RPC from FakeService, as the headless service would. The
 * constructor attaches the connection handler before starting the server, and Run captures
 * everything Main writes to the console. The tests compare the printed sections and the exit
 * codes. FakeService records what set sent, and its Errors and FailConfig properties switch the
 * answers: an error list or a failed result gives exit code 78, and a refused command or a failed
 * call gives -1.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Communication.Rpc.Factory;
using Shared.Service.Configurator.Contracts;
using Stratus.WindowsClient;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using StreamJsonRpc;

namespace StratusWindowsClient.Tests;

/// <summary>
/// The configurator verb through Program.Main and its pipe client, against a pipe server that
/// answers as the headless service would. It reads the console, so it does not run beside the
/// stand-ins' tests (their collection), which write to it.
/// </summary>
[Collection("SecureStorage")]
public sealed class ConfiguratorTests : IDisposable
{
    /// <summary>
    /// Shared by every connection, so Received and the switches set by a test apply to all of its
    /// Run calls.
    /// </summary>
    private readonly FakeService _service = new();
    private readonly ICommunicationServer _server;

    public ConfiguratorTests()
    {
        // The pipe is the one the configurator connects to. It is created unstarted so the handler
        // below is attached before any client can connect.
        _server = new PipeServerFactory("evsatix.headless.service", PipeServerFactory.AdminAccessRule).Create(start: false);
        // Each connection gets its own JSON-RPC instance over newline-delimited messages,
        // dispatching to the same FakeService.
        _server.OnConnectionOpen += communication =>
            JsonRpcFactory.CreateJsonRpc(new TextLineStreamToMessageCommunication(communication), "test", _service).StartListening();
        _server.Start();
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Console output and error are swapped for string writers and restored in finally, so a
    /// throwing Main cannot leave later tests writing into these writers.
    /// </summary>
    private static (int exitCode, string output, string error) Run(params string[] args)
    {
        var (output, error) = (new StringWriter(), new StringWriter());
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            // The configurator verb is put in front, so callers pass only its command and flags.
            return (Program.Main(["configurator", .. args]), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
    }

    [Fact]
    public void EachCommandPrintsItsSectionsAndExitCode()
    {
        var status = Run("get", "-s");
        Assert.Equal(0, status.exitCode);
        // Without -d no site details are sent, so only a blank line, the status header and the
        // status are printed.
        Assert.Equal(["", "[  STATUS  ]", "Connected"], status.output.TrimEnd().Split(Environment.NewLine));

        _service.Errors = ["Gateway unreachable"];
        var details = Run("get", "-d");
        // Errors were set just before, so the same status call now gives 78 and prints an ERRORS
        // section.
        Assert.Equal(78, details.exitCode);
        Assert.Contains("[  ERRORS  ]" + Environment.NewLine + "- Gateway unreachable", details.output);
        Assert.Contains("[  SITE: HQ  ]" + Environment.NewLine + "- Connected: True" + Environment.NewLine + "- Gateway: gw1"
                        + Environment.NewLine + "- Entitlements: web, ssh", details.output);

        var config = Run("get", "-c");
        Assert.Equal(0, config.exitCode);
        Assert.Contains("[  CURRENT CONFIG  ]" + Environment.NewLine + "- Profile: https://controller.example", config.output);

        var set = Run("set", "-o", "https://controller.example", "-l", "debug");
        // One of the two results has no Success flag, so the run exits with 78 even though the
        // other succeeded; both sections are printed.
        Assert.Equal(78, set.exitCode);
        Assert.Contains("[  SUCCESS  ]" + Environment.NewLine + "- Profile set", set.output);
        Assert.Contains("[  FAILURE  ]" + Environment.NewLine + "- Log level refused", set.output);
        Assert.Equal(("https://controller.example", "debug"), (_service.Received.ProfileLink, _service.Received.LogLevel));

        var reset = Run("reset", "-c");
        Assert.Equal(0, reset.exitCode);
        Assert.Contains("[  SUCCESS  ]" + Environment.NewLine + "- Operation completed successfully.", reset.output);

        var reload = Run("reset", "-s");
        Assert.Equal(78, reload.exitCode);
        // The error and the message of a failed GenericContract are each printed as their own
        // line.
        Assert.Contains("- Operation failed. Not running" + Environment.NewLine + "- Try again", reload.output);
    }

    [Fact]
    public void JsonPrintsTheRawContract()
    {
        var (exitCode, output, _) = Run("get", "-s", "-j");

        Assert.Equal(0, exitCode);
        Assert.Contains("\"Status\": \"Connected\"", output);
    }

    [Fact]
    public void FailuresExitWithMinusOne()
    {
        var set = Run("set");
        // Set without options is refused before any call: exit -1, nothing on standard output, and
        // Received stays null.
        Assert.Equal((-1, ""), (set.exitCode, set.output));
        Assert.Null(_service.Received);

        _service.FailConfig = true;
        var failed = Run("get", "-c");
        Assert.Equal(-1, failed.exitCode);
        // The exception thrown by get-config reaches the client as a JSON-RPC error, which is
        // written to standard error with this prefix.
        Assert.StartsWith("Error occurred while processing the request: ", failed.error);

        var noFlag = Run("get");
        Assert.Equal(-1, noFlag.exitCode);
        // Get without a flag picks no request and is reported on standard error.
        Assert.Contains("Invalid command received.", noFlag.error);
    }

    /// <summary>
    /// Each method is bound to the JSON-RPC name the client calls; single-object deserialization
    /// binds the caller's one argument object to the contract parameter.
    /// </summary>
    private class FakeService
    {
        public List<string> Errors { get; set; } = [];
        public bool FailConfig { get; set; }
        public ConfigurationContract Received { get; private set; }

        [JsonRpcMethod("get-status", UseSingleObjectParameterDeserialization = true)]
        public StatusResponseContract GetStatus(StatusContract contract) => new()
        {
            Status = "Connected",
            Errors = Errors,
            SiteDetails = contract.ShowDetails ? [new SiteDetails { Name = "HQ", Connected = true, Gateway = "gw1", Entitlements = ["web", "ssh"] }] : null
        };

        [JsonRpcMethod("get-config")]
        public StoredConfigurationContract GetConfig() => FailConfig
            ? throw new InvalidOperationException("No configuration")
            : new StoredConfigurationContract { Configs = [new InformationContract { Response = "Profile: https://controller.example" }] };

        [JsonRpcMethod("send-config", UseSingleObjectParameterDeserialization = true)]
        public ConfigurationResponseContract SendConfig(ConfigurationContract contract)
        {
            Received = contract;
            return new ConfigurationResponseContract
            {
                Results = [new ResultContract { Success = true, Response = "Profile set" }, new ResultContract { Response = "Log level refused" }]
            };
        }

        [JsonRpcMethod("remove-config")]
        public GenericContract RemoveConfig() => new() { Success = true };

        [JsonRpcMethod("request-reload")]
        public GenericContract RequestReload() => new() { Error = "Not running", Message = "Try again" };
    }
}
