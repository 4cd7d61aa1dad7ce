/*
 * Lets through at most one TryEnter per 33 ms; only accepted calls record a timestamp, and Reset
 * lets the next call pass.
 */
using System.Diagnostics;

namespace Peldevio.Imaging;

/// <summary>Limits interaction-driven rebuilds to the intended 30 Hz cadence.</summary>
public sealed class DragFrameGate
{
    long? last;

    public void Reset() => last = null;

    public bool TryEnter()
    {
        var now = Stopwatch.GetTimestamp();
        if (last is { } previous && Stopwatch.GetElapsedTime(previous, now).TotalMilliseconds < 33)
            return false;
        last = now;
        return true;
    }
}
