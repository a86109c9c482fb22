/*
 * Base command-line options shared by the configurator verbs: a configurator log level and a JSON
 * output switch. Its Examples list is empty, and SharedSetOptions appends its own examples to it
 * for the help text.
 */
using CommandLine;
using CommandLine.Text;
using System.Collections.Generic;

namespace Stratus.WindowsClient.Configurator.Options
{
    public class SharedOptions
    {
        [Usage]
        protected static IEnumerable<Example> Examples => new List<Example>();

        [Option("configuratorloglevel", Required = false, Default = null,
            HelpText = "Specify configurator loglevel (\"info\", \"debug\", \"trace\")")]
        public string ConfiguratorLogLevel { get; set; }

        [Option('j', "json", Required = false, Default = false, HelpText = "Information returned is in JSON format and no 'Press any key to continue' prompt.")]
        public bool Json { get; set; }
    }
}
