/*
 * Signature of handlers given how many seconds the network was idle.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void NetworkIdleStatusChangedDelegate(uint secondsIdle);
