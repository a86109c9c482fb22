/*
 * Signature of handlers told the device resumed; it takes no arguments.
 */
namespace Shared.Client.Logic.Components.DeviceNetwork;

public delegate void Resume();
