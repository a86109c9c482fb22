namespace Shared.Client.Logic.Components.Ui;

public static class ConnectionStatusExtensions
{
    /// <summary>
    /// True while no user is signed in: idle, or still connecting.
    /// </summary>
    public static bool IsDisconnected(this ConnectionStatus status) => status is ConnectionStatus.Idle or ConnectionStatus.Connecting;

    public static bool IsLoggedIn(this ConnectionStatus status) => !status.IsDisconnected();
}
