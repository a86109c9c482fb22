namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A downloaded device script.
/// </summary>
public class DeviceScriptFileContract
{
    public string Name { get; set; }
    public string Filename { get; set; }
    public byte[] File { get; set; }
}
