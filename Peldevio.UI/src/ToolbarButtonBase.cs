/*
 * Declares the shared properties and Click event of toolbar buttons as dependency properties that
 * derived controls and their XAML can bind to. The class holds no behavior of its own: each CLR
 * property only reads or writes its dependency property.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Peldevio.UI.Controls;

/// <summary>
/// Base class for toolbar buttons implementing common properties and events.
/// </summary>
public class ToolbarButtonBase : UserControl
{
	public static readonly DependencyProperty TextProperty =
		DependencyProperty.Register(nameof(Text), typeof(string), typeof(ToolbarButtonBase), new PropertyMetadata(""));
	public static readonly DependencyProperty IconProperty =
		DependencyProperty.Register(nameof(Icon), typeof(ImageSource), typeof(ToolbarButtonBase));
	/// <summary>
	/// The validation callback rejects NaN, infinities, negatives and non-double values, so such a
	/// SetValue throws instead of storing it; 0 and 24.5 pass.
	/// </summary>
	public static readonly DependencyProperty IconSizeProperty =
		DependencyProperty.Register(nameof(IconSize), typeof(double), typeof(ToolbarButtonBase), new PropertyMetadata(24.0),
			(value) => value is double number && double.IsFinite(number) && number >= 0);
	public static readonly DependencyProperty IsSelectedProperty =
		DependencyProperty.Register(nameof(IsSelected), typeof(bool), typeof(ToolbarButtonBase), new PropertyMetadata(false));

	/// <summary>
	/// Command and its parameter are only stored here; nothing in this class executes the command.
	/// </summary>
	public static readonly DependencyProperty CommandProperty =
		DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(ToolbarButtonBase));
	public static readonly DependencyProperty CommandParameterProperty =
		DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(ToolbarButtonBase));

	/// <summary>
	/// Adding this type as an owner of the button Click event makes it the same routed event, so a
	/// Click raised by a button inside the control bubbles to handlers added through Click here.
	/// </summary>
	public static readonly RoutedEvent ClickEvent = ButtonBase.ClickEvent.AddOwner(typeof(ToolbarButtonBase));

	public string Text
	{
		get => (string)GetValue(TextProperty);
		set => SetValue(TextProperty, value);
	}

	public ImageSource? Icon
	{
		get => (ImageSource?)GetValue(IconProperty);
		set => SetValue(IconProperty, value);
	}

	public double IconSize
	{
		get => (double)GetValue(IconSizeProperty);
		set => SetValue(IconSizeProperty, value);
	}

	public bool IsSelected
	{
		get => (bool)GetValue(IsSelectedProperty);
		set => SetValue(IsSelectedProperty, value);
	}

	public ICommand? Command
	{
		get => (ICommand?)GetValue(CommandProperty);
		set => SetValue(CommandProperty, value);
	}

	public object? CommandParameter
	{
		get => GetValue(CommandParameterProperty);
		set => SetValue(CommandParameterProperty, value);
	}

	public event RoutedEventHandler Click
	{
		add => AddHandler(ClickEvent, value);
		remove => RemoveHandler(ClickEvent, value);
	}
}
