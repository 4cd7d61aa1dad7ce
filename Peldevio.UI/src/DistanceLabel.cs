/*
 * Shows measurement text as a white TextBlock child and, behind it, a black two-unit outline of
 * the same glyphs so the text keeps a contour. OnRender rebuilds the outline geometry only when
 * the text, DPI or font family differ from the cached values, or after SetTextAppearance clears it
 * for a new size; otherwise the frozen geometry is reused.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peldevio.UI.Controls;

/// <summary>
/// Draws a measurement label with an inline contour so it remains readable
/// over arbitrary overlay and subject content.
/// </summary>
public class DistanceLabel : Decorator
{
	public static readonly DependencyProperty TextProperty =
		DependencyProperty.Register(nameof(Text), typeof(string), typeof(DistanceLabel),
			new PropertyMetadata("", (d, e) =>
			{
				var self = (DistanceLabel)d;
				self.label.Text = (string?)e.NewValue;
				self.InvalidateMeasure();
				self.InvalidateVisual();
			}));

	private static readonly Pen Outline = CreateOutline();

	private readonly TextBlock label = new()
	{
		FontFamily = new FontFamily("Segoe UI"),
		FontSize = 24,
		Foreground = Brushes.White,
	};

	/// <summary>
	/// The NaN and null start values make the first SetTextAppearance call apply both size and
	/// color, since NaN compares unequal to any size.
	/// </summary>
	private double appearanceSize = double.NaN;
	private Color? appearanceColor;
	private string? drawnText;
	private double drawnDpi;
	private FontFamily? drawnFont;
	private Geometry? geometry;

	public DistanceLabel()
	{
		Child = label;
		label.SizeChanged += (_, _) => InvalidateVisual();
		IsHitTestVisible = false;
	}

	public string Text
	{
		get => (string)GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	public void SetTextAppearance(double size, Color color)
	{
		if (appearanceColor != color)
		{
			appearanceColor = color;
			var brush = new SolidColorBrush(color);
			brush.Freeze();
			label.Foreground = brush;
		}

		if (appearanceSize == size) return;
		appearanceSize = size;
		label.FontSize = size;
		geometry = null;
		InvalidateVisual();
	}

	private static Pen CreateOutline()
	{
		var pen = new Pen(Brushes.Black, 2) { LineJoin = PenLineJoin.Round };
		pen.Freeze();
		return pen;
	}

	protected override void OnRender(DrawingContext drawingContext)
	{
		var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
		if (geometry is null || drawnText != Text || drawnDpi != dpi ||
			!Equals(drawnFont, label.FontFamily))
		{
			var formatted = new FormattedText(
				Text,
				CultureInfo.InvariantCulture,
				FlowDirection.LeftToRight,
				new Typeface(label.FontFamily, label.FontStyle, label.FontWeight, label.FontStretch),
				label.FontSize,
				Brushes.White,
				dpi);
			// Built at the origin, where the decorator places its child, so the outline matches
			// the TextBlock's glyphs; it shows beneath them because OnRender content is drawn
			// under visual children.
			geometry = formatted.BuildGeometry(new Point());
			geometry.Freeze();
			drawnText = Text;
			drawnDpi = dpi;
			drawnFont = label.FontFamily;
		}

		drawingContext.DrawGeometry(null, Outline, geometry);
	}
}
