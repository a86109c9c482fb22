/*
 * Keeps the client's profile setup and changes it only through a queue of unstarted tasks: the
 * public "Async" methods add a task and raise OnSetupWillBeUpdated, and Process, called by the
 * owner, runs every queued task synchronously on the calling thread, raising OnSetupUpdated after
 * each. Profiles come from stored profiles, from the default or controller URLs in settings, or
 * from profile configurations pushed by a collective, which are applied at once or stored and
 * applied on the next retrieval. For service and web clients with no setup yet, Process re-queues
 * retrieval whenever the retry timer expires.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Resources;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Setup;

public class SetupLogic
{
    public event SetupWillBeUpdated OnSetupWillBeUpdated;
    public event SetupUpdated OnSetupUpdated;
    public event InitializeSetupResult OnInitializeSetupResult;

    /// <summary>
    /// Shared with the queued tasks, which read and change it only inside Process, so its profile
    /// list and selection reflect only tasks that have already run.
    /// </summary>
    private readonly Setup _currentSetup;
    private readonly ISettingsManager _settingsManager;
    private readonly Func<IControllerLoginApi> _controllerLoginApiFactory;
    /// <summary>
    /// Constructed inactive; the retrieval task restarts it only for service or web clients, and a
    /// successful CreateProfile resets it.
    /// </summary>
    private readonly RetryTimer _headlessRetryTimer;
    /// <summary>
    /// Set once InitializeSetup finds at least one usable default or controller URL, before any
    /// profile is actually created from them, and never cleared here.
    /// </summary>
    public bool WillMigrate { get; private set; }

    public SetupLogic(Setup setup, ISettingsManager settingsManager, Func<IControllerLoginApi> controllerLoginApiFactory)
    {
        _currentSetup = setup;
        _settingsManager = settingsManager;
        _controllerLoginApiFactory = controllerLoginApiFactory;
        _headlessRetryTimer = new RetryTimerIncreasing(1, 30, RetryTimer.Behavior.Inactive);
        // Only enqueues the first retrieval; nothing runs until the first Process call, and no
        // handler can be attached yet to see the event this raises.
        RetrieveSetupAsync();
    }

    /// <summary>
    /// Holds tasks that are created but not started; only Process starts them, which keeps all
    /// setup changes in queue order on one thread.
    /// </summary>
    private readonly ConcurrentQueue<Task> _taskProcessingQueue =
        new ConcurrentQueue<Task>();

    public delegate void SetupUpdated();

    public delegate void SetupWillBeUpdated(bool autoLogin = false);

    public delegate void InitializeSetupResult(string errorMessage);

    public void RetrieveSetupAsync()
    {
        // The retrieval work runs later inside Process; the event is raised now, after enqueuing.
        _taskProcessingQueue.Enqueue(new Task(() =>
        {
            if (_settingsManager.IsService || _settingsManager.IsWeb)
            {
                _headlessRetryTimer.RestartTimer(Time.GetTimeInSecondsSinceStart(), RetryTimer.Behavior.Normal);
            }

            // Stored collective configurations are applied before Preload so the profile list read
            // below already includes their changes.
            ApplyProfileConfigurationsFromDisk();

            _currentSetup.Preload();

            var profileIds = _currentSetup.Profiles.Select(p => p.ExtractedId).ToList();
            var usersLastProfile = _settingsManager.Profile;

            // With no profiles at all, setup falls back to the URLs in settings.
            if (profileIds.Count == 0)
            {
                Log.Info("No profiles found. Checking stored setup.");
                InitializeSetup();
                return;
            }

            // The remembered profile no longer exists, so the first profile is chosen and saved;
            // for ids [a, b] and a stored "c", the setting becomes "a".
            if (!profileIds.Contains(usersLastProfile))
            {
                var newProfileId = profileIds.First();
                _settingsManager.Profile = newProfileId;
                usersLastProfile = newProfileId;
            }

            _currentSetup.SetProfile(usersLastProfile);
        }));
        
        OnSetupWillBeUpdated?.Invoke();
    }

    private void InitializeSetup()
    {
        // Cleared so the message reported at the end comes only from this attempt; CheckProfile
        // and failed creations set it again.
        _currentSetup.ErrorMessage = null;
        var defaultProfiles = _settingsManager.DefaultProfiles ?? new List<string>();
        var controllerUrl = _settingsManager.ControllerUrl?.ToString();

        // The controller URL is appended after the defaults, so it is the last candidate; empty
        // entries are skipped and CheckProfile drops invalid ones, recording their error.
        var initialProfileUrls = defaultProfiles
            .Append(controllerUrl)
            .Where(x => !string.IsNullOrEmpty(x) && CheckProfile(x))
            .ToList();

        if (!initialProfileUrls.Any())
        {
            Log.Info("No setup is stored.");
            // URLs were configured but none passed; if all were empty strings, CheckProfile never
            // ran and the generic invalid-URL message is used, e.g. DefaultProfiles [""] with no
            // controller URL.
            if (defaultProfiles.Any() || !string.IsNullOrEmpty(controllerUrl))
            {
                _currentSetup.ErrorMessage ??= DisplayMessages.InvalidControllerUrl;
                OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
                return;
            }

            OnInitializeSetupResult?.Invoke("No profiles configured.");
            return;
        }

        Log.Info("Found stored default profile(s).");
        WillMigrate = true;

        var createdProfiles = new List<Profile>();
        // A URL that fails with ErrorMessageException only records its message and the loop goes
        // on; any other exception leaves the task and is logged by Process.
        foreach (var url in initialProfileUrls)
        {
            try
            {
                var profile = CreateProfile(url);
                createdProfiles.Add(profile);
            }
            catch (ErrorMessageException e)
            {
                _currentSetup.ErrorMessage = e.ErrorMessage.Message;
            }
        }

        if (createdProfiles.Count > 0)
        {
            _currentSetup.Preload();

            // Select a profile for starting
            var presetProfile = createdProfiles.Find(profile => profile.ExtractedId == _settingsManager.Profile)
                                ?? createdProfiles.Last();

            _currentSetup.SetProfile(presetProfile);
        }

        // Raised on partial success as well, carrying the last recorded error, or null when every
        // URL produced a profile.
        OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
    }

    private bool CheckProfile(string url)
    {
        try
        {
            // Validates against the collectives recorded in settings as controlling profiles, not
            // against the collectives of stored profiles as CreateProfile does.
            UrlFormatter.ValidateControllerUrl(url, _settingsManager.ProfilesControlledByAdminCollectives, out _);
        }
        catch (UrlException e)
        {
            if (e.UserFriendlyError == DisplayMessages.ProfilesControlledByAdmin)
            {
                Log.Warn(
                    "Stored profile cannot be applied because the Collective's Client profile configuration still has control. Please use the configurator tool to re-claim control.");
            }
            else
            {
                Log.Warn(e.Message);
            }

            // Stored so InitializeSetup can report why no candidate was usable.
            _currentSetup.ErrorMessage = e.UserFriendlyError;
            return false;
        }

        return true;
    }

    public TaskAwaiter AcceptUserApprovalAsync()
    {
        // The returned awaiter completes only after a later Process call has run the task.
        var task = new Task(() => { _currentSetup.AcceptUserApproval(); });
        _taskProcessingQueue.Enqueue(task);
        return task.GetAwaiter();
    }

    public Profile FindProfile(Uri controllerUrl, string identityProviderName)
    {
        return _currentSetup.FindProfile(controllerUrl, identityProviderName);
    }

    public IList<Profile> ListProfiles()
    {
        return _currentSetup.FetchAllProfiles();
    }

    public TaskAwaiter<Profile> CreateNewProfileAsync(string url, bool autoLogin = false)
    {
        // The flag lets handlers know a login should follow once the profile exists; it is raised
        // before the task is queued.
        OnSetupWillBeUpdated?.Invoke(autoLogin);
        var task = new Task<Profile>(() =>
        {
            var profile = CreateProfile(url);
            _currentSetup.SetProfile(profile);
            _currentSetup.SynchronizeProfile(profile);
            return profile;
        });
        _taskProcessingQueue.Enqueue(task);
        return task.GetAwaiter();
    }

    private Profile CreateProfile(string url)
    {
        Log.Info("Creating a profile.");
        try
        {
            // The distinct, non-empty collectives that configured existing profiles are passed to
            // validation.
            var configuringCollectives = _currentSetup.FetchAllProfiles().Select(x => x.ConfiguringCollective)
                .Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            var profileUri = UrlFormatter.ValidateControllerUrl(url, configuringCollectives, out var profileContract);
            var controllerUrl = new ControllerUrl(profileUri, profileContract.Spa);
            // The login API is created per call and disposed when this method ends, whether it
            // succeeds or throws.
            using var controllerApi = _controllerLoginApiFactory();
            controllerApi.InitializeController(controllerUrl, profileContract.CaFingerprint,
                profileContract.IdentityProviderName, profileContract.NextCaFingerprint,
                out var identityProvider, out var newCertificate, out var newCertificateFingerprint);
            // Without a configured name, the name is built from host and provider, e.g. host "h"
            // and provider "p" give "h-p"; a fingerprint returned by the controller replaces the
            // configured one.
            var profile = new Profile(
                profileContract.ProfileName ?? $"{profileUri.Host}-{identityProvider.Name}",
                controllerUrl,
                newCertificateFingerprint ?? profileContract.CaFingerprint,
                identityProvider);

            _currentSetup.StoreProfile(profile, newCertificate);
            _headlessRetryTimer.Reset();
            return profile;
        }
        catch (UrlException e)
        {
            Log.Info(e.Message);
            // Converted so callers get a user-facing message; InitializeSetup catches this type
            // and continues with the next URL.
            throw new ErrorMessageException(e.UserFriendlyError);
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to create profile: {e.Message}");
            throw;
        }
    }

    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        // Unlike the awaiter-returning methods, the Task itself is returned; it completes during a
        // later Process call.
        var task = new Task(ApplyProfileConfigurationsFromDisk);
        _taskProcessingQueue.Enqueue(task);
        OnSetupWillBeUpdated?.Invoke();
        return task;
    }

    private void ApplyProfileConfigurationsFromDisk()
    {
        // Configurations are read through GetAndDeleteProfileConfigurations; an exception for one
        // collective is logged, and the remaining collectives are still applied.
        var storedProfileConfigurations = _currentSetup.GetAndDeleteProfileConfigurations();
        foreach (var (configuringCollectiveIdentifier, profileContracts) in storedProfileConfigurations)
        {
            try
            {
                ApplyProfileConfiguration(profileContracts.ToProfileConfigurations(), 
                    configuringCollectiveIdentifier);
            }
            catch (Exception e)
            {
                Log.Error($"Failed to apply profile configuration: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Returns true only when the pushed profiles differ from the applied ones, are stored for
    /// later rather than applied, and the settings are not silent.
    /// </summary>
    public bool HandleProfileConfiguration(ProfileSettingsContract profileSettings, 
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, bool applyProfilesDirectly)

    {
        // A collective that no longer claims control is removed as a configuring collective and
        // from the controlling list in settings.
        if (!profileSettings.ControlledByAdmin)
        {
            _currentSetup.RemoveConfiguringCollectiveForCaFingerprint(configuringCollectiveIdentifier.CaFingerprint);
            _settingsManager.ProfilesControlledByAdminCollectives = 
                _settingsManager.ProfilesControlledByAdminCollectives
                    .RemoveIfPresent(configuringCollectiveIdentifier.CaFingerprint);
            return false;
        }

        var configuredProfiles = profileSettings.Profiles.ToProfileConfigurations();
        var appliedProfiles = _currentSetup.Profiles;
        try
        {
            // Any new, changed, user-added or removed profile counts as a difference; otherwise
            // stored configurations are deleted as no longer needed.
            if (configuredProfiles.SelectNewProfiles(appliedProfiles).Any() 
                || configuredProfiles.SelectProfilesToBeUpdated(appliedProfiles, configuringCollectiveIdentifier.CaFingerprint).Any()
                || appliedProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier).Any()
                || appliedProfiles.SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).Any())
            {
                if (applyProfilesDirectly)
                {
                    // The returned task is discarded; the change is applied during the next
                    // Process call, and failures are logged there.
                    _ = ApplyProfileConfigurationAsync(configuredProfiles, configuringCollectiveIdentifier);
                }
                else
                {
                    _currentSetup.StoreProfileConfiguration(configuringCollectiveIdentifier, profileSettings.Profiles);
                    return !profileSettings.Silent;
                }
            }
            else
            {
                _currentSetup.DeleteProfileConfigurations();
            }
        }
        catch (ArgumentException e)
        {
            Log.Error($"Failed to receive profile configuration: {e.Message}");
        }

        return false;
    }

    private Task ApplyProfileConfigurationAsync(List<ProfileConfiguration> configuredProfiles,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        OnSetupWillBeUpdated?.Invoke();
        var newConfigurationTask =
            new Task(() => { ApplyProfileConfiguration(configuredProfiles, configuringCollectiveIdentifier); });
        _taskProcessingQueue.Enqueue(newConfigurationTask);
        return newConfigurationTask;
    }

    private void ApplyProfileConfiguration(List<ProfileConfiguration> configuredProfiles,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        Log.Info("Applying profile configuration from collective");

        // The collective's CA fingerprint is recorded as controlling before profiles change, so
        // CheckProfile rejects stored default URLs for it from then on.
        _settingsManager.ProfilesControlledByAdminCollectives = 
            _settingsManager.ProfilesControlledByAdminCollectives
                .AddIfNotPresent(configuringCollectiveIdentifier.CaFingerprint);

        var appliedProfiles = _currentSetup.FetchAllProfiles().ToList();
        var profilesToBeUpdated = new List<Profile>();
        var profilesToBeCreated = new List<ProfileConfiguration>();

        var newProfiles = configuredProfiles.SelectNewProfiles(appliedProfiles);
        var profilesWithUpdatedConfiguration = configuredProfiles
            .SelectProfilesToBeUpdated(appliedProfiles, configuringCollectiveIdentifier.CaFingerprint);
        var profilesAddedByUser = appliedProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier);
        var profilesToBeRemoved = appliedProfiles
            .SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).ToList();

        profilesToBeCreated.AddRange(newProfiles);
        profilesToBeUpdated.AddRange(profilesWithUpdatedConfiguration);

        // Check if a new unexpected identity provider is used for an existing profile
        foreach (var profile in profilesAddedByUser)
        {
            var foundConfiguredProfile = configuredProfiles.FirstOrDefault(configuredProfile => configuredProfile.IsSameProfileAs(profile));
            if (foundConfiguredProfile == null)
            {
                profilesToBeRemoved.Add(profile);
                continue;
            }

            if (profile.IdentityProvider.Name.Equals(foundConfiguredProfile.IdentityProviderName, StringComparison.InvariantCultureIgnoreCase))
            {
                profilesToBeUpdated.Add(new Profile(foundConfiguredProfile, profile.IdentityProvider, configuringCollectiveIdentifier.CaFingerprint));
            }
            else
            {
                profilesToBeCreated.Add(foundConfiguredProfile);
            }
        }

        // Creations happen first; if one throws, the removals and updates below do not run for
        // this configuration.
        foreach (var profile in profilesToBeCreated)
        {
            Log.Info($"Initializing new {profile.ToLogString()}.");
            InitializeAndStoreProfile(profile, configuringCollectiveIdentifier.CaFingerprint);
        }

        foreach (var profile in profilesToBeRemoved)
        {
            Log.Info($"Removing {profile.ToLogString()}.");
            // Removal is queued, not done here; Process runs it after this task within the same
            // drain, because its loop keeps dequeuing until the queue is empty.
            RemoveProfileAsync(profile);
        }

        foreach (var profile in profilesToBeUpdated)
        {
            Log.Info($"Updating {profile.ToLogString()}.");
            // Null certificate: updated profiles keep their stored certificate, as only creations
            // obtain a new one.
            _currentSetup.StoreProfile(profile, null);
        }

        _currentSetup.Preload();
        // Deletes any configurations stored while this one was pending.
        _currentSetup.GetAndDeleteProfileConfigurations();
    }

    private void InitializeAndStoreProfile(ProfileConfiguration profile, string configuringCollective)
    {
        string fingerprint = null;
        // No next CA fingerprint is passed for collective-configured profiles.
        using var controllerApi = _controllerLoginApiFactory();
        controllerApi.InitializeController(profile.ControllerUrl, profile.CaFingerprint, profile.IdentityProviderName,
            fingerprint, out var identityProvider, out var newCertificate, out var newCertificateFingerprint);
        _currentSetup.StoreProfile(new Profile(profile, identityProvider, configuringCollective), newCertificate);
    }

    public void SetProfileAsync(string profileId)
    {
        OnSetupWillBeUpdated?.Invoke();
        var task = new Task(() =>
        {
            // The check runs when the task runs, so it compares against the selection at that
            // moment, not at the time of the call.
            if (_currentSetup.SelectedProfile?.ExtractedId == profileId)
            {
                Log.Info("Ignoring profile change to the same profile.");
                return;
            }

            _currentSetup.SetProfile(profileId);
        });

        _taskProcessingQueue.Enqueue(task);
    }

    public void RefreshSelectedProfileAsync()
    {
        // Only a selected profile with both an id and a grouping is refreshed; otherwise no event
        // is raised and nothing is queued.
        if (_currentSetup.SelectedProfile?.ExtractedId == null ||
            _currentSetup.SelectedProfile.Grouping == null)
        {
            return;
        }
        
        OnSetupWillBeUpdated?.Invoke();
        var task = new Task(() =>
        {
            // Selecting the same id again reloads it; SetProfileAsync would skip this as a change
            // to the same profile.
            _currentSetup.SetProfile(_currentSetup.SelectedProfile.ExtractedId);
        });

        _taskProcessingQueue.Enqueue(task);
    }

    public void RemoveProfileAsync(Profile profile)
    {
        OnSetupWillBeUpdated?.Invoke();
        var task = new Task(() =>
        {
            _currentSetup.RemoveProfile(profile);
        });

        _taskProcessingQueue.Enqueue(task);
    }

    public bool Process(Time currentTime)
    {
        // Tasks queued while draining, such as removals or retrievals, are run in the same loop.
        if (!_taskProcessingQueue.IsEmpty)
        {
            while (_taskProcessingQueue.TryDequeue(out var task))
            {
                // An exception thrown by a task ends up in that task and does not stop the loop.
                // Callers awaiting it through the returned awaiter see the failure; it is logged
                // here for the tasks that nobody awaits.
                task.RunSynchronously();
                if (task.IsFaulted)
                {
                    Log.Error($"Setup task failed: {task.Exception?.InnerException?.Message}");
                }
                OnSetupUpdated?.Invoke();
            }
        }
        else if ((_settingsManager.IsService || _settingsManager.IsWeb) && !_currentSetup.Created)
        {
            // Headless clients without a profile retry retrieval only when the queue is idle and
            // the increasing retry timer has expired; one with a profile keeps its session.
            if (!_headlessRetryTimer.HasTimedOut(currentTime))
            {
                // Returning early also skips clearing Loading below.
                return false;
            }

            // The retrieval is queued now and runs on the next Process call, since draining is
            // already over.
            RetrieveSetupAsync();
        }

        // Loading is cleared only once the queue is empty, with one more OnSetupUpdated so
        // handlers see the finished state.
        if (_taskProcessingQueue.IsEmpty && _currentSetup.Loading)
        {
            _currentSetup.Loading = false;
            OnSetupUpdated?.Invoke();
        }

        // True only when no work is pending and the setup has been created.
        return _taskProcessingQueue.IsEmpty && _currentSetup.Created;
    }

    public void ReloadProfilesForWebAsync()
    {
        // A reload is ignored while loading so queued work in progress is not thrown away.
        if (_currentSetup.Loading)
        {
            return;
        }
        
        // Tasks dropped here are never started, so anything awaiting them does not complete.
        _taskProcessingQueue.Clear();
        OnSetupWillBeUpdated?.Invoke();
        var reloadingTask = new Task(() =>
        {
            Log.Info("Reloading profiles.");
            _currentSetup.ReloadProfilesForWeb();
            // Retrieval is queued from inside the reload task and runs in the same Process drain,
            // after the profiles have been reloaded.
            RetrieveSetupAsync();
        });
        _taskProcessingQueue.Enqueue(reloadingTask);
    }
}
