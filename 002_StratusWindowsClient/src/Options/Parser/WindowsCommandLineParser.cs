/*
 * Parses the client's arguments against up to seven verb types and wraps the outcome in a
 * WindowsParser: a status, the generated help text, the output writer and the verb types. The
 * Parse overloads only turn type parameters into a Type array for ParseArguments. ParseGeneric
 * maps the first parse error to a WindowsParsedResult, and CreateHelp builds help with
 * WindowsSentenceBuilder headings, then rewrites the text in a fixed order: heading replacement,
 * NewLineFix with its examples indent, then HelpDashesFix.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Options.Parser;

public static class WindowsCommandLineParser
{
    private const int MaxDisplayWidth = 200;
    
    private const string ExamplePostSuffix = "";
    
    private static readonly CommandLine.Parser 
        Parser = new(settings => settings.HelpWriter = null); // No need to help writer automatically, we use NotParsed instead
    
    public static WindowsParser<object> Parse<T1>(IEnumerable<string> args, TextWriter output)
    {
        return ParseArguments(args, output, typeof(T1));
    }

    public static WindowsParser<object> Parse<T1, T2>(IEnumerable<string> args, TextWriter output)
    {
        return ParseArguments(args, output, typeof(T1), typeof(T2));
    }
    
    public static WindowsParser<object> Parse<T1, T2, T3>(IEnumerable<string> args, TextWriter output)
    {
        return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3));
    }
    
    public static WindowsParser<object> Parse<T1, T2, T3, T4>(IEnumerable<string> args, TextWriter output)
    {
        return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3), typeof(T4));
    }
    
    public static WindowsParser<object> Parse<T1, T2, T3, T4, T5>(IEnumerable<string> args, TextWriter output)
    {
        return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5));
    }
    
    public static WindowsParser<object> Parse<T1, T2, T3, T4, T5, T6>(IEnumerable<string> args, TextWriter output)
    {
        return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6));
    }
    
    public static WindowsParser<object> Parse<T1, T2, T3, T4, T5, T6, T7>(IEnumerable<string> args, TextWriter output)
    {
        return ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7));
    }
    
    private static WindowsParser<object> ParseArguments(IEnumerable<string> args, TextWriter output, params Type[] types)
    {
        ParserResult<object> parseArguments = Parser.ParseArguments(args, types);
        return ParseGeneric(parseArguments, output, types);
    }
    
    private static WindowsParser<T> ParseGeneric<T>(ParserResult<T> parsed, TextWriter output, Type[] verbTypes)
    {
        // Stays Success unless WithNotParsed runs its callback, which happens only when parsing
        // failed. Only the first error decides the status; for example, a missing verb gives
        // NoVerb even if other errors follow.
        var result = WindowsParsedResult.Success;
        parsed.WithNotParsed(errors =>
        {
            var firstError = errors.First();
            switch (firstError?.Tag)
            {
                case ErrorType.NoVerbSelectedError:
                    result = WindowsParsedResult.NoVerb;
                    break;
                case ErrorType.VersionRequestedError:
                    result = WindowsParsedResult.VersionRequested;
                    break;
                default:
                    result = WindowsParsedResult.Error;
                    break;
            }
        });
        // Help text is built for every result, success included, and handed to the WindowsParser
        // together with the writer, which this class itself never writes to.
        return new WindowsParser<T>(result, parsed, CreateHelp(parsed, result), output, verbTypes);
    }


    [return: NotNull]
    private static string CreateHelp<T>(ParserResult<T> parsed, WindowsParsedResult res)
    {
        var defaultBuilder = SentenceBuilder.Create();
        var windowsBuilder = new WindowsSentenceBuilder();
        var helpText = HelpText.AutoBuild(parsed,
            current => HelpText.DefaultParsingErrorsHandler(
                parsed,
                new HelpText(windowsBuilder)
                {
                    Copyright = current.Copyright,
                    Heading = current.Heading,
                    AdditionalNewLineAfterOption = current.AdditionalNewLineAfterOption,
                    AddDashesToOption = current.AddDashesToOption,
                    MaximumDisplayWidth = MaxDisplayWidth,
                    AddEnumValuesToHelpText = current.AddEnumValuesToHelpText
                }
            ),
            example => new Example(example.HelpText ?? "", example.Sample),
            verbsIndex: true,
            MaxDisplayWidth);
        switch (res)
        {
            // A version request needs only the heading line, so none of the help rewriting below
            // runs.
            case WindowsParsedResult.VersionRequested:
                return helpText.Heading;
        }
        // Swaps the library's default usage heading for the WindowsSentenceBuilder one before the
        // fixes, which then match on fixed heading strings.
        var usageString = helpText.ToString()!.Replace(defaultBuilder.UsageHeadingText(), windowsBuilder.UsageHeadingText());
        return HelpDashesFix(NewLineFix(usageString, windowsBuilder));
    }
    
    /// <summary>
    /// Each replacement prefixes a heading with a line break, which leaves a blank line before the
    /// section; the examples block is then indented.
    /// </summary>
    private static string NewLineFix(string helpString, SentenceBuilder newBuilder)
    {
        // The usage heading of WindowsSentenceBuilder is "EXAMPLES:", so ExamplesIndentFix still
        // finds the examples block after these replacements.
        helpString = helpString.Replace("ERROR(S):", Environment.NewLine + newBuilder.ErrorsHeadingText());
        helpString = helpString.Replace("USAGE:", Environment.NewLine + newBuilder.UsageHeadingText());
        // For new we also don't want to introduce localization for "EXAMPLES:"
        helpString = helpString.Replace("EXAMPLES:", Environment.NewLine + newBuilder.UsageHeadingText());
        helpString = ExamplesIndentFix(helpString, "EXAMPLES:");

        return helpString;
    }

    private static string ExamplesIndentFix(string helpString, string exampleStartString)
    {
        // Only the first occurrence is handled. The block runs from just after the heading to the
        // first blank line, and nothing changes if either the heading or the blank line is
        // missing.
        var examplesIndex = helpString.IndexOf(exampleStartString, StringComparison.Ordinal);
        if (examplesIndex == -1)
        {
            return helpString;
        }

        var examplesTextEndIndex = examplesIndex + exampleStartString.Length;
        var substring = helpString.Substring(examplesTextEndIndex);
        var examplesTextLength = substring.IndexOf(Environment.NewLine + Environment.NewLine, StringComparison.Ordinal);
        
        if (examplesTextLength == -1)
        {
            return helpString;
        }

        var exampleString = helpString.Substring(examplesTextEndIndex, examplesTextLength);
        // Each line that follows a line ending in a colon is shifted right by two spaces. For
        // example, a description line "Use debug log level:" keeps its place, while the command
        // line below it is indented under it.
        var indentedExampleString = exampleString.Replace(":" + Environment.NewLine, ":" + Environment.NewLine + "  ");
        
        helpString = helpString.Remove(examplesTextEndIndex, examplesTextLength);
        helpString = helpString.Insert(examplesTextEndIndex, indentedExampleString);
        
        return helpString;
    }

    private static string HelpDashesFix(string helpString)
    {
        // When an option appears as "  l, loglevel", dashes are added to make "-l, --loglevel";
        // options with only a long name then get "--" and a trailing space to keep columns aligned.
        var match = Regex.Match(helpString, "\n  ([a-z]), ([a-z]*)");
        // Short options appear as "  l, loglevel". The dashed form "  -l, --loglevel" is three
        // characters wider, and long-only names such as help get "--" plus one space, also three,
        // so descriptions stay in one column.
        if (match.Success)
        {
            helpString = Regex.Replace(helpString, "\n  ([a-z]), ([a-z]*)", "\n  -$1, --$2");
            // Options with only a long name, help and version among them.
            helpString = Regex.Replace(helpString, "\n  ([a-z]{2,})(?= )", "\n  --$1 ");
        }
        else
        {
            // With no short option, as in the verb list, help and version each give up their two
            // trailing spaces to the added dashes, so the line length stays the same.
            helpString = Regex.Replace(helpString, "\n  (help)  ", "\n  --$1");
            helpString = Regex.Replace(helpString, "\n  (version)  ", "\n  --$1");
        }

        return helpString;
    }
}
