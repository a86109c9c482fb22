/*
 * Opens a JSON-RPC control channel to one site's gateway and routes the gateway's requests back
 * into the client. CreateControlChannelClient asks the communication factory for a text channel
 * keyed by the site id, wraps it in JSON-RPC with a service that calls back into this factory,
 * starts listening and keeps the resulting client until CleanUp disposes it. The Handle methods
 * are those callbacks: remedies go to the remedy consumer, token renewals and revocations to the
 * token provider, app lists to the site's app source, and log requests are saved to a package
 * before the consumer learns where it lies.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

/// <summary>
/// Opens the control channel to a site's gateway: JSON-RPC over the site's channel, whose requests
/// from the gateway go to the user (remedies), the token provider (renewal, revocation), the site's
/// apps and the log package.
/// </summary>
public class ControlChannelFactory(
    int apiVersion,
    string siteId,
    string gatewayName,
    string debugName,
    ITextMessageCommunicationFactory communicationFactory,
    IRemedyConsumer remedyConsumer,
    ISiteStatusProvider siteStatusProvider,
    ITokenProvider tokenProvider,
    ClientAppSource clientAppSource,
    LogPackageHandler logPackageHandler) : IControlChannelFactory, IControlChannelRemedyEvents
{
    /// <summary>
    /// The client last created; CleanUp disposes it and sets it to null, so a second CleanUp does
    /// nothing.
    /// </summary>
    private IControlChannelClient _client;

    public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
    {
        Log.Debug(debugName.CreateCallerLog($"Opening the control channel to '{gatewayName}'."));
        var channel = communicationFactory.Create(siteId);
        // The service is given this factory, so incoming gateway requests land on the Handle
        // methods below.
        var rpc = JsonRpcFactory.CreateJsonRpc(channel, debugName, new ControlChannelClientRpcService(this));
        // Listening starts here, before the client wrapper is built, so gateway requests are
        // dispatched while the caller does not yet hold the client.
        rpc.StartListening();
        _client = new ControlChannelClient(rpc, apiVersion, debugName);
        return _client;
    }

    public void CleanUp()
    {
        _client?.Dispose();
        _client = null;
    }

    public void HandleDisplayMessage(RemedyDisplayMessage remedy) => remedyConsumer.HandleDisplayMessage(remedy);

    public void HandleOtp(RemedyOtp remedy) => remedyConsumer.HandleOtp(remedy);

    public void HandleEnterPassword(RemedyEnterPassword remedy) => remedyConsumer.HandleEnterPassword(remedy);

    public void HandleReason(RemedyReason remedy) => remedyConsumer.HandleReason(remedy);

    public void HandleTokenRenewal(TokenRenewal tokenRenewal)
    {
        // UpdateTokenId returns false when the provider has no token with that id; the renewal is
        // then only logged as a warning.
        if (!tokenProvider.UpdateTokenId(tokenRenewal.Id, tokenRenewal.TimeLeft))
        {
            Log.Warn(debugName.CreateCallerLog($"Renewal asked for unknown token [{tokenRenewal.Id}]."));
        }
    }

    public void HandleTokenRevocation(TokenRevocation tokenRevocation)
    {
        Log.Info(debugName.CreateCallerLog($"Token [{tokenRevocation.Id}] revoked: {tokenRevocation.Reason}."));
        // A revocation goes through the same update as a renewal, with the time left the gateway
        // sent; an unknown id is not logged here.
        tokenProvider.UpdateTokenId(tokenRevocation.Id, tokenRevocation.TimeLeft);
    }

    public void HandleSessionRemoved(SessionRemoved sessionRemoved)
    {
        // While the site status provider reports suspension, a removed session is ignored and the
        // user is not signed out.
        if (siteStatusProvider.Suspended)
        {
            return;
        }

        remedyConsumer.HandleSessionRemoved(sessionRemoved);
    }

    public void HandleAppUpdate(AppsContract apps) => clientAppSource.UpdateApps(apps.Apps);

    public void HandleSendLogs(string id, string hostname)
    {
        // The logs are packaged first, so the consumer gets the zip path together with the request
        // id and hostname.
        var zipPath = logPackageHandler.SaveLogs();
        remedyConsumer.HandleSendLogs(id, hostname, zipPath);
    }
}
