namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

/// <summary>
/// What a web client tells about the system it runs on.
/// </summary>
public class SetSystemInformationContract
{
    public string Locale { get; set; }
    public string Os { get; set; }
    public string DeviceId { get; set; }
    public BrowserInformation Browser { get; set; }
    public string Host { get; set; }
}
