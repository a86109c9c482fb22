/*
 * Printer-independent model of command output: an ordered list of named sections, each holding
 * text lines and a print mode that defaults to Raw.
 */
using System.Collections.Generic;

namespace Stratus.WindowsClient.Configurator.Print;

internal class ConsoleOutput
{
    public List<ConsoleOutputSection> Sections { get; set; } = null!;
}

internal class ConsoleOutputSection
{
    internal enum SectionPrintMode
    {
        Bullets,
        Raw
    }

    public string Name { get; set; } = null!;
    public List<string> Items { get; set; } = null!;
    public SectionPrintMode PrintMode { get; set; } = SectionPrintMode.Raw;
}
