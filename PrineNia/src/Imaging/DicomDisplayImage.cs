/*
 * Renders one DICOM frame, held either as a raw monochrome buffer or as a KDicom raster, into a
 * WPF bitmap using the WindowLevel passed in (center/width, VOI LUT, gamma, color LUT, filter,
 * inversion). Each setter changes that window state and then calls RefreshAsync. RefreshAsync
 * renders on DicomWorkQueue, coalesces overlapping requests, and publishes Bitmap and WindowText
 * through PropertyChanged. Lifetime follows attached views: AttachView and DetachView count them,
 * and Retire disposes once the count reaches zero. Pixel probes, ROI and profile measurements read
 * values from the raw buffer, the monochrome raster, or the injected lazy readers.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrineNia.KDicom;

namespace PrineNia.Imaging;
public sealed class DicomDisplayImage : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// A frozen 1x1 Gray8 placeholder that Dispose swaps in for the rendered bitmap; frozen WPF
    /// objects can be read from any thread.
    /// </summary>
    private static readonly BitmapSource emptyBitmap = CreateEmptyBitmap();
    /// <summary>
    /// Only when true does Dispose release the raw buffer; the raster image is disposed
    /// unconditionally.
    /// </summary>
    private readonly bool ownsRaw;
    private volatile bool disposed;
    private int viewers;
    /// <summary>
    /// Set when the last view detaches; RefreshAsync does nothing while it is set, so setting
    /// changes made meanwhile are rendered on the next AttachView.
    /// </summary>
    private volatile bool detached;
    private bool retired;
    private bool isSelected;
    private readonly KDicomRasterImage? image;
    private readonly RawMonochromeImage? raw;
    private int renderWidth;
    private int renderHeight;
    private static BitmapSource CreateEmptyBitmap()
    {
        var bitmap = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Gray8, null, new byte[1], 1);
        bitmap.Freeze();
        return bitmap;
    }
    /// <summary>
    /// Only a transition out of the detached state triggers a render; a first attach relies on the
    /// bitmap the constructor already produced.
    /// </summary>
    internal void AttachView()
    {
        Interlocked.Increment(ref viewers);
        if (!detached) return;
        detached = false;
        // Settings may have changed while no view was attached, so the bitmap is rendered again.
        _ = RefreshAsync();
    }
    /// <summary>
    /// With no viewers this disposes at once; otherwise the DetachView that brings the count to
    /// zero disposes.
    /// </summary>
    internal void Retire()
    {
        retired = true;
        if (viewers == 0) Dispose();
    }
    internal void DetachView()
    {
        if (Interlocked.Decrement(ref viewers) != 0) return;
        detached = true;
        if (retired)
            Dispose();
    }
    /// <summary>
    /// Idempotent through the disposed flag. Bitmap is replaced by the placeholder without raising
    /// PropertyChanged.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (ownsRaw)
            raw?.Dispose();
        image?.Dispose();
        Bitmap = emptyBitmap;
    }
    internal Lazy<Func<int, int, double>>? ProbePixels { get; init; }
    /// <summary>
    /// Returns null outside the pixel grid, without a reader, or for NaN, infinite or
    /// out-of-int-range values; otherwise it truncates toward zero, e.g. 12.7 gives 12 and -3.9
    /// gives -3.
    /// </summary>
    internal int? ProbeValue(int x, int y)
    {
        if (x < 0 || y < 0 || x >= PixelWidth || y >= PixelHeight) return null;
        var read = ProbePixels?.Value;
        if (read == null) return null;
        double value = read(x, y);
        return double.IsFinite(value) && value >= int.MinValue && value <= int.MaxValue ? (int)value : null;
    }
    internal Lazy<Func<int, int, double>>? RoiPixels { get; init; }
    internal bool WindowRoiDefault { get; init; }
    /// <summary>
    /// WindowRoiDefault short-circuits to a fixed (128, 256) whatever the bounds. Otherwise the
    /// sources are tried in order: raw buffer, monochrome raster, then RoiPixels, with null when
    /// none exists.
    /// </summary>
    internal (double Center, double Width)? CalculateWindowRoi(Rect bounds)
    {
        if (WindowRoiDefault) return (128, 256);
        if (raw != null) return raw.WithReader(read => RoiWindow.Calculate(bounds, PixelWidth, PixelHeight, read));
        if (image?.IsMonochrome == true) return image.WithReader(read => RoiWindow.Calculate(bounds, PixelWidth, PixelHeight, read));
        var read = RoiPixels?.Value;
        return read == null ? null : RoiWindow.Calculate(bounds, PixelWidth, PixelHeight, read);
    }
    /// <summary>
    /// Same source order as CalculateWindowRoi but without the fixed default, so a color raster
    /// falls through to RoiPixels.
    /// </summary>
    internal RoiStatistics? CalculateRoi(LineAnnotation annotation)
    {
        if (raw != null) return raw.WithReader(read => RoiMeasurement.Calculate(annotation, PixelWidth, PixelHeight, read));
        if (image?.IsMonochrome == true) return image.WithReader(read => RoiMeasurement.Calculate(annotation, PixelWidth, PixelHeight, read));
        var read = RoiPixels?.Value;
        return read == null ? null : RoiMeasurement.Calculate(annotation, PixelWidth, PixelHeight, read);
    }
    /// <summary>
    /// The raster reader is tried first, then the raw buffer, and only without either does
    /// ProbeValue supply samples. Each sample is converted to int? with the same finite and range
    /// rule as ProbeValue.
    /// </summary>
    internal ProfileMeasurement.Result? CalculateProfile(Point start, Point end, CancellationToken token)
    {
        return image != null
            ? image.WithReader(read => ProfileMeasurement.Calculate(start, end, PixelWidth, PixelHeight,
                            (x, y) =>
                            {
                                var value = read(x, y);
                                return double.IsFinite(value) && value >= int.MinValue && value <= int.MaxValue
                                    ? (int)value
                                    : null;
                            }, token), throwIfNative: true)
            : raw == null
              ? ProfileMeasurement.Calculate(start, end, PixelWidth, PixelHeight, ProbeValue, token)
              : raw.WithReader(read => ProfileMeasurement.Calculate(start, end, PixelWidth, PixelHeight,
                            (x, y) =>
                            {
                                var value = read(x, y);
                                return double.IsFinite(value) && value >= int.MinValue && value <= int.MaxValue
                                    ? (int)value
                                    : null;
                            }, token), probe: true);
    }
    public double OriginalCenter { get; }
    public double OriginalWidth { get; }
    public bool SupportsColorLut { get; }
    public double Gamma => window.Gamma;
    public string? ColorLutName => window.ColorLut?.Name;
    public DicomMetadata Metadata { get; init; } = null!;
    public PrineNia.EnImage? SourceImage { get; internal set; }
    public IReadOnlyList<PrineNia.Menus.WindowPreset> DicomWindows { get; init; } = Array.Empty<PrineNia.Menus.WindowPreset>();
    internal WindowLevel WindowState => window;
    public ImageTransformState TransformState { get; internal set; } = new();
    public AnnotationCollection Annotations { get; internal set; } = new();
    public OverlayText Overlay { get; set; } = OverlayText.Empty;
    public OverlayOptions OverlayOptions { get; init; } = new(new TextOverlay(), true, true, true, true, true, true, "Segoe UI", 12);
    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value) return;
            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public int FrameNumber => frame;
    /// <summary>
    /// Each constructor sets exactly one of raw or image, so the fallback reads the raster when no
    /// raw buffer exists.
    /// </summary>
    public int PixelWidth => raw?.Width ?? image!.Width;
    public int PixelHeight => raw?.Height ?? image!.Height;
    private readonly int frame; private readonly WindowLevel window;
    /// <summary>
    /// Only unset original and current window values are filled from the raw defaults, so a
    /// WindowLevel that already carries them keeps them.
    /// </summary>
    internal DicomDisplayImage(RawMonochromeImage raw, int frame, WindowLevel window, double targetWidth = 1024, double targetHeight = 1024, bool ownsRaw = false)
    {
        this.ownsRaw = ownsRaw;
        this.raw = raw;
        this.frame = frame;
        this.window = window;
        SupportsColorLut = true;
        window.OriginalCenter ??= raw.Center;
        window.OriginalWidth ??= raw.WindowWidth;
        OriginalCenter = window.OriginalCenter.Value;
        OriginalWidth = window.OriginalWidth.Value;
        window.Center ??= OriginalCenter;
        window.Width ??= OriginalWidth;
        // The render size fits the target box and never enlarges; targets below 1 count as 1.
        // Example: a 2048x1024 raw in 1024x1024 gives scale 0.5 and renders 1024x512.
        double scale = Math.Min(1, Math.Min(Math.Max(1, targetWidth) / raw.Width, Math.Max(1, targetHeight) / raw.Height));
        renderWidth = Math.Max(1, (int)Math.Round(raw.Width * scale));
        renderHeight = Math.Max(1, (int)Math.Round(raw.Height * scale));
        Bitmap = Render(Center, Width, window.Inverted, window.ColorLut, window.Gamma, window.Filter);
    }
    /// <summary>
    /// Non-finite or non-positive sizes are ignored. Ceiling keeps the bitmap at least as large as
    /// the box, e.g. 2000x1000 into 500x500 gives scale 0.25 and 500x250.
    /// </summary>
    internal Task SetRenderSizeAsync(double width, double height)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0) return Task.CompletedTask;
        double scale = Math.Min(1, Math.Min(width / PixelWidth, height / PixelHeight));
        int nextWidth = Math.Max(1, (int)Math.Ceiling(PixelWidth * scale));
        int nextHeight = Math.Max(1, (int)Math.Ceiling(PixelHeight * scale));
        // The bitmap size is compared too, so a render left at another size is redone even when
        // the stored size matches.
        if (nextWidth == renderWidth && nextHeight == renderHeight && Bitmap.PixelWidth == nextWidth && Bitmap.PixelHeight == nextHeight)
            return Task.CompletedTask;
        renderWidth = nextWidth;
        renderHeight = nextHeight;
        return RefreshAsync();
    }

    public BitmapSource Bitmap { get; private set; }
    internal Func<OverlayText>? OverlayRefresh { get; init; }
    internal void RefreshOverlay()
    {
        if (OverlayRefresh != null) Overlay = OverlayRefresh();
    }
    public int ImageIndex { get; set; }
    public string WindowText => $"C {Center:0} W {Width:0}";
    /// <summary>
    /// The fallbacks 0 and 1 apply only while the window has no value.
    /// </summary>
    public double Center => window.Center ?? 0;
    public double Width => window.Width ?? 1;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// rendering marks a RefreshAsync loop in progress; revision counts requests so that loop can
    /// notice ones made while it awaited.
    /// </summary>
    bool rendering;
    int revision;
    /// <summary>
    /// Unlike the raw constructor, this one floors the window width at 1 and uses Ceiling for the
    /// render size.
    /// </summary>
    internal DicomDisplayImage(KDicomRasterImage image, int frame, WindowLevel window, bool supportsColorLut = true, double targetWidth = 1024, double targetHeight = 1024)
    {
        SupportsColorLut = supportsColorLut;
        window.OriginalCenter ??= image.WindowCenter;
        window.OriginalWidth ??= Math.Max(1, image.WindowWidth);
        OriginalCenter = window.OriginalCenter.Value;
        OriginalWidth = window.OriginalWidth.Value;
        this.image = image;
        double scale = Math.Min(1, Math.Min(Math.Max(1, targetWidth) / image.Width, Math.Max(1, targetHeight) / image.Height));
        renderWidth = Math.Max(1, (int)Math.Ceiling(image.Width * scale));
        renderHeight = Math.Max(1, (int)Math.Ceiling(image.Height * scale));
        this.frame = frame; this.window = window;
        window.Center ??= image.WindowCenter;
        window.Width ??= Math.Max(1, image.WindowWidth);
        Bitmap = Render(Center, Width, window.Inverted, window.ColorLut, window.Gamma, window.Filter);
    }
    /// <summary>
    /// The raw path hands every setting to raw.Render. The raster path turns gamma into a Gamma
    /// curve only when no explicit curve is set and gamma is not 1. It then applies filter,
    /// inversion and the color LUT (only if SupportsColorLut) through PixelProcessing.
    /// </summary>
    private BitmapSource Render(double center, double width, bool inverted, ColorLookupTable? lut, double gamma, ImageFilterStep? filter)
    {
        if (raw != null)
            return raw.Render(center, width, inverted, gamma, renderWidth, renderHeight, filter, lut, window.VoiLut, window.Curve);
        var curve = window.Curve ?? (gamma != 1 ? new KDicomCurve(KDicomCurveKind.Gamma, gamma) : null);
        return PixelProcessing.Apply(image!.Render(center, Math.Max(1, width), renderWidth, renderHeight, window.VoiLut, curve), filter, inverted, 1, SupportsColorLut ? lut : null);
    }
    internal static BitmapSource InvertBitmap(BitmapSource source)
        => PixelProcessing.Apply(source, null, true, 1, null);
    public async Task SetWindowAsync(double center, double width)
    {
        // Width is clamped before comparing, so a request of 0 equals a current width of 1. An
        // equal window still re-renders when a VOI LUT is active, because setting a window always
        // drops it.
        width = Math.Max(1, width);
        if (Center == center && Width == width && window.VoiLut == null) return;
        window.VoiLut = null;
        window.Center = center; window.Width = width; await RefreshAsync();
    }
    /// <summary>
    /// A null LUT clears the table but keeps the current center and width.
    /// </summary>
    public Task SetVoiLutAsync(VoiLookupTable? lut)
    {
        window.VoiLut = lut;
        if (lut != null)
        {
            window.Center = lut.Center;
            window.Width = lut.Width;
        }
        return RefreshAsync();
    }
    public Task SetFilterAsync(ImageFilterStep filter)
    {
        window.Filter = filter; return RefreshAsync();
    }
    public Task SetGammaAsync(double value)
    {
        // Ignored for images without color LUT support; values are clamped to 0.3..5, e.g. 8
        // becomes 5.
        if (!SupportsColorLut || !double.IsFinite(value)) return Task.CompletedTask;
        window.Gamma = Math.Clamp(value, .3, 5); return RefreshAsync();
    }
    public Task SetColorLutAsync(ColorLookupTable lut)
    {
        if (!SupportsColorLut) return Task.CompletedTask;
        window.ColorLut = lut; return RefreshAsync();
    }
    public Task ResetImageAsync()
    {
        window.ResetImage();
        window.Center = OriginalCenter; window.Width = OriginalWidth; return RefreshAsync();
    }
    /// <summary>
    /// Restores only the VOI LUT and the window; gamma, color LUT, filter and inversion stay as
    /// they are.
    /// </summary>
    public Task ResetWindowAsync()
    {
        window.VoiLut = null;
        window.Center = OriginalCenter; window.Width = OriginalWidth; return RefreshAsync();
    }
    public Task ToggleInverseAsync() { window.Inverted = !window.Inverted; return RefreshAsync(); }
    /// <summary>
    /// Each call bumps revision. If a loop is already rendering, the call returns and that loop
    /// renders once more with the latest settings. Example: three calls during one render move
    /// revision from 1 to 4; the loop sees 1 differs from 4 and renders once, not three times.
    /// </summary>
    async Task RefreshAsync()
    {
        if (disposed || detached) return;
        revision++;
        if (rendering) return;
        rendering = true;
        try
        {
            int requested; do
            {
                requested = revision;
                // Settings are copied before queueing so the background render uses one consistent
                // set.
                double center = Center, width = Width; bool inverse = window.Inverted; ColorLookupTable? lut = window.ColorLut; double gamma = window.Gamma; ImageFilterStep? filter = window.Filter;
                // Disposal and detachment are checked on the worker before rendering and again
                // after the await, so a stale result is dropped instead of replacing the
                // placeholder.
                var next = await DicomWorkQueue.RunAsync(() => disposed || detached ? null : Render(center, width, inverse, lut, gamma, filter)); if (disposed || detached || next == null) return; Bitmap = next; PropertyChanged?.Invoke(this, new(nameof(Bitmap))); PropertyChanged?.Invoke(this, new(nameof(WindowText)));
            } while (requested != revision);
        }
        finally { rendering = false; }
    }
}
