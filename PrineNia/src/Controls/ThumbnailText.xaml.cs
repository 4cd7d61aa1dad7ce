/*
 * Registers Text, TextAlignment and TextTrimming as dependency properties, defaulting to empty,
 * left-aligned and untrimmed, so the control's XAML and its users can bind or style them.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrineNia.Controls;

/// <summary>
/// Interaction logic for ThumbnailText.xaml
/// </summary>
public partial class ThumbnailText : UserControl
{
	public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ThumbnailText), new PropertyMetadata(""));

	public static readonly DependencyProperty TextAlignmentProperty = DependencyProperty.Register("TextAlignment", typeof(TextAlignment), typeof(ThumbnailText), new PropertyMetadata(TextAlignment.Left));

	public static readonly DependencyProperty TextTrimmingProperty = DependencyProperty.Register("TextTrimming", typeof(TextTrimming), typeof(ThumbnailText), new PropertyMetadata(TextTrimming.None));

	/// <summary>
	/// The wrappers only call GetValue and SetValue, because bindings and styles set values through
	/// the registered property and never run these accessors.
	/// </summary>
	public string Text {
		get {
			return (string)GetValue(TextProperty);
		}
		set {
			SetValue(TextProperty, value);
		}
	}

	public TextAlignment TextAlignment {
		get {
			return (TextAlignment)GetValue(TextAlignmentProperty);
		}
		set {
			SetValue(TextAlignmentProperty, value);
		}
	}

	public TextTrimming TextTrimming {
		get {
			return (TextTrimming)GetValue(TextTrimmingProperty);
		}
		set {
			SetValue(TextTrimmingProperty, value);
		}
	}

	public ThumbnailText()
	{
		InitializeComponent();
	}
}
