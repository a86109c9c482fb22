namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// A profile as the UI lists it; Id is what setProfile and removeProfile take.
/// </summary>
public class UiProfileContract
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string ControllerUrl { get; set; }
    public string IdentityProvider { get; set; }
}
