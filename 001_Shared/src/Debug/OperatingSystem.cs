/*
 * Lists the operating systems the client tells apart.
 */
namespace Shared.Debug;

public enum OperatingSystem
{
    Windows,
    Linux,
    MacOS,
    Unknown
}
