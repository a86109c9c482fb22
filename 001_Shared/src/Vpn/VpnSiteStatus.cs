/*
 * Declares three site statuses; Down is first, so it is the default value.
 */
namespace Shared.Vpn;

public enum VpnSiteStatus
{
    Down,
    Connected,
    Up
}
