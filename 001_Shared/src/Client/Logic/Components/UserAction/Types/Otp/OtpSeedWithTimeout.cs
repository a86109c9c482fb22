namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// A one-time password that must come within a time, in seconds.
/// </summary>
public abstract class OtpSeedWithTimeout(int timeout) : IOtpSeed
{
    public int Timeout { get; } = timeout;
}
