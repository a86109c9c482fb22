namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The status of every deployed site, by site name.
/// </summary>
public class Sites
{
    public Sites()
    {
    }

    public Sites(Dictionary<string, SiteStatus> statuses)
    {
        Statuses = statuses;
    }

    public Dictionary<string, SiteStatus> Statuses { get; } = new();
}
