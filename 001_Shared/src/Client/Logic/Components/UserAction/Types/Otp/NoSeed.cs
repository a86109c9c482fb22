namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The user is already enrolled and types the one-time password.
/// </summary>
public class NoSeed(string inputType) : IOtpSeed
{
    public string InputType { get; } = inputType;
}
