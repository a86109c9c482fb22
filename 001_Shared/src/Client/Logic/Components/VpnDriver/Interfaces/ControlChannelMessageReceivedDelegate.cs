/*
 * Signature of handlers given a control-channel message and its site id.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void ControlChannelMessageReceivedDelegate(string siteId, object message);
