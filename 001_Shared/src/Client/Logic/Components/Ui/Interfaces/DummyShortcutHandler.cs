namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// For a client with no user to open links: none is opened.
/// </summary>
public class DummyShortcutHandler : IShortcutHandler
{
    public event WeblinkActivatedDelegate WeblinkActivated
    {
        add { }
        remove { }
    }

    public bool HandleUrl(string url) => false;
}
