using System;
using System.Windows;
using System.Windows.Controls;

namespace Peldevio.UI.Controls;

/// <summary>
/// Displays a button combined with a drop-down button that raises an event to show a 
/// command list, menu, or options for customization of the main button.
/// </summary>
/// <remarks>
/// ToolbarComboButton typically is used for quick access controls on a toolbar.
/// The event that raises when the drop-down button is clicked can be handled to
/// open a drop-down control, such as a ContextMenu instance. The event provides
/// opportunity to refresh the drop-down control contents and set properties before opening.
/// </remarks>
public partial class ToolbarComboButton : ToolbarButtonBase
{
	public static readonly DependencyProperty IsMainActionEnabledProperty =
		DependencyProperty.Register(nameof(IsMainActionEnabled), typeof(bool), typeof(ToolbarComboButton), new PropertyMetadata(true));
	public static readonly DependencyProperty IsDropDownOpenProperty =
		DependencyProperty.Register(nameof(IsDropDownOpen), typeof(bool), typeof(ToolbarComboButton), new PropertyMetadata(false));

	/// <summary>
	/// Raised on every drop-down click; the handler opens its own menu and can refresh it first.
	/// </summary>
	public event EventHandler? DropDownRequested;

	public ToolbarComboButton()
	{
		InitializeComponent();
	}

	public bool IsMainActionEnabled
	{
		get => (bool)GetValue(IsMainActionEnabledProperty);
		set => SetValue(IsMainActionEnabledProperty, value);
	}

	/// <summary>
	/// This value is not changed here, so the code that opens the drop-down must set and clear it.
	/// </summary>
	public bool IsDropDownOpen
	{
		get => (bool)GetValue(IsDropDownOpenProperty);
		set => SetValue(IsDropDownOpenProperty, value);
	}

	private void DropDown_Click(object sender, RoutedEventArgs e)
	{
		// Marks the click as handled so that the drop-down click is not also reported as this
		// control's main Click.
		e.Handled = true;
		DropDownRequested?.Invoke(this, EventArgs.Empty);
	}
}
