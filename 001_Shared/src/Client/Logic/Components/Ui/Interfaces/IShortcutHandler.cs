namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Opens the app shortcuts and links the user launches.
/// </summary>
public interface IShortcutHandler
{
    /// <summary>
    /// Raised with a link for the UI to open.
    /// </summary>
    event WeblinkActivatedDelegate WeblinkActivated;

    /// <summary>
    /// False when the link was not opened.
    /// </summary>
    bool HandleUrl(string url);
}
