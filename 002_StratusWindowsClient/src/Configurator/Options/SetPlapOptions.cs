/*
 * Defines the "set" verb, adding nothing to SharedSetOptions.
 */
using CommandLine;

namespace Stratus.WindowsClient.Configurator.Options
{
    [Verb("set", HelpText = "Set configuration options for service.")]
    public class SetPlapOptions : SharedSetOptions
    {
    }
}
