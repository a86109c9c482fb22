/*
 * Signature of handlers told whether the driver connection is up.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void ConnectionChangedDelegate(bool connected);
