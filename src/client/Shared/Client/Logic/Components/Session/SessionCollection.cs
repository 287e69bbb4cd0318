/*
 * Holds the live sessions and passes work across threads. Setup-side callers only enqueue profiles
 * or sessions into concurrent queues, and the TryDequeue methods drain those queues. SessionLogics
 * is a plain List with no locking of its own. Sessions are matched to profiles by reference, since
 * Profile has no equality of its own.
 */
using System.Collections.Concurrent;
using Shared.Client.Logic.Components.Profiles;

namespace Shared.Client.Logic.Components.Session;

public delegate void SessionChangingDelegate(ISessionLogic sessionLogic);

/// The sessions of the profiles and the current one; the setup queues additions, removals and selections that the
/// logic thread carries out.
public class SessionCollection(Setup.Setup setup)
{
    private readonly ConcurrentQueue<Profile> _additions = new();
    private readonly ConcurrentQueue<ISessionLogic> _removals = new();
    private readonly ConcurrentQueue<Profile> _selections = new();
    private ISessionLogic? _currentSessionLogic;

    /// Raised with the new session before it becomes the current one.
    public event SessionChangingDelegate? OnSessionChanging;

    public ISessionLogic? CurrentSessionLogic
    {
        get => _currentSessionLogic;
        set
        {
            // Listeners see the new session while this property still returns the previous one.
            // They also receive null, as ClearSessions sets it.
            OnSessionChanging?.Invoke(value);
            _currentSessionLogic = value;
        }
    }

    public List<ISessionLogic> SessionLogics { get; } = new();
    /// <summary>
    /// ToList makes a copy, so callers can enumerate it while the setup changes its list.
    /// </summary>
    public IEnumerable<Profile> Profiles => setup.Profiles.ToList();
    public Profile? SelectedProfile => setup.SelectedProfile;

    public bool HasQueuedSessionSelections() => !_selections.IsEmpty;

    public void QueueSessionSelection(Profile? profile)
    {
        // A null profile is ignored, so callers can pass a possibly empty selection directly.
        if (profile != null) _selections.Enqueue(profile);
    }

    /// Queues the removal of the profile's sessions.
    public void QueueSessionRemoval(Profile profile)
    {
        // Every session of the profile is queued, since one profile can have several.
        if (TryGetSessionLogics(profile, out var sessionLogics)) sessionLogics.ForEach(_removals.Enqueue);
    }

    public bool TryDequeueSessionAddition(out Profile profile) => _additions.TryDequeue(out profile!);

    public bool TryDequeueSessionRemoval(out ISessionLogic sessionLogic) => _removals.TryDequeue(out sessionLogic!);

    public bool TryDequeueSessionSelection(out Profile profile) => _selections.TryDequeue(out profile!);

    /// The selected profile, else the first one; never the excluded one.
    public Profile? GetFirstPrioritizedProfile(Profile? excluded)
    {
        // Example: with B selected and B excluded, this returns the first profile other than B. It
        // returns null when no other profile exists.
        return SelectedProfile != null && SelectedProfile != excluded ? SelectedProfile : setup.Profiles.FirstOrDefault(profile => profile != excluded);
    }

    public bool TryGetSessionLogics(Profile profile, out List<ISessionLogic> sessionLogics)
    {
        // The match is by reference, so a Profile object rebuilt by Setup.Reload matches none of
        // the existing sessions.
        sessionLogics = SessionLogics.Where(sessionLogic => sessionLogic.Profile == profile).ToList();
        return sessionLogics.Count > 0;
    }

    public bool TryGetSessionLogic(Profile profile, out ISessionLogic sessionLogic)
    {
        sessionLogic = SessionLogics.Find(s => s.Profile == profile)!;
        return sessionLogic != null;
    }

    public void ClearSessions()
    {
        // The current session is cleared first, which raises OnSessionChanging with null, before
        // the sessions are disposed.
        CurrentSessionLogic = null;
        SessionLogics.ForEach(sessionLogic => sessionLogic.Dispose());
        SessionLogics.Clear();
    }
}
