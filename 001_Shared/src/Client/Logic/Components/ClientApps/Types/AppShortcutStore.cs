namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The app shortcuts of a session that the UI shows.
/// </summary>
public class AppShortcutStore
{
}
