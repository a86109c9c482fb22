/*
 * Immutable outcome of one login handler round: the next login state and an optional error
 * message, null by default.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler;

public class LoginHandlerResult
{
    public LoginState LoginState { get; }
    public ErrorMessage ErrorMessage { get; }

    public LoginHandlerResult(LoginState loginState, ErrorMessage errorMessage = null)
    {
        LoginState = loginState;
        ErrorMessage = errorMessage;
    }
}
