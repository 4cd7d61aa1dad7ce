using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peldevio.UI.Controls;

/// <summary>
/// Grid of colour swatches for annotation colours; its style and template are in Themes/Annotations.xaml.
/// </summary>
public class AnnotationColorPalette : Control
{
	/// <summary>
	/// The current colour gets a thicker border; a colour that is not in the palette marks none.
	/// </summary>
	public static readonly DependencyProperty SelectedColorProperty =
		DependencyProperty.Register(nameof(SelectedColor), typeof(Color), typeof(AnnotationColorPalette),
			new PropertyMetadata(Colors.White, (d, _) => ((AnnotationColorPalette)d).MarkSelected()));

	private static readonly Color[] Swatches =
	[
		Colors.White, Colors.Silver, Colors.Gray, Colors.Black, Colors.Red, Colors.Orange, Colors.Yellow, Colors.Lime,
		Colors.Green, Colors.Cyan, Colors.DeepSkyBlue, Colors.Blue, Colors.Magenta, Colors.Purple, Colors.Pink, Colors.Brown,
	];

	/// <summary>
	/// The cache is per thread because a Style is bound to the dispatcher thread that created it.
	/// </summary>
	[ThreadStatic]
	private static Style? paletteStyle;

	private Panel? swatches;

	public AnnotationColorPalette()
	{
		paletteStyle ??= (Style)new ResourceDictionary
		{
			Source = new Uri("/Peldevio.UI;component/Themes/Annotations.xaml", UriKind.Relative)
		}["AnnotationColorPalette"];
		Style = paletteStyle;
	}

	/// <summary>Raised when a swatch is clicked, after SelectedColor has taken its colour.</summary>
	public event Action<Color>? ColorSelected;

	public Color SelectedColor
	{
		get => (Color)GetValue(SelectedColorProperty);
		set => SetValue(SelectedColorProperty, value);
	}

	public override void OnApplyTemplate()
	{
		base.OnApplyTemplate();
		swatches = GetTemplateChild("PART_Swatches") as Panel;
		if (swatches is null) return;
		swatches.Children.Clear();
		foreach (var color in Swatches)
		{
			var button = new Button { Tag = color, Background = new SolidColorBrush(color), ToolTip = color.ToString() };
			// Handled so the click does not reach the hosting menu item as its own click.
			button.Click += (_, e) =>
			{
				e.Handled = true;
				SelectedColor = color;
				ColorSelected?.Invoke(color);
			};
			swatches.Children.Add(button);
		}
		MarkSelected();
	}

	private void MarkSelected()
	{
		if (swatches is null) return;
		foreach (var child in swatches.Children)
		{
			if (child is Button { Tag: Color color } button)
				button.BorderThickness = new Thickness(color == SelectedColor ? 3 : 1);
		}
	}
}
