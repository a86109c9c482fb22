namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A device script the Controller wants run, named with its file and SHA-256 checksum (hex).
/// </summary>
public class DeviceScriptChecksumContract
{
    public string Name { get; set; }
    public string Filename { get; set; }
    public string ChecksumSha256 { get; set; }

    public override string ToString() => $"{Name} ({Filename})";
}
