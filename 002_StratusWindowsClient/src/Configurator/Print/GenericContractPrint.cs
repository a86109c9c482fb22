/*
 * Renders a success-or-failure reply as one bulleted section named Success or Failure. Its first
 * item is a fixed outcome sentence, with the service's Error text appended on failure, and the
 * reply's Message is an optional second item.
 */
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using System.Collections.Generic;

namespace Stratus.WindowsClient.Configurator.Print;

internal static class GenericContractPrint
{
    public static ConsoleOutput GetOutput(GenericContract? contract)
    {
        Log.Debug($"Contract: {contract}");
        string mainMessage = contract.Success ? "Operation completed successfully." : $"Operation failed. {contract.Error}";

        var items = new List<string> { mainMessage };

        // A null or empty message is dropped rather than printed as a blank bullet.
        if (!string.IsNullOrEmpty(contract.Message))
        {
            items.Add(contract.Message);
        }

        return new ConsoleOutput
        {
            Sections = [
                new ConsoleOutputSection
                {
                    PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                    Name = contract.Success ? "Success" : "Failure",
                    Items = items
                }
            ]
        };
    }
}
