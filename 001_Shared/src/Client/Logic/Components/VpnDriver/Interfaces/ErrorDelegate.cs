/*
 * Signature of handlers given a VPN error code and its message.
 */
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces;

public delegate void ErrorDelegate(VpnErrorCode vpnErrorCode, string message);
