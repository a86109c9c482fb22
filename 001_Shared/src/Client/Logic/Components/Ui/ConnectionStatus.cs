namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// Where a session stands; the default is Idle (not signed in).
/// </summary>
public enum ConnectionStatus
{
    Idle,
    Connecting,
    LoggedIn,
    ConnectionLost,
    Connected
}
