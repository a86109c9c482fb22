namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Hands every link to the UI to open.
/// </summary>
public class AlwaysAcceptShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated;

    public bool HandleUrl(string url)
    {
        WeblinkActivated?.Invoke(url);
        return true;
    }
}
