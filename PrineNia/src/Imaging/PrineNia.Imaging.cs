/*
 * Turns start parameters into grids of views, counts study loads so that a forced compacting
 * garbage collection can run once they finish, numbers open studies, and decides sync-scroll
 * targets and slice matches. StartupLayout.Create finds the requested monitor and sizes its grid
 * with Resolve. It then keys each pane by its grid cell. When every pane holds the same
 * mammography study, it hands over to CreateForStudy instead. StudyLoadCompletion.Begin returns a
 * Scope that callers mark with Complete before Dispose. Any collection runs only when the last
 * scope for a study ends with completion requested and no scope cancelled.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;
namespace PrineNia.Imaging;
/// <summary>Resolved startup assignment for one imaging view.</summary>
public sealed record ViewAssignment(int Index, int Rows, int Columns, IReadOnlyList<EnImage> Images)
{
    public EnStudy Study { get; init; }
    public XElement Workspace { get; init; }
}

/// <summary>
/// Resolves a <see cref="StartParameter"/> to normalized imaging-monitor assignments.
/// </summary>
public sealed record StartupLayout(int Rows, int Columns, IReadOnlyList<ViewAssignment> Views)
{
    public XElement WorkspacePalette { get; init; }

    /// <summary>Image layout clamped to 1..6 in each direction; unset dimensions give a single image.</summary>
    public static (int Rows, int Columns) ResolveImageLayout(int rows, int columns) =>
        rows <= 0 || columns <= 0 ? (1, 1) : (Math.Clamp(rows, 1, 6), Math.Clamp(columns, 1, 6));

    /// <summary>Nearest square layout; additional views never exceed 36.</summary>
    public static (int Rows, int Columns) Resolve(int rows, int columns, int count)
    {
        // With both dimensions set they are only clamped; otherwise the grid grows from the square
        // root, e.g. count 5 gives 2x2=4<5, so 2x3, and count 7 gives 2x3=6<7, so 3x3; count 0 is
        // clamped to 1 and gives 1x1.
        if (rows <= 0 || columns <= 0)
        {
            count = Math.Clamp(count, 1, 36);
            rows = columns = (int)Math.Sqrt(count);
            if (rows * columns < count) { columns++; }
            if (rows * columns < count) { rows++; }
        }
        return (Math.Clamp(rows, 1, 6), Math.Clamp(columns, 1, 6));
    }

    public static StartupLayout Create(StartParameter parameter, int monitorIndex = 1)
    {
        var monitor = parameter.Monitors.FirstOrDefault(m => m.Index == monitorIndex);
        if (monitor is not null)
        {
            // LayoutY is passed as rows and LayoutX as columns.
            var layout = Resolve(monitor.LayoutY, monitor.LayoutX, monitor.Panes.Count);
            var assignments = new Dictionary<int, ViewAssignment>();
            for (var i = 0; i < monitor.Panes.Count; i++)
            {
                var pane = monitor.Panes[i];
                // Keep the server index when either layout dimension is unset.
                var serverOrder = monitor.LayoutX <= 0 || monitor.LayoutY <= 0;
                // With a defined grid a pane must fall inside it; otherwise its position is
                // ignored and pane order is used.
                var valid = serverOrder ||
                            (pane.LocationX >= 0 && pane.LocationX < layout.Columns &&
                             pane.LocationY >= 0 && pane.LocationY < layout.Rows);
                if (!valid) { continue; }
                // Row-major cell: LocationY 1, LocationX 2 in a 3-column grid gives index 5.
                var index = serverOrder ? i : pane.LocationY * layout.Columns + pane.LocationX;
                // In server order, panes beyond the grid are dropped, e.g. a 40th pane against a
                // 6x6 grid.
                if (index >= layout.Rows * layout.Columns)
                {
                    continue;
                }
                // A later pane mapped to the same cell replaces the earlier one.
                assignments[index] = new ViewAssignment(index, pane.LayoutY, pane.LayoutX, pane.Series.SelectMany(s => s.Images).ToArray()) { Study = pane.Study };
            }
            // Each view's study falls back to its first image's study; null stays as a distinct
            // entry, which the null-conditional check below tolerates.
            var studies = assignments.Values.Select(a => a.Study ?? a.Images.FirstOrDefault()?.Series.Study).Distinct().ToArray();
            if (studies.Length == 1 && studies[0]?.Modality == "MG")
            {
                return CreateForStudy(studies[0]);
            }

            // Views are not sorted by cell; each carries its own Index.
            return new StartupLayout(layout.Rows, layout.Columns, assignments.Values.ToArray());
        }
        // Only a request for monitor 1 with no monitors at all falls back to the main study; any
        // other miss gives an empty 1x1 layout.
        if (monitorIndex != 1 || parameter.Monitors.Count > 0)
        {
            return new StartupLayout(1, 1, []);
        }
        var study = parameter.MainStudy ?? parameter.Studies.FirstOrDefault();
        return CreateForStudy(study);
    }

    public static StartupLayout CreateForStudy(EnStudy study)
    {
        if (study is null)
        {
            return new StartupLayout(1, 1, []);
        }
        if (study.Modality == "MG")
        {
            // Mammography gets one view of 1 row by 4 columns holding the images of all series.
            return new StartupLayout(1, 1, [new ViewAssignment(0, 1, 4, study.Series.SelectMany(s => s.Images).ToArray()) { Study = study }]);
        }
        var layout = Resolve(study.SeriesLayoutY, study.SeriesLayoutX, study.Series.Count);
        // Series beyond the grid's cell count are not shown; each kept series brings its own image
        // layout.
        return new StartupLayout(layout.Rows, layout.Columns, study.Series
            .Take(layout.Rows * layout.Columns)
            .Select((series, index) => new ViewAssignment(index, series.ImageLayoutY, series.ImageLayoutX, series.Images.ToArray()) { Study = study })
            .ToArray());
    }
}

/// <summary>Completes only when every study presented in a load surface has reached its load boundary.</summary>
internal sealed class StudyLoadCompletion(Action collect)
{
    /// <summary>
    /// Pending counts open scopes per study; Cancelled and Requested accumulate until Pending
    /// returns to zero.
    /// </summary>
    private sealed class State { internal int Pending; internal bool Cancelled, Requested; }
    private readonly object gate = new();
    /// <summary>
    /// The weak table lets state vanish with its study instead of keeping it alive.
    /// </summary>
    private readonly ConditionalWeakTable<EnStudy, State> studies = [];

    internal Scope Begin(IEnumerable<EnStudy> sources, bool requestCollection = true)
    {
        lock (gate)
        {
            // Distinct makes a study listed twice count once per scope.
            var states = sources.Distinct().Select(study => studies.GetValue(study, _ => new State())).ToArray();
            foreach (var state in states)
            {
                // The first scope of a new round clears flags left by the previous round.
                if (state.Pending++ == 0)
                {
                    state.Cancelled = state.Requested = false;
                }
            }
            return new Scope(completed =>
            {
                var collections = 0;
                lock (gate)
                {
                    foreach (var state in states)
                    {
                        // Example: scopes A and B share a study; A completes but B is disposed
                        // without Complete, so Cancelled sticks and no collection runs.
                        state.Cancelled |= !completed;
                        state.Requested |= completed && requestCollection;
                        if (--state.Pending == 0 && state.Requested && !state.Cancelled) { collections++; }
                    }
                }
                // The collect action runs outside the lock, once per study that qualifies, so
                // three studies finishing together trigger three collections.
                for (var i = 0; i < collections; i++) { collect(); }
            });
        }
    }

    internal static StudyLoadCompletion Shared { get; } = new(() =>
    {
        // CompactOnce makes the next blocking collection also compact the large object heap.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
    });

    internal sealed class Scope(Action<bool> finish) : IDisposable
    {
        private bool completed;
        internal void Complete() => completed = true;
        /// <summary>
        /// Exchange clears finish, so a repeated Dispose does nothing; without a prior Complete the
        /// scope reports cancellation.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref finish, null!)?.Invoke(completed);
    }
}

/// <summary>Assigns cycling mark numbers 1 to 12 to open studies.</summary>
public sealed class StudyMarks
{
    private int next = 1;
    private readonly Dictionary<EnStudy, int> assigned = [];

    public void Close(EnStudy study)
    {
        if (assigned.Remove(study))
        {
            study.MarkNumber = null;
        }
    }

    public void CloseAll()
    {
        foreach (var study in assigned.Keys)
        {
            study.MarkNumber = null;
        }
        assigned.Clear();
    }

    public int Open(EnStudy study)
    {
        // Reopening a marked study returns its number without advancing the counter.
        if (assigned.TryGetValue(study, out var number))
        {
            return number;
        }

        number = next;
        // Numbers wrap after 12 (12 % 12 + 1 = 1), and Close does not rewind them, so more than 12
        // open studies share numbers.
        next = next % 12 + 1;
        assigned.Add(study, number);
        study.MarkNumber = number;
        return number;
    }
}

/// <summary>Pure sync-scroll index and slice-matching decisions.</summary>
public static class SyncScroll
{
    public static int TargetIndex(SyncScrollMode mode, int start, int offset, int baseline, int movement, int count)
    {
        // Long arithmetic avoids int overflow; e.g. start 8 and offset 3 with count 10 gives 11,
        // reported as -1.
        var value = mode switch { SyncScrollMode.RowNumber => (long)start + offset, SyncScrollMode.ScrollNumber => (long)baseline + movement, _ => -1L };
        return value < 0 || value >= count ? -1 : (int)value;
    }

    public static bool SameOrientation(DicomFrameMetadata a, DicomFrameMetadata b)
    {
        // Each of the six row and column direction cosines must differ by less than 0.1; missing
        // or malformed orientation never matches.
        if (a.Orientation is { Count: 6 } left && b.Orientation is { Count: 6 } right)
        {
            return Enumerable.Range(0, 6).All(i => Math.Abs(left[i] - right[i]) < 0.1);
        }
        return false;
    }

    public static bool Matches(DicomMetadata source, int sourceFrame, DicomMetadata target, int targetFrame, string stations)
    {
        var frame = source.Frames[sourceFrame];
        var other = target.Frames[targetFrame];
        // A missing or non-positive thickness never matches.
        if (frame.SliceThickness is not > 0) { return false; }
        // When both station lists are non-empty, matching uses the comma-split station names and
        // SliceLocation within half the thickness; orientation is not checked, and names are
        // compared untrimmed.
        if (stations.Length > 0 && target.StationName.Length > 0)
        {
            return stations.Split(',').Any(station => station == target.StationName) && source.SliceLocation is { } a && target.SliceLocation is { } b &&
                   Math.Abs(a - b) <= frame.SliceThickness.Value / 2;
        }
        if (!SameOrientation(frame, other) || frame.Position is not { Count: 3 } p || other.Position is not { Count: 3 } q)
        {
            return false;
        }
        var o = other.Orientation!;
        // The cross product of the row and column vectors is the slice normal, computed for target
        // (c) and source (n).
        var cx = o[1] * o[5] - o[2] * o[4];
        var cy = o[2] * o[3] - o[0] * o[5];
        var cz = o[0] * o[4] - o[1] * o[3];
        var length = Math.Sqrt(cx * cx + cy * cy + cz * cz);
        var s = frame.Orientation!;
        var nx = s[1] * s[5] - s[2] * s[4];
        var ny = s[2] * s[3] - s[0] * s[5];
        var nz = s[0] * s[4] - s[1] * s[3];
        // A zero normal cannot be normalized, so no match is reported.
        if (length == 0)
        {
            return false;
        }
        // Compares the positions along the normals; e.g. axial orientation 1,0,0,0,1,0 gives
        // normal 0,0,1 of length 1, so z 10 against z 12 yields distance 2, under half of a 5
        // thickness.
        var distance = Math.Abs(cx * q[0] + cy * q[1] + cz * q[2] - (nx * p[0] + ny * p[1] + nz * p[2])) / length;
        return distance < frame.SliceThickness.Value / 2;
    }
}

/// <summary>Text overlay element.</summary>
public sealed record OverlayElement(string Position, uint Tag, bool NewLine, string Prefix, string Suffix);
