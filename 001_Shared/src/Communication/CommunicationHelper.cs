namespace Shared.Communication;

public static class CommunicationHelper
{
    private const int DefaultTimeoutSeconds = 30;

    /// <summary>
    /// A token source that cancels after the given seconds: null means the default communication
    /// timeout, -1 never cancels.
    /// </summary>
    public static CancellationTokenSource GetTimeoutTokenSource(int? timeoutSeconds = null)
    {
        var seconds = timeoutSeconds ?? DefaultTimeoutSeconds;
        return seconds == -1 ? new CancellationTokenSource() : new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
    }
}
