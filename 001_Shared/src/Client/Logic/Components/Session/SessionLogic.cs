/*
 * Runs one profile's sign-in session as a small state machine. The constructor moves from an idle
 * state into LoggingInState. A successful login moves it to LoggedInState, and a logout request
 * queues DisconnectingState, which cleans up and returns to LoggingInState. Process is the
 * periodic tick: it first applies any queued state, then lets the current state object run; the
 * internal Process* methods hold the work for logging in, being logged in and disconnecting.
 * PrepareState and DiscardState build and tear down the per-state sub-logic, which shares
 * _loginData and the site status provider. Token, network, driver and controller events feed back
 * in by queuing consumables, resetting timers or queuing a logout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Session;

public class SessionLogic : IStateLogic, ISessionLogic
{
    /// <summary>
    /// Backing field for ClientSettings. Stays null until the first entitlement token update
    /// assigns it from the token provider's authorization data.
    /// </summary>
    private ControllerDefinedClientSettings _clientSettings;
    private string _helpUrl;

    public ConnectionStatus ConnectionStatus => _internalState.ConnectionStatus;

    private readonly StatusProvider _statusProvider;
    private readonly ITokenProvider _tokenProvider;
    private readonly DeviceClaimsHandler _deviceClaimsHandler;
    private readonly LoginLogicFactory _loginLogicFactory;
    private readonly ConnectedLogicFactory _connectedLogicFactory;
    private readonly IVersionUpdateLogic _versionUpdateLogic;
    private readonly ICertificateProvider _certificateProvider;
    private readonly ISettingsManager _settingsManager;
    private readonly ISecureStorage _secureStorage;
    private readonly IPlatformTools _platformTools;
    private readonly ClientType _clientType;
    private readonly ControllerApi _controllerApi;
    /// <summary>
    /// Shared with the login and connected-logic factories. Carries the controller URL, identity
    /// provider, consumables queued before login and ForceKeepMeSignedIn across every login and
    /// logout cycle of this session.
    /// </summary>
    private readonly LoginData _loginData;
    private VpnDriverLogic _vpnDriverLogic;
    private ControllerLogic _controllerLogic;
    private LoginLogic _loginLogic;
    private UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private SitesLogic _sitesLogic;
    private SiteStatusProvider _siteStatusProvider;
    private IDeviceNetworkLogic _deviceNetworkLogic;
    private ClientAppLogic _clientAppLogic;

    // The last message only to be shown at one LoginLogic.Process iteration (first to select while logging in)
    private ErrorMessage _logoutErrorMessage;
    /// <summary>
    /// Set by the public Logout and read both when disconnecting and by the next
    /// LoginLogic.Process. It is never reset, so it keeps the last request's value until Logout is
    /// called again.
    /// </summary>
    private bool _removeCredentialsOnLogout;

    // Whether we should automatically start login once the login view is displayed.
    private bool _shouldAutoLogin;
    /// <summary>
    /// Set at the start of Dispose so that a token update arriving during teardown does not start
    /// an auto-update.
    /// </summary>
    private bool _disposing;

    /// <summary>
    /// Guards _lastNetworkActivity, which is written by the driver's idle callback and by
    /// PrepareState and read by EvaluateIdleTimeout.
    /// </summary>
    private readonly object _networkActivityLock = new object();

    // Last point in time that we received network activity from the TunnelExtension.
    private DateTimeOffset _lastNetworkActivity = DateTimeOffset.UtcNow;

    public IActionCenter ActionCenter { get; }
    public SessionDetailsHandler SessionDetailsHandler { get; }

    /// <summary>
    /// False whenever no site status provider exists, so outside LoggedInState the session never
    /// counts as suspended.
    /// </summary>
    public bool IsSuspended => _siteStatusProvider?.Suspended ?? false;

    public Profile Profile { get; }
    public DateTimeOffset UnavailableAt { get; set; }

    public ControllerDefinedClientSettings ClientSettings
    {
        get { return _clientSettings; }
        // Every assignment pushes the whole current state to the status provider, even when the
        // value has not changed.
        private set
        {
            Log.Debug("New client settings from controller.");
            _clientSettings = value;
            _statusProvider.SendCurrentState();
        }
    }

    public string HelpUrl
    {
        get { return _helpUrl; }
        private set
        {
            _helpUrl = value;
            _statusProvider.SendCurrentState();
        }
    }

    /// <summary>
    /// Built anew on each read from the lowercase SHA-256 thumbprint of the CA certificate and the
    /// controller URL's host. It pairs profile settings with the collective that sent them.
    /// </summary>
    private ConfiguringCollectiveIdentifier ConfiguringCollectiveIdentifier
    {
        get
        {
            return new ConfiguringCollectiveIdentifier(
                _certificateProvider.CaCertificate.GetSha256ThumbprintLower(),
                _loginData.ControllerUrl.Url.Host);
        }
    }

    public enum ConnectedSitesStatus
    {
        None,
        Partially, // At least one site is connected but not all
        All
    }

    /// <summary>
    /// Working if either the VPN driver or the sites logic reports Working, otherwise Idle. Both
    /// are read without null checks, so this only has meaning while the LoggedInState sub-logic
    /// exists.
    /// </summary>
    public LogicStatus Status
    {
        get
        {
            if (_vpnDriverLogic.Status == LogicStatus.Working)
            {
                return LogicStatus.Working;
            }

            if (_sitesLogic.Status != LogicStatus.Working)
            {
                return LogicStatus.Idle;
            }

            return LogicStatus.Working;
        }
    }

    public SessionLogic(
        ActionCenter actionCenter,
        Profile profile,
        ITokenProvider tokenProvider,
        DeviceClaimsHandler deviceClaimsHandler,
        LoginLogicFactory loginLogicFactory,
        ConnectedLogicFactory connectedLogicFactory,
        AppConfiguration appConfig,
        IVersionUpdateLogic versionUpdateLogic,
        StatusProvider statusProvider,
        SessionDetailsHandler sessionDetailsHandler,
        ICertificateProvider certificateProvider,
        bool shouldAutoLogin,
        ClientType clientType,
        ControllerApi controllerApi)
    {
        ActionCenter = actionCenter;
        // Assigned first because ConnectionStatus and UpdateInternalState both read
        // _internalState; the move to LoggingInState at the end of the constructor needs a current
        // state to transition from.
        _internalState = new IdleState(this);
        Profile = profile;

        _tokenProvider = tokenProvider;
        _deviceClaimsHandler = deviceClaimsHandler;
        _loginLogicFactory = loginLogicFactory;
        _connectedLogicFactory = connectedLogicFactory;
        _versionUpdateLogic = versionUpdateLogic;
        _statusProvider = statusProvider;
        _certificateProvider = certificateProvider;
        _settingsManager = appConfig.SettingsManager;
        _secureStorage = appConfig.SecureStorage;
        _platformTools = appConfig.PlatformTools;
        SessionDetailsHandler = sessionDetailsHandler;
        _shouldAutoLogin = shouldAutoLogin;
        _clientType = clientType;
        _controllerApi = controllerApi;

        // Only the controller URL and identity provider are copied from the profile; everything
        // else in LoginData is filled in later by login and disconnect.
        _loginData = new LoginData { ControllerUrl = profile.ControllerUrl, IdentityProvider = profile.IdentityProvider };

        ActionCenter.OnAppShortcutLaunched += HandleAppShortcutLaunched;

        tokenProvider.OnClaimsTokenUpdated += SessionDetailsHandler.OnNewClaimsToken;
        tokenProvider.OnClaimsTokenExpired += SessionDetailsHandler.OnClaimsTokenExpired;
        tokenProvider.OnEntitlementTokensUpdated += SessionDetailsHandler.OnNewEntitlementTokens;
        tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokenUpdated;
        SessionDetailsHandler.OnSessionDetailsUpdated += HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated += HandleSiteUnreachableUpdated;

        _controllerApi.OnForceProfileSettings += HandleForceProfileSettings;
        _versionUpdateLogic.UpdateStateChanged += HandleUpdateStateChanged;
        // NetworkChange subscription can throw NetworkInformationException on some platforms; the
        // session still works without it, so the error is only logged.
        try
        {
            NetworkChange.NetworkAddressChanged += HandleNetworkAddressChanged;
        }
        catch (NetworkInformationException ex)
        {
            Log.Warn("Failed to add network address change listener: " + ex.GetMessage());
        }

        _deviceClaimsHandler.DeviceClaimsNeedUpdate += HandleDeviceClaimsNeedUpdate;

        UpdateInternalState(new LoggingInState(this));
    }

    /// <summary>
    /// Unsubscribes everything the constructor and PrepareState attached, then disposes whichever
    /// sub-logic objects still exist. The null checks cover being disposed in any state, including
    /// before the first login finishes.
    /// </summary>
    public void Dispose()
    {
        Log.Debug("Begin dispose");
        _disposing = true;

        ActionCenter.OnAppShortcutLaunched -= HandleAppShortcutLaunched;

        _tokenProvider.OnClaimsTokenUpdated -= SessionDetailsHandler.OnNewClaimsToken;
        _tokenProvider.OnClaimsTokenExpired -= SessionDetailsHandler.OnClaimsTokenExpired;
        _tokenProvider.OnEntitlementTokensUpdated -= SessionDetailsHandler.OnNewEntitlementTokens;
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokenUpdated;
        SessionDetailsHandler.OnSessionDetailsUpdated -= HandleSessionDetailsUpdated;
        SessionDetailsHandler.OnSitesUnreachableUpdated -= HandleSiteUnreachableUpdated;

        _versionUpdateLogic.UpdateStateChanged -= HandleUpdateStateChanged;
        _deviceClaimsHandler.DeviceClaimsNeedUpdate -= HandleDeviceClaimsNeedUpdate;
        _controllerApi.OnForceProfileSettings -= HandleForceProfileSettings;
        try
        {
            NetworkChange.NetworkAddressChanged -= HandleNetworkAddressChanged;
        }
        catch (NetworkInformationException ex)
        {
            Log.Debug("Failed to remove network address change listener: " + ex.GetMessage());
        }

        if (_deviceNetworkLogic != null)
        {
            _deviceNetworkLogic.OnSuspend -= HandleNetworkSuspend;
            _deviceNetworkLogic.OnResume -= HandleNetworkResume;
            _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
        }

        if (_vpnDriverLogic != null)
        {
            _vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
        }

        _logoutErrorMessage = null;
        _controllerLogic?.Dispose();
        _userActionLifeCycleLogic?.Dispose();
        _loginLogic?.Dispose();
        _sitesLogic?.Dispose();
        _clientAppLogic?.Dispose();
        _siteStatusProvider?.Dispose();
        _vpnDriverLogic?.Dispose();

        Log.Debug("Dispose finished");
    }

    /// <summary>
    /// Does nothing while disconnected. Otherwise it marks the provider suspended and synchronizes
    /// the sites against an empty Sites set with the update flag true. It then runs the VPN driver
    /// and client apps once. This extra pass is needed because ProcessSubLogic returns early while
    /// IsSuspended is true, so those would not otherwise see the empty site set.
    /// </summary>
    public void Suspend(bool byPolicy = false)
    {
        if (ConnectionStatus.IsDisconnected())
        {
            return;
        }

        if (_siteStatusProvider is not null)
        {
            _siteStatusProvider.Suspended = true;
        }

        SessionDetailsHandler.Suspend(byPolicy);
        Time currentTime = Time.GetTimeInSecondsSinceStart();

        _sitesLogic.SynchronizeSites(new Sites.Types.Sites(), true, currentTime);
        ProcessVpnDriver(currentTime);
        _clientAppLogic.Process();
    }

    /// <summary>
    /// Sets ConnectionStatus straight on the current state, so no status notification is sent here.
    /// Un-suspending and calling UpdateSiteConfig lets the next ProcessSubLogic pick up the sites
    /// again through GetSitesOnChange.
    /// </summary>
    public void Resume()
    {
        _internalState.ConnectionStatus = ConnectionStatus.Connecting;
        _controllerLogic.ResetDeviceClaimUpdateTimer();
        SessionDetailsHandler.Resume();

        if (_siteStatusProvider is not null)
        {
            _siteStatusProvider.Suspended = false;
            _siteStatusProvider.UpdateSiteConfig();
        }
    }

    public void PortalBannerShown()
    {
        SessionDetailsHandler.OnPortalBannerShown();
    }

    /// <summary>
    /// The callback is wrapped as a consumable, so it waits in _loginData until login or goes
    /// straight to user-action handling once logged in.
    /// </summary>
    public void HandleProfileConfigurationChanged(Func<Task> applyProfileConfiguration)
    {
        AddConsumable(new ProfileConfigurationUpdateConsumable(applyProfileConfiguration));
    }

    /// <summary>
    /// Does nothing when no user-action logic exists, i.e. outside LoggedInState.
    /// </summary>
    public void AbortPendingUserActions(Type type)
    {
        _userActionLifeCycleLogic?.RemoveRequests(type);
    }

    public ConnectedSitesStatus GetConnectedSites()
    {
        return _sitesLogic.GetConnectedSites();
    }

    /// <summary>
    /// Applies only when connected or suspended and the controller set a positive inactivity
    /// timeout. User idle time is checked first; network idle time is checked only if user idle
    /// time is still below the limit. Example: 15 minutes gives 900 seconds. A user idle for 901
    /// seconds is logged out, but exactly 900 is not, because the comparison is strict.
    /// </summary>
    public void EvaluateIdleTimeout(int userSecondsIdle, Time currentTime)
    {
        if ((!ConnectionStatus.IsDisconnected() || IsSuspended)
            && _tokenProvider.AuthenticationData is { InactivityTimeoutMinutes: > 0 })
        {
            int totalInactivitySeconds = _tokenProvider.AuthenticationData.InactivityTimeoutMinutes * 60;

            if (userSecondsIdle > totalInactivitySeconds)
            {
                Log.Info($"Signing out profile {Profile.Name} after user being inactive for {userSecondsIdle} seconds.");
                IdleTimeoutLogout(currentTime);
            }
            else if (_tokenProvider.AuthenticationData.NetworkInactivityTimeoutEnabled)
            {
                // Network idle time counts from the last activity reported by the VPN driver, or
                // from login if none has been reported yet.
                double networkIdle;

                lock (_networkActivityLock)
                {
                    networkIdle = (DateTimeOffset.UtcNow - _lastNetworkActivity).TotalSeconds;
                }

                if (networkIdle > totalInactivitySeconds)
                {
                    Log.Info($"Signing out profile {Profile.Name} after network traffic (to collective) being inactive " +
                             $"for {networkIdle:F0} seconds.");
                    IdleTimeoutLogout(currentTime);
                }
            }
        }
    }

    /// <summary>
    /// Only records the request and queues DisconnectingState; the actual cleanup happens in
    /// ProcessDisconnecting on the next Process call. Repeated calls before then overwrite the flag
    /// and message, so the last call wins.
    /// </summary>
    public void Logout(bool removeCredentials, ErrorMessage errorMessage = null)
    {
        Log.Debug($"Logout request with '{removeCredentials}'");
        _removeCredentialsOnLogout = removeCredentials;
        _logoutErrorMessage = errorMessage;
        _queuedState = new DisconnectingState(this);
    }

    /// <summary>
    /// Clearing the flag also affects LoginLogic objects created after the next disconnect, not
    /// just the current one.
    /// </summary>
    public void CancelAutoLogin()
    {
        _shouldAutoLogin = false;
        _loginLogic?.CancelAutoLogin();
    }

    /// <summary>
    /// Runs controller API initialization on the thread pool and waits for it. An IOException,
    /// which arrives wrapped in AggregateException by Wait, records UnavailableAt, cleans up the
    /// API and returns false. Cancellation surfaces as OperationCanceledException rather than
    /// false, and other exceptions propagate.
    /// </summary>
    public bool IsControllerReachable(CancellationToken cancellationToken)
    {
        try
        {
            Task.Run(() => { _controllerApi.Initialize(_loginData.ControllerUrl, _certificateProvider.CaCertificate); }, cancellationToken).Wait(cancellationToken);
        }
        catch (AggregateException ex) when (ex.InnerException is IOException)
        {
            UnavailableAt = DateTimeOffset.UtcNow;
            _controllerApi.CleanUp();
            return false;
        }

        return true;
    }

    /// <summary>
    /// Settings pushed directly by the controller are always passed on as forced, unlike those in
    /// entitlement tokens.
    /// </summary>
    private void HandleForceProfileSettings(ProfileSettingsContract profileSettings)
    {
        _statusProvider.NotifyOnProfileConfigurationsUpdated(profileSettings, ConfiguringCollectiveIdentifier, true);
    }

    /// <summary>
    /// Adds entitlement details from the token provider to each site before handing the list to
    /// SessionDetailsHandler. A site without a token gets null short name and description and an
    /// entitlement count of 0. A null list is passed through unchanged.
    /// </summary>
    private void UpdateAvailableSites()
    {
        List<Site> sites = _sitesLogic.GetSites();
        sites?.ForEach(site =>
        {
            EntitlementToken entitlementToken = _tokenProvider.GetEntitlementToken(site.Name);
            site.ShortName = entitlementToken?.SiteInfo.ShortName;
            site.Description = entitlementToken?.SiteInfo.Description;
            site.EntitlementCount = entitlementToken?.SiteEntitlements.Entitlements.Count ?? 0;
        });
        SessionDetailsHandler.UpdateSites(sites);
    }

    /// <summary>
    /// Shared cleanup for every disconnect. Clearing _shouldAutoLogin makes the next LoginLogic
    /// wait for the user instead of signing back in automatically.
    /// </summary>
    private void Logout()
    {
        Log.Info("Logging out from gateways and cleaning up.");
        _shouldAutoLogin = false;
        _tokenProvider.CleanUp();
        _platformTools.Pause = false;
        Log.Info("Logout done.");
    }

    /// <summary>
    /// Removes the client certificate for this controller URL, the stored credentials for the
    /// settings manager's profile and the OIDC refresh token stored under the identity provider's
    /// name.
    /// </summary>
    private void ClearLoginSettings()
    {
        Log.Info("Removing VPN certificate.");
        _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);
        Log.Info("Removing credentials.");
        _secureStorage.RemoveCredentials(_settingsManager.Profile);
        Log.Info("Removing OIDC refresh token.");
        _secureStorage.RemoveOidcRefreshToken(_loginData.IdentityProvider.Name);
    }

    /// <summary>
    /// Marks entitlement tokens Expired, whereas an IP change only marks them Expiring and also
    /// resets the controller retry timer.
    /// </summary>
    private void HandleDeviceClaimsNeedUpdate()
    {
        _controllerLogic.ResetDeviceClaimUpdateTimer();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expired;
    }

    private void HandleNetworkSuspend()
    {
        Suspend(true);
    }

    private void HandleNetworkResume()
    {
        Resume();
    }

    private void HandleIpAddressChange()
    {
        _controllerLogic.ResetRetryTimer();
        _controllerLogic.ResetDeviceClaimUpdateTimer();
        _tokenProvider.EntitlementTokensValidity = TokenValidity.Expiring;
    }

    /// <summary>
    /// Drops any earlier pending update result first, so at most one UpdateClientConsumable waits
    /// in _loginData before login.
    /// </summary>
    private void HandleUpdateStateChanged(UpdateClientResult updateResult)
    {
        _loginData.Consumables.RemoveAll(consumable => consumable is UpdateClientConsumable);
        AddConsumable(new UpdateClientConsumable(updateResult));
    }

    /// <summary>
    /// Before LoggedInState has created user-action logic, and again after it is discarded,
    /// consumables collect in _loginData. PrepareState hands that list to the new user-action
    /// logic.
    /// </summary>
    private void AddConsumable(IConsumable consumable)
    {
        if (_userActionLifeCycleLogic == null)
        {
            _loginData.Consumables.Add(consumable);
        }
        else
        {
            _userActionLifeCycleLogic.Consume(consumable);
        }
    }

    private void HandleAppShortcutLaunched(string uri, string source, bool succeeded)
    {
        if (!succeeded)
        {
            AddConsumable(new UnsupportedShortcutConsumable(source));
        }
    }

    private void HandleSessionDetailsUpdated()
    {
        _statusProvider.SendCurrentState();
    }

    private void HandleSiteUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        _sitesLogic?.NotifySitesUnreachableUpdated(fallbackSites, unreachableSites);
    }

    /// <summary>
    /// Ignored unless logged in, because the device network logic only exists from LoggedInState
    /// on. The timeout reset here passes 3, while an entitlement update calls ResetTimeout without
    /// an argument.
    /// </summary>
    private void HandleNetworkAddressChanged(object sender, EventArgs args)
    {
        if (_internalState is not LoggedInState)
        {
            Log.Debug("Ignoring network change because we haven't logged in yet.");
            return;
        }

        _deviceNetworkLogic?.ResetTimeout(3);
    }

    /// <summary>
    /// The driver reports how long traffic has been idle, so the last activity is back-dated. A
    /// report of 120 seconds sets it to now minus 120 seconds.
    /// </summary>
    private void HandleNetworkIdleStatus(uint secondsIdle)
    {
        lock (_networkActivityLock)
        {
            _lastNetworkActivity = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(secondsIdle);
        }
    }

    /// <summary>
    /// Credentials are kept if the app is set to keep them or the identity provider has remember-me
    /// on; otherwise the disconnect removes them.
    /// </summary>
    private void IdleTimeoutLogout(Time currentTime)
    {
        bool rememberMe = (Profile.IdentityProvider as IRememberMe)?.RememberMe ?? false;
        bool keepSettings = _statusProvider.AppSettings.KeepCredentials || rememberMe;

        Logout(removeCredentials: !keepSettings, new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));

        // Calls Process at once so the queued DisconnectingState is applied in this call instead
        // of waiting for a later tick.
        if (IsSuspended)
        {
            Process(currentTime);
        }
    }

    /// <summary>
    /// Forwards profile settings for every client type except Web, Connector and Sso. They are
    /// treated as forced when the token says so or when the client is Headless. The excluded types
    /// only log when the settings are admin-controlled. Client settings and help URL are then read
    /// from the token provider's current authorization data, not from the argument. Each setter
    /// sends the state, so this sends it twice.
    /// </summary>
    private void HandleEntitlementTokenUpdated(AuthorizationData authorizationData)
    {
        _deviceNetworkLogic?.ResetTimeout();

        if (_clientType is not ClientType.Web
            and not ClientType.Connector
            and not ClientType.Sso)
        {
            bool profileSettingsForced = authorizationData.ProfileSettings is { Force: true }
                                         || _clientType == ClientType.Headless;

            _statusProvider.NotifyOnProfileConfigurationsUpdated(authorizationData.ProfileSettings, ConfiguringCollectiveIdentifier, profileSettingsForced);
        }
        else if (authorizationData.ProfileSettings is { ControlledByAdmin: true })
        {
            Log.Info("Client type doesn't support profile configuration. Disregarding.");
        }

        ClientSettings = _tokenProvider.AuthorizationData.ClientSettings;
        HelpUrl = _tokenProvider.AuthorizationData.HelpUrl;

        _settingsManager.UiControllerSettings = UiControllerSettingsContract.FromControllerSettings(ClientSettings);

        // Policy toggles are applied only when the controller set them: NoPolicy leaves the local
        // SAML auto sign-in and auto-start settings untouched. A disabled KeepMeSignedIn deletes
        // stored credentials right away.
        if (_clientSettings is not null)
        {
            if (_clientSettings.KeepMeSignedIn == Toggle.Disabled)
            {
                Log.Info("Keep me signed in is disabled by Policy. Deleting persisted credentials if there are any.");
                _secureStorage.RemoveCredentials(_settingsManager.Profile);
            }

            if (_clientSettings.SamlAutoSignIn != Toggle.NoPolicy)
            {
                _statusProvider.SetAutoSaml(_clientSettings.SamlAutoSignIn == Toggle.Enabled);
            }

            if (_clientSettings.AutoStart != Toggle.NoPolicy)
            {
                _statusProvider.SetAutoStart(_clientSettings.AutoStart == Toggle.Enabled);
            }
        }

        Log.Trace($"Client auto-update URL '{authorizationData.ClientUpdateUrl}'");
        // No URL means no update is offered, so the version update logic is not called.
        if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
        {
            return;
        }

        if (_disposing)
        {
            Log.Debug("Skipping auto-update because disposing");
            return;
        }

        Log.Debug($"Found client update URL '{authorizationData.ClientUpdateUrl}'");
        _versionUpdateLogic.TriggerVersionUpdate(authorizationData.ClientUpdateUrl, authorizationData.ForceClientUpdate);
    }

    public void HandleConnectionStatusChanged()
    {
        _statusProvider.SendCurrentState();
    }

    /// <summary>
    /// A queued state is applied before the current state runs, so a logout requested during the
    /// previous tick takes effect here. On InvalidOperationException the controller and login logic
    /// are disposed but the state is left as it is and nothing replaces them here.
    /// </summary>
    public void Process(Time currentTime)
    {
        UpdateToQueuedState();

        try
        {
            _internalState.Process(currentTime);
        }
        catch (InvalidOperationException ex)
        {
            Log.Warn("InvalidOperationException in Session Process: " + ex.Message);
            _controllerLogic?.Dispose();
            _loginLogic?.Dispose();
        }
    }

    /// <summary>
    /// Does nothing while the platform says the client should not run. Device network logic still
    /// runs while suspended, so it can raise OnResume. Everything after it is skipped while
    /// suspended. Sites are synchronized with the provider's latest set and change flag, then the
    /// site list shown in session details is refreshed.
    /// </summary>
    internal void ProcessSubLogic(Time currentTime)
    {
        if (!_platformTools.ShouldIBeRunning)
        {
            return;
        }

        _deviceNetworkLogic.Process(currentTime);

        if (IsSuspended)
        {
            return;
        }

        _userActionLifeCycleLogic.Process();
        _controllerLogic.Process(currentTime);
        ProcessVpnDriver(currentTime);
        bool siteConfigUpdated = _siteStatusProvider.GetSitesOnChange(out Sites.Types.Sites sites);
        _sitesLogic.SynchronizeSites(sites, siteConfigUpdated, currentTime);
        _clientAppLogic.Process();
        UpdateAvailableSites();
    }

    /// <summary>
    /// An incompatible driver API is only logged and the session carries on. A driver malfunction
    /// queues a logout that keeps credentials and shows the exception message to the user.
    /// </summary>
    private void ProcessVpnDriver(Time currentTime)
    {
        try
        {
            _vpnDriverLogic.Process(currentTime);
        }
        catch (ApiVersionIncompatibleException ex)
        {
            Log.Error("Incompatible TUN driver detected. Details: " + ex.Message);
        }
        catch (VpnDriverMalfunctionException ex)
        {
            Log.Error("Error in TUN driver. Error: " + ex.Message);
            // VPN Driver needs re-install.
            Logout(removeCredentials: false, new ErrorMessage(ex.Message));
        }
    }

    /// <summary>
    /// The pending logout message and the credential-removal flag go to the login logic, then the
    /// message is cleared so it is shown only once. After a successful login the state moves to
    /// LoggedInState. Device network, VPN driver and the sub-logic then run in the same tick, so
    /// device network and driver can run twice here.
    /// </summary>
    internal void ProcessLoggingIn(Time currentTime)
    {
        bool loggedIn = _loginLogic.Process(_logoutErrorMessage, _removeCredentialsOnLogout, currentTime);

        _logoutErrorMessage = null;

        if (!loggedIn)
        {
            return;
        }

        Log.Debug("Login finished.");
        UpdateInternalState(new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout));

        _deviceNetworkLogic?.Process(currentTime);
        ProcessVpnDriver(currentTime);
        ProcessSubLogic(currentTime);
    }

    internal void ProcessDisconnecting()
    {
        Log.Info("Disconnecting.");

        // A credential-removing logout also clears cookies, the remember-me setup and any
        // certificate pin, so the next login starts from nothing stored.
        if (_removeCredentialsOnLogout)
        {
            ClearLoginSettings();
            _platformTools.ClearCookies();
            _statusProvider.AppSettings.Setup.ClearRememberMe();
            (Profile.IdentityProvider as CertificateIdentityProvider)?.SecureCertificate?.RemoveCertificatePin();
        }

        Logout();

        // Carries the controller's KeepMeSignedIn policy into the next login, since ClientSettings
        // itself is not reset here.
        _loginData.ForceKeepMeSignedIn = ClientSettings?.KeepMeSignedIn;

        ActionCenter.CleanUp();
        SessionDetailsHandler.CleanUp();
        _statusProvider.SetupLogic.ApplyProfileConfigurationsFromDiskAsync();
        // Back to LoggingInState so the login view can be shown again. The profile refresh is
        // started after the transition.
        UpdateInternalState(new LoggingInState(this));
        _statusProvider.SetupLogic.RefreshSelectedProfileAsync();
        Log.Debug($"Disconnect complete, internal state '{_internalState}'");
    }

    /// <summary>
    /// The state that Process runs each tick. Its ConnectionStatus is what the session reports.
    /// </summary>
    private SessionLogicState _internalState;
    /// <summary>
    /// Set only by the public Logout and cleared at the start of the next Process call.
    /// </summary>
    private SessionLogicState _queuedState;

    /// <summary>
    /// Creates the sub-logic a state needs. For LoggingInState it creates a new LoginLogic each
    /// time, with the current auto-login flag and whether this is an Sso client.
    /// </summary>
    public void PrepareState(IInternalState internalState)
    {
        Log.Debug("Prepare state '" + internalState.PrintClassName() + "'");
        switch (internalState)
        {
            case LoggingInState:
                _loginLogic = _loginLogicFactory.Create(_loginData, _shouldAutoLogin, _clientType == ClientType.Sso);
                break;
            case LoggedInState:
                // Order matters: the site status provider is created first because device network,
                // VPN driver, sites and controller logic all take it. User-action logic comes
                // before sites, client apps and controller, which take it too. The network
                // activity time is reset so idle measurement starts at this login.
                // UpdateSiteConfig runs last, once every consumer is attached.
                _siteStatusProvider = _connectedLogicFactory.CreateSiteStatusProvider(_loginData);
                _deviceNetworkLogic = _connectedLogicFactory.CreateDeviceNetworkLogic(_siteStatusProvider);
                _deviceNetworkLogic.Initialize();
                _deviceNetworkLogic.OnSuspend += HandleNetworkSuspend;
                _deviceNetworkLogic.OnResume += HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange += HandleIpAddressChange;
                _vpnDriverLogic = _connectedLogicFactory.CreateVpnDriverLogic(_siteStatusProvider);
                _vpnDriverLogic.OnNetworkIdleStatus += HandleNetworkIdleStatus;
                lock (_networkActivityLock)
                {
                    _lastNetworkActivity = DateTimeOffset.UtcNow;
                }

                _userActionLifeCycleLogic = _connectedLogicFactory.CreateUserActionLifeCycleLogic(_loginData);
                _userActionLifeCycleLogic.OnLogout += Logout;
                // Delivers consumables that were queued in _loginData while no user-action logic
                // existed.
                _userActionLifeCycleLogic.Consume(_loginData.Consumables);
                _sitesLogic = _connectedLogicFactory.CreateSitesLogic(_tokenProvider, _userActionLifeCycleLogic, _siteStatusProvider);
                _clientAppLogic = _connectedLogicFactory.CreateClientAppLogic(_tokenProvider, _sitesLogic, _userActionLifeCycleLogic);
                _clientAppLogic.ParseEntitlementToken(_tokenProvider.AuthorizationData.SiteEntitlements);
                _controllerLogic = _connectedLogicFactory.CreateControllerLogic(_loginData, _userActionLifeCycleLogic, _siteStatusProvider);
                _controllerLogic.OnLogout += Logout;
                _siteStatusProvider.UpdateSiteConfig();
                break;
        }
    }

    /// <summary>
    /// LoggingInState only drops its LoginLogic reference. Leaving LoggedInState disposes
    /// controller and user-action logic but keeps the driver, sites, client apps and site status
    /// provider. Those are torn down only when DisconnectingState is discarded, so they outlive the
    /// move into disconnecting.
    /// </summary>
    public void DiscardState(IInternalState internalState)
    {
        Log.Debug("Discard state '" + internalState.PrintClassName() + "'");
        switch (internalState)
        {
            case LoggingInState:
                _loginLogic = null;
                break;
            case LoggedInState:
                _controllerLogic.Dispose();
                _userActionLifeCycleLogic.OnLogout -= Logout;
                _userActionLifeCycleLogic.Dispose();
                _userActionLifeCycleLogic = null;
                _controllerLogic.OnLogout -= Logout;
                _vpnDriverLogic.OnNetworkIdleStatus -= HandleNetworkIdleStatus;
                break;
            case DisconnectingState:
                _deviceNetworkLogic.OnSuspend -= HandleNetworkSuspend;
                _deviceNetworkLogic.OnResume -= HandleNetworkResume;
                _deviceNetworkLogic.OnIpAddressChange -= HandleIpAddressChange;
                _deviceNetworkLogic = null;
                _vpnDriverLogic.Dispose();
                _vpnDriverLogic = null;
                _siteStatusProvider.Dispose();
                _siteStatusProvider = null;
                _sitesLogic.Dispose();
                _sitesLogic = null;
                _clientAppLogic.Dispose();
                _clientAppLogic = null;
                break;
        }
    }

    /// <summary>
    /// Overwrites entitlements.json in the given directory with the indented entitlement contracts,
    /// then adds driver details if a driver exists.
    /// </summary>
    public void LogExtraInfo(string systemTempDir)
    {
        string entitlementsJson = SessionDetailsHandler.GetEntitlementsContracts().ToJson(Serializer.IndentedJson);
        File.WriteAllText(Path.Combine(systemTempDir, "entitlements.json"), entitlementsJson);
        _vpnDriverLogic?.LogExtraInfo();
    }

    /// <summary>
    /// The queued state is cleared even if the current state refuses the transition, so a refused
    /// logout is not retried.
    /// </summary>
    private void UpdateToQueuedState()
    {
        if (_queuedState == null)
        {
            return;
        }

        Log.Debug($"Queued state '{_queuedState}' ({Profile.ToLogString()})");
        UpdateInternalState(_queuedState);
        _queuedState = null;
    }

    /// <summary>
    /// The current state decides whether the move is allowed; if it refuses, nothing changes. The
    /// log runs before the assignment, so it still names the previous state. A status notification
    /// is sent only when the connection status actually differs between the old and new state.
    /// </summary>
    private void UpdateInternalState(SessionLogicState newState)
    {
        if (!_internalState.DoTransition(newState))
        {
            return;
        }

        Log.Info($"NewLogicState '{newState}', prev '{_internalState}' ({Profile.ToLogString()})");

        var changed = _internalState.ConnectionStatus != newState.ConnectionStatus;
        _internalState = newState;
        if (changed)
        {
            HandleConnectionStatusChanged();
        }
    }
}
