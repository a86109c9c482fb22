namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The one-time password of an on-boarding, with the RADIUS state when there is one.
/// </summary>
public class OnBoardingOtp
{
    public string Otp { get; set; }
    public string State { get; set; }
}
