namespace Shared.Client.App;

/// <summary>
/// How long the client waits, in seconds: for a connection to a peer, and for a signed-in session
/// to connect its sites before it shows as connected anyway.
/// </summary>
public class TimeoutSettings
{
    public int ConnectionTimeout { get; set; } = 10;

    public int ConnectingStatusTimeout { get; set; } = 30;
}
