namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// The outcome of one control channel request, polled from the logic thread.
/// </summary>
public interface IControlChannelRequestHandler
{
    /// <summary>
    /// True once the request has ended, with a result or an error.
    /// </summary>
    bool ResultCollected();

    /// <summary>
    /// The gateway's answer; throws the error the request ended with.
    /// </summary>
    bool GetResult();
}
