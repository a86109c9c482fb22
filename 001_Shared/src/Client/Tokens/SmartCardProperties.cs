namespace Shared.Client.Tokens;

/// <summary>
/// Whether signing with a certificate asks for a PIN, and whether a reader asks for it itself.
/// </summary>
public class SmartCardProperties
{
    public bool PinRequired { get; set; }
    public bool HardwarePin { get; set; }
}
