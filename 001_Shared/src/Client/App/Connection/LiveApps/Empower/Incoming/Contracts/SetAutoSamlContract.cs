namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// Whether the browser sign-in starts on its own.
/// </summary>
public class SetAutoSamlContract
{
    public bool AutoSaml { get; set; }
}
