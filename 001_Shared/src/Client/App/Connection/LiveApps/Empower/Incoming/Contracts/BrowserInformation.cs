namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// The browser a web client runs in, as it describes itself.
/// </summary>
public class BrowserInformation
{
    public string Name { get; set; }
    public string Version { get; set; }
    public string Engine { get; set; }
    public string TimeZone { get; set; }
    public string DeviceType { get; set; }
    public string CpuArch { get; set; }
    public bool IsJavaEnabled { get; set; }
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    public string[] Plugins { get; set; }
}
