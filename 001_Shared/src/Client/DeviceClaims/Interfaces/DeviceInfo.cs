namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// How the device introduces itself to the Controller.
/// </summary>
public class DeviceInfo
{
    public string DeviceId { get; set; }
    public string MachineName { get; set; }
    public string Platform { get; set; }
}
