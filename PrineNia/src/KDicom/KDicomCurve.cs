namespace PrineNia.KDicom;
/// <summary>
///     Represents members, functions and properties used to modify the appearance of a curve.
/// </summary>
public sealed record KDicomCurve(KDicomCurveKind Kind = KDicomCurveKind.Linear, double Parameter = 1, KDicomSplineCurve Spline = null);
/// <summary>
///     Represents a set of methods used to compute LUT values.
/// </summary>
public static class KDicomLutGenerator
{
    /// <summary>
    ///     Returns the LUT value from the given coordinates for palette VOI LUTs.
    /// </summary>
    /// <param name="value">The input value.</param>
    /// <param name="center">The center.</param>
    /// <param name="width">The window width.</param>
    public static byte Palette(double value, double center, double width)
    {
        // A width below 1 is raised to 1 so the division below never divides by zero or flips
        // sign.
        width = Math.Max(1, width);
        var min = center - width / 2;
        // The window spans center - width/2 up to center + width/2 - 1; with center 128 and width
        // 256 that is 0 to 255.
        var max = center + width / 2 - 1;
        var result = (value - min) / width * 255;
        // Inputs above the window map to 255 and inputs below it map to 0; inside it, 128 with
        // center 128 and width 256 gives (128 - 0) / 256 * 255 = 127.5, which the cast truncates
        // to 127.
        return value > max ? (byte)255 : value < min ? (byte)0 : (byte)result;
    }
    /// <summary>
    ///     Returns the LUT value from the given coordinates for other VOI LUTs.
    /// </summary>
    /// <param name="value">The input value.</param>
    /// <param name="center">The center.</param>
    /// <param name="width">The window width.</param>
    public static byte Linear(double value, double center, double width)
    {
        width = Math.Max(1, width);
        var min = center - width / 2;
        var max = center + width / 2 - 1;
        // At the edges the comparisons are inclusive, so min itself maps to 0 and max maps to 255,
        // and Clip keeps rounding drift inside 0..255.
        return value <= min ? (byte)0 : value >= max ? (byte)255 : Clip((value - min) / width * 255);
    }
    /// <summary>
    ///     Applies rescale, VOI and presentation curves to a raw image value.
    ///     <paramref name="dicomLut" />, when specified, supersedes all other rendering logic.
    /// </summary>
    public static byte Map(double raw, double center, double width, double slope = 1, double intercept = 0, bool signed = false, bool monochrome1 = false, KDicomCurve curve = null, Func<double, byte> dicomLut = null)
    {
        // A supplied lookup function gets the raw value before rescale and windowing, so it must
        // do its own rescale.
        if (dicomLut != null)
            return dicomLut(raw);
        width = Math.Max(1, width);
        // The window is applied to the rescaled value, raw * slope + intercept, and never to the
        // raw value.
        var value = raw * slope + intercept;
        var min = center - width / 2;
        var max = center + width / 2 - 1;
        var spline = curve?.Spline;
        if (spline != null)
        {
            if (value <= min) return 0;
            if (value >= max) return 255;
            var normalized = (value - min) / width;
            // A MONOCHROME1 image evaluates the spline mirrored, as 1 - f(1 - x), because the caller
            // inverts MONOCHROME1 output afterwards; otherwise it is evaluated directly.
            return Clip((monochrome1 ? 1 - spline.Evaluate(1 - normalized) : spline.Evaluate(normalized)) * 255);
        }
        var linear = Linear(value, center, width);
        // Without a curve the plain linear window result is returned.
        if (curve == null) return linear;
        var parameter = curve.Parameter;
        // Log is skipped for signed data and falls through to linear; DicomSigmoid uses the
        // rescaled value, not the raw one, against center and width.
        return curve.Kind switch { KDicomCurveKind.Log when !signed => Clip(Math.Pow(linear, 1 / (1 + 2 * parameter)) / (Math.Pow(255, 1 / (1 + 2 * parameter)) / 255)), KDicomCurveKind.Exp => Clip(Math.Pow(linear / 255d, 1 + 2 * parameter) * 255), KDicomCurveKind.Sigmoid => Clip(255 * (1 + Math.Exp(-(0.03 + parameter / 50) * 127)) / (1 + Math.Exp(-(0.03 + parameter / 50) * (linear - 128)))), KDicomCurveKind.Gamma => Clip(Math.Pow(linear / 255d, parameter) * 255), KDicomCurveKind.DicomSigmoid => Clip(255 / (1 + Math.Exp(-4 * (value - center) / width))), _ => linear };
    }
    /// <summary>
    /// A NaN becomes 0 so that a bad curve evaluation yields black instead of an undefined cast.
    /// </summary>
    private static byte Clip(double value) => (byte)Math.Clamp(double.IsNaN(value) ? 0 : value, 0, 255);
}
/// <summary>
///     Represents a natural cubic spline interpolation.
/// </summary>
public sealed class KDicomSplineCurve
{
    private readonly double[] x;
    private readonly double[] y;
    private readonly double[] second;
    /// <summary>
    ///     Initializes an instance of <see cref="KDicomSplineCurve" /> class.
    /// </summary>
    /// <param name="points">The control points in the spline.</param>
    public KDicomSplineCurve(IEnumerable<(double X, double Y)> points)
    {
        var array = points.ToArray();
        if (array.Length < 2 || array.Any(v => !double.IsFinite(v.X) || !double.IsFinite(v.Y))) throw new ArgumentException("At least two finite control points are required.");
        x = array.Select(v => v.X).ToArray();
        y = array.Select(v => v.Y).ToArray();
        second = new double[array.Length];
        var temp = new double[array.Length];
        for (var i = 1; i < x.Length; i++) if (x[i] <= x[i - 1]) throw new ArgumentException("Spline X coordinates must increase.");
        for (var i = 1; i < x.Length - 1; i++)
        {
            // The loop is the forward sweep of the tridiagonal solve; both end second derivatives
            // stay 0, which makes the spline natural.
            double left = (x[i] - x[i - 1]) / (x[i + 1] - x[i - 1]), denominator = left * second[i - 1] + 2;
            second[i] = (left - 1) / denominator;
            temp[i] = (6 * ((y[i + 1] - y[i]) / (x[i + 1] - x[i]) - (y[i] - y[i - 1]) / (x[i] - x[i - 1])) / (x[i + 1] - x[i - 1]) - left * temp[i - 1]) / denominator;
        }
        // The back substitution needs second[^1] to stay 0 from the array's initial values.
        for (var i = x.Length - 2; i >= 0; i--) second[i] = second[i] * second[i + 1] + temp[i];
    }
    public double Evaluate(double value)
    {
        // Below the first knot the value is extended linearly with the end slope of the first
        // cubic segment.
        if (value < x[0]) { var interval = x[1] - x[0]; return y[0] + (value - x[0]) * ((y[1] - y[0]) / interval - interval * second[1] / 6); }
        if (value > x[^1]) { var interval = x[^1] - x[^2]; return y[^1] + (value - x[^1]) * ((y[^1] - y[^2]) / interval + interval * second[^2] / 6); }
        var index = Array.BinarySearch(x, value);
        if (index >= 0) return y[index];
        // ~index is the first knot greater than value, so the segment index is one less, clamped
        // so that index + 1 stays valid.
        index = Math.Clamp(~index - 1, 0, x.Length - 2);
        var h = x[index + 1] - x[index]; var left = (x[index + 1] - value) / h; var right = (value - x[index]) / h;
        return left * y[index] + right * y[index + 1] + ((left * left * left - left) * second[index] + (right * right * right - right) * second[index + 1]) * h * h / 6;
    }
}
