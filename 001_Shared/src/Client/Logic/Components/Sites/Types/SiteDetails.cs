namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// What the service reports of one site: whether it is connected, through which gateway, and
/// the entitlements it grants.
/// </summary>
public class SiteDetails
{
    public string Name { get; set; }
    public bool Connected { get; set; }
    public string Gateway { get; set; }
    public List<string> Entitlements { get; set; }
}
