/*
 * Defines the get verb: three independent switches for status, stored configuration and site
 * details, plus usage examples appended to those of SharedOptions for the help screen. The parser
 * allows any combination, but Configurator acts only on the first switch that is set, in the order
 * status, config, details.
 */
using CommandLine;
using CommandLine.Text;
using System.Collections.Generic;
using System.Linq;

namespace Stratus.WindowsClient.Configurator.Options;

[Verb("get", HelpText = "Retrieve information about the running service.")]
public class GetOptions : SharedOptions
{
    /// <summary>
    /// The command-line library reads this [Usage] property when it renders help and turns each
    /// example object into a sample command line.
    /// </summary>
    [Usage]
    public static IEnumerable<Example> Examples =>
            SharedOptions.Examples
                         .Concat(new List<Example>
                         {
                             new("Get the current status ('connected', 'idle' etc.) for service", new GetOptions {
                                                                                                                       Status = true
                                                                                                                   }),
                             new("Get the current configuration used for service", new GetOptions {
                                                                                                       Configuration = true
                                                                                                   }),
                         });

    [Option('s', "status",
            Required = false,
            HelpText = "Display status information such as 'connected', errors etc.")]
    public bool Status { get; set; }

    [Option('c', "config",
            Required = false,
            HelpText = "Display the current configuration used for the service.")]
    public bool Configuration { get; set; }

    /// <summary>
    /// Details sends the same get-status request as Status but with ShowDetails set, so the reply
    /// can carry per-site sections.
    /// </summary>
    [Option('d', "details",
            Required = false,
            HelpText = "Display details about all sites, connected gateways and entitlements.")]
    public bool Details { get; set; }
}
