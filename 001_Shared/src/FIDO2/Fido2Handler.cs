namespace Shared.FIDO2;

/// <summary>
/// Answers FIDO2 challenges of the identity provider with the user's security key.
/// </summary>
public class Fido2Handler(Fido2OverUsbCommunication communication)
{
    protected Fido2OverUsbCommunication Communication { get; } = communication;
}
