namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// Approval on the user's device; with SendPassword the password goes along as the answer.
/// </summary>
public class PushOtp(bool sendPassword, int timeout) : OtpSeedWithTimeout(timeout)
{
    public bool SendPassword { get; } = sendPassword;
}
