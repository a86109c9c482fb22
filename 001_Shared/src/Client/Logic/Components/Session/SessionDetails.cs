using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// What the UI shows about a session: who is signed in until when, the sites, and whether the
/// session is suspended.
/// </summary>
public class SessionDetails
{
    public string Username { get; set; }
    public DateTime? ClaimsTokenExpiration { get; set; }
    public bool ClaimsTokenExpired { get; set; }
    public List<Site> Sites { get; set; } = new();
    public bool Suspended { get; set; }
    public bool SuspendedByPolicy { get; set; }
    public bool PortalBannerShown { get; set; }
}
