using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Tokens;

/// <summary>
/// One entitlement: the apps it offers and the policies that grant it.
/// </summary>
public class Entitlement
{
    public string Name { get; set; }
    public List<string> PolicyNames { get; set; } = new();
    public List<AppShortcut> AppShortcuts { get; set; } = new();
}
