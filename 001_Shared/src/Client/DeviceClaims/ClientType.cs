namespace Shared.Client.DeviceClaims;

/// <summary>
/// Which kind of client runs the logic; it is sent to the Controller as a device claim.
/// </summary>
public enum ClientType
{
    Web,
    Connector,
    Sso,
    Headless,
    HeadlessUI,
    Plap,
    PlapService,
    Service,
    ServiceWithoutBundledWGC,
    ServiceWithBundledWGC,
    AppContainer02,
    GnomeOnDemand
}
