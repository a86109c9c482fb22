using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Opens the app shortcut the user picked; one that cannot be opened is told to the session.
/// </summary>
public class AppTriggeredContractLogic(AppTriggeredContract contract) : IncomingContractLogic<AppTriggeredContract>(contract)
{
    public override object Execute(EmpowerIncomingContractLogic context)
    {
        var shortcut = context.StatusProvider.AppShortcutStore.Shortcuts.Find(candidate => candidate.Id == Contract.Id);
        if (shortcut == null)
        {
            Log.Warn($"No app shortcut '{Contract.Id}'.");
            return null;
        }

        var opened = context.ShortcutHandler.HandleUrl(shortcut.Url);
        context.StatusProvider.ActionCenter?.AppShortcutLaunched(shortcut.Url, shortcut.Name, opened);
        return null;
    }
}
