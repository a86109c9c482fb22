using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The client's profiles and the one selected, as kept in secure storage; SetupLogic serialises
/// every change to it. Changes that concern sessions are queued on the session collection.
/// </summary>
public class Setup
{
    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;
    private readonly SessionCollection _sessionCollection;
    private List<Profile> _profiles = new();

    public Setup(ISecureStorage secureStorage, ISettingsManager settingsManager, SessionCollection sessionCollection)
    {
        _secureStorage = secureStorage;
        _settingsManager = settingsManager;
        _sessionCollection = sessionCollection;
    }

    public IEnumerable<Profile> Profiles => _profiles;

    public Profile SelectedProfile { get; set; }

    /// <summary>
    /// The last error of setting up profiles, for the user.
    /// </summary>
    public string ErrorMessage { get; set; }

    /// <summary>
    /// True until the queued setup work has all run.
    /// </summary>
    public bool Loading { get; set; } = true;

    /// <summary>
    /// True once there is a profile.
    /// </summary>
    public bool Created => _profiles.Count > 0;

    /// <summary>
    /// The user approved the profiles set up for them.
    /// </summary>
    public bool UserApproved { get; private set; }

    /// <summary>
    /// Loads the stored profiles and hands them to the session collection.
    /// </summary>
    public void Preload()
    {
        _profiles = FetchAllProfiles().ToList();
        _sessionCollection.UpdateProfiles(_profiles);
        foreach (var profile in _profiles.Where(profile => profile.Grouping != null))
        {
            if (!_sessionCollection.TryGetSessionLogic(profile, out _))
            {
                _sessionCollection.QueueSessionAddition(profile);
            }
        }
    }

    public IList<Profile> FetchAllProfiles()
    {
        var profiles = new List<Profile>();
        foreach (var id in _secureStorage.FetchProfileIds() ?? [])
        {
            try
            {
                var profile = _secureStorage.LoadProfile(id)?.ToObject<Profile>();
                if (profile != null)
                {
                    profiles.Add(profile);
                }
            }
            catch (FormatException e)
            {
                Log.Warn($"Stored profile '{id}' cannot be read: {e.Message}");
            }
        }

        return profiles;
    }

    public Profile FindProfile(Uri controllerUrl, string identityProviderName)
    {
        return FetchAllProfiles().FirstOrDefault(profile =>
            Uri.Compare(profile.ControllerUrl?.Url, controllerUrl, UriComponents.HostAndPort, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0
            && string.Equals(profile.IdentityProvider?.Name, identityProviderName, StringComparison.OrdinalIgnoreCase));
    }

    public void SetProfile(string id)
    {
        var profile = _profiles.Find(candidate => candidate.ExtractedId == id);
        if (profile == null)
        {
            Log.Warn($"No profile '{id}' to select.");
            return;
        }

        SetProfile(profile);
    }

    public void SetProfile(Profile profile)
    {
        Log.Info($"Selecting {profile.ToLogString()}.");
        SelectedProfile = profile;
        _settingsManager.Profile = profile.ExtractedId;
        _sessionCollection.QueueSessionSelection(profile);
    }

    /// <summary>
    /// Stores the profile, replacing one with the same id, and the CA certificate it was trusted
    /// with when one is given; a session of the replaced profile is removed.
    /// </summary>
    public void StoreProfile(Profile profile, string newCaCertificate)
    {
        if (!string.IsNullOrEmpty(newCaCertificate))
        {
            _secureStorage.StoreCaCertificate(profile.ControllerUrl.Url.Host, newCaCertificate);
        }

        _secureStorage.StoreProfile(profile.ExtractedId, profile.ToJson());
        var replaced = _sessionCollection.TryGetSessionLogic(profile, out _);
        _sessionCollection.QueueSessionRemoval(profile);
        Preload();
        // Preload still sees the replaced session: a profile of a group gets its fresh one after the removal.
        if (replaced && profile.Grouping != null)
        {
            _sessionCollection.QueueSessionAddition(profile);
        }
    }

    /// <summary>
    /// Makes a newly created profile known to the session collection.
    /// </summary>
    public void SynchronizeProfile(Profile profile)
    {
        _sessionCollection.UpdateProfiles(_profiles);
    }

    /// <summary>
    /// A service's credentials stay: they are its configuration's (its storage gives them to every
    /// profile), and its profiles are cleared to set up again.
    /// </summary>
    public void RemoveProfile(Profile profile)
    {
        Log.Info($"Removing {profile.ToLogString()}.");
        _secureStorage.RemoveProfile(profile.ExtractedId);
        if (!_settingsManager.IsService)
        {
            _secureStorage.RemoveCredentials(profile.ExtractedId);
        }

        _sessionCollection.QueueSessionRemoval(profile);
        if (SelectedProfile?.ExtractedId == profile.ExtractedId)
        {
            SelectedProfile = null;
        }

        Preload();
    }

    public void AcceptUserApproval()
    {
        Log.Info("The user approved the profiles.");
        UserApproved = true;
    }

    /// <summary>
    /// Forgets the remember-me choice of every profile.
    /// </summary>
    public void ClearRememberMe()
    {
        foreach (var profile in FetchAllProfiles().Where(profile => profile.IdentityProvider is IRememberMe { RememberMe: true }))
        {
            ((IRememberMe)profile.IdentityProvider).RememberMe = false;
            _secureStorage.StoreProfile(profile.ExtractedId, profile.ToJson());
        }

        Preload();
    }

    /// <summary>
    /// Moves the profiles that trust the current CA on to the next one, after the Controller
    /// changed its CA.
    /// </summary>
    public void MigrateProfilesCaFingerprints(string currentCaFingerprint, string nextCaFingerprint)
    {
        foreach (var profile in FetchAllProfiles().Where(profile => string.Equals(profile.CaFingerprint, currentCaFingerprint,
                                                                                  StringComparison.OrdinalIgnoreCase)))
        {
            profile.CaFingerprint = nextCaFingerprint;
            if (profile.ConfiguringCollective != null)
            {
                profile.ConfiguringCollective = nextCaFingerprint;
                profile.Grouping = nextCaFingerprint;
            }

            _secureStorage.StoreProfile(profile.ExtractedId, profile.ToJson());
        }

        Preload();
    }

    /// <summary>
    /// The profiles of this collective become the user's own.
    /// </summary>
    public void RemoveConfiguringCollectiveForCaFingerprint(string caFingerprint)
    {
        foreach (var profile in FetchAllProfiles().Where(profile => profile.ConfiguringCollective == caFingerprint))
        {
            profile.ConfiguringCollective = null;
            profile.Grouping = null;
            _secureStorage.StoreProfile(profile.ExtractedId, profile.ToJson());
        }

        Preload();
    }

    /// <summary>
    /// Keeps a collective's profile configuration until the user agrees to apply it.
    /// </summary>
    public void StoreProfileConfiguration(ConfiguringCollectiveIdentifier collective, List<ProfileContract> profiles)
    {
        _secureStorage.StoreProfileConfiguration(collective.ToJson(), profiles.ToJson());
    }

    /// <summary>
    /// The stored profile configurations, which are removed from storage once read.
    /// </summary>
    public IEnumerable<(ConfiguringCollectiveIdentifier, List<ProfileContract>)> GetAndDeleteProfileConfigurations()
    {
        return (_secureStorage.GetAndDeleteProfileConfigurations() ?? [])
                             .Select(stored => (stored.configuringCollectiveIdentifier.ToObject<ConfiguringCollectiveIdentifier>(),
                                                stored.configurationJson.ToObject<List<ProfileContract>>()))
                             .ToList();
    }

    public void DeleteProfileConfigurations()
    {
        _ = GetAndDeleteProfileConfigurations();
    }

    /// <summary>
    /// Forgets every session and loaded profile, to load them again.
    /// </summary>
    public void ReloadProfilesForWeb()
    {
        _sessionCollection.ClearSessions();
        _profiles = new List<Profile>();
        SelectedProfile = null;
        _sessionCollection.UpdateProfiles(_profiles);
    }
}
