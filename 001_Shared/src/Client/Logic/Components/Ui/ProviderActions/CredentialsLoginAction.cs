/*
 * Answers an automated request with credentials from the configurator manager and submits them. It
 * always sets remember-me and turns off the use of stored credentials.
 */
using Shared.Client.App.Interfaces;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class CredentialsLoginAction : AuthenticationLoginAction
{
    public string Username { get; set; }
    public string Password { get; set; }

    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
        var credentials = configurationManager.GetCredentials();
        // If GetCredentials returns null, both fields stay null and the action is still submitted.
        Username = credentials?.Username;
        Password = credentials?.Password;
        RememberMe = true;
        UseStoredCredentials = false;
        Submit();
    }
}
