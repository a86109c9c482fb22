using Stratus.WindowsClient.WindowsUtils;

namespace Stratus.WindowsClient.Plap.Login.Interfaces;

/// <summary>
/// Makes the login context of a user whose Windows session has started.
/// </summary>
public interface IUserLoginContextFactory
{
    UserLoginContext Create(WindowsUser user);
}
