/*
 * Signature of handlers given site statuses with the ip4 and ip6 values.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void SiteStatusChangedDelegate(Sites.Types.Sites sites, string ip4, string ip6);
