// Stand-in for System.Security.Cryptography.CngKey on a host without CNG: the key properties the
// client reads and sets. A smart card is a plain stand-in: a certificate whose thumbprint names a
// file in the folder "smartcards" of the stand-in state has its key on a card whose PIN is the
// file's text. Its "UI Policy" asks for the PIN (flags 1, NCRYPT_UI_PROTECT_KEY_FLAG) and it signs
// only once "SmartCardPin" (UTF-16) holds that PIN, else it fails as a card does on a wrong PIN.
// Every other key is a software key that signs without a PIN.
using System.Text;
using StandIn.Windows;

namespace System.Security.Cryptography;

public sealed class CngKey
{
    private readonly string _cardPin;
    private string _pin;

    internal CngKey(string thumbprint)
    {
        var card = Path.Combine(StandInState.Folder("smartcards"), thumbprint);
        _cardPin = File.Exists(card) ? File.ReadAllText(card).Trim() : null;
    }

    public CngProperty GetProperty(string name, CngPropertyOptions options)
    {
        if (name != "UI Policy")
        {
            throw new CryptographicException($"The key has no property '{name}'.");
        }

        // NCRYPT_UI_POLICY: dwVersion, dwFlags, then three strings (none).
        var policy = new byte[8 + 3 * IntPtr.Size];
        BitConverter.TryWriteBytes(policy.AsSpan(0, 4), 1u);
        BitConverter.TryWriteBytes(policy.AsSpan(4, 4), _cardPin == null ? 0u : 1u);
        return new CngProperty(name, policy, options);
    }

    public void SetProperty(CngProperty property)
    {
        if (property.Name == "SmartCardPin")
        {
            _pin = Encoding.Unicode.GetString(property.GetValue());
        }
    }

    internal void CheckPin()
    {
        if (_cardPin != null && _pin != _cardPin)
        {
            throw new CryptographicException("The card cannot be accessed because the wrong PIN was presented.");
        }
    }
}
