/*
 * Defines the reset verb, with switches to clear the stored configuration or make the service
 * reload, plus help examples that extend the shared ones. If both switches are set, Configurator
 * acts on the configuration switch only.
 */
using CommandLine;
using CommandLine.Text;
using System.Collections.Generic;
using System.Linq;

namespace Stratus.WindowsClient.Configurator.Options;

[Verb("reset", HelpText = "Reset options for service.")]
public class ResetOptions : SharedOptions
{
    [Usage]
    public static IEnumerable<Example> Examples =>
            SharedOptions.Examples
                         .Concat(new List<Example>
                                 {
                                     new("Reset the configuration used for service", new ResetOptions {
                                                                                                    Configuration = true
                                                                                                }),
                                     new("Reload the service", new ResetOptions {
                                                                                    Service = true
                                                                                }),
                                 });

    [Option('c', "config",
            Required = false,
            HelpText = "Reset current configuration for service")]
    public bool Configuration { get; set; }

    /// <summary>
    /// Maps to the request-reload call, which is not sent when --config is also given.
    /// </summary>
    [Option('s', "service",
            Required = false,
            HelpText = "Reset service to make it reload configuration, reconnect etc.")]
    public virtual bool Service { get; set; }
}
