namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// Where a sign-in stands after a login handler ran.
/// </summary>
public enum LoginState
{
    Login,
    NeedsProcessing,
    Setup,
    LoggingIn,
    OnBoardingOtp
}
