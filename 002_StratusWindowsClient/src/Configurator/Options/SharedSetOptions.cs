/*
 * Adds log level and profile link options to the shared ones and supplies help examples for them.
 */
using CommandLine;
using CommandLine.Text;
using System.Collections.Generic;
using System.Linq;

namespace Stratus.WindowsClient.Configurator.Options
{
    public class SharedSetOptions : SharedOptions
    {
        [Usage]
        protected static new IEnumerable<Example> Examples
        {
            // The new Examples property hides the base property. It appends two examples to the
            // base's empty list, so the usage help lists exactly those two.
            get => SharedOptions.Examples.Concat(new List<Example> {
                new Example("Set client debug log level", new SharedSetOptions { LogLevel = "debug" }),
                new Example("Set profile link", new SharedSetOptions { Profile = "https://controllerurl.com" })
            });
        }

        [Option('l', "loglevel", Required = false, Default = null,
            HelpText = "Specify loglevel (\"info\", \"debug\", \"trace\")")]
        public string LogLevel { get; set; }

        [Option('o', "profile", Required = false, Default = null,
            HelpText = "Set the profile link to use during sign-in.")]
        public string Profile { get; set; }
    }
}
