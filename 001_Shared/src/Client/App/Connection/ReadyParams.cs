namespace Shared.Client.App.Connection;

/// <summary>
/// What the UI says when it is ready: whether to sign in on its own, and the settings it stored
/// for a web client.
/// </summary>
public class ReadyParams
{
    public bool AutoLogin { get; set; }
    public string StoredSettingsBlob { get; set; }
}
