using System.Runtime.InteropServices;

namespace Shared.FIDO2;

/// <summary>
/// P/Invoke bindings to the FIDO2 part of the native "shim" library.
/// </summary>
public static class Fido2Wrapper
{
    private const string DLLNAME = "shim";

    public enum Fido2ShimLogLevel
    {
        NoLog = -1,
        Level1 = 1,
        Level2 = 2
    }

    /// <summary>
    /// The delegate passed to shim_fido2_set_log_callback must be kept referenced by the caller, or
    /// the collector may free it while native code still calls it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void LogCallback(string output);

    [DllImport(DLLNAME)]
    public static extern void shim_fido2_set_log_callback([MarshalAs(UnmanagedType.FunctionPtr)] LogCallback callbackPointer, Fido2ShimLogLevel logLevel);

    /// <summary>
    /// The security key's assertion for the relying party and the SHA-256 of the client data, as
    /// JSON (credentialId, authenticatorData, signature; base64url); null with a CTAP2 error code.
    /// The PIN may be null.
    /// </summary>
    [DllImport(DLLNAME)]
    public static extern string shim_fido2_get_assertion(string rpId, byte[] clientDataHash, int clientDataHashLength, string pin, out int error);

    /// <summary>
    /// A new credential of the security key, as JSON like an assertion with its publicKey (DER
    /// SubjectPublicKeyInfo, base64url); null with a CTAP2 error code. The key asks for its PIN.
    /// </summary>
    [DllImport(DLLNAME)]
    public static extern string shim_fido2_make_credential(string rpId, byte[] clientDataHash, int clientDataHashLength, string pin, out int error);
}
