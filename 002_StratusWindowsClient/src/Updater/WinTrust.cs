/*
 * Verifies a file's embedded Authenticode signature through WinVerifyTrust in wintrust.dll. The
 * file path is marshalled into a FileInfo block in unmanaged memory, and TrustData points to it.
 * The first call verifies without any UI and checks revocation over the whole chain. A second call
 * with the close action releases the state the first call kept. The finally block frees the
 * marshalled path and the block on every path out.
 */
using System.Runtime.InteropServices;

namespace Stratus.WindowsClient.Updater;

/// <summary>
/// Checks a file's embedded Authenticode signature with WinVerifyTrust.
/// </summary>
public static class WinTrust
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    /// <summary>
    /// Field values for TrustData: no UI, revocation checked on the whole chain, a file as subject,
    /// and the verify and close state actions.
    /// </summary>
    private const uint UiNone = 2;
    private const uint RevokeWholeChain = 1;
    private const uint ChoiceFile = 1;
    private const uint StateActionVerify = 1;
    private const uint StateActionClose = 2;

    /// <summary>
    /// Sequential layout with Unicode strings, so fields are marshalled in this order and the path
    /// as a UTF-16 string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// The field order must stay as declared, because the native call reads the structure by
    /// position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>
    /// True when the file's signature verifies up to a trusted root, the whole chain checked for
    /// revocation.
    /// </summary>
    public static bool VerifyEmbeddedSignature(string path)
    {
        // Unmanaged memory, because TrustData holds a raw pointer to the file info.
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        try
        {
            // The path string is marshalled as an unmanaged copy inside the block;
            // DestroyStructure below frees it.
            Marshal.StructureToPtr(new FileInfo { cbStruct = (uint)Marshal.SizeOf<FileInfo>(), pcwszFilePath = path }, fileInfo, false);
            var data = new TrustData
            {
                cbStruct = (uint)Marshal.SizeOf<TrustData>(),
                dwUIChoice = UiNone,
                fdwRevocationChecks = RevokeWholeChain,
                dwUnionChoice = ChoiceFile,
                pFile = fileInfo,
                dwStateAction = StateActionVerify
            };
            var action = GenericVerifyV2;
            var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // The close call releases the state data the verify call left in hWVTStateData; it
            // runs whatever the verify result was.
            data.dwStateAction = StateActionClose;
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // Only a zero result counts as verified; any other value means the signature failed or
            // could not be checked.
            return result == 0;
        }
        finally
        {
            // Frees the marshalled path string before the block that holds the pointer to it.
            Marshal.DestroyStructure<FileInfo>(fileInfo);
            Marshal.FreeHGlobal(fileInfo);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
}
