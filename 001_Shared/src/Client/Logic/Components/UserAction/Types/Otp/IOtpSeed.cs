namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// How the user gives a one-time password, as the identity provider set it up.
/// </summary>
public interface IOtpSeed
{
}
