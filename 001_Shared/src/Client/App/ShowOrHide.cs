namespace Shared.Client.App;

/// <summary>
/// Whether the Controller's policy shows a part of the UI.
/// </summary>
public enum ShowOrHide
{
    Show,
    Hide
}
