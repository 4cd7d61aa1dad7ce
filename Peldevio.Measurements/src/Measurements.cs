/*
 * Models measurements drawn on an image and computes their real-world values, scaling x and y
 * offsets separately by per-axis spacing. Measurement keeps its own copy of the points and passes
 * them to MeasurementMath according to its kind. Ellipse and Rectangle are stored as two opposite
 * corners. Handles expands those corners into eight grab points, ResizeBox turns a dragged handle
 * back into two corners, and Outline builds the polyline drawn for each kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldevio.Measurements;

public readonly record struct ImagePoint(double X, double Y);
public enum MeasurementKind { Length, Distance, Angle, Ellipse, Rectangle, Polygon }
public sealed class Measurement
{
    /// <summary>
    /// Cloning keeps later edits to the caller's array out of this measurement. The label starts at
    /// the last point, so an empty array throws here.
    /// </summary>
    public Measurement(MeasurementKind kind, ImagePoint[] points) { Kind = kind; Points = (ImagePoint[])points.Clone(); Thickness = 1.5; LabelPosition = points[^1]; }
    public MeasurementKind Kind { get; }
    public ImagePoint[] Points { get; }
    public bool IsRoi { get; set; }
    public int LineStyle { get; set; }
    public double Thickness { get; set; }
    /// <summary>
    /// The constructor clones Points again, so the copy never shares an array with the original.
    /// The init block runs after the constructor and replaces its default label and thickness.
    /// </summary>
    public Measurement Clone() => new(Kind, Points) { IsRoi = IsRoi, LabelMoved = LabelMoved, LabelPosition = LabelPosition, LineStyle = LineStyle, Thickness = Thickness };
    public bool LabelMoved { get; set; }
    public ImagePoint LabelPosition { get; set; }
    /// <summary>
    /// Length reads only the first two points, and Angle treats Points[0] as the vertex. Every
    /// other kind goes to Area, which returns 0 for kinds that are not areas.
    /// </summary>
    public double? Value(double spacingX, double spacingY) => Kind switch
    {
        MeasurementKind.Distance => MeasurementMath.PathLength(Points, spacingX, spacingY),
        MeasurementKind.Length => MeasurementMath.Length(Points[0], Points[1], spacingX, spacingY),
        MeasurementKind.Angle => MeasurementMath.Angle(Points[0], Points[1], Points[2], spacingX, spacingY),
        _ => MeasurementMath.Area(Kind, Points, spacingX, spacingY)
    };
}
public static class MeasurementMath
{
    public static ImagePoint[] Handles(MeasurementKind kind, ImagePoint[] points)
    {
        if ((kind is not MeasurementKind.Ellipse and not MeasurementKind.Rectangle) || points.Length < 2) return points;
        var x1 = Math.Min(points[0].X, points[1].X); var x2 = Math.Max(points[0].X, points[1].X);
        var y1 = Math.Min(points[0].Y, points[1].Y); var y2 = Math.Max(points[0].Y, points[1].Y);
        var cx = (x1 + x2) / 2; var cy = (y1 + y2) / 2;
        // Handles run clockwise from the top-left: 0 is top-left, 1 top-middle, 2 top-right, 3
        // right-middle, 4 bottom-right, 5 bottom-middle, 6 bottom-left and 7 left-middle. For
        // example, corners (4,2) and (0,6) put handle 1 at (2,2).
        return [new(x1,y1),new(cx,y1),new(x2,y1),new(x2,cy),new(x2,y2),new(cx,y2),new(x1,y2),new(x1,cy)];
    }
    public static ImagePoint[] ResizeBox(ImagePoint[] points, int handle, ImagePoint p)
    {
        var x1 = Math.Min(points[0].X, points[1].X); var x2 = Math.Max(points[0].X, points[1].X);
        var y1 = Math.Min(points[0].Y, points[1].Y); var y2 = Math.Max(points[0].Y, points[1].Y);
        // Indices match Handles. Corner handles move both axes and edge handles move one. Dragging
        // past the opposite edge gives swapped corners, which the next min/max normalizes.
        if (handle is 0 or 6 or 7) x1 = p.X; if (handle is 2 or 3 or 4) x2 = p.X;
        if (handle is 0 or 1 or 2) y1 = p.Y; if (handle is 4 or 5 or 6) y2 = p.Y;
        return [new(x1,y1),new(x2,y2)];
    }
    public static bool IsArea(MeasurementKind kind) => kind is MeasurementKind.Ellipse or MeasurementKind.Rectangle or MeasurementKind.Polygon;
    public static double Area(MeasurementKind kind, IReadOnlyList<ImagePoint> points, double sx, double sy)
    {
        if (points.Count < 2) return 0;
        // For corners 4 by 2 apart with spacing 0.5, the box area is 4*2*0.25=2. The inscribed
        // ellipse is π/4 of that, about 1.571.
        if (kind is MeasurementKind.Ellipse or MeasurementKind.Rectangle) return Math.Abs((points[1].X - points[0].X) * (points[1].Y - points[0].Y) * sx * sy) * (kind == MeasurementKind.Ellipse ? Math.PI / 4 : 1);
        if (kind != MeasurementKind.Polygon || points.Count < 3) return 0;
        double sum = 0; var first = points[0];
        // Fanning cross products out from the first vertex gives the shoelace sum. For the
        // triangle (0,0),(4,0),(0,3) the sum is 12, so the area is 6.
        for (var i = 1; i < points.Count - 1; i++) sum += (points[i].X - first.X) * (points[i + 1].Y - first.Y) - (points[i + 1].X - first.X) * (points[i].Y - first.Y);
        return Math.Abs(sum * sx * sy) / 2;
    }
    public static ImagePoint[] Outline(MeasurementKind kind, ImagePoint[] points)
    {
        if (points.Length < 2) return points;
        if (kind is MeasurementKind.Ellipse or MeasurementKind.Rectangle)
        {
            var left = Math.Min(points[0].X, points[1].X);
            var top = Math.Min(points[0].Y, points[1].Y);
            var width = Math.Abs(points[1].X - points[0].X);
            var height = Math.Abs(points[1].Y - points[0].Y);
            if (kind == MeasurementKind.Rectangle)
                return [new(left, top), new(left + width, top), new(left + width, top + height), new(left, top + height), new(left, top)];
            // Steps of π/64 mean i=128 lands back at angle 2π, which closes the ellipse.
            return Enumerable.Range(0, 129).Select(i => new ImagePoint(
                left + width / 2 * (1 + Math.Cos(i * Math.PI / 64)),
                top + height / 2 * (1 + Math.Sin(i * Math.PI / 64)))).ToArray();
        }
        if (kind == MeasurementKind.Polygon) return [.. points, points[0]];
        // Drawing goes first arm, vertex, second arm.
        if (kind == MeasurementKind.Angle && points.Length == 3) return [points[1], points[0], points[2]];
        return points;
    }
    public static double PathLength(IReadOnlyList<ImagePoint> points, double sx, double sy)
    {
        double value = 0;
        for (var i = 1; i < points.Count; i++) value += Length(points[i - 1], points[i], sx, sy);
        return value;
    }
    public static double Length(ImagePoint a, ImagePoint b, double sx, double sy) =>
        Math.Sqrt(Math.Pow((b.X - a.X) * sx, 2) + Math.Pow((b.Y - a.Y) * sy, 2));
    public static double? Angle(ImagePoint vertex, ImagePoint first, ImagePoint last, double sx, double sy)
    {
        var ax = (first.X - vertex.X) * sx;
        var ay = (first.Y - vertex.Y) * sy;
        var bx = (last.X - vertex.X) * sx;
        var by = (last.Y - vertex.Y) * sy;
        var denominator = Math.Sqrt((ax * ax + ay * ay) * (bx * bx + by * by));
        // The clamp keeps rounding inside Acos's domain. The result is null when either arm is
        // near zero length; otherwise it is in degrees, from 0 to 180.
        return denominator < 1e-12 ? null : Math.Acos(Math.Clamp((ax * bx + ay * by) / denominator, -1, 1)) * 180 / Math.PI;
    }
}
