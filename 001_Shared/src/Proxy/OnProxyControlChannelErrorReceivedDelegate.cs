/*
 * Callback receiving the id of a site whose proxy control channel reported an error.
 */
namespace Shared.Proxy;

public delegate void OnProxyControlChannelErrorReceivedDelegate(string siteId);
