/*
 * Builds the console view of a status reply. A Raw Status section always comes first, followed by
 * Errors, one section per reported site, and Extra Information. Null or empty lists produce no
 * section, which matters because Configurator treats an Errors section with items as a failure
 * exit code. Both the plain status and the details request use this printer, and site sections
 * appear only when the reply carries SiteDetails.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using System.Collections.Generic;
using System.Linq;

namespace Stratus.WindowsClient.Configurator.Print;

internal static class StatusContractPrint
{
    public static ConsoleOutput GetOutput(StatusResponseContract? responseContract)
    {
        Log.Debug($"Contract: {responseContract}");
        // Status keeps the default Raw mode, so the status text prints without a bullet.
        var sections = new List<ConsoleOutputSection> { ConnectionStatusSection(responseContract.Status) };

        if (responseContract.Errors is { Count: > 0 })
        {
            sections.Add(BulletListSection("Errors", responseContract.Errors));
        }

        if (responseContract.SiteDetails is not null)
        {
            // Site sections keep the order in which the reply lists them.
            sections.AddRange(responseContract.SiteDetails.Select(siteDetail =>
                SiteDetailsSection(siteDetail)));
        }

        if (responseContract.ExtraInformation is { Count: > 0 })
        {
            sections.Add(BulletListSection("Extra Information", responseContract.ExtraInformation));
        }

        return new ConsoleOutput { Sections = sections };
    }

    private static ConsoleOutputSection ConnectionStatusSection(string status)
    {
        return new ConsoleOutputSection { Name = "Status", Items = [status] };
    }

    private static ConsoleOutputSection BulletListSection(string name, List<string> items)
    {
        return new ConsoleOutputSection
        {
            PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
            Name = name,
            Items = items
        };
    }

    /// <summary>
    /// For example, site "A", connected true, gateway "gw1" and entitlements ["x","y"] print under
    /// "[  SITE: A  ]" as "Connected: True", "Gateway: gw1" and "Entitlements: x, y". Null
    /// entitlements leave nothing after the colon.
    /// </summary>
    private static ConsoleOutputSection SiteDetailsSection(SiteDetails site)
    {
        return new ConsoleOutputSection
        {
            PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
            Name = $"Site: {site.Name}",
            Items =
            [
                $"Connected: {site.Connected}",
                $"Gateway: {site.Gateway}",
                $"Entitlements: {string.Join(", ", site.Entitlements ?? new List<string>())}"
            ]
        };
    }
}
