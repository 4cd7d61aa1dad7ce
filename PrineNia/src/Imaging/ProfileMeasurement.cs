using System.Windows;

namespace PrineNia.Imaging;

/// <summary>
/// The line profile: the pixel values met along a line, one sample per pixel step.
/// </summary>
public static class ProfileMeasurement
{
    /// <summary>
    /// X and Y are the pixel index (truncated like the probe). Raw is the reader's value, null
    /// where it has none; Value is what the graph plots, the minimum standing in for a missing
    /// value.
    /// </summary>
    public sealed record Sample(int X, int Y, int? Raw, double Value);

    public sealed record Result(Sample[] Samples, int Min, int Max, double Mean);

    /// <summary>
    /// Steps once per pixel along the longer axis, so (0,0) to (10,3) gives 11 samples. Points off
    /// the image are left out. A line with no readable value gives null.
    /// </summary>
    public static Result? Calculate(Point start, Point end, int width, int height, Func<int, int, int?> value, CancellationToken token)
    {
        var steps = (int)Math.Ceiling(Math.Max(Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y)));
        var samples = new List<Sample>(steps + 1);
        for (var i = 0; i <= steps; i++)
        {
            token.ThrowIfCancellationRequested();
            var t = steps == 0 ? 0 : (double)i / steps;
            var x = (int)Math.Floor(start.X + (end.X - start.X) * t);
            var y = (int)Math.Floor(start.Y + (end.Y - start.Y) * t);
            if (x < 0 || y < 0 || x >= width || y >= height) continue;
            samples.Add(new Sample(x, y, value(x, y), 0));
        }
        var known = samples.Where(s => s.Raw.HasValue).Select(s => s.Raw!.Value).ToArray();
        if (known.Length == 0) return null;
        int min = known.Min(), max = known.Max();
        return new Result(samples.Select(s => s with { Value = s.Raw ?? min }).ToArray(), min, max, known.Average(v => (double)v));
    }
}
