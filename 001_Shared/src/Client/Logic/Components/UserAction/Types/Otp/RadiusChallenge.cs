namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A RADIUS challenge: the message to show and the state to send back with the answer.
/// </summary>
public class RadiusChallenge(string responseMessage, string state, int timeout, string inputType) : OtpSeedWithTimeout(timeout)
{
    public string ResponseMessage { get; } = responseMessage;
    public string State { get; } = state;
    public string InputType { get; } = inputType;
}
