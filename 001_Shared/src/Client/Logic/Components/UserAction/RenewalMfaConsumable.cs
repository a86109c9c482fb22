using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Renewing the sign-in needs a second factor: onSuccess gets the Controller's answer, onExpired
/// is called when the first sign-in expired meanwhile, onFailure when the renewal cannot go on.
/// </summary>
public class RenewalMfaConsumable(string otpMessage, Action<PostAuthenticationResponse> onSuccess, Action onExpired, Action onFailure) : IConsumable
{
    public string OtpMessage { get; } = otpMessage;
    public Action<PostAuthenticationResponse> OnSuccess { get; } = onSuccess;
    public Action OnExpired { get; } = onExpired;
    public Action OnFailure { get; } = onFailure;
}
