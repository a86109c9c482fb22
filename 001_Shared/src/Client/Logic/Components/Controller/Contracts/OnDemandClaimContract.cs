namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A claim that the Controller asks the device to check (file, process, service, registry).
/// </summary>
public class OnDemandClaimContract
{
    public string ClaimName { get; set; }
    public string Command { get; set; }
    public Dictionary<string, string> Parameters { get; set; } = new();

    public override string ToString() => $"{ClaimName}: {Command}";
}
