/*
 * Lets the user set the window center and width of a displayed DICOM image and manage named
 * presets stored per station in the XML held by WindowPresetEditor. Values are pushed to the image
 * through the apply callback, and the center and width boxes are then updated to show what was
 * applied. Preset edits change the selected station's XElement tree directly. The editor is saved
 * only from Save_Click. Adding or editing a preset opens WindowPresetEditDialog, and its results
 * are written back as name, center, width and shortcut attributes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using PrineNia.ApplicationServices;
using PrineNia.Imaging;
using PrineNia.Menus;
using Peldevio.UI;
using static PrineNia.ApplicationServices.Localization;

namespace PrineNia;

public sealed partial class WindowPresetDialog : DialogWindow
{
    /// <summary>
    /// Buttons that act on the selected preset row. They are enabled only while a row is selected,
    /// and Refresh disables them because replacing the list's items clears the selection.
    /// </summary>
    private Button[] selectionButtons = [];
    readonly DicomDisplayImage image;
    readonly WindowPresetEditor editor;
    readonly Func<double, double, Task> apply;
    readonly Func<Task> reset;
    readonly string imageStation;
    /// <summary>
    /// Shown as, for example, "Head - C:40 W:80", or just "C:40 W:80" when the preset has no name.
    /// </summary>
    sealed record DicomChoice(WindowPreset Value)
    { public override string ToString() => $"{(Value.Name.Length > 0 ? Value.Name + " - " : "")}C:{Value.Center:0.###} W:{Value.Width:0.###}"; }
    /// <summary>
    /// Resolved again on every access from the combo box's current selection, falling back to
    /// "Default" when nothing is selected.
    /// </summary>
    XElement Station => editor.EnsureStation(stations.SelectedItem as string ?? "Default");
    PresetRow? Selected => list.SelectedItem as PresetRow;
    public WindowPresetDialog(DicomDisplayImage image, string path, Func<double, double, Task> apply, Func<Task> reset)
    {
        this.image = image; this.apply = apply; this.reset = reset;
        imageStation = string.IsNullOrWhiteSpace(image.Metadata?.StationName) ? "Default" : image.Metadata!.StationName;
        editor = new WindowPresetEditor(path, image.Metadata?.Modality ?? "", imageStation);
        InitializeComponent(); ConfigureWindow(this);
        // Kept no larger than the MaxHeight that ConfigureWindow just set, so a short work area
        // cannot push MinHeight above MaxHeight.
        MinHeight = Math.Min(680, MaxHeight);
        // Has to come after InitializeComponent, which creates these buttons.
        selectionButtons = [DeleteButton, EditButton, PresetApplyButton, DefaultButton];
        ModalityText.Text = image.Metadata?.Modality ?? ""; StationText.Text = imageStation;
        width.Text = image.Width.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
        center.Text = image.Center.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
        dicom.ItemsSource = image.DicomWindows.Select(p => new DicomChoice(p)).ToArray();
        // Setting the selection here does not apply the window, because Dicom_SelectionChanged
        // ignores changes before the window is loaded.
        dicom.SelectedIndex = image.DicomWindows.Count > 0 ? 0 : -1;
        // Selecting a station raises Stations_SelectionChanged, which fills the preset list.
        RefreshStations(imageStation);
    }
    /// <summary>
    /// The boxes change only after apply finishes, so if apply throws they keep their old values.
    /// </summary>
    async Task Apply(double c, double w) { await apply(c, w); center.Text = c.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture); width.Text = w.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture); }
    void RefreshStations(string selected) { stations.ItemsSource = editor.Stations.ToArray(); stations.SelectedItem = selected; }
    void Refresh()
    {
        list.ItemsSource = Station.Elements("Preset").Select(n => new PresetRow(n, Station.Attribute("default")?.Value ?? "")).ToArray();
        // Neither the "Default" station nor the current image's station can be deleted.
        deleteStation.IsEnabled = stations.SelectedItem is string s && s != "Default" && s != imageStation;
        foreach (var b in selectionButtons) b.IsEnabled = false;
    }
    void Edit(PresetRow? row)
    {
        // A new preset is prefilled with the current box values. The name check rejects any name
        // already used by another preset in this station, and the edited row's own node is
        // excluded so it can keep its name.
        var dialog = new WindowPresetEditDialog(row?.Name ?? "", row?.Width.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? width.Text, row?.Center.ToString(System.Globalization.CultureInfo.CurrentCulture) ?? center.Text, row is null ? default : MenuShortcut.Read(row.Node), title => !Station.Elements("Preset").Any(n => !ReferenceEquals(n, row?.Node) && (string?)n.Attribute("name") == title)) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        var node = row?.Node ?? new XElement("Preset");
        // Renaming the default preset moves the station's default attribute to the new name, so
        // the default is not lost.
        if (row is not null && (string?)Station.Attribute("default") == row.Name) Station.SetAttributeValue("default", dialog.PresetName);
        node.SetAttributeValue("name", dialog.PresetName); node.SetAttributeValue("center", dialog.PresetCenter); node.SetAttributeValue("width", dialog.PresetWidth);
        // Keeps shortcuts unique within the station by clearing the shortcut on any other preset
        // that has the same one. This is skipped when the new shortcut has no key.
        if (dialog.Shortcut.Key is not 0) foreach (var other in Station.Elements("Preset").Where(n => !ReferenceEquals(n, node) && MenuShortcut.Read(n) == dialog.Shortcut)) new MenuShortcut().Write(other);
        dialog.Shortcut.Write(node);
        if (row is null) Station.Add(node);
        Refresh();
    }
    /// <summary>
    /// If saving throws, the dialog stays open and shows the error.
    /// </summary>
    void Save_Click(object sender, RoutedEventArgs e) { try { editor.Save(); DialogResult = true; } catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); } }
    void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    async void ManualApply_Click(object sender, RoutedEventArgs e)
    {
        if (TryValues(center, width, out var c, out var w)) await Safely(() => Apply(c, w));
    }
    async void Reset_Click(object sender, RoutedEventArgs e)
    {
        await Safely(async () => { await reset(); center.Text = image.Center.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture); width.Text = image.Width.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture); });
    }
    async void Dicom_SelectionChanged(object sender, SelectionChangedEventArgs e)
    { if (IsLoaded && dicom.SelectedItem is DicomChoice choice) await Safely(() => Apply(choice.Value.Center, choice.Value.Width)); }
    /// <summary>
    /// The null checks cover this event firing while the XAML is loading, before the list and
    /// deleteStation elements exist.
    /// </summary>
    void Stations_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (list is not null && deleteStation is not null) Refresh(); }
    void List_SelectionChanged(object sender, SelectionChangedEventArgs e) { foreach (var b in selectionButtons) b.IsEnabled = Selected is not null; }
    /// <summary>
    /// Only double-clicks that land on a data row apply a preset, not clicks on headers or empty
    /// space.
    /// </summary>
    async void List_MouseDoubleClick(object sender, MouseButtonEventArgs e) { if (ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is DataGridRow && Selected is { } row) await Safely(() => Apply(row.Center, row.Width)); }
    void DeleteStation_Click(object sender, RoutedEventArgs e) { if (stations.SelectedItem is string s) { editor.DeleteStation(s); RefreshStations("Default"); } }
    void Add_Click(object sender, RoutedEventArgs e) => Edit(null);
    void Edit_Click(object sender, RoutedEventArgs e) { if (Selected is { } row) Edit(row); }
    /// <summary>
    /// Deleting the default preset also clears the station's default.
    /// </summary>
    void Delete_Click(object sender, RoutedEventArgs e) { if (Selected is { } row) { if ((string?)Station.Attribute("default") == row.Name) Station.SetAttributeValue("default", ""); row.Node.Remove(); Refresh(); } }
    async void PresetApply_Click(object sender, RoutedEventArgs e) { if (Selected is { } row) await Safely(() => Apply(row.Center, row.Width)); }
    /// <summary>
    /// Toggles the default: clicking the preset that is already the default clears it.
    /// </summary>
    void Default_Click(object sender, RoutedEventArgs e) { if (Selected is { } row) { Station.SetAttributeValue("default", (string?)Station.Attribute("default") == row.Name ? "" : row.Name); Refresh(); } }
    /// <summary>
    /// Parses both boxes with the current culture. Center must be finite, and width must also be
    /// greater than zero, so a width of "0" fails. The first box that fails gets focus with its
    /// text selected. The edit dialog uses this as well.
    /// </summary>
    internal static bool TryValues(TextBox center, TextBox width, out double c, out double w)
    {
        c = w = 0;
        if (!double.TryParse(center.Text, out c) || !double.IsFinite(c)) { center.Focus(); center.SelectAll(); return false; }
        if (!double.TryParse(width.Text, out w) || !double.IsFinite(w) || w <= 0) { width.Focus(); width.SelectAll(); return false; }
        return true;
    }
    /// <summary>
    /// Shows exceptions from async work as a message box so they do not escape the async void
    /// handlers.
    /// </summary>
    async Task Safely(Func<Task> action) { try { await action(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); } }
    internal static void ConfigureWindow(Window window)
    {
        // For example, a work area 1040 high gives a MaxHeight of 1000, but never less than 300.
        window.MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height - 40);
        // A NaN Height means the window sizes itself, so only an explicit height is clamped.
        if (!double.IsNaN(window.Height)) window.Height = Math.Min(window.Height, window.MaxHeight);
        BindFont(window);
    }
    sealed record PresetRow(XElement Node, string DefaultName)
    {
        public string Key => MenuShortcut.Read(Node).ToString();
        public string Name => (string?)Node.Attribute("name") ?? "";
        /// <summary>
        /// A missing width reads as 1 and a missing center as 0.
        /// </summary>
        public double Width => (double?)Node.Attribute("width") ?? 1;
        public double Center => (double?)Node.Attribute("center") ?? 0;
        public string Default => Name == DefaultName ? "✓" : "";
    }
    private static string T(string key) => Localization.Text(key);
}
