/*
 * Converts between plain strings and SecureString. When reading a SecureString out, it zeroes the
 * unmanaged copy after use, but the string it returns is an ordinary managed string.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Shared.Extensions;

/// <summary>
/// Conversions between <see cref="SecureString"/> and plain strings or bytes.
/// </summary>
public static class SecureStringExtensions
{
    /// <summary>
    /// A null value throws once the loop starts. The result is read-only, so callers cannot append
    /// to it.
    /// </summary>
    public static SecureString ToSecureString(this string value)
    {
        var secure = new SecureString();
        foreach (var c in value)
        {
            secure.AppendChar(c);
        }

        secure.MakeReadOnly();
        return secure;
    }

    /// <summary>
    /// The unmanaged buffer is zeroed and freed in finally, even if the copy throws.
    /// </summary>
    public static string ToSystemString(this SecureString value)
    {
        var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
        try
        {
            return Marshal.PtrToStringUni(pointer, value.Length);
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(pointer);
        }
    }

    public static byte[] ToByteArray(this SecureString value, Encoding encoding) => encoding.GetBytes(value.ToSystemString());
}
