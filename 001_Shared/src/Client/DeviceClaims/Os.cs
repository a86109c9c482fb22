namespace Shared.Client.DeviceClaims;

/// <summary>
/// The operating system of the device, sent to the Controller as the "os" claim.
/// </summary>
public class Os(string name, string version, string family, string type, string architecture, string machineName)
{
    public string Name { get; } = name;
    public string Version { get; } = version;
    public string Family { get; } = family;
    public string Type { get; } = type;
    public string Architecture { get; } = architecture;
    public string MachineName { get; } = machineName;

    public override string ToString() => $"{Name} {Version}";
}
