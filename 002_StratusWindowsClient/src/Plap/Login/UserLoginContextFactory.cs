/*
 * Holds the listener factory and the UI and service paths, which every context shares. It builds a
 * fresh UserLoginContext for each user, and each context draws its own GUID, so each has its own
 * pipe.
 */
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.Plap.Login.Interfaces;
using Stratus.WindowsClient.WindowsUtils;

namespace Stratus.WindowsClient.Plap.Login;

public class UserLoginContextFactory : IUserLoginContextFactory
{
    private readonly PlapPipeServiceListenerFactory _listenerFactory;
    private readonly string _uiPath;
    private readonly string _servicePath;

    public UserLoginContextFactory(PlapPipeServiceListenerFactory listenerFactory, string uiPath, string servicePath)
    {
        _listenerFactory = listenerFactory;
        _uiPath = uiPath;
        _servicePath = servicePath;
    }

    public UserLoginContext Create(WindowsUser user)
    {
        return new UserLoginContext(_listenerFactory, _uiPath, _servicePath, user);
    }
}
