using CommandLine;

namespace WindowsShared.CommandLine;

/// <summary>
/// The outcome of parsing a command line: the library's result, how it ended and the help text to
/// show when it did not parse.
/// </summary>
public class WindowsParser<T>
{
    private readonly TextWriter _output;
    private readonly Type[] _verbTypes;

    /// <summary>
    /// The verb types are those handed to the parser, in their order; a parsed result does not
    /// carry them itself.
    /// </summary>
    public WindowsParser(WindowsParsedResult result, ParserResult<T> parsed, string help, TextWriter output, Type[] verbTypes)
    {
        _verbTypes = verbTypes;
        Result = result;
        InnerParsed = parsed;
        Help = help;
        _output = output;
    }

    public WindowsParsedResult Result { get; }

    public ParserResult<T> InnerParsed { get; }

    public string Help { get; }

    /// <summary>
    /// Calls the function of the verb that was parsed, in the order the verb types were given to
    /// the parser; when nothing was parsed, writes the help text and calls notParsed.
    /// </summary>
    public TResult MapResult<TResult>(Func<dynamic, TResult> parsed1, Func<dynamic, TResult> parsed2, Func<dynamic, TResult> parsed3,
                                      Func<IEnumerable<Error>, TResult> notParsed)
    {
        return Map(notParsed, parsed1, parsed2, parsed3);
    }

    public TResult MapResult<TResult>(Func<dynamic, TResult> parsed1, Func<dynamic, TResult> parsed2, Func<dynamic, TResult> parsed3,
                                      Func<dynamic, TResult> parsed4, Func<dynamic, TResult> parsed5, Func<dynamic, TResult> parsed6,
                                      Func<dynamic, TResult> parsed7, Func<IEnumerable<Error>, TResult> notParsed)
    {
        return Map(notParsed, parsed1, parsed2, parsed3, parsed4, parsed5, parsed6, parsed7);
    }

    private TResult Map<TResult>(Func<IEnumerable<Error>, TResult> notParsed, params Func<dynamic, TResult>[] parsed)
    {
        if (InnerParsed is Parsed<T> success)
        {
            var index = Array.IndexOf(_verbTypes, InnerParsed.TypeInfo.Current);
            return parsed[index](success.Value);
        }

        _output?.WriteLine(Help);
        return notParsed(((NotParsed<T>)InnerParsed).Errors);
    }
}
