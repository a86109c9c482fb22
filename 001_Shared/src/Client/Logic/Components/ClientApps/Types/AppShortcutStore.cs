namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The app shortcuts of a session that the UI shows.
/// </summary>
public class AppShortcutStore
{
    private readonly object _lock = new();
    private List<AppShortcut> _shortcuts = new();

    /// <summary>
    /// Raised once the shortcuts were replaced.
    /// </summary>
    public event Action OnReplaced;

    public List<AppShortcut> Shortcuts
    {
        get
        {
            lock (_lock)
            {
                return new List<AppShortcut>(_shortcuts);
            }
        }
    }

    public void Replace(IEnumerable<AppShortcut> shortcuts)
    {
        lock (_lock)
        {
            _shortcuts = shortcuts.ToList();
        }

        OnReplaced?.Invoke();
    }
}
