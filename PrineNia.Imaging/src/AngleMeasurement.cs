using System.Windows;
using System.Linq;
using Peldevio.Measurements;

namespace PrineNia.Imaging;

/// <summary>Interior-angle measurement and angle arcs (DSC §17.5).</summary>
public static class AngleMeasurement
{
    /// <summary>The interior angle at <c>a</c>'s vertex (its first intermediate point),
    /// physical-spacing aware (DSC §17.5); <c>null</c> for a 2-point line.</summary>
    public static double? Degrees(LineAnnotation a, IReadOnlyList<double> spacing)
    {
        // A two-point line has no vertex, so there is no angle to report.
        if (a.IntermediatePoints.Count == 0) return null;
        var physical = AreaMeasurement.HasSpacing(spacing);
        // Spacing is taken as row then column, so spacing[1] scales X and spacing[0] scales Y;
        // without usable spacing both scales are 1 and the angle is in pixels.
        return MeasurementMath.Angle(new ImagePoint(a.Start.X, a.Start.Y), new ImagePoint(a.IntermediatePoints[0].X, a.IntermediatePoints[0].Y), new ImagePoint(a.End.X, a.End.Y),
            physical ? spacing[1] : 1, physical ? spacing[0] : 1);
    }

    /// <summary>Arc polyline between the first and last leg directions around the vertex
    /// (radius a quarter of the shorter leg, at most 24 px — the 3-point angle marker, DSC §17.5).</summary>
    public static Point[] Arc(Point vertex, Point first, Point last)
    {
        var a = first - vertex;
        var b = last - vertex;
        // Legs of 40 and 200 px give a radius of 10; legs of 400 and 500 px are capped at 24.
        var r = Math.Min(24, Math.Min(a.Length, b.Length) * 0.25);
        // A leg of near-zero length has no direction, so no arc is drawn.
        if (r < 0.001) return Array.Empty<Point>();
        var s = Math.Atan2(a.Y, a.X);
        var sweep = Math.Atan2(b.Y, b.X) - s;
        // Wrapping the sweep into [-π, π] keeps the arc on the interior side, never the reflex
        // one.
        if (sweep > Math.PI) sweep -= 2 * Math.PI; else if (sweep < -Math.PI) sweep += 2 * Math.PI;
        // 33 samples split the sweep into 32 equal steps, including both leg directions.
        return Enumerable.Range(0, 33).Select(i => vertex + new Vector(Math.Cos(s + sweep * i / 32) * r, Math.Sin(s + sweep * i / 32) * r)).ToArray();
    }
}
