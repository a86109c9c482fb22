/*
 * Callback receiving the sites together with an IPv4 and an IPv6 address string.
 */
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Proxy;

public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string ip4, string ip6);
