using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// Receives what a gateway asks of the client over the control channel.
/// </summary>
public interface IControlChannelRemedyEvents
{
    void HandleDisplayMessage(RemedyDisplayMessage remedy);

    void HandleOtp(RemedyOtp remedy);

    void HandleEnterPassword(RemedyEnterPassword remedy);

    void HandleReason(RemedyReason remedy);

    void HandleTokenRenewal(TokenRenewal tokenRenewal);

    void HandleTokenRevocation(TokenRevocation tokenRevocation);

    void HandleSessionRemoved(SessionRemoved sessionRemoved);

    void HandleAppUpdate(AppsContract apps);

    /// <summary>
    /// Throws NotImplementedException where the client cannot collect logs.
    /// </summary>
    void HandleSendLogs(string id, string hostname);
}
