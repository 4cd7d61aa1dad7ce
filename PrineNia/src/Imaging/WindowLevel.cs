/*
 * Display settings for one image: VOI LUT, window center and width, curve, inversion, gamma,
 * filter and color LUT, plus the original window values that the resets restore.
 */
namespace PrineNia.Imaging;

/// <summary>
/// 表すもの WindowLevel・・・WindowWidth、WindowCenter
/// </summary>
public sealed class WindowLevel
{
    /// <summary>
    /// Voi Lut
    /// </summary>
    public VoiLookupTable VoiLut { get; set; }
    public double? Center { get; set; }
    public double? Width { get; set; }
    public KDicom.KDicomCurve Curve { get; set; }
    public bool Inverted { get; set; }
    public double Gamma { get; set; } = 1d;
    public ImageFilterStep Filter { get; set; }
    public ColorLookupTable ColorLut { get; set; }
    internal double? OriginalCenter { get; set; }
    internal double? OriginalWidth { get; set; }

    /// <summary>
    /// デフォルトのパラメータに戻す
    /// </summary>
    internal void Reset()
    {
        VoiLut = null;
        // Restores only the window values and clears the VOI LUT; the other settings are kept.
        Center = OriginalCenter;
        Width = OriginalWidth;
    }

    internal void ResetImage()
    {
        Reset();
        Gamma = 1d;
        Curve = null;
        Inverted = false;
        ColorLut = null;
        Filter = null;
    }
}
