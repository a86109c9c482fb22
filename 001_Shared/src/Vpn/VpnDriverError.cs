using System.Runtime.InteropServices;

namespace Shared.Vpn;

/// <summary>
/// The error the native shim reports for a call; on success its code is None.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct VpnDriverError
{
    public VpnErrorCode VpnErrorCode;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Message;

    public string ToLogString() => $"Error '{VpnErrorCode}': {Message}";
}
