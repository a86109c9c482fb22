using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// The client side of one gateway control channel. Each request returns at once with a handler
/// that is polled for the outcome.
/// </summary>
public interface IControlChannelClient : IDisposable
{
    Connection Connection { get; }

    IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);

    /// <summary>
    /// A token given as null is sent as null.
    /// </summary>
    IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);

    IControlChannelRequestHandler SendUnreachableSites(IEnumerable<string> siteNames);
}
