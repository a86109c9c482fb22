namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// The Controller's answer when the device must be onboarded first, possibly with a one-time
/// password.
/// </summary>
public class OnBoardingRestErrorContract
{
    public bool OtpRequired { get; set; }
    public string OtpMessage { get; set; }
    public string Username { get; set; }
    public string Message { get; set; }
}
