/*
 * Drives the session logics kept in a SessionCollection from a periodic Process call. Each pass
 * drains the collection's queues of removals, additions and selections, in that order. When
 * nothing is current it picks the highest prioritized profile, then runs idle handling over all
 * sessions and processes the current one. A switch suspends a logged-in current session and picks
 * a session from the profile's group under a cancellation token that AbortProfileSelection can
 * trigger. It then resumes the chosen session if it is suspended, and the remaining public members
 * forward to the current session when there is one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Debug;
using Shared.Extensions;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Factory;

namespace Shared.Client.Logic
{
    public class SessionCollectionLogic : IDisposable
    {
        private readonly SessionLogicFactory _sessionLogicFactory;
        private readonly SessionCollection _sessionCollection;
        private readonly IClientIdleLogic _idleLogic;

        private List<ISessionLogic> SessionLogics => _sessionCollection.SessionLogics;
        private ISessionLogic CurrentSessionLogic { get => _sessionCollection.CurrentSessionLogic; set => _sessionCollection.CurrentSessionLogic = value; }


        public event Action OnSendCurrentState;

        // event to be triggered when a new profile is selected
        public event Action<string> OnProfileSelected;

        /// <summary>
        /// Non-null only while ProcessSwitchSession is choosing a session; AbortProfileSelection
        /// cancels it.
        /// </summary>
        private CancellationTokenSource _profileSelectionCts;


        public void AbortProfileSelection()
        {
            try
            {
                // ReSharper disable once MethodHasAsyncOverload
                _profileSelectionCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The selection ended meanwhile; there is nothing left to abort.
            }
        }

        // Waiting for apply or abort?
        public bool ProfileSelectionOngoing => _profileSelectionCts?.IsCancellationRequested == false || _sessionCollection.HasQueuedSessionSelections();


        /// <summary>
        /// Passed to the factory as each session is created, so a change affects only sessions
        /// created afterwards.
        /// </summary>
        public bool ShouldAutoLogin { get; set; } = true;

        public SessionCollectionLogic(SessionLogicFactory sessionLogicFactory, SessionCollection sessionCollection, IClientIdleLogic idleLogic)
        {
            _sessionLogicFactory = sessionLogicFactory;
            _sessionCollection = sessionCollection;
            _idleLogic = idleLogic;
        }

        /// <summary>
        /// Returns false when no session is current after the queues are drained; in that case
        /// neither idle handling nor any session is processed.
        /// </summary>
        public bool Process(Time currentTime)
        {
            // Removals come first because removing the current session queues a selection, which
            // the selection loop below handles in the same pass. Additions come before selections
            // so a newly added profile already has its session.
            while (_sessionCollection.TryDequeueSessionRemoval(out ISessionLogic session))
            {
                RemoveSession(session);
            }

            while (_sessionCollection.TryDequeueSessionAddition(out Profile addedProfile))
            {
                CreateSessionLogic(addedProfile);
            }

            while (_sessionCollection.TryDequeueSessionSelection(out Profile selectedProfile))
            {
                ProcessSwitchSession(currentTime, selectedProfile);
            }

            if (CurrentSessionLogic == null)
            {
                // Nothing has yet been selected, select the highest prioritized profile it exists.
                Profile profile = _sessionCollection.GetFirstPrioritizedProfile(null);
                if (profile != null)
                {
                    Log.Info("No current session logic, selecting the highest prioritized profile.");
                    ProcessSwitchSession(currentTime, profile);
                }
            }

            if (CurrentSessionLogic == null)
            {
                return false;
            }

            // Idle handling sees every session, but only the current one is processed.
            _idleLogic.Process(currentTime, SessionLogics);
            CurrentSessionLogic.Process(currentTime);

            return true;
        }

        private void ProcessSwitchSession(Time currentTime, Profile profile)
        {
            Log.Info("Switching to " + profile.ToLogString());

            // Created before the state event so listeners already see ProfileSelectionOngoing as
            // true.
            _profileSelectionCts = new CancellationTokenSource();
            OnSendCurrentState?.Invoke();

            if (CurrentSessionLogic?.ConnectionStatus.IsLoggedIn() == true)
            {
                Log.Info("Suspending the previous " + CurrentSessionLogic.Profile.ToLogString());
                CurrentSessionLogic.Suspend(false);
                // Processed once right after suspending, so the suspension is acted on before
                // another session becomes current.
                CurrentSessionLogic.Process(currentTime);
            }

            List<ISessionLogic> sessionLogics = FindOrCreateSessionLogics(profile);
            try
            {
                CurrentSessionLogic = sessionLogics.SelectSessionLogic(_profileSelectionCts.Token);
            }
            catch (OperationCanceledException)
            {
                // On cancellation the previous current session stays; only when there was none is
                // a weighted random pick made from the same group, so a session is still chosen.
                Log.Info("Profile selection was aborted by user. Keeping the previous profile.");
                if (CurrentSessionLogic == null)
                {
                    // If there was no previous profile, select the next best and abort the selection.
                    Log.Info("No previous profile. Selecting profile in group.");
                    CurrentSessionLogic = sessionLogics.SelectSessionLogicOnWeight(new Random());
                }
            }
            finally
            {
                // Cleared in every outcome, so ProfileSelectionOngoing falls back to the queue
                // check and a late abort finds nothing to cancel.
                _profileSelectionCts.Dispose();
                _profileSelectionCts = null;

                // Listeners hear only about profiles with an ExtractedId, while the state event
                // fires either way.
                if (CurrentSessionLogic?.Profile.ExtractedId != null)
                {
                    OnProfileSelected?.Invoke(CurrentSessionLogic.Profile.ExtractedId);
                }

                OnSendCurrentState?.Invoke();
            }

            if (CurrentSessionLogic?.IsSuspended == true)
            {
                Log.Info("Resuming " + CurrentSessionLogic.Profile.ToLogString() + ".");
                CurrentSessionLogic.Resume();
            }
            Log.Info("Switched to " + (CurrentSessionLogic?.Profile?.ToLogString() ?? "[NO PROFILE]") + ".");
        }

        /// <summary>
        /// Returns the existing group for the profile, or a one-element list holding a newly
        /// created session.
        /// </summary>
        private List<ISessionLogic> FindOrCreateSessionLogics(Profile profile)
        {
            if (!_sessionCollection.TryGetSessionLogics(profile, out List<ISessionLogic> sessionLogics))
            {
                sessionLogics = new List<ISessionLogic> { CreateSessionLogic(profile) };
            }
            return sessionLogics;
        }

        private void AddSessionLogic(ISessionLogic sessionLogic)
        {
            // Skips if we already have the session

            bool existingSessionFound = _sessionCollection.TryGetSessionLogic(sessionLogic.Profile, out _);

            if (existingSessionFound)
            {
                return;
            }

            SessionLogics.Add(sessionLogic);
        }

        /// <summary>
        /// Called both for queued additions and during switching, so a profile that is already
        /// present reuses its session with a warning instead of getting a duplicate.
        /// </summary>
        private ISessionLogic CreateSessionLogic(Profile profile)
        {
            // If the session already exists, return it instead of creating a new one

            if (_sessionCollection.TryGetSessionLogic(profile, out ISessionLogic existingSession))
            {
                Log.Warn("Session for " + profile.ToLogString() + " already exists ");
                return existingSession;
            }

            Log.Info("Creating session for " + profile.ToLogString() + ".");

            ISessionLogic sessionLogic = _sessionLogicFactory.Create(profile, ShouldAutoLogin);

            AddSessionLogic(sessionLogic);

            return sessionLogic;
        }

        private void RemoveSession(ISessionLogic session)
        {
            Log.Info("Removing session " + session.Profile.ToLogString() + ".");
            bool isRemoved = SessionLogics.Remove(session);

            // A session that is not in the list is not disposed, and no state event fires.
            if (!isRemoved)
            {
                Log.Info("Could not find the session.");
                return;
            }

            if (session == CurrentSessionLogic)
            {
                CurrentSessionLogic = null;
                // The removed session's profile goes to the priority lookup and the result is
                // queued, so when called from Process the selection loop picks it up in the same
                // pass.
                _sessionCollection.QueueSessionSelection(_sessionCollection.GetFirstPrioritizedProfile(session.Profile));
            }
            session.Dispose();
            OnSendCurrentState?.Invoke();
        }

        public void Suspend() => CurrentSessionLogic?.Suspend(false);

        public void Resume() => CurrentSessionLogic?.Resume();

        public void Logout(bool removeCredentials, ErrorMessage errorMessage = null) => CurrentSessionLogic?.Logout(removeCredentials, errorMessage);

        /// <summary>
        /// No session signs in by itself any more, also the current one, whose sign-in may be under way.
        /// </summary>
        public void CancelAutoLogin()
        {
            ShouldAutoLogin = false;
            CurrentSessionLogic?.CancelAutoLogin();
        }

        public void PortalBannerShown() => CurrentSessionLogic?.PortalBannerShown();

        /// <summary>
        /// Requires a current session, since CurrentSessionLogic is used without a null check here
        /// and in RemoveProfileConfigurationUserAction.
        /// </summary>
        public void AddProfileConfigurationUserAction(Func<Task> applyProfileConfiguration)
        {
            CurrentSessionLogic.HandleProfileConfigurationChanged(applyProfileConfiguration);
        }

        public void RemoveProfileConfigurationUserAction()
        {
            CurrentSessionLogic.AbortPendingUserActions(typeof(ProfileConfigurationUpdateAction));
        }

        public void Dispose()
        {
            // Clears the collection's sessions; the selection token source is left as it is.
            _sessionCollection.ClearSessions();
        }
    }
}
