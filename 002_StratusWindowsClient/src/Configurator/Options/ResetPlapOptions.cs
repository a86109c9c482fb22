/*
 * Defines the "reset" verb for the Plap service and overrides the inherited Service flag only to
 * give it Plap-specific option attributes.
 */
using CommandLine;

namespace Stratus.WindowsClient.Configurator.Options
{
    [Verb("reset", HelpText = "Reset options for service.")]
    public class ResetPlapOptions : ResetOptions
    {
        [Option('s', "service", Required = false, Default = null,
            HelpText =
                "Reset service to make it reload configuration. This will break the connection to the Collective and requires the user to log in again.")]
        public override bool Service { get; set; }
    }
} 
