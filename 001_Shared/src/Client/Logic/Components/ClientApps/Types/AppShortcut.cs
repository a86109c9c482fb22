namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// An app the user may open: a link (https, rdp, ssh, smb, …) on a site.
/// </summary>
public class AppShortcut
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Url { get; set; }
    public string SiteName { get; set; }
}
