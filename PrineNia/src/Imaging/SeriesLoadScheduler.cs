/*
 * Limits how many loading sessions run at once. Register queues a session, and Pump promotes
 * waiting ones while fewer than count are active: first the preferred owner's, then any still in
 * preview, then the oldest. Promotion completes the session's Ready task. Sessions call NextAsync
 * between steps; Checkpoint may move an active session back to the queue, and the returned task
 * finishes when it is promoted again.
 */
namespace PrineNia.Imaging;

internal sealed class SeriesLoadScheduler(int capacity)
{
    int count = capacity; readonly object gate = new(); readonly List<Session> waiting = [];
    readonly HashSet<Session> active = [];
    object? preferred;

    internal Session Register(object owner)
    {
        lock (gate) { var session = new Session(this, owner); waiting.Add(session); Pump(); return session; }
    }
    internal void Configure(int count) { lock (gate) { this.count = count; Pump(); } }
    internal void Prefer(object owner) { lock (gate) { preferred = owner; Pump(); } }
    internal void ClearPreference(object owner) { lock (gate) { if (preferred == owner) preferred = null; } }

    void Pump()
    {
        while (active.Count < count && waiting.Count > 0)
        {
            var next = waiting.FirstOrDefault(s => s.Owner == preferred) ??
                waiting.FirstOrDefault(s => s.Preview) ?? waiting[0];
            // Ready uses RunContinuationsAsynchronously, so completing it here does not run
            // awaiting code while the lock is held.
            waiting.Remove(next); active.Add(next); next.Ready.TrySetResult();
        }
    }

    Task Checkpoint(Session session, bool previewComplete, CancellationToken token)
    {
        lock (gate)
        {
            token.ThrowIfCancellationRequested();
            if (session.Closed) throw new ObjectDisposedException(nameof(Session));
            var graduate = previewComplete && session.Preview; if (previewComplete) session.Preview = false;
            var foreground = waiting.Any(s => s.Owner == preferred);
            // A session yields when it has just finished its preview, when count has dropped below
            // the number active, or when the preferred owner's session is waiting and this session
            // belongs to another owner. Pump may promote it straight back if it is the best
            // waiting candidate and a slot is free.
            if (active.Contains(session) && (graduate || active.Count > count || (foreground && session.Owner != preferred)))
            {
                active.Remove(session);
                session.Ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
                waiting.Add(session);
                Pump();
            }
            // Cancelling token ends only this wait; the session stays queued until it is disposed.
            return session.Ready.Task.WaitAsync(token);
        }
    }

    void Close(Session session)
    {
        lock (gate)
        {
            if (session.Closed) return; session.Closed = true; waiting.Remove(session); active.Remove(session);
            session.Ready.TrySetCanceled(); Pump();
        }
    }

    internal sealed class Session : IDisposable
    {
        SeriesLoadScheduler scheduler;
        internal bool Preview;
        internal bool Closed;
        internal TaskCompletionSource Ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Session(SeriesLoadScheduler scheduler, object owner) { this.scheduler = scheduler; Owner = owner; Preview = true; }
        internal object Owner { get; }
        internal Task NextAsync(CancellationToken token, bool previewComplete = false) =>
            scheduler.Checkpoint(this, previewComplete, token);
        public void Dispose() => scheduler.Close(this);
    }
}
