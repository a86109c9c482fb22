/*
 * Shows the stored settings as a single bulleted "Current Config" section, one item per entry's
 * Response text in reply order; an empty list prints the heading alone.
 */
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using System.Linq;

namespace Stratus.WindowsClient.Configurator.Print;

internal static class StoredConfigurationContractPrint
{
    public static ConsoleOutput GetOutput(StoredConfigurationContract? contract)
    {
        Log.Debug($"Contract: {contract}");
        return new ConsoleOutput
        {
            Sections =
            [
                new ConsoleOutputSection
                {
                    PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                    Name = "Current Config",
                    Items = contract.Configs
                                .Select(informationContract => informationContract.Response)
                                .ToList()
                }
            ]
        };
    }
}
