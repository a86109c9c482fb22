/*
 * Turns the service's reply to a set request into console sections. Results flagged Success go to
 * a Success section and the rest go to a Failure section, in that order. Each section lists the
 * results' Response text as bullets.
 */
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using System.Collections.Generic;
using System.Linq;

namespace Stratus.WindowsClient.Configurator.Print;

internal static class ConfigurationContractPrint
{
    public static ConsoleOutput GetOutput(ConfigurationResponseContract? contract)
    {
        Log.Debug($"Contract: {contract}");
        var sections = new List<ConsoleOutputSection>();
        // Order is kept within each section: results [ok A, fail B, ok C] give Success [A, C]
        // followed by Failure [B].
        var successes = contract.Results
                                .FindAll(resultContract => resultContract.Success)
                                .Select(resultContract => resultContract.Response)
                                .ToList();

        if (successes.Count > 0)
        {
            sections.Add(SuccessSection(successes));
        }

        var failures = contract.Results
                               .FindAll(resultContract => !resultContract.Success)
                               .Select(resultContract => resultContract.Response)
                               .ToList();

        if (failures.Count > 0)
        {
            sections.Add(FailureSection(failures));
        }

        // An empty result list still yields a Failure section, so Configurator returns 78 rather
        // than success when the service reports no results.
        if (successes.Count + failures.Count == 0)
        {
            Log.Info("No valid configuration option provided.");
            sections.Add(FailureSection(["No valid configuration option provided."]));
        }

        return new ConsoleOutput { Sections = sections };
    }

    /// <summary>
    /// Configurator.ProcessCommand matches these section names, so renaming Success or Failure
    /// changes the exit code.
    /// </summary>
    private static ConsoleOutputSection SuccessSection(List<string> successes)
    {
        return new ConsoleOutputSection { PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets, Name = "Success", Items = successes };
    }

    private static ConsoleOutputSection FailureSection(List<string> failures)
    {
        return new ConsoleOutputSection { PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets, Name = "Failure", Items = failures };
    }
}
