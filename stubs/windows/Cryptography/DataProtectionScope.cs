// Stand-in for System.Security.Cryptography.DataProtectionScope (DPAPI) on a host without DPAPI.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0
}
