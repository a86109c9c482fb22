namespace Shared.FIDO2;

/// <summary>
/// The way to FIDO2 security keys plugged in over USB, through the native shim.
/// </summary>
public class Fido2OverUsbCommunication
{
}
