/*
 * Holds the remember-me, stored-credentials and auto-login flags that the authenticating login
 * actions share on top of LoginAction.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public abstract class AuthenticationLoginAction : LoginAction, IAuthenticationsAction
{
    public bool RememberMe { get; set; }

    public bool UseStoredCredentials { get; set; }

    public bool AutoLoginOngoing { get; set; }
}
