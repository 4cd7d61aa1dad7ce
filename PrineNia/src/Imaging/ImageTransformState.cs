/*
 * Holds one view's display state and notifies listeners of its changes. Zoom, pan, rotation and
 * flips go through Set, which raises PropertyChanged only when the value really changes.
 * SizingMode changes are announced by explicit calls. Auto-FOV works in two steps: RequestAutoFov
 * stores a percentage and announces it, then whoever knows the fit scale calls CompleteAutoFov,
 * which switches to Fit and sets the zoom. LatestRenderRequest lets a renderer drop results whose
 * revision number a later Next call has overtaken.
 */
using System.ComponentModel;

namespace PrineNia.Imaging;

public sealed class ImageTransformState : INotifyPropertyChanged
{
	/// <summary>
	/// Zoom starts at 1 and is kept within 0.05 to 20. Pan offsets and rotation start at 0.
	/// </summary>
	private double zoom = 1, x, y, rotation;
	/// <summary>
	/// Each flip scale is always +1 or -1, and Flip negates one of them.
	/// </summary>
	private double flipScaleX = 1, flipScaleY = 1;

	/// <summary>
	/// Non-null only while an auto-FOV request waits for a fit value. CompleteAutoFov or SetSizing
	/// clears it.
	/// </summary>
	internal double? PendingAutoFov { get; private set; }
	internal void RequestAutoFov(double percent)
	{
		// A NaN, infinite, zero or negative percentage falls back to 100.
		if (!double.IsFinite(percent) || percent <= 0) percent = 100;
		PendingAutoFov = percent; PropertyChanged?.Invoke(this, new(nameof(PendingAutoFov)));
	}
	internal void CompleteAutoFov(double fit)
	{
		// A completion with no pending request does nothing, so a SetSizing call in between
		// cancels the request.
		if (PendingAutoFov is not double percent) return;
		PendingAutoFov = null; SizingMode = ImageSizingMode.Fit; Zoom = AutoFov.Zoom(percent, fit);
		PropertyChanged?.Invoke(this, new(nameof(SizingMode)));
	}

	/// <summary>
	/// Assigning these four raises no PropertyChanged.
	/// </summary>
	internal ImageFilterStep? Filter { get; set; }
	internal double Gamma { get; set; } = 1;
	internal ColorLookupTable? ColorLut { get; set; }
	internal bool Inverted { get; set; }
	public ImageSizingMode SizingMode { get; private set; }
	public double MonitorPixelX { get; private set; }
	public double MonitorPixelY { get; private set; }
	internal void SetMonitorPixel(double x, double y)
	{
		MonitorPixelX = x; MonitorPixelY = y;
		// Only physical sizing depends on the monitor pixel size, so only that mode is
		// re-announced.
		if (SizingMode == ImageSizingMode.Physical) PropertyChanged?.Invoke(this, new(nameof(SizingMode)));
	}
	public void ResetImage()
	{
		Filter = null; Gamma = 1; ColorLut = null; Inverted = false; Rotation = 0;
		Set(ref flipScaleX, 1, nameof(FlipScaleX)); Set(ref flipScaleY, 1, nameof(FlipScaleY));
		SetSizing(ImageSizingMode.Fit);
	}
	public void SetSizing(ImageSizingMode mode, double monitorX = 0, double monitorY = 0)
	{
		// Any mode change, even to the same mode, resets zoom to 1 and pan to 0 and drops a
		// pending auto-FOV request.
		PendingAutoFov = null; SizingMode = mode; MonitorPixelX = monitorX; MonitorPixelY = monitorY; Zoom = 1; X = Y = 0;
		PropertyChanged?.Invoke(this, new(nameof(SizingMode)));
	}
	public double Rotation
	{
		get => rotation;
		// Wraps any angle into [0, 360). For example, -90 gives ((-90 % 360) + 360) % 360 = 270,
		// and 450 gives 90.
		private set => Set(ref rotation, ((value % 360) + 360) % 360, nameof(Rotation));
	}
	public void RotateBy(double angle)
	{
		if (double.IsFinite(angle)) Rotation += angle;
	}
	public void Rotate(bool clockwise) => Rotation += clockwise ? 90 : -90;
	public double FlipScaleX => flipScaleX;
	public double FlipScaleY => flipScaleY;
	public void Flip(bool vertical)
	{
		// At 90 or 270 degrees the screen axes are swapped, so a vertical flip negates X. For
		// example, vertical=true and Rotation=90 give true == true, so X is negated. Any angle
		// that is not a multiple of 180 counts as swapped.
		bool horizontal = vertical == (Rotation % 180 != 0);
		if (horizontal) Set(ref flipScaleX, -flipScaleX, nameof(FlipScaleX));
		else Set(ref flipScaleY, -flipScaleY, nameof(FlipScaleY));
	}

	/// <summary>
	/// Copies everything except zoom and pan. The pending auto-FOV request is copied too, so this
	/// state also completes it.
	/// </summary>
	public void CopyOrientationFrom(ImageTransformState source)
	{
		PendingAutoFov = source.PendingAutoFov;
		Filter = source.Filter; Gamma = source.Gamma; ColorLut = source.ColorLut; Inverted = source.Inverted;
		SizingMode = source.SizingMode; MonitorPixelX = source.MonitorPixelX; MonitorPixelY = source.MonitorPixelY;
		PropertyChanged?.Invoke(this, new(nameof(SizingMode)));
		Rotation = source.Rotation; Set(ref flipScaleX, source.FlipScaleX, nameof(FlipScaleX));
		Set(ref flipScaleY, source.FlipScaleY, nameof(FlipScaleY));
	}

	public double Zoom
	{
		get => zoom;
		set { if (double.IsFinite(value)) Set(ref zoom, Math.Clamp(value, .05, 20), nameof(Zoom)); }
	}
	public double X
	{
		get => x;
		set { if (double.IsFinite(value)) Set(ref x, value, nameof(X)); }
	}
	public double Y
	{
		get => y;
		set { if (double.IsFinite(value)) Set(ref y, value, nameof(Y)); }
	}
	public event PropertyChangedEventHandler? PropertyChanged;
	private void Set(ref double field, double value, string name)
	{
		if (field == value) return;
		field = value;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}
	/// <summary>
	/// Syncs either the pan or the zoom from another state, never both.
	/// </summary>
	public void Apply(ImageTransformState source, bool pan)
	{
		if (pan) { X = source.X; Y = source.Y; }
		else Zoom = source.Zoom;
	}
}

public sealed class LatestRenderRequest
{
	private long revision;
	/// <summary>
	/// Interlocked gives concurrent callers distinct, increasing numbers. Any earlier number stops
	/// being current.
	/// </summary>
	public long Next() => Interlocked.Increment(ref revision);
	public bool IsCurrent(long request) => Volatile.Read(ref revision) == request;
}
