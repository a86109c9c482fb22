namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A FIDO2 challenge for a security key, to register one or to sign in with it.
/// </summary>
public class FIDO2Otp(string challenge, bool isRegistrationFlow) : IOtpSeed
{
    public string Challenge { get; } = challenge;
    public bool IsRegistrationFlow { get; } = isRegistrationFlow;
}
