/*
 * WPF Image that shows either its ordinary Source or a GrayPixelFrame it owns; the two are
 * exclusive, since a Source change disposes the frame and SetPixels clears Source first. While a
 * frame is held, measure and arrange fit it uniformly instead of using the base layout. An
 * attached viewport and transform invalidate the visual when they change; their handlers come and
 * go with Loaded and Unloaded, and Unloaded also frees native buffers through Release.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Peldevio.Imaging;

/// <summary>
/// Interactive WPF image host. Every mutation, viewport/source change and render must be
/// sequenced by the owning WPF dispatcher.
/// </summary>
public sealed partial class IppImage : System.Windows.Controls.Image
{
    GrayPixelFrame? directFrame;
    IntPtr pixels;
    int capacity;
    BitmapSource? cachedSource;
    WriteableBitmap? output, spare;
    Rect outputBounds;
    (int W, int H, System.Windows.Media.PixelFormat F, Rect C, double Z, double R)? rendered;
    bool retryQueued;
    Transform? tracked;
    FrameworkElement? viewport;
    bool subscribed;
    readonly IppResampler resampler = new();
    bool dirty = true;

    public double RasterScale { get; set; } = 1.0;

    /// <summary>When enabled, callers can attribute time to presentation rather than rebuilding.</summary>
    public bool MeasureRendering { get; set; }

    public int MeasuredRenderCount { get; private set; }
    public int MeasuredResampleCount { get; private set; }
    public double MeasuredRenderMilliseconds { get; private set; }

    public void ResetRenderMeasurements()
    {
        MeasuredRenderCount = 0;
        MeasuredResampleCount = 0;
        MeasuredRenderMilliseconds = 0;
    }

    public bool HasPixels => directFrame is not null || Source is BitmapSource;
    public int PixelWidth => directFrame?.Width ?? (Source as BitmapSource)?.PixelWidth ?? 0;
    public int PixelHeight => directFrame?.Height ?? (Source as BitmapSource)?.PixelHeight ?? 0;

    public BitmapSource? CopyBitmap()
    {
        VerifyAccess();
        if (directFrame is { } f)
        {
            // The rented array can be longer than the image; stride Width and the frame's Height
            // cover only its first Width×Height bytes.
            var source = BitmapSource.Create(f.Width, f.Height, 96, 96, System.Windows.Media.PixelFormats.Gray8,
                null, f.Buffer, f.Width);
            source.Freeze();
            return source;
        }

        return (Source as BitmapSource)?.Clone();
    }

    public void SetPixels(GrayPixelFrame frame)
    {
        VerifyAccess();
        if (ReferenceEquals(frame, directFrame)) return;
        // Computed before Source is cleared, because PixelWidth and PixelHeight still read the old
        // Source at this point.
        var sizeChanged = PixelWidth != frame.Width || PixelHeight != frame.Height;
        // Must run before directFrame is assigned: clearing Source raises OnPropertyChanged, which
        // disposes directFrame and calls Release, and would otherwise dispose the incoming frame.
        if (Source is not null) Source = null;
        var old = directFrame;
        directFrame = frame;
        // The control disposes a frame when it is replaced or cleared, returning its pooled array.
        old?.Dispose();
        rendered = null;
        if (sizeChanged) InvalidateMeasure();
        InvalidateVisual();
    }

    public void ClearPixels()
    {
        VerifyAccess();
        directFrame?.Dispose();
        directFrame = null;
        Source = null;
        Release();
        InvalidateMeasure();
        InvalidateVisual();
    }

    Size FitDirect(Size available)
    {
        // Uniform fit: a 1000×500 frame offered 800×400 gets scale 0.8 on both axes, giving
        // 800×400; an infinite side drops out of Math.Min, and if both sides are infinite the
        // frame keeps its pixel size.
        var scaleX = double.IsInfinity(available.Width) ? double.PositiveInfinity : available.Width / PixelWidth;
        var scaleY = double.IsInfinity(available.Height) ? double.PositiveInfinity : available.Height / PixelHeight;
        var scale = Math.Min(scaleX, scaleY);
        if (double.IsInfinity(scale)) scale = 1;
        return new Size(PixelWidth * scale, PixelHeight * scale);
    }

    protected override Size MeasureOverride(Size available)
        => directFrame is null ? base.MeasureOverride(available) : FitDirect(available);

    protected override Size ArrangeOverride(Size finalSize)
        => directFrame is null ? base.ArrangeOverride(finalSize) : FitDirect(finalSize);

    void QueueRetry()
    {
        // Keeps at most one Rendering subscription, and makes none while unloaded.
        if (retryQueued || !IsLoaded) return;
        retryQueued = true;
        System.Windows.Media.CompositionTarget.Rendering += RetryRender;
    }

    void RetryRender(object? sender, EventArgs e)
    {
        // Unsubscribes before invalidating, so each queued retry fires only once.
        CancelRetry();
        InvalidateVisual();
    }

    void CancelRetry()
    {
        if (!retryQueued) return;
        System.Windows.Media.CompositionTarget.Rendering -= RetryRender;
        retryQueued = false;
    }

    public void AttachViewport(FrameworkElement value, Transform transform)
    {
        // Runs while the fields still point at the old viewport and transform, so handlers are
        // removed from the objects they were added to.
        Unsubscribe();
        viewport = value;
        tracked = transform;
        Subscribe();
        InvalidateVisual();
    }

    public IppImage()
    {
        Loaded += (_, _) =>
        {
            Subscribe();
            dirty = true;
            InvalidateVisual();
        };
        Unloaded += (_, _) =>
        {
            Unsubscribe();
            Release();
        };
    }

    void Subscribe()
    {
        // The flag stops repeated Loaded events or AttachViewport calls from adding the same
        // handlers twice.
        if (subscribed) return;
        if (tracked is not null) tracked.Changed += TransformChanged;
        if (viewport is not null) viewport.SizeChanged += ViewportSizeChanged;
        subscribed = true;
    }

    void Unsubscribe()
    {
        if (!subscribed) return;
        if (tracked is not null) tracked.Changed -= TransformChanged;
        if (viewport is not null) viewport.SizeChanged -= ViewportSizeChanged;
        subscribed = false;
    }

    void TransformChanged(object? s, EventArgs e) => InvalidateVisual();
    void ViewportSizeChanged(object? s, SizeChangedEventArgs e) => InvalidateVisual();

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property != SourceProperty) return;
        directFrame?.Dispose();
        directFrame = null;
        // Native buffers are freed only when Source becomes null; a replacement Source keeps them
        // and only marks the control dirty.
        if (e.NewValue is null) Release();
        dirty = true;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (!MeasureRendering)
        {
            RenderImage(dc);
            return;
        }

        var start = Stopwatch.GetTimestamp();
        MeasuredRenderCount++;
        try { RenderImage(dc); }
        finally { MeasuredRenderMilliseconds += Stopwatch.GetElapsedTime(start).TotalMilliseconds; }
    }

    void Release()
    {
        CancelRetry();
        // The resampler stays usable after Dispose, because its configuration is reset and the
        // next Render allocates scratch again.
        resampler.Dispose();
        if (pixels != IntPtr.Zero) Marshal.FreeHGlobal(pixels);
        pixels = IntPtr.Zero;
        capacity = 0;
        output = spare = null;
        rendered = null;
        cachedSource = null;
        dirty = true;
    }

    ~IppImage()
    {
        directFrame?.Dispose();
        if (pixels != IntPtr.Zero) Marshal.FreeHGlobal(pixels);
    }
}
