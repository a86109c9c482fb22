/*
 * Serves JSON-RPC methods for the login flow: config checks, initialization, login with
 * onboarding, login status, logout and a background LDAP reachability check. Each method returns a
 * small contract and delegates the real work to PlapLoginHandler, while IPlapSessionConsumer
 * tracks the logged-in user. Two pieces of state connect the calls. _domain is cleared by
 * request-initialize, set by request-login and read by check-ldap-connection. _checkLdapTask holds
 * one background LDAP check, which repeated check-ldap-connection calls poll until it reports
 * success.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Threading.Tasks;
using StreamJsonRpc;
using Shared.Client.Tokens;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Shared.Debug;
using Stratus.WindowsClient.Plap.RpcService.Contracts;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Log = Shared.Debug.Log;

namespace Stratus.WindowsClient.Plap.RpcService;

internal class PlapJsonRpcService : ConfiguratorJsonRpcService
{
    private readonly PlapLoginHandler _plapLoginHandler;
    private readonly ConfigureParser _configureParser;
    private readonly IPlapSessionConsumer _plapSessionConsumer;
    /// <summary>
    /// Holds a single LDAP check across calls. Null means no check has started yet or one was
    /// dropped by forceKill.
    /// </summary>
    private Task<bool> _checkLdapTask;
    /// <summary>
    /// Null until request-login supplies a domain, and reset to null on every request-initialize.
    /// </summary>
    private string _domain;

    public PlapJsonRpcService(
        PlapLoginHandler plapLoginHandler,
        ConfigureParser configureParser,
        IPlapSessionConsumer plapSessionConsumer
    ) : base(configureParser, plapLoginHandler)
    {
        _plapLoginHandler = plapLoginHandler;
        _configureParser = configureParser;
        _plapSessionConsumer = plapSessionConsumer;

        IgnoreAuthenticationParameters = true;
    }

    [JsonRpcMethod("check-config")]
    public GenericContract CheckConfig()
    {
        Log.Info("Received request to check config");

        GenericContract genericContract = new()
        {
            Success = _configureParser.GetControllerUrlResponse().Configured && _configureParser.GetProviderResponse().Configured
        };

        return genericContract;
    }

    [JsonRpcMethod("request-initialize")]
    public StatusResponseContract RequestInitialize(string username, string domain)
    {
        Log.Info($"Received request to initialize");

        // Clearing the domain stops a later LDAP check from using the domain of an earlier login
        // before request-login runs again.
        _domain = null;
        StatusResponseContract statusResponseContract = new()
        {
            Status = _plapLoginHandler.Initialize(username, domain, _plapSessionConsumer.PlapUser,
                _plapSessionConsumer.UserPlapSessionIsActive).ToString()
        };

        return statusResponseContract;
    }

    [JsonRpcMethod("check-initialize")]
    public StatusResponseContract CheckInitialize(string username, string domain)
    {
        Log.Info($"Received request to check if service is initialized");

        StatusResponseContract statusResponseContract= new()
        {
            Status = _plapLoginHandler.IsInitialized().ToString()
        };

        return statusResponseContract;
    }

    [JsonRpcMethod("request-login")]
    public GenericContract RequestLogin(string username, string domain, string password)
    {
        Log.Info($"Received login request for '{username}'");

        GenericContract genericContract = new()
        {
            Success = false
        };

        // Stored before the active-session test, so even a skipped login changes the domain that
        // check-ldap-connection will query.
        _domain = domain;

        if (_plapSessionConsumer.UserPlapSessionIsActive)
        {
            Log.Info($"User is already logged in, skipping action");
            return genericContract;
        }
        // The user is recorded before Login runs, so it stays recorded even when Login returns
        // false.
        _plapSessionConsumer.LoggedInPlapUser(username, domain);
        genericContract.Success = _plapLoginHandler.Login(new Credentials(username, password));

        return genericContract;
    }

    [JsonRpcMethod("request-onboarding")]
    public GenericContract RequestOnboarding(string pin)
    {
        GenericContract genericContract = new()
        {
            Success = _plapLoginHandler.Onboard(pin)
        };

        return genericContract;
    }

    [JsonRpcMethod("get-login-status")]
    public LoginContract GetLoginStatus()
    {
        Log.Info("Received request to get login status");

        return _plapLoginHandler.GetPlapLoginContract();
    }

    [JsonRpcMethod("check-ldap-connection")]
    public GenericContract CheckLdapConnection(bool forceKill)
    {
        Log.Info($"Received request to check LDAP connection for domain '{_domain}' with force kill set to '{forceKill}'");

        if (forceKill)
        {
            Log.Info($"Stop any ongoing LDAP check");
            // A task can only be disposed once it has completed; a running check is dropped.
            if (_checkLdapTask?.IsCompleted == true)
            {
                _checkLdapTask.Dispose();
            }
            _checkLdapTask = null;
        }

        // A new check starts only when none exists or the last one finished with false. For
        // example, the first call starts a check and returns false. A call after it finished true
        // returns true without checking again. A call after it finished false starts a fresh check
        // and returns false this time.
        if (_checkLdapTask == null || (_checkLdapTask.IsCompleted && _checkLdapTask.Result == false))
        {
            Log.Info($"Start a new LDAP check");
            // The lambda reads the _domain field when the task runs, not when it is created.
            _checkLdapTask = Task.Run(() => IsConnectedToLdap(_domain));
        }

        GenericContract genericContract = new()
        {
            Success = _checkLdapTask.IsCompleted && _checkLdapTask.Result
        };

        return genericContract;
    }

    [JsonRpcMethod("request-logout")]
    public GenericContract RequestLogout()
    {
        Log.Info("Received request to logout");

        GenericContract genericContract = new()
        {
            Success = false
        };

        if (_plapSessionConsumer.UserPlapSessionIsActive)
        {
            Log.Info($"User is already logged in, skipping action");
            return genericContract;
        }

        _plapSessionConsumer.LoggedOutPlapUser();
        genericContract.Success = _plapLoginHandler.RequestLogout();

        return genericContract;
    }

    protected override void Logout()
    {
        // Here logout goes straight to the handler without the active-session test or the
        // LoggedOutPlapUser call that request-logout makes.
        _plapLoginHandler.RequestLogout();
    }

    private static bool IsConnectedToLdap(string domain)
    {
        try
        {
            Log.Debug($"Query if LDAP is connected to domain '{domain}'");
            using var context = new PrincipalContext(ContextType.Domain, domain);
            Log.Debug($"Connected to '{context.ConnectedServer}'");
            // Success means the context reported a connected server name. Null or empty counts as
            // not connected.
            return string.IsNullOrEmpty(context.ConnectedServer) == false;
        }
        catch (Exception exception)
        {
            Log.Warn($"Failed to check for connected server '{exception.Message}'");
            // Every exception becomes false, so the task never faults and reading Result above
            // never throws from this check.
            return false;
        }
    }
}
