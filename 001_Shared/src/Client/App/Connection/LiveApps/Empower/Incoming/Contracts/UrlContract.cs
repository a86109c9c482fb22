namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// A profile link or Controller address, and whether to sign in once its profile is set up.
/// </summary>
public class UrlContract
{
    public string Url { get; set; }
    public bool AutoLogin { get; set; }
}
