using System.Windows;

namespace PrineNia.Imaging;

public static class AnnotationHitTesting
{
    /// <summary>Distance from a point to a line segment.</summary>
    public static double DistanceToLine(Point point, Point start, Point end)
    {
        var segment = end - start;
        // A degenerate segment is treated as a single point, which avoids dividing by zero.
        if (segment.LengthSquared < 0.000001) return (point - start).Length;
        // t is the projection onto the segment, clamped so that points beyond either end measure
        // to the nearest endpoint.
        var t = Math.Clamp(Vector.Multiply(point - start, segment) / segment.LengthSquared, 0, 1);
        return (point - (start + segment * t)).Length;
    }

    /// <summary>
    /// DSC §11: a lasso selects annotations whose endpoints both lie within the
    /// selection rectangle.
    /// </summary>
    public static bool ContainsLine(Rect rectangle, Point start, Point end) =>
        rectangle.Contains(start) && rectangle.Contains(end);
}
