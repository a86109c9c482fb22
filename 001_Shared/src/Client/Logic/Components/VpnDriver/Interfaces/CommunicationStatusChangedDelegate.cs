/*
 * Signature of handlers given the driver communication's new status.
 */
namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void CommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);
