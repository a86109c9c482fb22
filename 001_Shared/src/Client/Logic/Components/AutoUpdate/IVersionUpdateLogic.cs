using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Downloads a new client version when the Controller names one, and starts installing it.
/// </summary>
public interface IVersionUpdateLogic
{
    event UpdateStateChangedDelegate UpdateStateChanged;

    bool TriggerVersionUpdate(string url, bool forceUpdate);

    bool HasPendingVersionUpdate();

    bool StartUpdating(out ErrorMessage errorMessage);
}
