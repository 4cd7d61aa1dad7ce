using System.Windows;

namespace PrineNia.Imaging;

/// <summary>
/// The SVA gauge: Start and the first intermediate point are the plumb line, End the measured
/// point.
/// </summary>
public static class SvaMeasurement
{
    /// <summary>
    /// The plumb line first, then the horizontal from End to the plumb line, the distance the SVA
    /// label shows.
    /// </summary>
    public static IEnumerable<(Point Start, Point End)> Segments(LineAnnotation annotation)
    {
        var points = annotation.Points;
        if (points.Length < 2) yield break;
        yield return (points[0], points[1]);
        if (points.Length < 3) yield break;
        yield return (annotation.End, new Point(annotation.Start.X, annotation.End.Y));
    }
}
