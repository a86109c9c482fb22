/*
 * Carries the user's answer to an OTP remedy: the code, a RADIUS State, push and FIDO2 flags,
 * whether the password is sent, and a timeout. ToString leaves out Otp, so logging this object
 * never prints the code.
 */
namespace Shared.Client.Logic.Components.UserAction.Types;

/// <summary>
/// The user's answer to a one-time password remedy.
/// </summary>
public class OtpRequestInformation
{
    public RemedyProperties RemedyProperties { get; set; }
    public string Otp { get; set; }
    public string State { get; set; }
    public bool SendPassword { get; set; }
    public bool Push { get; set; }
    public bool FIDO2 { get; set; }
    public int Timeout { get; set; }

    public override string ToString() =>
        $"{nameof(RemedyProperties)}: {RemedyProperties}, {nameof(State)}: {State}, {nameof(SendPassword)}: {SendPassword}, {nameof(Push)}: {Push}, {nameof(FIDO2)}: {FIDO2}, {nameof(Timeout)}: {Timeout}";
}
