/*
 * Signature of handlers told a control-channel send failed for a site.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void ControlChannelErrorReceivedDelegate(string siteId);
