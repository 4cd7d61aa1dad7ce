/*
 * Derives measurements from annotation geometry. Area shapes are mapped to a measurement kind and
 * image points, then passed to MeasurementMath for handles, resizing, outlines and area. The CE
 * angle, circumscribed circle and CTR ratio are computed here from plain points. Pixel spacing
 * counts only as exactly two finite positive values; otherwise area uses 1 and CTR reports pixels.
 * CtrMeasurement.Project drops points onto a baseline for both the CE and CTR code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Peldevio.Measurements;

namespace PrineNia.Imaging;

public static class AreaMeasurement
{
    static MeasurementKind Kind(LineAnnotation a) =>
        a.AreaShape == AreaShape.Ellipse ? MeasurementKind.Ellipse :
        a.IsBox ? MeasurementKind.Rectangle : MeasurementKind.Polygon;

    static ImagePoint[] Points(LineAnnotation a) =>
        (a.IsBox ? new[] { a.Start, a.End } : a.Points)
        .Select(p => new ImagePoint(p.X, p.Y)).ToArray();

    /// <summary>
    /// A text annotation with an arrow lists its box handles first and its arrow points after them.
    /// Resize reaches those arrow points from handle index 8 upward.
    /// </summary>
    public static Point[] Handles(LineAnnotation a) => a.IsText && a.HasTextArrow
        ? Handles(a with { HasTextArrow = false }).Concat(a.IntermediatePoints).ToArray()
        : !a.IsBox ? a.Points
        : MeasurementMath.Handles(Kind(a), Points(a)).Select(p => new Point(p.X, p.Y)).ToArray();

    public static LineAnnotation Resize(LineAnnotation a, int handle, Point point)
    {
        if (a.IsText && handle >= 8)
        {
            // ToArray copies the arrow points, so the input record keeps its list; handle 9, for
            // example, moves the second arrow point.
            var tip = a.IntermediatePoints.ToArray(); tip[handle - 8] = point;
            return a with { IntermediatePoints = tip };
        }
        var r = MeasurementMath.ResizeBox(Points(a), handle, new ImagePoint(point.X, point.Y));
        return a with { Start = new Point(r[0].X, r[0].Y), End = new Point(r[1].X, r[1].Y) };
    }

    public static Point[] Outline(LineAnnotation a)
    {
        if (a.IsText) return a.HasTextArrow ? a.IntermediatePoints.ToArray() : [];
        if (a.Marking == MarkingKind.Cross || a.IsSva || a.IsCtr) return a.Points.Take(2).ToArray();
        if (a.IsCenter) return [];
        if (a.IsAngle && a.IntermediatePoints.Count > 0) return [a.IntermediatePoints[0], a.Start, a.End];
        return a.IsArea ? MeasurementMath.Outline(Kind(a), Points(a)).Select(p => new Point(p.X, p.Y)).ToArray() : a.Points;
    }

    public static double Area(LineAnnotation a, IReadOnlyList<double> spacing) =>
        MeasurementMath.Area(Kind(a), Points(a), HasSpacing(spacing) ? spacing[1] : 1, HasSpacing(spacing) ? spacing[0] : 1);

    public static bool HasSpacing(IReadOnlyList<double>? spacing) =>
        spacing is [var x, var y] && new[] { x, y }.All(v => double.IsFinite(v) && v > 0);
}

public static class CeMeasurement
{
    public sealed record Result(Point Vertex, Point Other, Point Target, double Degrees);

    public static Result? Calculate(Point a, Point b, Point p, Point q)
    {
        var baseline = b - a; var length = (q - p).Length;
        if (baseline.LengthSquared < 1e-12 || length < 1e-6) return null;
        var pp = CtrMeasurement.Project(p, a, b); var pq = CtrMeasurement.Project(q, a, b);
        // The endpoint nearer the baseline becomes the vertex, and the reference direction runs
        // from its foot on the baseline to it.
        var first = (p - pp).Length < (q - pq).Length;
        var vertex = first ? p : q; var other = first ? q : p; var projected = first ? pp : pq;
        var direction = vertex - projected;
        Point up, down;
        // A vertex on the baseline has no such direction, so the baseline normal (-y, x) is used.
        // Otherwise up lies a third of the segment length beyond the vertex, and down lies the
        // same distance past the foot.
        if (direction.Length < 1e-6) { direction = new Vector(-baseline.Y, baseline.X); direction.Normalize(); up = vertex + direction * (length / 3); down = vertex - direction * (length / 3); }
        else { direction.Normalize(); up = vertex + direction * (length / 3); down = projected - direction * (length / 3); }
        // Keeps the candidate nearer the other endpoint; the clamp keeps Acos defined, giving 0 to
        // 180 degrees.
        var target = (up - other).Length < (down - other).Length ? up : down;
        var e1 = other - vertex; var e2 = target - vertex; e1.Normalize(); e2.Normalize();
        var degrees = Math.Acos(Math.Clamp(Vector.Multiply(e1, e2), -1, 1)) * 180 / Math.PI;
        return new Result(vertex, other, target, degrees);
    }

    public static string Text(Result? result) => result is null ? "—" : "@" + result.Degrees.ToString("0.000", CultureInfo.InvariantCulture);
}

public static class CenterMeasurement
{
    public sealed record Circle(Point Center, double Radius);

    public static Circle? Calculate(Point a, Point b, Point c)
    {
        var ab = b - a; var ac = c - a;
        var cross = Vector.CrossProduct(ab, ac);
        var scale = Math.Max(ab.LengthSquared, ac.LengthSquared);
        // Collinear or coincident points give a cross product near zero relative to the longest
        // edge squared, so null is returned.
        if (!double.IsFinite(scale) || scale < 1e-12 || Math.Abs(cross) <= scale * 1e-10) return null;
        // Circumcenter offset from a: a=(0,0), b=(2,0), c=(0,2) gives cross 4, offset (1,1) and
        // radius about 1.414.
        var offset = new Vector((ab.LengthSquared * ac.Y - ac.LengthSquared * ab.Y) / (2 * cross), (ab.X * ac.LengthSquared - ac.X * ab.LengthSquared) / (2 * cross));
        var center = a + offset; var radius = offset.Length;
        return double.IsFinite(center.X) && double.IsFinite(center.Y) && double.IsFinite(radius) ? new Circle(center, radius) : null;
    }
}

public sealed record CtrResult(double Heart, double Chest, double Ratio, Point[] Boundaries, Point[] Projections);

public static class CtrMeasurement
{
    public static Point Project(Point p, Point a, Point b)
    {
        // Orthogonal projection onto line ab: p=(3,4), a=(0,0), b=(10,0) gives (3,0). A
        // zero-length axis returns a.
        var axis = b - a; return axis.LengthSquared < 1e-12 ? a : a + axis * (Vector.Multiply(p - a, axis) / axis.LengthSquared);
    }

    public static CtrResult? Calculate(LineAnnotation annotation, IReadOnlyList<double> spacing)
    {
        var points = annotation.Points;
        // Needs two axis points plus four boundary points; sorting by X puts the outermost
        // boundary points at indices 0 and 3.
        if (points.Length != 6 || (points[1] - points[0]).LengthSquared < 1e-12) return null;
        var boundary = points.Skip(2).OrderBy(p => p.X).ToArray();
        var projected = boundary.Select(p => Project(p, points[0], points[1])).ToArray();
        double Axis(int i)
        {
            var d = boundary[i] - projected[i];
            // With valid spacing, the second value scales X and the first scales Y.
            if (AreaMeasurement.HasSpacing(spacing)) d = new Vector(d.X * spacing[1], d.Y * spacing[0]);
            return d.Length;
        }

        // Ratio is the two middle distances over the two outer ones, and the middle sum is stored
        // as Heart. For example, outer 120+130=250 and middle 40+60=100 give 40.00.
        var heart = Axis(0) + Axis(3); var chest = Axis(1) + Axis(2);
        return heart <= 1e-12 ? null : new CtrResult(chest, heart, chest / heart * 100, boundary, projected);
    }

    public static string Text(CtrResult? result, IReadOnlyList<double> spacing) => result is null ? "—" :
        $"{result.Ratio.ToString("0.00", CultureInfo.InvariantCulture)}%, H={result.Heart.ToString("0.00", CultureInfo.InvariantCulture)}{(AreaMeasurement.HasSpacing(spacing) ? "mm" : "px")}, L={result.Chest.ToString("0.00", CultureInfo.InvariantCulture)}{(AreaMeasurement.HasSpacing(spacing) ? "mm" : "px")}";

    public static IEnumerable<(Point A, Point B)> Segments(LineAnnotation annotation)
    {
        var points = annotation.Points;
        if (points.Length < 2) yield break;
        yield return (points[0], points[1]);
        // After the axis, each further point yields the axis shifted parallel through it, plus its
        // perpendicular to the axis when there are six points.
        if ((points[1] - points[0]).LengthSquared < 1e-12) yield break;
        foreach (var p in points.Skip(2))
        {
            var projected = Project(p, points[0], points[1]);
            var shift = p - projected;
            yield return (points[0] + shift, points[1] + shift);
            if (points.Length == 6) yield return (p, projected);
        }
    }
}
