namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The applications a gateway's app update lists, by key.
/// </summary>
public class AppsContract
{
    public Dictionary<string, AppContract> Apps { get; set; }
}
