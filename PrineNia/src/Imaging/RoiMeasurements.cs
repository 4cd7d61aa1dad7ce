/*
 * Gives region-of-interest code a per-pixel reader for a dataset frame, compares annotation
 * geometry, and derives a window from the range of values inside a rectangle.
 */
using System.Windows;
using PrineNia.KDicom;
namespace PrineNia.Imaging;

public static class RoiMeasurement
{
    public static Func<int, int, double>? PixelReader(KDicomDataset dataset, int frame, bool probe = false)
    {
        // Colour and palette images have no single value per pixel: a plain request gets null,
        // while a probe gets a reader that always returns 0.
        if (dataset.GetSingleValueOrDefault(KDicomTag.SamplesPerPixel, 1) != 1 ||
            dataset.GetSingleValueOrDefault(KDicomTag.PhotometricInterpretation, "").StartsWith("PALETTE"))
            return probe ? ((_, _) => 0.0) : null;
        var pixels = new KDicomRasterImage(dataset, frame);
        return (x, y) => pixels.Value(x, y, probe);
    }

    /// <summary>
    /// The intermediate points must match in the same order.
    /// </summary>
    public static bool SameGeometry(LineAnnotation a, LineAnnotation b) => a.AreaShape == b.AreaShape &&
        a.Start == b.Start && a.End == b.End && a.IntermediatePoints.SequenceEqual(b.IntermediatePoints);

    public static RoiStatistics? Calculate(LineAnnotation shape, int width, int height, Func<int, int, double> pixel)
        => RoiStatisticsCalculator.Calculate(shape, width, height, pixel);
}

internal static class RoiWindow
{
    internal static (double Center, double Width)? Calculate(Rect bounds, int width, int height,
        Func<int, int, double> pixel)
    {
        if (bounds.IsEmpty || width < 1 || height < 1) return null;
        // Bounds are truncated after clamping to the last pixel, and x1 and y1 are exclusive, so
        // the last column and row are never sampled; for example, Left 10.7 and Right 15.7 read
        // columns 10 to 14.
        var x0 = (int)Math.Clamp(bounds.Left, 0, width - 1);
        var x1 = (int)Math.Clamp(bounds.Right, 0, width - 1);
        var y0 = (int)Math.Clamp(bounds.Top, 0, height - 1);
        var y1 = (int)Math.Clamp(bounds.Bottom, 0, height - 1);
        if (x0 >= x1 || y0 >= y1) return null;
        var low = double.PositiveInfinity; var high = double.NegativeInfinity;
        for (var y = y0; y < y1; y++) for (var x = x0; x < x1; x++)
        {
            var value = pixel(x, y);
            // Non-finite values are skipped. If none remain the result is null; otherwise the
            // width is at least 1.
            if (!double.IsFinite(value)) continue;
            low = Math.Min(low, value); high = Math.Max(high, value);
        }
        return double.IsFinite(low) ? ((low + high) / 2, Math.Max(1, high - low)) : null;
    }
}
