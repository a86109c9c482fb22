/*
 * Runs the main program's command-line parser over sample arguments and checks which options type
 * each verb yields and what help text it writes. ParseMain lists the seven verb option types in a
 * fixed order. Parsed maps each type to the options object itself and an error to null, so
 * Assert.IsType shows which verb was chosen. The bad-verb test uses two types only and captures
 * the written help.
 */
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Options.Parser;
using WindowsShared.CommandLine;

namespace StratusWindowsClient.Tests;

public class CommandLineTests
{
    /// <summary>
    /// TextWriter.Null discards the help and errors that parsing writes, for tests that read only
    /// the result.
    /// </summary>
    private static WindowsParser<object> ParseMain(params string[] args) =>
        WindowsCommandLineParser.Parse<ProxyOptions, ConfiguratorOptions, HeadlessOptions, PlapOptions,
            PlapBackwardCompatibilityOptions, UtilityOptions, UpdaterOptions>(args, TextWriter.Null);

    private static object Parsed(WindowsParser<object> parser) =>
        parser.MapResult(o => (object)o, o => o, o => o, o => o, o => o, o => o, o => o, _ => null);

    [Fact]
    public void EachVerbGivesItsOptions()
    {
        var proxy = Assert.IsType<ProxyOptions>(Parsed(ParseMain("client", "-l", "debug", "-u", "pipe1", "-w")));
        Assert.Equal(("debug", "pipe1", true), (proxy.LogLevel, proxy.UiPipeArgs, proxy.Websocket));
        Assert.Equal("trace", Assert.IsType<HeadlessOptions>(Parsed(ParseMain("headless", "--loglevel", "trace"))).LogLevel);
        Assert.IsType<PlapOptions>(Parsed(ParseMain("plap")));
        // The dashed "--plap" form is accepted as a verb and yields the backward-compatibility
        // options, not PlapOptions.
        Assert.IsType<PlapBackwardCompatibilityOptions>(Parsed(ParseMain("--plap")));
        Assert.IsType<UpdaterOptions>(Parsed(ParseMain("updater")));
        var utility = Assert.IsType<UtilityOptions>(Parsed(ParseMain("utility", "-r", "rdp://host", "-c")));
        // Only -r and -c are given, so WaitForWindows keeps its default of false.
        Assert.Equal(("rdp://host", true, false), (utility.Rdp, utility.LogToConsole, utility.WaitForWindows));
    }

    [Fact]
    public void BadVerbIsNotParsedAndWritesHelp()
    {
        var output = new StringWriter();
        var parser = WindowsCommandLineParser.Parse<ProxyOptions, UtilityOptions>(["nosuchverb"], output);

        Assert.Equal(WindowsParsedResult.Error, parser.Result);
        // Only the last mapper handles the error case, so -1 proves that no verb mapper ran.
        Assert.Equal(-1, parser.MapResult(_ => 0, _ => 0, _ => 0, _ => 0, _ => 0, _ => 0, _ => 0, _ => -1));
        Assert.Contains("Verb 'nosuchverb' is not recognized.", output.ToString());
        Assert.Contains("Run as proxy client", output.ToString());
    }

    [Fact]
    public void NoVerbAndVersionAreToldApart()
    {
        Assert.Equal(WindowsParsedResult.NoVerb, ParseMain().Result);
        var version = ParseMain("--version");
        Assert.Equal(WindowsParsedResult.VersionRequested, version.Result);
        // Version output has a dotted number but no verb list, which tells it apart from the help
        // given when there is no verb.
        Assert.Matches(@"\d+\.\d+", version.Help);
        Assert.DoesNotContain("Run as proxy client", version.Help);
    }

    [Fact]
    public void HelpShowsExamplesAndDashedOptions()
    {
        var help = ParseMain("client", "--help").Help;

        Assert.Contains("EXAMPLES:", help);
        Assert.DoesNotContain("USAGE:", help);
        Assert.Contains("-l, --loglevel", help);
        Assert.Contains("  --help", help);
    }
}
