/*
 * Supplies the sentences for CommandLineParser's help and error output. Every sentence is taken
 * from the builder returned by SentenceBuilder.Create, except the usage heading, which is replaced
 * with "EXAMPLES:". The other overrides only pass the default builder's functions through.
 */
using CommandLine;
using CommandLine.Text;

namespace WindowsShared.CommandLine;

/// <summary>
/// The library's English sentences, except that the usage section is headed "EXAMPLES:".
/// </summary>
public class WindowsSentenceBuilder : SentenceBuilder
{
    private readonly SentenceBuilder _default = Create();

    public override Func<string> RequiredWord => _default.RequiredWord;
    public override Func<string> OptionGroupWord => _default.OptionGroupWord;
    public override Func<string> ErrorsHeadingText => _default.ErrorsHeadingText;
    public override Func<string> UsageHeadingText => () => "EXAMPLES:";
    public override Func<bool, string> HelpCommandText => _default.HelpCommandText;
    public override Func<bool, string> VersionCommandText => _default.VersionCommandText;
    public override Func<Error, string> FormatError => _default.FormatError;
    public override Func<IEnumerable<MutuallyExclusiveSetError>, string> FormatMutuallyExclusiveSetErrors =>
        _default.FormatMutuallyExclusiveSetErrors;
}
