using System.Collections.Concurrent;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// The sessions of the client and the current one, with the changes the setup asks for queued
/// until the session collection logic applies them.
/// </summary>
public class SessionCollection
{
    private readonly ConcurrentQueue<ISessionLogic> _removals = new();
    private readonly ConcurrentQueue<Profile> _additions = new();
    private readonly ConcurrentQueue<Profile> _selections = new();
    private List<Profile> _profiles = new();
    private ISessionLogic _currentSessionLogic;

    /// <summary>
    /// Raised with the new current session while the previous one is still current.
    /// </summary>
    public event Action<ISessionLogic> OnSessionChanging;

    public List<ISessionLogic> SessionLogics { get; } = new();

    public ISessionLogic CurrentSessionLogic
    {
        get => _currentSessionLogic;
        set
        {
            OnSessionChanging?.Invoke(value);
            _currentSessionLogic = value;
        }
    }

    public IEnumerable<Profile> Profiles => _profiles;

    public Profile SelectedProfile { get; private set; }

    /// <summary>
    /// The profiles the setup holds, in order of priority.
    /// </summary>
    public void UpdateProfiles(IEnumerable<Profile> profiles)
    {
        _profiles = profiles.ToList();
    }

    public void QueueSessionAddition(Profile profile) => _additions.Enqueue(profile);

    /// <summary>
    /// Queues the removal of the profile's session, when it has one.
    /// </summary>
    public void QueueSessionRemoval(Profile profile)
    {
        if (TryGetSessionLogic(profile, out var sessionLogic))
        {
            _removals.Enqueue(sessionLogic);
        }
    }

    public void QueueSessionSelection(Profile profile)
    {
        if (profile == null)
        {
            return;
        }

        SelectedProfile = profile;
        _selections.Enqueue(profile);
    }

    public bool HasQueuedSessionSelections() => !_selections.IsEmpty;

    public bool TryDequeueSessionRemoval(out ISessionLogic sessionLogic) => _removals.TryDequeue(out sessionLogic);

    public bool TryDequeueSessionAddition(out Profile profile) => _additions.TryDequeue(out profile);

    public bool TryDequeueSessionSelection(out Profile profile) => _selections.TryDequeue(out profile);

    /// <summary>
    /// The first profile other than the excluded one; null when there is none. An excluded profile
    /// that is held again (stored anew, its session removed) is itself the one, for a fresh session.
    /// </summary>
    public Profile GetFirstPrioritizedProfile(Profile excluded)
    {
        return _profiles.Find(profile => profile.ExtractedId == excluded?.ExtractedId)
               ?? _profiles.FirstOrDefault(profile => profile.ExtractedId != excluded?.ExtractedId);
    }

    public bool TryGetSessionLogic(Profile profile, out ISessionLogic sessionLogic)
    {
        sessionLogic = SessionLogics.Find(session => session.Profile.ExtractedId == profile.ExtractedId);
        return sessionLogic != null;
    }

    /// <summary>
    /// The sessions of the profile's group, its own first, when the profile belongs to one that has sessions.
    /// </summary>
    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessionLogics)
    {
        sessionLogics = profile.Grouping == null
                            ? new List<ISessionLogic>()
                            : SessionLogics.FindAll(session => session.Profile.Grouping == profile.Grouping)
                                           .OrderBy(session => session.Profile.ExtractedId != profile.ExtractedId).ToList();
        return sessionLogics.Count > 0;
    }

    public void ClearSessions()
    {
        CurrentSessionLogic = null;
        foreach (var sessionLogic in SessionLogics)
        {
            sessionLogic.Dispose();
        }

        SessionLogics.Clear();
    }
}
