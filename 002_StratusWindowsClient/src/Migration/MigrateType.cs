namespace Stratus.WindowsClient.Migration;

/// <summary>
/// Which program runs a migration: the user's desktop client or a system service.
/// </summary>
public enum MigrateType
{
    Application,
    System
}
