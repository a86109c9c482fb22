using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// Takes what a gateway asks of the user (remedies) to the user, and what the gateway tells the
/// session.
/// </summary>
public interface IRemedyConsumer
{
    void HandleDisplayMessage(RemedyDisplayMessage remedy);

    void HandleOtp(RemedyOtp remedy);

    void HandleEnterPassword(RemedyEnterPassword remedy);

    void HandleReason(RemedyReason remedy);

    void HandleSessionRemoved(SessionRemoved sessionRemoved);

    /// <summary>
    /// Sends the saved log package to the Controller, as a gateway asked.
    /// </summary>
    void HandleSendLogs(string id, string hostname, string zipPath);
}
