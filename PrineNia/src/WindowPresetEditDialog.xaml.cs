/*
 * Edits one preset's name, width, center and keyboard shortcut. PresetName, PresetCenter and
 * PresetWidth are set only after Save passes validation, so the caller should read them only when
 * ShowDialog returns true. The name check is delegated to the validName function supplied by the
 * caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrineNia.Menus;

namespace PrineNia;

public partial class WindowPresetEditDialog : Peldevio.UI.DialogWindow
{
    readonly Func<string, bool> validName;
    public string PresetName { get; private set; } = "";
    public double PresetCenter { get; private set; }
    public double PresetWidth { get; private set; }
    public MenuShortcut Shortcut { get; private set; }
    public WindowPresetEditDialog(string name, string width, string center, MenuShortcut shortcut, Func<string, bool> validName)
    {
        this.validName = validName; Shortcut = shortcut;
        InitializeComponent();
        WindowPresetDialog.ConfigureWindow(this);
        NameText.Text = name;
        WidthText.Text = width;
        CenterText.Text = center;
        ShortcutText.Text = shortcut.ToString();
    }
    void Shortcut_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Tab and Escape pass through so focus movement and cancelling still work. A lone modifier
        // is ignored so it can be held before pressing the key.
        if (key is Key.Tab or Key.Escape or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt) return;
        e.Handled = true;
        // Backspace or Delete clears the shortcut.
        Shortcut = key is Key.Back or Key.Delete ? default : MenuShortcut.FromKey(key, Keyboard.Modifiers);
        ShortcutText.Text = Shortcut.ToString();
    }
    void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!WindowPresetDialog.TryValues(CenterText, WidthText, out var c, out var w)) return;
        var name = NameText.Text.Trim();
        // The trimmed name must be non-empty and accepted by validName, or the dialog stays open
        // with the name box focused.
        if (name.Length == 0 || !validName(name)) { NameText.Focus(); NameText.SelectAll(); return; }
        PresetName = name; PresetCenter = c; PresetWidth = w; DialogResult = true;
    }
    void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
