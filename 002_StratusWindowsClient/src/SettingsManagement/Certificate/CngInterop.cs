using System.Runtime.InteropServices;

namespace Stratus.WindowsClient.SettingsManagement.Certificate;

/// <summary>
/// Layouts of CNG (ncrypt) key properties.
/// </summary>
public static class CngInterop
{
    /// <summary>
    /// NCRYPT_UI_POLICY, the value of a key's "UI Policy" property; a DwFlags other than 0 means
    /// the key asks for its PIN.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct UiPolicy
    {
        public uint DwVersion;
        public uint DwFlags;
        public IntPtr pszCreationTitle;
        public IntPtr pszFriendlyName;
        public IntPtr pszDescription;
    }
}
