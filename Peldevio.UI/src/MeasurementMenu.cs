/*
 * Builds a fresh context menu for a measurement, wiring each entry to a caller-supplied callback
 * and taking every header except the width numbers from the text lookup. The properties entry
 * appears only when its callback is given. Checked marks on style and width entries are read from
 * the selection callbacks once, at build time, so a menu must be rebuilt to show later changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peldevio.UI.Controls;

/// <summary>
/// Application-wide context menu for measurement collections.
/// </summary>
public static class MeasurementMenu
{
	public static ContextMenu Create(
		FrameworkElement owner,
		Func<string, string> text,
		Action delete,
		Action? properties,
		Action<bool> rotate,
		Action copy,
		Func<int, bool> styleSelected,
		Action<int> setStyle,
		Func<int, bool> widthSelected,
		Action<int> setWidth)
	{
		var menu = new ContextMenu
		{
			Background = new SolidColorBrush(Color.FromRgb(27, 33, 41)),
			Foreground = Brushes.White,
			MinWidth = 230,
			Padding = new Thickness(2),
			BorderBrush = Brushes.SlateGray,
			BorderThickness = new Thickness(1)
		};
		// Local values set above take precedence over setters in this style for the same
		// properties.
		if (owner.TryFindResource("AnnotationContextMenu") is Style menuStyle)
			menu.Style = menuStyle;
		if (owner.TryFindResource("AnnotationContextMenuItem") is Style itemStyle)
			menu.Resources[typeof(MenuItem)] = itemStyle;

		MenuItem Item(string key, Action action)
		{
			var item = new MenuItem { Header = text(key) };
			// Marking the click handled keeps further handlers up the route from running.
			item.Click += (_, e) => { e.Handled = true; action(); };
			return item;
		}

		menu.Items.Add(Item("ROIMenu.Delete", delete));
		if (properties is not null) menu.Items.Add(Item("ROIMenu.Property", properties));
		menu.Items.Add(Item("ROIMenu.RotateRight", () => rotate(true)));
		menu.Items.Add(Item("ROIMenu.RotateLeft", () => rotate(false)));
		menu.Items.Add(Item("ROIMenu.Copy", copy));
		var lineType = new MenuItem { Header = text("ROIMenu.LineType") };
		string[] styles = ["ROIMenu.Solid", "ROIMenu.Dot", "ROIMenu.Dash"];
		for (var i = 0; i < styles.Length; i++)
		{
			// Copied per iteration so each closure keeps its own index: 0 solid, 1 dot, 2 dash.
			var value = i;
			var item = Item(styles[i], () => setStyle(value));
			item.IsCheckable = true;
			item.IsChecked = styleSelected(value);
			lineType.Items.Add(item);
		}
		menu.Items.Add(lineType);
		var lineWidth = new MenuItem { Header = text("ROIMenu.LineWidth") };
		for (var value = 1; value <= 15; value++)
		{
			var number = value;
			var item = new MenuItem { Header = number.ToString(), IsCheckable = true, IsChecked = widthSelected(number) };
			item.Click += (_, e) => { e.Handled = true; setWidth(number); };
			lineWidth.Items.Add(item);
		}
		menu.Items.Add(lineWidth);
		return menu;
	}
}
