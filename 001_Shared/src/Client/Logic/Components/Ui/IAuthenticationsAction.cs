namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// A sign-in form whose credentials may be remembered and used again without the user.
/// </summary>
public interface IAuthenticationsAction
{
    bool RememberMe { get; set; }

    bool UseStoredCredentials { get; set; }

    bool AutoLoginOngoing { get; set; }
}
