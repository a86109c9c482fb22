/*
 * Connects the front end with the client logic. Calls from the front end are passed on to the
 * session collection logic, setup logic, settings manager and secure storage, and their events are
 * raised again for the UI process. Properties read through the current session; when no session is
 * in use they fall back to this class's own default stores, or to Idle. On each session change,
 * the per-session handlers are detached from the session in use and attached to the incoming one.
 * Most operations finish by raising OnSendCurrentState so the UI reads the state again.
 * SessionCollectionLogic has to be assigned before any method that uses _sessionCollectionLogic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Service;
using Shared.Utility;
using Shared.Utility.Json;


namespace Shared.Client.Logic.Components.Ui
{
    // ## StatusProvider
    // Used by FrontEnd for communication with UserAgent.
    public class StatusProvider : IActionCenterConsumer
    {
        private readonly LogPackageHandler _logPackageHandler;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly ISystemInformationProvider _systemInformationProvider;
        /// <summary>
        /// A single shared settings object: the setters below change it in place, and
        /// UpdateSettings then persists the values.
        /// </summary>
        public readonly AppSettings AppSettings;

        // Define own instances for storage on disconnect.
        private readonly AppShortcutStore _defaultShortcutStore = new AppShortcutStore();
        /// <summary>
        /// Returned by ClientSettings while no session exists, so that property never yields null.
        /// </summary>
        private readonly ControllerDefinedClientSettings _clientSettingsDefault = new ControllerDefinedClientSettings();

        /// <summary>
        /// Same fallback for SessionDetailsHandler, so code such as Ready can write session details
        /// even with no session.
        /// </summary>
        private readonly SessionDetailsHandler _sessionDetailsHandlerDefault = new SessionDetailsHandler();

        // Delegates invoked to send this information to the UI-process.
        public event SuspendOrResumeDelegate OnSuspendOrResume;
        public event CleanUpStateDelegate OnCleanUpState;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event SendStoredSettingsDelegate OnSendStoredSettings;
        public event ShutdownDelegate OnShutdown;
        public event ReadyDelegate OnReady;

        public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        public event SamlLinkDelegate OnSendSamlLink;
        public event WeblinkActivatedDelegate OnSendWeblink;
        public event AutoLoginCancelledDelegate OnAutoLoginCancelled;
        public event LogoutDelegate OnLogout;
        public event Action OnWebStatusUpdated;

        /// <summary>
        /// Set when a web profile reload is requested while not idle; Logout clears it and runs the
        /// deferred reload.
        /// </summary>
        bool _profilesNeedReload;
        private readonly SessionCollection _sessionCollection;
        private SessionCollectionLogic _sessionCollectionLogic;

        public SetupLogic SetupLogic { get; }

        public SessionCollectionLogic SessionCollectionLogic
        {
            private get => _sessionCollectionLogic;
            set
            {
                // The setter also subscribes to the new logic's state and profile-selection
                // events, so assigning it wires this provider to that logic.
                _sessionCollectionLogic = value;
                _sessionCollectionLogic.OnSendCurrentState += SendCurrentState;
                _sessionCollectionLogic.OnProfileSelected += profileId =>
                {
                    // Persists the chosen profile id first, then points the setup's selection at
                    // the profile with a matching ExtractedId, or at null if none matches.
                    _settingsManager.Profile = profileId;
                    // Also a profile the session collection chose by itself: the state names the one in use.
                    AppSettings.Setup.SelectedProfile = AppSettings.Setup.Profiles.FirstOrDefault(profile => profile.ExtractedId == profileId);
                };
            }
        }

        /// <summary>
        /// Every session-dependent property reads through this, so all of them follow the
        /// collection's current session.
        /// </summary>
        private ISessionLogic CurrentSessionLogic => _sessionCollection.CurrentSessionLogic;

        /// <summary>
        /// Null when no session is in use; AppShortcutStore then falls back to the default store.
        /// </summary>
        public IActionCenter ActionCenter { get { return CurrentSessionLogic?.ActionCenter; } }
        public AppShortcutStore AppShortcutStore { get { return ActionCenter?.AppShortcutStore ?? _defaultShortcutStore; } }

        public ControllerDefinedClientSettings ClientSettings { get { return CurrentSessionLogic?.ClientSettings ?? _clientSettingsDefault; } }
        public string HelpUrl { get { return CurrentSessionLogic?.HelpUrl; } }
        public SessionDetailsHandler SessionDetailsHandler { get { return CurrentSessionLogic?.SessionDetailsHandler ?? _sessionDetailsHandlerDefault; } }
        /// <summary>
        /// Idle when there is no session, and ReloadWebProfiles reloads at once only in that state.
        /// </summary>
        public ConnectionStatus ConnectionStatus { get { return CurrentSessionLogic?.ConnectionStatus ?? ConnectionStatus.Idle; } }

        public bool Suspended { get { return CurrentSessionLogic?.IsSuspended ?? false; } }

        /// <summary>
        /// The null-conditional covers the whole chain, so the result is null when there is no
        /// session.
        /// </summary>
        public string CurrentCollective { get { return CurrentSessionLogic?.Profile.CaFingerprint; } }

        public IReadOnlyList<string> ProfilesControlledByAdminCollectives
        {
            get => _settingsManager.ProfilesControlledByAdminCollectives;
            set => _settingsManager.ProfilesControlledByAdminCollectives = value;
        }

        /// <summary>
        /// Subscribes to setup, log, storage and session-collection events. SessionCollectionLogic
        /// is not set here and must be assigned separately.
        /// </summary>
        public StatusProvider(SetupLogic setupLogic, LogPackageHandler logPackageHandler, ISettingsManager settingsManager,
            ISecureStorage secureStorage, ISystemInformationProvider systemInformationProvider, AppSettings appSettings,
            SessionCollection sessionCollection)
        {

            SetupLogic = setupLogic;
            SetupLogic.OnSetupUpdated += HandleSetupUpdated;
            SetupLogic.OnSetupWillBeUpdated += HandleSetupWillBeUpdated;

            _logPackageHandler = logPackageHandler;
            _logPackageHandler.OnSaveLogs += HandleSaveLogs;

            _settingsManager = settingsManager;

            _secureStorage = secureStorage;
            _secureStorage.OnReload += ReloadWebProfiles;
            _systemInformationProvider = systemInformationProvider;
            AppSettings = appSettings;

            _sessionCollection = sessionCollection;
            // Only the changing event is hooked here; the per-session handlers are attached in
            // HandleSessionChanging.
            _sessionCollection.OnSessionChanging += HandleSessionChanging;
        }

        // Get complete list of pending provider for the client, if linked with one. Returns empty list otherwise.
        public List<IAction> GetPendingConsumerActions()
        {
            // Returns a fresh empty list when there is no session, so callers can iterate without
            // checking for null.
            if (ActionCenter != null)
            {
                return ActionCenter.GetPendingConsumerActions();
            }
            else
            {
                return new List<IAction>();
            }

        }


        public IUserAction GetUserActionFromId(string id)
        {
            // Null both when there is no session and when the action center has no match.
            return ActionCenter?.GetUserActionFromId(id);
        }


        // METHODS TO BE CALLED BY FRONTEND
        //#####################################
        // General status
        private void HandleSessionChanging(ISessionLogic sessionLogic)
        {
            // Detaching from the session in use before attaching to the incoming one keeps UI
            // events from arriving from two sessions at once.
            if (ActionCenter != null)
            {
                ActionCenter.OnPendingConsumerActionsUpdated -= NotifyOnPendingConsumerActionsUpdated;
                ActionCenter.OnSendWeblink -= NotifyOnSendWeblink;
                ActionCenter.OnSendSamlLink -= NotifyOnSendSamlLink;
                ActionCenter.OnSendCurrentState -= SendCurrentState;
            }

            if (SessionDetailsHandler != null)
            {
                SessionDetailsHandler.OnWebStatusUpdated -= NotifyOnWebStatusUpdated;
            }

            // With a null session, every handler has been removed and no web-status update is
            // raised.
            if (sessionLogic == null)
            {
                Log.Info("No session currently in use");
                return;
            }
            sessionLogic.SessionDetailsHandler.OnWebStatusUpdated += NotifyOnWebStatusUpdated;
            // Raised at once because the web status may differ in the new session, before that
            // session raises any event of its own.
            OnWebStatusUpdated?.Invoke();
            Log.Debug("Session has been updated");
            sessionLogic.ActionCenter.OnPendingConsumerActionsUpdated += NotifyOnPendingConsumerActionsUpdated;
            sessionLogic.ActionCenter.OnSendWeblink += NotifyOnSendWeblink;
            sessionLogic.ActionCenter.OnSendSamlLink += NotifyOnSendSamlLink;
            sessionLogic.ActionCenter.OnSendCurrentState += SendCurrentState;
        }

        // A link added with auto login, until the next update is announced, and the profile selected before it.
        private bool _linkAutoLogin;
        /// <summary>
        /// Lets HandleSetupUpdated tell whether the update changed the selected profile.
        /// </summary>
        private Profile _selectedBeforeLink;

        // The setup shows as loading until its queued work has run; a profile added with auto login
        // signs in with what is stored, as after Ready with auto login, once the link is accepted.
        private void HandleSetupWillBeUpdated(bool autoLogin)
        {
            // Sets Loading and sends the state right away, so the UI shows loading before the
            // queued setup work runs.
            AppSettings.Setup.Loading = true;
            _linkAutoLogin = autoLogin;
            _selectedBeforeLink = _sessionCollection.SelectedProfile;
            SendCurrentState();
        }

        // An accepted link selects its new profile before the sessions are processed; a refused one
        // selects none.
        private void HandleSetupUpdated()
        {
            // Example: with auto login, profile A selected before and B after, auto login is
            // requested and the flag is cleared. If the link was refused and A stays selected,
            // nothing is requested and the flag stays set until the next HandleSetupWillBeUpdated
            // overwrites it.
            if (_linkAutoLogin && _sessionCollection.SelectedProfile != _selectedBeforeLink)
            {
                _sessionCollectionLogic.ShouldAutoLogin = true;
                _linkAutoLogin = false;
            }

            SendCurrentState();
        }

        // Force (re)send current state to the frontend.
        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        // Clean the state, when sending state is no longer viable.
        public void CleanState()
        {
            Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        // Initiate logout. Reset the auth provider and disconnect next time the transport is closed.
        public void Logout(bool clearCredentials)
        {
            Log.Debug("Logging out");


            // Any reload deferred by ReloadWebProfiles runs after the logout is issued. It is
            // started without awaiting, so Logout returns before the reload ends.
            _sessionCollectionLogic.Logout(clearCredentials);

            if (_profilesNeedReload)
            {
                _profilesNeedReload = false;
                SetupLogic.ReloadProfilesForWebAsync();
            }
        }

        public void Suspend()
        {
            Log.Debug("Suspending");

            // The notification comes after suspending, so the state it sends already reflects the
            // new Suspended value.
            SessionCollectionLogic.Suspend();
            NotifyOnSuspendOrResume();
        }

        public void Resume()
        {
            Log.Debug("Resuming");

            // Resumes before notifying, for the same reason as Suspend.
            SessionCollectionLogic.Resume();
            NotifyOnSuspendOrResume();
        }

        public void Shutdown()
        {
            Log.Debug("Shutting down");

            OnShutdown?.Invoke();
        }

        public void SwitchProfile(string id)
        {
            Log.Debug($"Switch profile {id}");

            // Not awaited, so this returns before the profile switch has finished.
            SetupLogic.SetProfileAsync(id);
        }

        /// <summary>
        /// The sign-in the client started on its own stops, and none starts again by itself.
        /// </summary>
        public void CancelAutoLogin()
        {
            // The order is: the logic stops auto login, listeners hear of the cancellation, then
            // the state is sent.
            _sessionCollectionLogic.CancelAutoLogin();
            OnAutoLoginCancelled?.Invoke();
            SendCurrentState();
        }

        public void AbortProfileSelection()
        {
            _sessionCollectionLogic.AbortProfileSelection();
        }

        public bool ProfileSelectionOngoing => _sessionCollectionLogic.ProfileSelectionOngoing;

        public void ReloadWebProfiles()
        {
            Log.Info("Signal received for reloading web profiles.");

            // A reload happens only while idle; otherwise it is deferred until the next Logout.
            if (ConnectionStatus == ConnectionStatus.Idle)
            {
                SetupLogic.ReloadProfilesForWebAsync(); // Try to reload the profile information.
            }
            else
            {
                _profilesNeedReload = true; // Store flag to indicate that reloading is needed. Such that it can be performed asap.
            }
        }

        public void ClearProfiles()
        {
            // Schedules one removal per profile in the collection at call time, without waiting
            // for any of them.
            foreach (Profile profile in _sessionCollection.Profiles)
            {
                SetupLogic.RemoveProfileAsync(profile); // Schedule removal of the profile.
            }
        }

        public void WipeData()
        {
            Log.Debug("Wiping data");

            // Secure storage is wiped before the settings manager.
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }


        public void Ready(ReadyParams readyParams)
        {
            // The parameters are serialized to JSON only when debug logging is enabled.
            if (Log.IsDebugEnabled)
            {
                Log.Debug("NotifyOnReady with " + $"'{readyParams.ToJson()}'");
            }

            Log.Trace("Received ready");

            // An empty or missing blob leaves storage and settings untouched. Otherwise the blob
            // is loaded into secure storage first, and two settings are then copied from the
            // settings manager into AppSettings.
            if (!string.IsNullOrEmpty(readyParams.StoredSettingsBlob))
            {
                Log.Info("Received storage blob from the UI.");
                _secureStorage.SaveFromBlob(readyParams.StoredSettingsBlob);
                AppSettings.AutoSaml = _settingsManager.AutoSaml;
                AppSettings.NoIntroMessage = _settingsManager.NoIntroMessage;
                if (AppSettings.NoIntroMessage)
                {
                    // With the intro turned off, the banner counts as already shown, in the
                    // current session's details or in the default details when there is no
                    // session.
                    SessionDetailsHandler.SessionDetails.PortalBannerShown = true;
                }
            }

            OnReady?.Invoke();

            SendCurrentState();

            // Auto login is enabled or disabled only after OnReady has been raised and the first
            // state has been sent.
            _sessionCollectionLogic.ShouldAutoLogin = readyParams.AutoLogin;
        }

        public void SetAutoStart(bool autoStart)
        {
            // Each setter below changes AppSettings in place, then calls UpdateSettings to persist
            // the value and send the state.
            AppSettings.AutoStart = autoStart;
            UpdateSettings(AppSettings);
        }

        public void SetAutoSaml(bool autoSaml)
        {
            AppSettings.AutoSaml = autoSaml;
            UpdateSettings(AppSettings);
        }

        public void SetKeepCredentials(bool value)
        {
            AppSettings.KeepCredentials = value;
            UpdateSettings(AppSettings);
        }

        public void SetPinCaching(bool pinCaching)
        {
            AppSettings.PinCaching = pinCaching;
            UpdateSettings(AppSettings);
        }

        public void SetLocale(string locale)
        {
            Log.Info($"Setting locale to {locale}.");
            // Only the language changes here; nothing is persisted and no state is sent.
            I18NHelper.SetLanguageFromLocale(locale);
        }

        public void SetNoIntroMessage(bool noIntroMessage)
        {
            AppSettings.NoIntroMessage = noIntroMessage;
            UpdateSettings(AppSettings);
        }

        public void SetSystemInformation(string locale, string os, string version, string deviceId, object browser, string host)
        {
            Log.Info($"Setting system information to locale: {locale}, os: {os}, version: {version}, deviceId: {deviceId}");
            _systemInformationProvider.SetWebInformation(locale, os, deviceId, browser);
            // The host is kept only in AppSettings and is not passed to the system information
            // provider.
            AppSettings.BrowserHost = host;
        }

        public string SaveLogs()
        {
            // Returns whatever the log handler returns; that handler calls HandleSaveLogs back for
            // the session's extra info and the shortcut store.
            return _logPackageHandler.SaveLogs();
        }

        public void PortalIntroductionShown()
        {
            SessionCollectionLogic.PortalBannerShown();
        }

        public void SendStoredSettings(string secureStorageBlob)
        {
            // Passes the blob to the UI unchanged.
            OnSendStoredSettings?.Invoke(secureStorageBlob);
        }

        // Called from the frontend to indicate the UI settings, eg. when the UI changes a settings.
        private void UpdateSettings(AppSettings settings)
        {
            Log.Trace("[NotifyOnSettingsUpdated]");
            // In service mode nothing is persisted and no state is sent, although the caller has
            // already changed AppSettings.
            if (_settingsManager.IsService)
            {
                return;
            }

            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
            _settingsManager.KeepCredentials = settings.KeepCredentials;
            _settingsManager.PinCaching = settings.PinCaching;
            _settingsManager.NoIntroMessage = settings.NoIntroMessage;
            // Turning PIN caching off removes the cached PIN from the selected profile's
            // certificate at once. The as-cast skips providers that are not certificate-based, and
            // the null-conditionals skip a missing profile or certificate.
            if (!settings.PinCaching)
            {
                (_sessionCollection.SelectedProfile?.IdentityProvider as CertificateIdentityProvider)?.SecureCertificate?
                    .RemoveCertificatePin();
            }

            SendCurrentState();
        }


        // Notify on event methods. This informs the frontend about new status.
        private void NotifyOnSuspendOrResume()
        {
            Log.Trace("[NotifyOnSuspendOrResume]");
            OnSuspendOrResume?.Invoke();
            SendCurrentState();

        }

        public void NotifyOnProfileConfigurationsUpdated(ProfileSettingsContract profileSettings, ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)
        {
            Log.Trace("[NotifyOnProfileConfigurationReceived]");

            // A null configuration means nothing has changed, so neither the setup nor the user
            // actions are touched.
            if (profileSettings == null)
            {
                Log.Debug("Empty profile configuration received. Disregarding.");
                // ignore if nothing changed
                // eg: if client is restarted without any new settings from from controller
                return;
            }

            if (configuringCollectiveIdentifier == null)
            {
                Log.Warn("Not possible to configure profiles without collective identifier.");
                return;
            }

            // True adds a user action whose callback applies the configurations from disk without
            // awaiting; false removes any such action. The state is sent in both cases.
            if (SetupLogic.HandleProfileConfiguration(profileSettings, configuringCollectiveIdentifier, applyProfilesDirectly))
            {
                _sessionCollectionLogic.AddProfileConfigurationUserAction(
                    () => SetupLogic.ApplyProfileConfigurationsFromDiskAsync());
            }
            else
            {
                _sessionCollectionLogic.RemoveProfileConfigurationUserAction();
            }
            SendCurrentState();
        }

        // Called when PendingProvider changes it's pending action.
        private void NotifyOnPendingConsumerActionsUpdated()
        {
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");

            // Listeners are notified first, then the full state is sent.
            OnPendingConsumerActionsUpdated?.Invoke();
            SendCurrentState();
        }

        // SSO related, Here `Nullable` has been used for compability with already defined functions.
        private void NotifyOnSendSamlLink(string url, Guid? instance)
        {
            Log.Trace("[NotifyOnSendSamlLink]");

            // Without an instance, only the first subscriber receives the link, through
            // DynamicInvoke. With an instance, every subscriber does.
            if (instance == null)
            {
                OnSendSamlLink?.GetInvocationList().FirstOrDefault()?.DynamicInvoke(url, instance);
            }
            else
            {
                OnSendSamlLink?.Invoke(url, instance);
            }
        }

        // Send URL to the UI. There it will be displayed as a hyperlink.
        private void NotifyOnSendWeblink(string url)
        {
            Log.Trace("[NotifyOnSendWeblink]");

            // The URL is passed to subscribers unchanged.
            OnSendWeblink?.Invoke(url);
        }

        // Called when the session's web status changes; reaches whoever subscribes at that time.
        private void NotifyOnWebStatusUpdated()
        {
            // Raises the event again, reaching whoever is subscribed at the time it fires.
            OnWebStatusUpdated?.Invoke();
        }

        // Called by LogPackageHandler when new logs are stored.
        private AppShortcutStore HandleSaveLogs(string systemTempDir)
        {
            // Logs extra info from the current session, if there is one, then returns the shortcut
            // store, which falls back to the default store when there is no session.
            CurrentSessionLogic?.LogExtraInfo(systemTempDir);
            return AppShortcutStore;
        }

    }
}
