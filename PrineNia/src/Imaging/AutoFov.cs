/*
 * Turns a zoom percent and fit scale into a truncated zoom factor clamped to 0.05–20; invalid
 * input yields 1.
 */
namespace PrineNia.Imaging;

internal static class AutoFov
{
    internal static double Zoom(double percent, double fit)
    {
        if (!double.IsFinite(percent) || percent <= 0 || !double.IsFinite(fit) || fit <= 0)
            return 1;
        return Math.Clamp(Math.Truncate(percent * fit) / (100.0 * fit), .05, 20);
    }
}
