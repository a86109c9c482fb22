using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// For clients that are not updated by themselves: no update is ever downloaded or started.
/// </summary>
public class NullVersionUpdateLogic : IVersionUpdateLogic
{
    public event UpdateStateChangedDelegate UpdateStateChanged
    {
        add { }
        remove { }
    }

    public bool TriggerVersionUpdate(string url, bool forceUpdate) => false;

    public bool HasPendingVersionUpdate() => false;

    public bool StartUpdating(out ErrorMessage errorMessage)
    {
        errorMessage = null;
        return false;
    }
}
