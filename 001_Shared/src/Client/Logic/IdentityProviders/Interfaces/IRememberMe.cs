namespace Shared.Client.Logic.IdentityProviders.Interfaces;

/// <summary>
/// An identity provider whose sign-in the user may have asked to remember.
/// </summary>
public interface IRememberMe
{
    bool RememberMe { get; set; }
}
