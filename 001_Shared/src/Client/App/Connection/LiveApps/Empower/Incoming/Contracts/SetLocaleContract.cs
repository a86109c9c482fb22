namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The language the UI shows, as a locale name.
/// </summary>
public class SetLocaleContract
{
    public string Locale { get; set; }
}
