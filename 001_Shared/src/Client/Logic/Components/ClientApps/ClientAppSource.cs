using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// The apps one site's gateway reports, as they last came.
/// </summary>
public class ClientAppSource(string siteId)
{
    private readonly object _lock = new();
    private Dictionary<string, AppContract> _apps = new();

    public string SiteId { get; } = siteId;

    /// <summary>
    /// True when apps came since the last read.
    /// </summary>
    public bool Updated { get; private set; }

    public void UpdateApps(Dictionary<string, AppContract> apps)
    {
        lock (_lock)
        {
            _apps = apps ?? new Dictionary<string, AppContract>();
            Updated = true;
        }
    }

    public Dictionary<string, AppContract> ReadApps()
    {
        lock (_lock)
        {
            Updated = false;
            return new Dictionary<string, AppContract>(_apps);
        }
    }
}
