/*
 * Writes a ConsoleOutput to standard output. Each section becomes an upper-cased bracketed heading
 * followed by its items, either prefixed with "- " in Bullets mode or printed unchanged in Raw
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stratus.WindowsClient.Configurator.Print;

internal static class ContractPrinter
{
    public static void Print(ConsoleOutput consoleOutput)
    {
        PrintHeadingMargin();
        // Last() throws on an empty list, so callers must supply at least one section.
        ConsoleOutputSection consoleOutputSectionLast = consoleOutput.Sections.Last();

        foreach (ConsoleOutputSection item in consoleOutput.Sections)
        {
            PrintHeading(item.Name);
            PrintSections(item.Items, item.PrintMode);
            // A blank line comes before the first heading and between sections, but none follows
            // the last one.
            if (item != consoleOutputSectionLast)
            {
                PrintHeadingMargin();
            }
        }
    }

    private static void PrintHeading(string name)
    {
        // For example, "Site: A" prints as "[  SITE: A  ]".
        PrintLine($"[  {name.ToUpper()}  ]");
    }

    private static void PrintSections(IEnumerable<string> sectionItems, ConsoleOutputSection.SectionPrintMode printMode)
    {
        foreach (string line in sectionItems)
        {
            PrintBullet(line, printMode);
        }
    }

    private static void PrintBullet(string line, ConsoleOutputSection.SectionPrintMode printMode)
    {
        switch (printMode)
        {
            case ConsoleOutputSection.SectionPrintMode.Bullets:
                PrintLine($"- {line}");
                break;
            case ConsoleOutputSection.SectionPrintMode.Raw:
            default:
                PrintLine($"{line}");
                break;
        }
    }

    private static void PrintHeadingMargin()
    {
        PrintLine("");
    }

    private static void PrintLine(string output)
    {
        Console.WriteLine($"{output}");
    }
}
