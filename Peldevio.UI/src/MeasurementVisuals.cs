using System;
using System.Windows;
using System.Windows.Shapes;

namespace Peldevio.UI.Controls;

/// <summary>
/// Shared measurement marker primitives.
/// </summary>
public static class MeasurementVisuals
{
	public const double HandleRadius = 6;

	/// <summary>
	/// The cache is per thread because a Style is bound to the dispatcher thread that created it.
	/// </summary>
	[ThreadStatic]
	private static Style? handleStyle;

	/// <summary>
	/// Chooses the nearest label point that remains within the given size.
	/// A violated axis is moved to the nearer edge;
	/// a satisfied axis keeps its own continuous coordinate.
	/// </summary>
	public static Point NearestLabelPoint(Point anchor, Size size)
	{
		// Each axis is clamped to the range from 0 to its extent; for example (-5, 40) in a 30×30
		// area gives (0, 30).
		return new Point(Math.Clamp(anchor.X, 0, size.Width), Math.Clamp(anchor.Y, 0, size.Height));
	}

	/// <summary>Creates an independent visual from the shared handle style.</summary>
	public static Ellipse CreateHandle()
	{
		// The resource dictionary loads only once per thread, and later calls reuse the cached
		// style.
		handleStyle ??= (Style)new ResourceDictionary
		{
			Source = new Uri("/Peldevio.UI;component/Themes/Measurements.xaml", UriKind.Relative)
		}["MeasurementHandle"];
		return new Ellipse { Style = handleStyle };
	}
}
