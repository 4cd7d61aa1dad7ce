using System.Windows;

namespace PrineNia.Imaging;

/// <summary>
/// Pixel statistics inside an ROI; StandardDeviation is the population deviation.
/// </summary>
public sealed record RoiStatistics(int Count, double Mean, double StandardDeviation, double Minimum, double Maximum);

public static class RoiStatisticsCalculator
{
    /// <summary>
    /// A pixel belongs to the ROI when its centre lies inside the annotation's outline (the
    /// ellipse, rectangle or polygon AreaMeasurement draws). Non-finite values are skipped; with
    /// no pixel counted the result is null.
    /// </summary>
    public static RoiStatistics? Calculate(LineAnnotation shape, int width, int height, Func<int, int, double> pixel)
    {
        var outline = AreaMeasurement.Outline(shape);
        if (outline.Length < 3 || width < 1 || height < 1) return null;
        var x0 = (int)Math.Clamp(Math.Floor(outline.Min(p => p.X)), 0, width - 1);
        var x1 = (int)Math.Clamp(Math.Ceiling(outline.Max(p => p.X)), 0, width - 1);
        var y0 = (int)Math.Clamp(Math.Floor(outline.Min(p => p.Y)), 0, height - 1);
        var y1 = (int)Math.Clamp(Math.Ceiling(outline.Max(p => p.Y)), 0, height - 1);
        var count = 0; double sum = 0, squares = 0;
        double low = double.PositiveInfinity, high = double.NegativeInfinity;
        for (var y = y0; y <= y1; y++)
            for (var x = x0; x <= x1; x++)
            {
                if (!Inside(outline, x + .5, y + .5)) continue;
                var value = pixel(x, y);
                if (!double.IsFinite(value)) continue;
                count++; sum += value; squares += value * value;
                low = Math.Min(low, value); high = Math.Max(high, value);
            }
        if (count == 0) return null;
        var mean = sum / count;
        return new RoiStatistics(count, mean, Math.Sqrt(Math.Max(0, squares / count - mean * mean)), low, high);
    }

    /// <summary>
    /// Even-odd rule: a point is inside when a ray to its right crosses the outline an odd number
    /// of times.
    /// </summary>
    static bool Inside(Point[] outline, double x, double y)
    {
        var inside = false;
        for (int i = 0, j = outline.Length - 1; i < outline.Length; j = i++)
        {
            Point a = outline[i], b = outline[j];
            if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }
}
