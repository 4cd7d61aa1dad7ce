/*
 * Computes the next cine frame position and direction inside [first, last], and whether playback
 * continues.
 */
namespace PrineNia.Imaging;

using System;

public static class CinePlayback
{
    /// <summary>Loops, reverses, or stops at cine range boundaries.</summary>
    public static (int Position, int Direction, bool Continue) Advance(int position,
        int first, int last, int direction, bool loop, bool yoyo)
    {
        if (first >= last)
            return (first, 1, false);

        direction = direction < 0 ? -1 : 1;
        int next = position + direction;

        if (next >= first && next <= last)
            return (next, direction, true);

        if (yoyo)
            return (direction > 0 ? last - 1 : first + 1, -direction, true);

        if (loop)
            return (direction > 0 ? first : last, direction, true);

        return (Math.Clamp(position, first, last), direction, false);
    }
}
