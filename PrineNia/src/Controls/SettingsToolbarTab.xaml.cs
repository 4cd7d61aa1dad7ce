/*
 * Shows menu definitions from a ToolbarEditor as a flat list, lets the user change toolbar and
 * shortcut visibility, the shortcut key and the button text of the selected rows, and reorders
 * toolbar or shortcut items. Control changes only set pendingEdit and pendingKey. ApplyEdits
 * writes them into the definitions, and it runs on Apply, before the order panel opens and before
 * saving. LoadSettings must run first, because every editing path needs editor. The updating flag
 * stops the change handlers from counting the selection handler's own control updates as user
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrineNia.Menus;
using PrineNia.Settings;

namespace PrineNia.Controls;

public partial class SettingsToolbarTab : UserControl
{
	/// <summary>
	/// Set to editor.IsDirty right after a successful save, and stays false until SaveChanges
	/// succeeds.
	/// </summary>
	public bool ChangesSaved { get; private set; }

	/// <summary>
	/// Depth-first list from Walk, used both as the list's ItemsSource and as the order that
	/// Search_Click cycles through.
	/// </summary>
	List<MenuRow> rows = [];
	ToolbarEditor? editor;
	List<MenuDefinition> orderItems = [];
	/// <summary>
	/// Null means no key change; RemoveKey_Click stores default so ApplyEdits still calls
	/// AssignKey.
	/// </summary>
	MenuShortcut? pendingKey;
	bool pendingEdit;
	bool updating;

	public SettingsToolbarTab()
	{
		InitializeComponent();
	}

	public void LoadSettings(PrineNiaSettings settings)
	{
		try
		{
			// Load errors of the caught kinds disable the whole tab and show a warning instead of
			// propagating.
			editor = new ToolbarEditor(settings);
			rows = Walk(editor.Menus, "").ToList();
			MenuList.ItemsSource = rows;
			if (rows.Count > 0)
				MenuList.SelectedIndex = 0;
		}
		catch (Exception ex) when (ex is IOException or System.Xml.XmlException or FormatException or OverflowException)
		{
			IsEnabled = false;
			MessageBox.Show(ex.Message, "PrineNia", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	/// <summary>
	/// Returns false with the message for IO, access or XML errors, and other exceptions propagate;
	/// pending control edits are applied first so they are saved too.
	/// </summary>
	public bool SaveChanges(Func<bool> saveSettings, out string? error)
	{
		try
		{
			if (editor is null)
				throw new IOException("Toolbar settings could not be loaded.");

			ApplyEdits();
			editor.Save(saveSettings);
			ChangesSaved = editor.IsDirty;
			error = null;
			return true;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
		{
			error = ex.Message;
			return false;
		}
	}

	/// <summary>
	/// Yields rows in preorder, joining ancestor headers with '.' after removing '&amp;', e.g.
	/// "&amp;File" then "&amp;Open" gives "File.Open". Groups with children are not rows
	/// themselves, but their children are still walked, and leaves whose two visibilities are both
	/// negative are skipped.
	/// </summary>
	static IEnumerable<MenuRow> Walk(IEnumerable<MenuDefinition> menus, string parent)
	{
		foreach (var menu in menus)
		{
			var title = (parent.Length == 0 ? "" : parent + ".") + menu.Header.Replace("&", "");
			if (menu.IsCombo || (menu.Children.Count == 0 && (menu.ToolbarVisibility >= 0 || menu.ShortcutVisibility >= 0)))
				yield return new(menu, title);
			foreach (var child in Walk(menu.Children, title))
				yield return child;
		}
	}

	/// <summary>
	/// Any edits not yet applied for the previous selection are dropped here, because pendingEdit
	/// and pendingKey are reset.
	/// </summary>
	void MenuList_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		updating = true;
		try
		{
			var selected = MenuList.SelectedItems.Cast<MenuRow>().ToArray();
			var commands = selected.Length == 1 ? selected[0].Definition : null;
			AssignedKeyTextBox.Text = commands?.Shortcut.ToString() ?? "";
			NewKeyTextBox.Text = UsedByTextBox.Text = "";
			pendingKey = null;
			// The key and the button text can be edited only with exactly one non-combo selection
			// (button text also for combos).
			NewKeyTextBox.IsEnabled = commands is not null && !commands.IsCombo;
			RemoveKeyButton.IsEnabled = NewKeyTextBox.IsEnabled;
			// A checkbox is enabled only if every selected row allows it (>= 0) and checked only
			// if all are visible (> 0), e.g. rows at 1 and 0 give an enabled, unchecked box.
			ToolbarCheckBox.IsEnabled = selected.Length > 0 && selected.All(r => r.Definition.ToolbarVisibility >= 0);
			ToolbarCheckBox.IsChecked = selected.Length > 0 && selected.All(r => r.Definition.ToolbarVisibility > 0);
			ShortcutCheckBox.IsEnabled = selected.Length > 0 && selected.All(r => r.Definition.ShortcutVisibility >= 0);
			ShortcutCheckBox.IsChecked = selected.Length > 0 && selected.All(r => r.Definition.ShortcutVisibility > 0);
			ButtonTextBox.IsEnabled = commands is not null;
			ButtonTextBox.Text = commands?.IconTitle ?? "";
			pendingEdit = false;
		}
		finally
		{
			updating = false;
		}
	}

	void EditorChanged(object sender, RoutedEventArgs e)
	{
		if (!updating)
			pendingEdit = true;
	}

	void TextChanged(object sender, TextChangedEventArgs e)
	{
		if (!updating)
			pendingEdit = true;
	}

	/// <summary>
	/// Marks every key handled so the box never takes typed text; Alt combinations arrive as
	/// Key.System, so the real key is read from SystemKey.
	/// </summary>
	void CaptureKey(object sender, KeyEventArgs e)
	{
		e.Handled = true;
		var key = e.Key == Key.System ? e.SystemKey : e.Key;
		// Repeats, Tab, Escape and lone modifier presses are ignored, so a modifier alone never
		// becomes the shortcut.
		if (e.IsRepeat || key is Key.Tab or Key.Escape or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
			return;
		if ((Keyboard.Modifiers & ModifierKeys.Windows) != 0)
			return;

		pendingKey = MenuShortcut.FromKey(key, Keyboard.Modifiers);
		NewKeyTextBox.Text = pendingKey.Value.ToString();
		// Shows what FindOwner returns for the new key and the single selected definition, or
		// nothing without an editor.
		UsedByTextBox.Text = editor?.FindOwner(pendingKey.Value, (MenuList.SelectedItem as MenuRow)?.Definition) ?? "";
		pendingEdit = true;
	}

	void RemoveKey_Click(object sender, RoutedEventArgs e)
	{
		pendingKey = default(MenuShortcut);
		AssignedKeyTextBox.Text = NewKeyTextBox.Text = UsedByTextBox.Text = "";
		pendingEdit = true;
	}

	/// <summary>
	/// Checkbox values are written only where the checkbox is enabled; otherwise the row keeps its
	/// own value, including a negative one. Key and button text apply only to a single selection,
	/// and a title counts as custom only when its text changed.
	/// </summary>
	void ApplyEdits()
	{
		if (!pendingEdit || editor is null)
			return;

		var selected = MenuList.SelectedItems.Cast<MenuRow>().ToArray();
		foreach (var row in selected)
		{
			var commands = row.Definition;
			commands.ShowItem(
				ToolbarCheckBox.IsEnabled ? (ToolbarCheckBox.IsChecked == true ? 1 : 0) : commands.ToolbarVisibility,
				ShortcutCheckBox.IsEnabled ? (ShortcutCheckBox.IsChecked == true ? 1 : 0) : commands.ShortcutVisibility);
			if (selected.Length == 1)
			{
				if (pendingKey.HasValue)
					editor.AssignKey(commands, pendingKey.Value);
				if (commands.IconTitle != ButtonTextBox.Text)
				{
					commands.IconTitle = ButtonTextBox.Text;
					commands.HasCustomIconTitle = true;
				}
			}
		}
		editor.Changed();
		pendingEdit = false;
		pendingKey = null;
		// Needed because rows is a plain List, so status columns read from the definitions update
		// only on refresh.
		MenuList.Items.Refresh();
		AssignedKeyTextBox.Text = selected.Length == 1 ? selected[0].Definition.Shortcut.ToString() : "";
		NewKeyTextBox.Text = UsedByTextBox.Text = "";
	}

	void Apply_Click(object sender, RoutedEventArgs e)
	{
		ApplyEdits();
	}

	/// <summary>
	/// Searches from the row after the selection and wraps, e.g. with 5 rows and index 3 it checks
	/// 4, 0, 1, 2, 3; with no selection it starts at 0.
	/// </summary>
	void Search_Click(object sender, RoutedEventArgs e)
	{
		string search = SearchTextBox.Text.Trim();
		if (search.Length == 0 || rows.Count == 0)
			return;
		int start = MenuList.SelectedIndex + 1;
		for (int a = 0; a < rows.Count; a++)
		{
			int index = (start + a) % rows.Count;
			if (rows[index].Title.Contains(search, StringComparison.CurrentCultureIgnoreCase))
			{
				MenuList.SelectedItem = rows[index];
				MenuList.ScrollIntoView(rows[index]);
				return;
			}
		}
	}

	void Order_Click(object sender, RoutedEventArgs e)
	{
		// Applied first so visibility changes made in the controls show up in the list built next.
		ApplyEdits();
		OrderPanel.Visibility = Visibility.Visible;
		LoadOrder();
	}

	void OrderPositionChanged(object sender, SelectionChangedEventArgs e)
	{
		// Selection can change before OrderList exists or before settings load, so both are
		// checked.
		if (OrderList is not null && editor is not null)
			LoadOrder();
	}

	void LoadOrder()
	{
		if (editor is null)
			return;
		// Index 1 lists visible shortcut items by ShortcutOrder; any other index uses the toolbar
		// selection.
		orderItems = OrderPosition.SelectedIndex == 1
			? ToolbarConfiguration.Flatten(editor.Menus).Where(m => m.ShortcutVisibility > 0).OrderBy(m => m.ShortcutOrder).ToList()
			: ToolbarConfiguration.Select(editor.Menus).ToList();
		OrderList.ItemsSource = orderItems;
		OrderList.SelectedIndex = orderItems.Count > 0 ? 0 : -1;
	}

	/// <summary>
	/// Swaps the selected item with its neighbour, then renumbers every item from 1, e.g. A,B,C
	/// with B moved up becomes B,A,C with orders 1,2,3; moves past either end are ignored.
	/// </summary>
	void MoveOrder(int delta)
	{
		int index = OrderList.SelectedIndex;
		int other = index + delta;
		if (index < 0 || other < 0 || other >= orderItems.Count)
			return;
		(orderItems[index], orderItems[other]) = (orderItems[other], orderItems[index]);
		for (int a = 0; a < orderItems.Count; a++)
		{
			if (OrderPosition.SelectedIndex == 1)
				orderItems[a].ShortcutOrder = a + 1;
			else
				orderItems[a].ToolbarOrder = a + 1;
		}
		OrderList.Items.Refresh();
		OrderList.SelectedIndex = other;
		OrderList.ScrollIntoView(orderItems[other]);
		editor?.Changed();
	}

	void MoveUp_Click(object sender, RoutedEventArgs e)
	{
		MoveOrder(-1);
	}

	void MoveDown_Click(object sender, RoutedEventArgs e)
	{
		MoveOrder(1);
	}

	void CloseOrder_Click(object sender, RoutedEventArgs e)
	{
		OrderPanel.Visibility = Visibility.Collapsed;
	}

	/// <summary>
	/// Properties read live from the definition, so a list refresh shows current values; Status
	/// maps negative to "NA", zero to blank and positive to "O".
	/// </summary>
	sealed class MenuRow(MenuDefinition definition, string title)
	{
		public MenuDefinition Definition => definition;
		public string Title => title;
		public string ToolbarStatus => Status(definition.ToolbarVisibility);
		public string ShortcutStatus => Status(definition.ShortcutVisibility);

		static string Status(int value) => value < 0 ? "NA" : value == 0 ? "" : "O";
	}
}
