namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The Controller asks for a one-time password before the device is onboarded.
/// </summary>
public class OnBoardingOtpException() : Exception("On-boarding requires a one-time password.")
{
    public string OtpMessage { get; set; }
    public string Username { get; set; }
}
