/*
 * Receives the VPN driver's JSON-RPC calls under the method names in the attributes and hands each
 * one to the shared VpnDriverCommunication. Before forwarding, it turns the wire values into the
 * types the handlers take.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Vpn;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// What the VPN driver calls on the client: site status, errors, its log, control-channel messages
/// from the gateways, pause/resume and network idleness.
/// </summary>
public class VpnDriverRpcService(VpnDriverCommunication communication)
{
    /// <summary>
    /// A null site map is replaced with an empty dictionary, so the status handler never gets null.
    /// The addresses are optional and stay null when the driver leaves them out.
    /// </summary>
    [JsonRpcMethod("status")]
    public void Status(Dictionary<string, SiteStatus> sites, string ip4 = null, string ip6 = null) =>
        communication.HandleOnStatusDelegate(sites ?? new Dictionary<string, SiteStatus>(), ip4, ip6);

    /// <summary>
    /// The integer is cast straight to VpnErrorCode, so a code with no named member passes through
    /// as a bare number.
    /// </summary>
    [JsonRpcMethod("error")]
    public void Error(int code, string message) => communication.HandleError((VpnErrorCode)code, message);

    [JsonRpcMethod("log")]
    public void Log(string message) => communication.HandleOnLogDelegate(message);

    /// <summary>
    /// With single-object deserialization, the whole parameter object is read into one contract,
    /// whose Id, SiteId and Message are then passed on separately.
    /// </summary>
    [JsonRpcMethod("send-to", UseSingleObjectParameterDeserialization = true)]
    public void SendTo(VpnDriverControlChannelMessageContract contract) =>
        communication.HandleOnSendToMessage(contract.Id, contract.SiteId, contract.Message);

    [JsonRpcMethod("send-to-error", UseSingleObjectParameterDeserialization = true)]
    public void SendToError(VpnDriverControlChannelMessageContract contract) => communication.HandleOnSendToError(contract.Id, contract.SiteId);

    [JsonRpcMethod("pause-resume")]
    public void PauseResume(bool pause) => communication.HandlePauseResume(pause);

    [JsonRpcMethod("network-idle")]
    public void NetworkIdle(uint secondsIdle) => communication.HandleNetworkIdleStatus(secondsIdle);
}
