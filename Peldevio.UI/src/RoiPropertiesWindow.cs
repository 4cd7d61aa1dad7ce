using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Peldevio.UI;

/// <summary>
/// Shows the statistics of a region of interest.
/// </summary>
public class RoiPropertiesWindow : DialogWindow
{
	private readonly TextBlock values = new() { Margin = new Thickness(16), MinWidth = 220 };

	public RoiPropertiesWindow()
	{
		Title = DialogStrings.Get("RoiProperties.Title");
		SizeToContent = SizeToContent.WidthAndHeight;
		ResizeMode = ResizeMode.NoResize;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		Content = values;
	}

	/// <summary>Shown when the region holds no pixels, in place of the values.</summary>
	protected void ShowUnavailable() => values.Text = DialogStrings.Get("Predicate.Rectangle8002");

	/// <summary>
	/// The area is in mm² only with exactly two finite positive spacings (row spacing first);
	/// otherwise it is the pixel count in px². For example 100 pixels at (0.5, 0.2) give 10 mm².
	/// </summary>
	protected void ShowStatistics(int count, double mean, double sd, double min, double max, IReadOnlyList<double> spacing)
	{
		bool calibrated = spacing is { Count: 2 } && spacing.All(v => double.IsFinite(v) && v > 0);
		double area = calibrated ? count * spacing[0] * spacing[1] : count;
		values.Text = $"{DialogStrings.Get("Json.Count")} {count}\n"
			+ $"{DialogStrings.Get("Json.Area")} {area:#,0.00} {(calibrated ? "mm²" : "px²")}\n"
			+ $"{DialogStrings.Get("Label.SD")} {sd:#,0.000}\n"
			+ $"{DialogStrings.Get("Label.Average")} {mean:#,0.000}\n"
			+ $"Max {max} / Min {min}";
	}
}
