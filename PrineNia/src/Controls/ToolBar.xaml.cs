/*
 * Builds the toolbar's tile buttons from the menu's toolbar definitions, adds window-preset
 * buttons for the active image, and pages the tiles across the ButtonArea grid. Initialize must
 * run before anything else: it stores the menu, the image window and the settings, then subscribes
 * to command-state and active-image changes. BuildButtons rebuilds everything from scratch,
 * keeping the buttons and tiles lists in step. It then calls ArrangeButtons to lay out the current
 * page and RefreshStates to sync enabled and selected states. Combo entries show whichever child
 * comboSelection remembers, and choosing a child stores it, saves it as the default, runs it and
 * rebuilds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrineNia.ApplicationServices;
using PrineNia.Imaging;
using PrineNia.Menus;
using PrineNia.Settings;
namespace PrineNia.Controls;

public partial class ToolBar : UserControl {
    TopBar? menu;
    ImageWnd? images;
    PrineNiaSettings? settings;
    WindowPresets presets = new();
    IReadOnlyList<MenuDefinition> definitions = [];
    /// <summary>
    /// Maps a combo parent's UniqueId to the child it currently shows. Entries persist across
    /// rebuilds, so Selected only consults the settings for parents that have no entry yet.
    /// </summary>
    readonly Dictionary<string, MenuDefinition> comboSelection = [];
    readonly Dictionary<string, ImageSource?> icons = [];
    /// <summary>
    /// Index-aligned with tiles. A null Definition marks a window-preset button rather than a menu
    /// command.
    /// </summary>
    readonly List<(MenuDefinition? Definition, Peldevio.UI.Controls.ToolbarButtonBase Button)> buttons = [];
    readonly List<FrameworkElement> tiles = [];
    /// <summary>
    /// Zero-based page of tiles; ArrangeButtons clamps it into range after every change.
    /// </summary>
    int page;
    /// <summary>
    /// Modality and station name of the last active image, joined by a newline, or empty when it
    /// has no metadata.
    /// </summary>
    string presetKey = "";
    /// <summary>
    /// Tiles per page, equal to columns times rows from the last ArrangeButtons call.
    /// </summary>
    int capacity = 1;

    public ToolBar() => InitializeComponent();

    /// <summary>
    /// Does nothing until Initialize has supplied the menu and settings. Clearing comboSelection
    /// makes every combo fall back to its saved default again.
    /// </summary>
    public void ReloadConfiguration() {
        if (menu is null || settings is null)
            return;
        definitions = ToolbarConfiguration.Select(menu.Definitions);
        comboSelection.Clear();
        ReadPresets();
        BuildButtons();
    }

    /// <summary>
    /// A preset file that can't be read is reported and leaves the presets as they were.
    /// </summary>
    void ReadPresets() {
        try {
            presets = WindowPresets.Read(Path.Combine(settings!.GetPathUserSetting(), "WindowPreset.xml"));
        } catch (Exception ex) when (ex is IOException or System.Xml.XmlException or FormatException or OverflowException) {
            MessageBox.Show($"{Localization.Text("Message.PresetLoadFailed")}\n{ex.Message}", "PrineNia");
        }
    }

    /// <summary>
    /// Returns true only when the active image has metadata and one of the presets found for its
    /// modality and station has a shortcut equal to key. A shortcut whose Key is 0 is treated as
    /// unassigned and never matches.
    /// </summary>
    public bool ExecutePresetShortcut(MenuShortcut key) {
        var metadata = images?.ActiveImage?.Metadata;
        if (metadata is null)
            return false;
        var preset = presets.Find(metadata.Modality, metadata.StationName)
            .FirstOrDefault(p => p.Shortcut.Key != 0 && p.Shortcut == key);
        if (preset is null)
            return false;
        ApplyPreset(preset);
        return true;
    }

    /// <summary>
    /// Failures are caught and shown here because an async void method gives the caller no task
    /// through which to observe an exception.
    /// </summary>
    async void ApplyPreset(WindowPreset preset) {
        var image = images?.ActiveImage;
        if (image is null)
            return;
        try {
            await images!.ApplyPresetWindowAsync(image, preset.Center, preset.Width);
        } catch (Exception ex) {
            MessageBox.Show($"{Localization.Text("Message.PresetApplyFailed")}\n{ex.Message}", "PrineNia");
        }
    }

    /// <summary>
    /// The references are stored before the presets are read, because ReadPresets depends on
    /// settings and BuildButtons on all three.
    /// </summary>
    public void Initialize(TopBar mainMenu, ImageWnd imageWnd, PrineNiaSettings viewerSettings) {
        menu = mainMenu;
        images = imageWnd;
        settings = viewerSettings;
        definitions = ToolbarConfiguration.Select(menu.Definitions);
        ReadPresets();
        menu.CommandStateChanged += RefreshStates;
        images.ActiveImageChanged += RefreshPresets;
        BuildButtons();
    }

    /// <summary>
    /// Results are cached per id, including null when loading throws one of the caught types, so a
    /// missing icon is not looked up again. An empty id returns null without touching the cache.
    /// </summary>
    ImageSource? Icon(string id) {
        if (id.Length == 0)
            return null;
        if (icons.TryGetValue(id, out var cached))
            return cached;
        try {
            var image = new BitmapImage(new Uri($"pack://application:,,,/Peldevio.UI;component/Assets/ToolbarIcons/{id}.png"));
            // Freezing makes the bitmap read-only, so the one cached instance can back every
            // button and menu item that uses this id.
            image.Freeze();
            icons[id] = image;
        } catch (Exception ex) when (ex is IOException or NotSupportedException) {
            icons[id] = null;
        }
        return icons[id];
    }

    /// <summary>
    /// A remembered choice wins. Otherwise the saved combo default for parent.Id is matched against
    /// each child's Id or UniqueId; for "Apply" the apply-type setting is used instead. Without a
    /// match the first child is taken, and the result is stored in comboSelection.
    /// </summary>
    MenuDefinition Selected(MenuDefinition parent) {
        if (comboSelection.TryGetValue(parent.UniqueId, out var current))
            return current;
        var items = ToolbarConfiguration.ComboItems(parent).ToArray();
        var wanted = settings!.GetComboDefault(parent.Id);
        if (parent.Id == "Apply")
            wanted = settings.GetApplyType().ToString();
        return comboSelection[parent.UniqueId] = items.FirstOrDefault(c => c.Id == wanted || c.UniqueId == wanted) ?? items[0];
    }

    void BuildButtons() {
        ButtonArea.Children.Clear();
        buttons.Clear();
        tiles.Clear();
        foreach (var definition in definitions) {
            var definitionItem = definition;
            // For a combo, the remembered child supplies the icon, title and command shown on the
            // tile.
            var executable = definitionItem.IsCombo ? Selected(definitionItem) : definitionItem;
            var tile = new Grid { Width = 64, Height = 66, Margin = new Thickness(4, 0, 4, 0) };
            // A combo with ShowCombo gets a split button with its own drop-down arrow; any other
            // combo gets a plain button whose click opens the list.
            Peldevio.UI.Controls.ToolbarButtonBase button = definitionItem.IsCombo && definitionItem.ShowCombo ? new Peldevio.UI.Controls.ToolbarComboButton() : new ToolbarButton();
            if (button is Peldevio.UI.Controls.ToolbarComboButton combo)
                ToolbarComboButtonAppearance.Apply(combo);
            button.Height = 66;
            button.FontSize = 13;
            button.Icon = Icon(executable.LegacyIcon);
            button.IconSize = 24;
            button.Text = executable.IconTitle;
            button.ToolTip = executable.IconTitle;
            tile.Children.Add(button);
            // Localized bindings apply only to default titles, so a custom icon title keeps its
            // literal text.
            if (!executable.HasCustomIconTitle)
                Localization.Bind(button, Peldevio.UI.Controls.ToolbarButtonBase.TextProperty, $"IconTitle.{executable.UniqueId}");
            if (!executable.HasCustomIconTitle)
                Localization.Bind(button, ToolTipProperty, $"IconTitle.{executable.UniqueId}");
            if (definitionItem.IsCombo) {
                button.Click += (_, _) => {
                    // On a split button the main part runs the selected child's command directly;
                    // its list is opened through DropDownRequested instead.
                    if (definitionItem.ShowCombo) {
                        menu!.Execute(Selected(definitionItem).CommandId);
                        return;
                    }
                    // A fresh popup is built on every click, so each item's enabled and checked
                    // state reflects the moment of opening.
                    var popup = new ContextMenu {
                        Background = new SolidColorBrush(Color.FromRgb(27, 33, 41)),
                        Foreground = Foreground,
                        Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                        MinWidth = 160
                    };
                    popup.SetResourceReference(StyleProperty, "ToolbarChoicesMenu");
                    foreach (var child in ToolbarConfiguration.ComboItems(definitionItem)) {
                        var item = new MenuItem {
                            Header = child.IconTitle,
                            IsEnabled = menu!.CanExecute(child.CommandId),
                            IsCheckable = true,
                            IsChecked = child == Selected(definitionItem)
                        };
                        Localization.Bind(item, HeaderedItemsControl.HeaderProperty, $"MenuTitle.{child.UniqueId}");
                        item.SetResourceReference(StyleProperty, "ToolbarChoiceItem");
                        var legacyIcon = Icon(child.LegacyIcon);
                        if (legacyIcon is not null) {
                            var image = new Image { Source = legacyIcon, Width = 24, Height = 24 };
                            TextBrightness.SetDimImage(image, true);
                            item.Icon = image;
                        }
                        // The colour commands become non-checkable entries hosting the menu's
                        // palette, with a callback that closes this popup. They get no Click
                        // handler, so picking a colour never changes the combo's remembered child.
                        if (child.CommandId is "ID_MEASURE_COLOR" or "ID_MARKING_COLOR" or "ID_TEXT_COLOR") {
                            item.IsCheckable = false;
                            menu!.AttachMeasurementPalette(item, () => popup.IsOpen = false,
                                child.CommandId == "ID_MARKING_COLOR",
                                child.CommandId == "ID_TEXT_COLOR");
                            popup.Items.Add(item);
                            continue;
                        }
                        // Choosing a child remembers it, saves it as the default and runs it. The
                        // rebuild then shows the new child's icon and title on the tile.
                        item.Click += (_, _) => {
                            comboSelection[definitionItem.UniqueId] = child;
                            settings.SetComboDefault(definitionItem.Id, child.Id);
                            menu!.Execute(child.CommandId);
                            BuildButtons();
                        };
                        popup.Items.Add(item);
                    }
                    // The split button's drop-down state follows the popup and is reset when it
                    // closes.
                    if (button is Peldevio.UI.Controls.ToolbarComboButton combo) {
                        combo.IsDropDownOpen = true;
                        popup.Closed += (_, _) => combo.IsDropDownOpen = false;
                    }
                    popup.PlacementTarget = button;
                    popup.IsOpen = true;
                };
                if (button is Peldevio.UI.Controls.ToolbarComboButton popupButton)
                    popupButton.DropDownRequested += (_, _) => {
                        var popup = new ContextMenu {
                            Background = new SolidColorBrush(Color.FromRgb(27, 33, 41)),
                            Foreground = Foreground,
                            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                            MinWidth = 160
                        };
                        popup.SetResourceReference(StyleProperty, "ToolbarChoicesMenu");
                        foreach (var child in ToolbarConfiguration.ComboItems(definitionItem)) {
                            var item = new MenuItem {
                                Header = child.IconTitle,
                                IsEnabled = menu!.CanExecute(child.CommandId),
                                IsCheckable = true,
                                IsChecked = child == Selected(definitionItem)
                            };
                            Localization.Bind(item, HeaderedItemsControl.HeaderProperty, $"MenuTitle.{child.UniqueId}");
                            item.SetResourceReference(StyleProperty, "ToolbarChoiceItem");
                            var legacyIcon = Icon(child.LegacyIcon);
                            if (legacyIcon is not null) {
                                var image = new Image { Source = legacyIcon, Width = 24, Height = 24 };
                                TextBrightness.SetDimImage(image, true);
                                item.Icon = image;
                            }
                            if (child.CommandId is "ID_MEASURE_COLOR" or "ID_MARKING_COLOR" or "ID_TEXT_COLOR") {
                                item.IsCheckable = false;
                                menu!.AttachMeasurementPalette(item, () => popup.IsOpen = false,
                                    child.CommandId == "ID_MARKING_COLOR",
                                    child.CommandId == "ID_TEXT_COLOR");
                                popup.Items.Add(item);
                                continue;
                            }
                            item.Click += (_, _) => {
                                comboSelection[definitionItem.UniqueId] = child;
                                settings.SetComboDefault(definitionItem.Id, child.Id);
                                menu!.Execute(child.CommandId);
                                BuildButtons();
                            };
                            popup.Items.Add(item);
                        }
                        popupButton.IsDropDownOpen = true;
                        popup.Closed += (_, _) => popupButton.IsDropDownOpen = false;
                        popup.PlacementTarget = popupButton;
                        popup.IsOpen = true;
                    };
            } else
                button.Click += (_, _) => menu!.Execute(definitionItem.CommandId);
            buttons.Add((definitionItem, button));
            tiles.Add(tile);
        }
        // Preset tiles appear only when the preset-toolbar preference is nonzero and the active
        // image has metadata. Their tooltip shows each preset's center and width.
        if (settings!.GetPrefGeneralPresetToolbar() != 0 && images!.ActiveImage?.Metadata is { } metadata) {
            foreach (var preset in presets.Find(metadata.Modality, metadata.StationName)) {
                var button = new ToolbarButton {
                    Width = 64,
                    Height = 66,
                    FontSize = 13,
                    Text = preset.Name,
                    ToolTip = $"{preset.Name}: C {preset.Center} W {preset.Width}"
                };
                var tile = new Grid { Width = 64, Height = 66, Margin = new Thickness(4, 0, 4, 0) };
                tile.Children.Add(button);
                button.Click += (_, _) => ApplyPreset(preset);
                buttons.Add((null, button));
                tiles.Add(tile);
            }
        }
        ArrangeButtons();
        RefreshStates();
    }

    public void RefreshPresetButtons() {
        if (settings is null || images is null)
            return;
        BuildButtons();
    }

    /// <summary>
    /// Runs on every active-image change. A full rebuild happens only when the modality/station key
    /// changes; for example, switching between two CT images from the same station refreshes states
    /// only.
    /// </summary>
    void RefreshPresets() {
        var m = images!.ActiveImage?.Metadata;
        var key = m is null ? "" : m.Modality + "\n" + m.StationName;
        if (presetKey != key) {
            presetKey = key;
            BuildButtons();
        } else
            RefreshStates();
    }

    /// <summary>
    /// If the menu reports a combo child as checked but a different child is remembered, the
    /// checked child is adopted and the toolbar rebuilt. That rebuild calls this method again and
    /// finds the selections now agree.
    /// </summary>
    void RefreshStates() {
        foreach (var parent in definitions.Where(d => d.IsCombo)) {
            var active = ToolbarConfiguration.ComboItems(parent).FirstOrDefault(c => menu!.IsChecked(c.CommandId));
            if (active is not null && active != Selected(parent)) {
                comboSelection[parent.UniqueId] = active;
                BuildButtons();
                return;
            }
        }
        foreach (var item in buttons) {
            var definition = item.Definition;
            var button = item.Button;
            var executable = definition?.IsCombo == true ? Selected(definition) : definition;
            // A preset button is enabled whenever an image is active. A combo tile is enabled when
            // it has any children; every other button follows CanExecute for its command.
            button.IsEnabled = definition is null ? images?.ActiveImage is not null : definition.IsCombo ?
                ToolbarConfiguration.ComboItems(definition).Any() : menu!.CanExecute(executable?.CommandId);
            if (button is Peldevio.UI.Controls.ToolbarComboButton popup)
                popup.IsMainActionEnabled = menu!.CanExecute(executable?.CommandId);
            // The "Apply" combo is never shown as selected, even when its command reports checked.
            button.IsSelected = definition?.Id != "Apply" && menu!.IsChecked(executable?.CommandId);
        }
    }

    void ArrangeButtons() {
        // Columns come from the width divided by 72 (a 64-wide tile plus 4 margin on each side),
        // and rows from the height divided by 66, limited to 1–2. For example, a 300×140 area
        // gives 4 columns, 2 rows and a capacity of 8. Nineteen tiles then give pages 0 to 2,
        // since (19 − 1) / 8 = 2.
        var columns = Math.Max(1, (int)(ButtonArea.ActualWidth / 72));
        var rows = Math.Clamp((int)(ButtonArea.ActualHeight / 66), 1, 2);
        capacity = columns * rows;
        page = Math.Clamp(page, 0, Math.Max(0, (tiles.Count - 1) / capacity));
        ButtonArea.Children.Clear();
        ButtonArea.RowDefinitions.Clear();
        ButtonArea.ColumnDefinitions.Clear();
        for (var row = 0; row < rows; row++) ButtonArea.RowDefinitions.Add(new RowDefinition());
        for (var column = 0; column < columns; column++) ButtonArea.ColumnDefinitions.Add(new ColumnDefinition());
        // Only the current page's tiles are placed, filled row by row; tile index 5 with 4 columns
        // lands at row 1, column 1.
        foreach (var (tile, index) in tiles.Skip(page * capacity).Take(capacity).Select((tile, index) => (tile, index))) {
            Grid.SetRow(tile, index / columns);
            Grid.SetColumn(tile, index % columns);
            tile.HorizontalAlignment = HorizontalAlignment.Center;
            tile.VerticalAlignment = VerticalAlignment.Center;
            ButtonArea.Children.Add(tile);
        }
        PreviousPage.IsEnabled = page > 0;
        // Next is enabled only while tiles remain beyond this page; on page 2 of the example
        // above, 24 < 19 is false.
        NextPage.IsEnabled = (page + 1) * capacity < tiles.Count;
    }

    void ButtonArea_SizeChanged(object sender, SizeChangedEventArgs e) => ArrangeButtons();

    void PreviousPage_Click(object sender, RoutedEventArgs e) {
        // No bound check is needed here because ArrangeButtons clamps the page.
        page--;
        ArrangeButtons();
    }

    void NextPage_Click(object sender, RoutedEventArgs e) {
        page++;
        ArrangeButtons();
    }
}
