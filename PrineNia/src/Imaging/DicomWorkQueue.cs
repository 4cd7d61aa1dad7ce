/*
 * Limits how many pieces of work run at once and chooses which waiting request starts next.
 * RunAsync waits for a slot from PriorityWorkScheduler, runs the delegate on the thread pool, and
 * disposes the slot afterwards so the next request can start. Foreground requests always go first
 * in arrival order; among background requests the preferred owner gets at most two starts in a row
 * while others wait. One lock guards the pending list and counters, and every change that can free
 * a slot calls Pump under it. The static facade also forwards capacity and preference changes to a
 * separate SeriesLoadScheduler.
 */
using PrineNia;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Windows;

namespace PrineNia.Imaging
{
    public static class DicomWorkQueue
    {
        private static int maximumWorkers = 3;
        /// <summary>
        /// Static field initializers run in textual order, so maximumWorkers is already 3 when the
        /// scheduler is built.
        /// </summary>
        private static readonly PriorityWorkScheduler scheduler = new(MaximumWorkers);
        internal static readonly SeriesLoadScheduler SeriesLoads = new(3);

        public static int MaximumWorkers => Volatile.Read(ref maximumWorkers);

        public static void SetMaximumWorkers(int value)
        {
            // Out-of-range values are clamped, not rejected: 0 becomes 1 and 25 becomes 10.
            var workers = Math.Clamp(value, 1, 10);
            scheduler.SetCapacity(workers);
            SeriesLoads.Configure(workers);
            Volatile.Write(ref maximumWorkers, workers);
        }

        public static void Prefer(object owner)
        {
            scheduler.Prefer(owner);
            SeriesLoads.Prefer(owner);
        }

        public static void ClearPreference(object owner)
        {
            scheduler.ClearPreference(owner);
            SeriesLoads.ClearPreference(owner);
        }

        /// <summary>
        /// Reflects only the general scheduler's preference, not SeriesLoads.
        /// </summary>
        public static bool IsPreferred(object owner) => scheduler.IsPreferred(owner);

        public static async Task<T> RunAsync<T>(Func<T> work, CancellationToken token = default, bool isBackground = false, object? owner = null)
        {
            // The slot is held until the work finishes or throws; a cancelled token ends the wait
            // with an exception and no work starts.
            using var slot = await scheduler.AcquireAsync(owner, isBackground, token).ConfigureAwait(false);
            return await Task.Run(work, token).ConfigureAwait(false);
        }
    }

    internal sealed class PriorityWorkScheduler
    {
        /// <summary>
        /// Node is non-null only while the request waits in the pending list; it is cleared when
        /// the request is granted or cancelled, which tells the cancel callback whether the request
        /// is still its to remove.
        /// </summary>
        private sealed class Request
        {
            public Request(object? owner, bool background)
            {
                Owner = owner;
                Background = background;
                // Continuations run asynchronously, so SetResult inside the lock never runs the
                // awaiting code while the lock is held.
                Ready = new TaskCompletionSource<IDisposable>(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            internal object? Owner { get; }
            internal bool Background { get; }
            internal TaskCompletionSource<IDisposable> Ready { get; }
            internal LinkedListNode<Request>? Node;
        }

        /// <summary>
        /// The Interlocked exchange makes Dispose idempotent, so a second Dispose cannot decrement
        /// the running count twice.
        /// </summary>
        private sealed class Slot : IDisposable
        {
            private readonly PriorityWorkScheduler scheduler;
            private readonly bool background;
            private int released;

            public Slot(PriorityWorkScheduler scheduler, bool background)
            {
                this.scheduler = scheduler;
                this.background = background;
            }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref released, 1) == 0) scheduler.Release(background);
            }
        }

        private readonly object sync = new();
        private readonly LinkedList<Request> pending = new();
        private int capacity;
        private int running;
        private int backgroundRunning;
        /// <summary>
        /// Counts consecutive background grants to the preferred owner, capped at 2.
        /// </summary>
        private int preferredStreak;
        private object? preferred;

        public PriorityWorkScheduler(int capacity) => this.capacity = capacity;
        /// <summary>
        /// Lowering capacity does not stop running work; new grants simply wait until releases
        /// bring running below the new value.
        /// </summary>
        internal void SetCapacity(int value) { lock (sync) { capacity = value; Pump(); } }
        internal bool IsPreferred(object owner) { lock (sync) return owner != null && preferred == owner; }

        internal void Prefer(object owner)
        {
            lock (sync) { preferred = owner; preferredStreak = 0; Pump(); }
        }

        /// <summary>
        /// Clears only when the caller is still the preferred owner, so a stale clear cannot drop a
        /// newer preference.
        /// </summary>
        internal void ClearPreference(object owner) { lock (sync) { if (preferred == owner) { preferred = null; preferredStreak = 0; } } }

        internal async Task<IDisposable> AcquireAsync(object? owner, bool background, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var request = new Request(owner, background);
            lock (sync)
            {
                // Pump may grant the request immediately, in which case the await below completes
                // at once.
                request.Node = pending.AddLast(request);
                Pump();
            }
            // If the token is already cancelled, Register runs the callback at once; a null Node
            // means the slot was already granted and is kept.
            using var _ = token.Register(() =>
            {
                lock (sync)
                {
                    if (request.Node == null) return;
                    pending.Remove(request.Node);
                    request.Node = null;
                    request.Ready.TrySetCanceled(token);
                    Pump();
                }
            });
            return await request.Ready.Task.ConfigureAwait(false);
        }

        /// <summary>
        /// Must be called with sync held; it grants requests until capacity is reached or nothing
        /// is pending.
        /// </summary>
        private void Pump()
        {
            while (running < capacity)
            {
                var candidates = pending.AsEnumerable();
                // Any foreground request wins over all background ones, oldest first.
                var next = candidates.FirstOrDefault(r => !r.Background);
                if (next == null)
                {
                    var preferredRequest = candidates.FirstOrDefault(r => preferred != null && r.Owner == preferred);
                    var otherRequest = candidates.FirstOrDefault(r => preferred == null || r.Owner != preferred);
                    // With both kinds waiting, starts go preferred, preferred, other, preferred,
                    // and so on; if only one kind waits it is taken regardless of the streak.
                    next = preferredRequest != null && (preferredStreak < 2 || otherRequest == null) ? preferredRequest : otherRequest;
                    if (next == null) break;
                    // A grant to any other owner resets the streak to 0.
                    preferredStreak = ReferenceEquals(next, preferredRequest) ? Math.Min(2, preferredStreak + 1) : 0;
                }
                pending.Remove(next.Node!);
                next.Node = null;
                running++;
                if (next.Background) backgroundRunning++;
                next.Ready.SetResult(new Slot(this, next.Background));
            }
        }

        private void Release(bool background)
        {
            lock (sync)
            {
                running--;
                if (background) backgroundRunning--;
                Pump();
            }
        }
    }
}
