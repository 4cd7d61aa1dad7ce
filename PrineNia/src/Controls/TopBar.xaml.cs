/*
 * Builds the viewer's menu bar from menu definitions and acts as a command registry for the rest
 * of the window. Each definition with a command id gets a MenuItem stored by that id. Callbacks
 * are registered separately, and having a callback is what enables an item. Execute, keyboard
 * shortcuts and the popup menus all end up in the Click handlers attached to those stored items.
 * Rebuilding the menu clears the item table but keeps the callbacks, so commands registered
 * earlier stay enabled. The measurement, marking and text colour palettes report the picked colour
 * through events, and CommandStateChanged fires whenever enabled or checked state may have
 * changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrineNia.ApplicationServices;
using Peldevio.UI.Controls;
using PrineNia.Imaging;
using PrineNia.Menus;
using PrineNia.Settings;

namespace PrineNia.Controls;

public partial class TopBar : UserControl
{
    /// <summary>
    /// Caches decoded bitmaps by legacy icon id. A null value records an icon that failed to load,
    /// so the load is not retried.
    /// </summary>
    private readonly Dictionary<string, ImageSource> shortcutIcons = new();
    /// <summary>
    /// Maps a command id to the item built for it in the main menu. It is cleared and refilled on
    /// every rebuild, and if two definitions share an id the one built later wins.
    /// </summary>
    private readonly Dictionary<string, MenuItem> commandItems = new();
    /// <summary>
    /// Callbacks keyed by command id. They survive menu rebuilds, and CreateMenuItem and CanExecute
    /// treat the presence of a key as what makes a leaf command usable.
    /// </summary>
    private readonly Dictionary<string, Action> handlers = new();

    public IReadOnlyList<MenuDefinition> Definitions { get; private set; } = Array.Empty<MenuDefinition>();

    public event Action? CommandStateChanged;
    public event Action? CommandMenuOpening;
    public event Action<Color>? MeasurementColorSelected;
    public event Action<Color>? MarkingColorSelected;
    public event Action<Color>? TextColorSelected;

    /// <summary>
    /// Opens the colour command's submenu, which holds its palette. Nothing happens if the menu has
    /// no item for that id; the two methods below work the same way.
    /// </summary>
    public void OpenTextPalette()
    {
        if (commandItems.TryGetValue("ID_TEXT_COLOR", out var item))
            item.IsSubmenuOpen = true;
    }

    public void OpenMarkingPalette()
    {
        if (commandItems.TryGetValue("ID_MARKING_COLOR", out var item))
            item.IsSubmenuOpen = true;
    }

    public void OpenMeasurementPalette()
    {
        if (commandItems.TryGetValue("ID_MEASURE_COLOR", out var item))
            item.IsSubmenuOpen = true;
    }

    /// <summary>
    /// Adds one palette host item under parent. The text flag takes precedence over marking, and
    /// with neither set the palette reports measurement colours. The closed callback lets a popup
    /// menu dismiss itself after a pick.
    /// </summary>
    internal void AttachMeasurementPalette(MenuItem parent, Action? closed = null, bool marking = false, bool text = false)
    {
        var palette = new AnnotationColorPalette();
        var resources = new ResourceDictionary
        {
            Source = new Uri("/Peldevio.UI;component/Themes/Annotations.xaml", UriKind.Relative),
        };
        var host = new MenuItem
        {
            Header = palette,
            Style = (Style)resources["AnnotationPaletteMenuHost"],
        };

        parent.Items.Add(host);
        palette.ColorSelected += color =>
        {
            if (text)
                TextColorSelected?.Invoke(color);
            else if (marking)
                MarkingColorSelected?.Invoke(color);
            else
                MeasurementColorSelected?.Invoke(color);
            // After a pick, the code closes the parent and then walks up through each containing
            // menu item, closing every one. Without this walk only the innermost submenu would
            // collapse.
            parent.IsSubmenuOpen = false;
            closed?.Invoke();
            for (DependencyObject element = parent; element is not null; element = ItemsControl.ItemsControlFromItemContainer(element))
            {
                if (element is MenuItem menuItem)
                    menuItem.IsSubmenuOpen = false;
            }
            // Takes keyboard focus away from the now closed menu.
            Keyboard.ClearFocus();
        };

        // Highlights the colour currently stored in the settings. It falls back to white when no
        // App settings are available.
        void ShowCurrentColor()
        {
            var settings = (Application.Current as App)?.Settings;
            palette.SelectedColor = (text ? settings?.GetRGBText() :
                (marking ? settings?.GetRGBMarking() : settings?.GetRGBMeasure())) ?? Colors.White;
        }

        // Refreshes on every open because the stored colour may have changed elsewhere, and
        // refreshes once now for the initial state.
        parent.SubmenuOpened += (_, _) => ShowCurrentColor();
        ShowCurrentColor();
    }

    /// <summary>
    /// Rebuilds the window submenu from the image's window presets, followed by its VOI LUTs. The
    /// async apply callbacks go through Run, so a failure shows a message box instead of escaping.
    /// </summary>
    internal void UpdateVoiMenu(
        DicomDisplayImage? image,
        Func<int, Task> applyLut,
        Func<double, double, Task> applyWindow)
    {
        if (!commandItems.TryGetValue("ID_MENU_WINDOW_FIRST", out var window)) return;
        window.Items.Clear();
        var presets = image?.DicomWindows;
        var luts = image?.Metadata?.VoiLuts;
        // The submenu is enabled only when the image supports a colour LUT and has at least one
        // preset or LUT. For example, 1 preset and 0 LUTs gives a count of 1, so it is enabled,
        // while a null image gives false.
        window.IsEnabled = image?.SupportsColorLut == true && (presets?.Count ?? 0) + (luts?.Count ?? 0) > 0;
        if (!window.IsEnabled) return;

        foreach (var entry in presets!)
        {
            var preset = entry;
            var item = new MenuItem
            {
                Header = $"{preset.Name} C:{preset.Center:0.##} W:{preset.Width:0.##}".Trim(),
                IsCheckable = true,
                IsChecked = image!.WindowState.VoiLut is null && image.Center == preset.Center && image.Width == preset.Width,
            };
            item.SetResourceReference(FrameworkElement.StyleProperty, "ToolbarChoiceItem");
            item.Click += (_, args) =>
            {
                // Marking the click handled stops it from bubbling to the parent window item,
                // whose own Click handler from CreateMenuItem would otherwise also run.
                args.Handled = true;
                Run(() => applyWindow(preset.Center, preset.Width));
            };
            window.Items.Add(item);
        }
        for (var index = 0; index < (luts?.Count ?? 0); index++)
        {
            // Copies the index, because the for loop variable is shared across iterations and
            // every closure would otherwise see its final value.
            var offset = index;
            var lut = luts![index];
            var item = new MenuItem
            {
                Header = $"{lut.Title} VOI LUT".Trim(),
                IsCheckable = true,
                IsChecked = ReferenceEquals(image!.WindowState.VoiLut, lut),
            };
            item.SetResourceReference(FrameworkElement.StyleProperty, "ToolbarChoiceItem");
            item.Click += (_, args) =>
            {
                args.Handled = true;
                Run(() => applyLut(offset));
            };
            window.Items.Add(item);
        }
    }

    /// <summary>
    /// Returns a new 24×24 Image on each call, while the decoded bitmap is cached. It is frozen so
    /// that one bitmap can back many images. An empty id or a failed load gives null.
    /// </summary>
    private Image? CreateShortcutIcon(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        if (!shortcutIcons.TryGetValue(id, out var source))
        {
            try
            {
                var bitmap = new BitmapImage(
                    new Uri($@"pack://application:,,,/Peldevio.UI;component/Assets/ToolbarIcons/{id}.png"));
                bitmap.Freeze();
                source = bitmap;
            }
            catch (Exception exception) when (exception is IOException or NotSupportedException)
            {
                source = null;
            }
            shortcutIcons[id] = source;
        }

        if (source is null) return null;
        var image = new Image
        {
            Source = source,
            Width = 24,
            Height = 24,
            Stretch = Stretch.Uniform,
        };
        PrineNia.ApplicationServices.TextBrightness.SetDimImage(image, true);
        return image;
    }

    public TopBar()
    {
        InitializeComponent();
        // Any submenu opening anywhere inside the bar bubbles up here and raises
        // CommandMenuOpening.
        AddHandler(
            MenuItem.SubmenuOpenedEvent,
            new RoutedEventHandler((_, _) => CommandMenuOpening?.Invoke()));
        // Without App settings the menu is built from a default PrineNiaSettings.
        InitializeMenu((Application.Current as App)?.Settings ?? new PrineNiaSettings(null));
    }

    /// <summary>
    /// Unknown ids are ignored, and a null selected leaves the check mark alone. The event fires
    /// only on a real change. For example, enabling an already enabled item with selected null
    /// raises nothing.
    /// </summary>
    public void SetCommandState(string id, bool enabled, bool? selected = null)
    {
        if (!commandItems.TryGetValue(id, out var item)) return;
        var changed = item.IsEnabled != enabled || (selected is { } value && item.IsChecked != value);
        item.IsEnabled = enabled;
        if (selected is { } checkedState) item.IsChecked = checkedState;
        if (changed) CommandStateChanged?.Invoke();
    }

    /// <summary>
    /// A command is executable only when it has a callback, has a menu item, and that item is
    /// enabled.
    /// </summary>
    public bool CanExecute(string id) =>
        id is not null && handlers.ContainsKey(id) && commandItems.TryGetValue(id, out var item) && item.IsEnabled;

    public bool IsChecked(string id) =>
        id is not null && commandItems.TryGetValue(id, out var item) && item.IsChecked;

    public void Execute(string id)
    {
        if (!CanExecute(id)) return;
        var item = commandItems[id];
        // Checkable items are toggled before the click is raised, so the Click handler's tool and
        // group logic sees the new checked state.
        if (item.IsCheckable) item.IsChecked = !item.IsChecked;
        // Raising ClickEvent directly runs the handler attached in CreateMenuItem.
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, item));
    }

    public void InitializeMenu(PrineNiaSettings settings)
    {
        MainMenu.Items.Clear();
        commandItems.Clear();
        Definitions = PrineNiaMenuDefine.Create(settings);
        // A failed read of the user's toolbar file shows a message, but the menu is still built
        // from the definitions as they stand.
        try
        {
            ToolbarConfiguration.Read(Path.Combine(settings.GetPathUserSetting(), "ViewerMenu.xml"), Definitions);
        }
        catch (Exception exception) when (exception is IOException or System.Xml.XmlException or FormatException or OverflowException)
        {
            MessageBox.Show(Localization.Text("Message.ToolbarLoadFailed") + "\n" + exception.Message, "PrineNia");
        }

        foreach (var definition in Definitions)
        {
            var item = CreateMenuItem(definition);
            MainMenu.Items.Add(item);
        }
        // Exit and About are registered after each rebuild so they are always enabled.
        RegisterCommand("ID_APP_EXIT", () => Exit_Click(this, new RoutedEventArgs()));
        RegisterCommand("ID_APP_ABOUT", () => About_Click(this, new RoutedEventArgs()));
    }

    /// <summary>
    /// Registering again replaces the earlier callback. If the item does not exist yet,
    /// CreateMenuItem enables it later from this table.
    /// </summary>
    public void RegisterCommand(string commandId, Action execute)
    {
        handlers[commandId] = execute;
        if (commandItems.TryGetValue(commandId, out var item)) item.IsEnabled = true;
        CommandStateChanged?.Invoke();
    }

    /// <summary>Reloads definitions and shortcuts without losing existing callbacks.</summary>
    public void ReloadConfiguration(PrineNiaSettings settings)
    {
        // Checked states are captured by id before the items are discarded. Enabled states are not
        // captured; they are recomputed from the callbacks.
        var checkedState = commandItems.ToDictionary(pair => pair.Key, pair => pair.Value.IsChecked);
        // Unlike in InitializeMenu, read errors here propagate to the caller, and they occur
        // before anything is cleared.
        ToolbarConfiguration.Read(Path.Combine(settings.GetPathUserSetting(), "ViewerMenu.xml"), Definitions);
        MainMenu.Items.Clear();
        commandItems.Clear();
        foreach (var definition in Definitions)
            MainMenu.Items.Add(CreateMenuItem(definition));
        foreach (var pair in checkedState)
            if (commandItems.TryGetValue(pair.Key, out var item)) item.IsChecked = pair.Value;
        CommandStateChanged?.Invoke();
    }

    public bool ExecuteShortcut(MenuShortcut key)
    {
        // The first definition in flattened order with a matching non-zero key wins.
        var definition = ToolbarConfiguration.Flatten(Definitions)
            .FirstOrDefault(m => m.Shortcut is { Key: not 0 } shortcut && shortcut == key);
        if (definition is null || !CanExecute(definition.CommandId!)) return false;
        Execute(definition.CommandId!);
        return true;
    }

    public void ShowMainMenu(FrameworkElement target)
    {
        CommandMenuOpening?.Invoke();
        // Builds a fresh popup each time from copies of the main menu. The copies show enabled and
        // checked state only as it is at this moment.
        var popup = new ContextMenu
        {
            PlacementTarget = target,
            Placement = PlacementMode.Bottom,
        };
        popup.SetResourceReference(FrameworkElement.StyleProperty, "ToolbarChoicesMenu");
        foreach (var source in MainMenu.Items.OfType<MenuItem>())
            popup.Items.Add(CopyMenuItem(source, popup));
        Localization.BindMenuFonts(popup);
        popup.IsOpen = true;
    }

    public void ShowShortcutMenu(FrameworkElement target)
    {
        CommandMenuOpening?.Invoke();
        var popup = new ContextMenu
        {
            PlacementTarget = target,
            Placement = PlacementMode.MousePoint,
        };
        popup.SetResourceReference(FrameworkElement.StyleProperty, "ToolbarChoicesMenu");

        // Only definitions with positive shortcut visibility are listed, ordered by ShortcutOrder.
        foreach (var definition in ToolbarConfiguration.Flatten(Definitions)
                     .Where(m => m.ShortcutVisibility > 0)
                     .OrderBy(m => m.ShortcutOrder))
        {
            // The three copy commands get a localized header and no icon; every other entry uses
            // its icon and icon title.
            var keyText = definition.CommandId switch
            {
                "ID_COPY_SELECTION" => "Shortcut.CopySelection",
                "ID_COPY_IMAGE" => "Shortcut.CopyImage",
                "ID_COPY_IMAGEBOX" => "Shortcut.CopyImageBox",
                _ => null,
            };
            var item = new MenuItem
            {
                Icon = keyText is null ? CreateShortcutIcon(definition.LegacyIcon) : null,
                Header = keyText is null ? definition.IconTitle : Localization.Text(keyText),
                IsEnabled = CanExecute(definition.CommandId!),
                IsCheckable = definition.IsToggle,
                IsChecked = IsChecked(definition.CommandId!),
                InputGestureText = definition.Shortcut.ToString(),
            };
            item.SetResourceReference(FrameworkElement.StyleProperty, "ToolbarChoiceItem");
            // Colour commands open a palette that closes the popup after a pick. Every other entry
            // executes its command.
            if (definition.CommandId is "ID_MEASURE_COLOR" or "ID_MARKING_COLOR" or "ID_TEXT_COLOR")
                AttachMeasurementPalette(item, () => popup.IsOpen = false, definition.CommandId == "ID_MARKING_COLOR", definition.CommandId == "ID_TEXT_COLOR");
            else
                item.Click += (_, _) => Execute(definition.CommandId!);
            popup.Items.Add(item);
        }

        Localization.BindMenuFonts(popup);
        // The popup opens only when it has at least one entry.
        if (popup.Items.Count > 0) popup.IsOpen = true;
    }

    /// <summary>
    /// Fire-and-forget wrapper. Every exception from the awaited task is caught and shown here, so
    /// none escapes the async void method.
    /// </summary>
    internal static async void Run(Func<Task> action)
    {
        try { await action(); }
        catch (Exception exception) { MessageBox.Show(exception.Message, "PrineNia", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    /// <summary>
    /// Recursively copies menu items, skipping separators and palette hosts. A fresh palette is
    /// attached instead, because a visual element can have only one parent. Clicks route to
    /// Execute, so the original item's handler still does the work.
    /// </summary>
    private MenuItem CopyMenuItem(MenuItem source, ContextMenu popup)
    {
        var item = new MenuItem
        {
            Header = source.Header,
            IsEnabled = source.IsEnabled,
            IsCheckable = source.IsCheckable,
            IsChecked = source.IsChecked,
            InputGestureText = source.InputGestureText,
        };
        item.SetResourceReference(FrameworkElement.StyleProperty, "ToolbarChoiceItem");
        foreach (var child in source.Items.OfType<MenuItem>().Where(c => c.Header is not AnnotationColorPalette))
            item.Items.Add(CopyMenuItem(child, popup));
        if (source.Tag is MenuDefinition definition && definition.CommandId is { } id)
        {
            if (id is "ID_MEASURE_COLOR" or "ID_MARKING_COLOR" or "ID_TEXT_COLOR")
                AttachMeasurementPalette(item, () => popup.IsOpen = false, id == "ID_MARKING_COLOR", id == "ID_TEXT_COLOR");
            else
                item.Click += (_, e) => { e.Handled = true; Execute(id); };
        }
        return item;
    }

    private MenuItem CreateMenuItem(MenuDefinition definition)
    {
        // Underscores are doubled so they display literally, and then & becomes the access-key
        // marker. For example, "&File_1" becomes "&File__1" and then "_File__1".
        var item = new MenuItem
        {
            Header = definition.Header.Replace("_", "__").Replace("&", "_"),
            InputGestureText = definition.Shortcut.ToString(),
            Tag = definition,
            IsCheckable = definition.IsToggle && definition.Children.Count == 0,
            IsChecked = definition.IsChecked,
            IsEnabled = definition.Children.Count > 0 ||
                        (definition.CommandId is not null && handlers.ContainsKey(definition.CommandId)),
        };
        foreach (var child in definition.Children)
        {
            // A separator is placed before the sort-ascending entry.
            if (child.CommandId == "ID_SORT_ASCENDING")
                item.Items.Add(new Separator());
            item.Items.Add(CreateMenuItem(child));
        }
        if (definition.CommandId is "ID_MEASURE_COLOR" or "ID_MARKING_COLOR" or "ID_TEXT_COLOR")
            AttachMeasurementPalette(item, null, definition.CommandId == "ID_MARKING_COLOR", definition.CommandId == "ID_TEXT_COLOR");
        // The header is also bound to a localization entry keyed by the definition's UniqueId.
        Localization.Bind(item, HeaderedItemsControl.HeaderProperty, "MenuTitle." + definition.UniqueId);

        if (definition.CommandId is not null)
        {
            commandItems[definition.CommandId] = item;
            item.Click += (_, e) =>
            {
                e.Handled = true;
                // Clicking a command that has no callback does nothing.
                if (!handlers.TryGetValue(definition.CommandId, out var execute)) return;
                var drawingSelected = definition.CommandId is
                    "ID_DISPLAY_FASTPAGING" or "ID_IMAGE_ROTATEFREE" or "ID_MEASURE_DISTANCE" or "ID_IMAGE_GAMMA" or
                    "ID_ROI_ELLIPSE" or "ID_ROI_POLYGON" or "ID_MEASURE_CTR" or "ID_MEASURE_SVA" or "ID_WINDOW_ROI" or
                    "ID_IMAGE_ZOOM" or "ID_IMAGE_WINDOW" or "ID_AREA_ELLIPSE" or "ID_AREA_POLYGON" or "ID_MARKING_LINE" or
                    "ID_IMAGE_MAGNIFY" or "ID_MEASURE_ANGLE" or "ID_ROI_RECTANGLE" or "ID_MEASURE_PROBE" or
                    "ID_MARKING_ARROW" or "ID_MARKING_CROSS" or "ID_IMAGE_PAN" or "ID_MEASURE_2POINTDISTANCE" or
                    "ID_MEASURE_BASEDISTANCE" or "ID_AREA_RECTANGLE" or "ID_TEXT_TEXTARROW" or "ID_MEASURE_CENTER" or
                    "ID_TEXT_TEXTLARGE" or "ID_TEXT_TEXTSMALL" or "ID_MEASURE_BASEANGLE" or "ID_MEASURE_COBBANGLE" or
                    "ID_MARKING_RECTANGLE" or "ID_MEASURE_CEANGLE" or "ID_MEASURE_PROFILE" or "ID_MARKING_ELLIPSE" or
                    "ID_TEXT_TEXTMEDIUM";
                // When the click leaves one of these drawing or tool items unchecked, meaning the
                // tool was turned off, the pointer tool is selected instead of running the
                // callback.
                if (drawingSelected && !item.IsChecked)
                {
                    Execute("ID_IMAGE_POINTER");
                    return;
                }
                // Items in a toggle group behave like radio buttons. In the "sync" group, a click
                // that unchecks the item clears the whole group: with IsChecked false, syncActive
                // is false, so every sibling is set false.
                if (definition.IsToggle && definition.Group.Length > 0)
                {
                    var syncActive = definition.Group != "sync" || item.IsChecked;
                    foreach (var sibling in commandItems.Values)
                        if (sibling.Tag is MenuDefinition siblingDefinition && siblingDefinition.Group == definition.Group)
                            sibling.IsChecked = syncActive && ReferenceEquals(sibling, item);
                }
                // The callback runs after the check marks are settled, and then listeners are told
                // to refresh.
                execute();
                CommandStateChanged?.Invoke();
            };
        }
        return item;
    }

    /// <summary>
    /// Closes the window that hosts the bar, if any.
    /// </summary>
    private void Exit_Click(object sender, RoutedEventArgs e)
        => Window.GetWindow(this)?.Close();

    private void About_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (owner is not null)
        {
            // Shows the about box modally, and only when the bar has an owner window.
            Window window = new AboutWindow { Owner = owner };
            window.ShowDialog();
        }
    }
}
