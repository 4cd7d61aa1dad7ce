/*
 * Edits the viewer's font face, UI font size and overlay font size. The constructor fills the
 * controls from ViewerSettings.Current. Save_Click parses the sizes, saves a new settings record,
 * applies it to the application resources and closes the dialog with a true result.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace DCMViewer;

public partial class SettingsWindow : DarkWindow
{
    public SettingsWindow()
    {
        InitializeComponent();
        var settings = ViewerSettings.Current;
        // The saved face is appended before Distinct so that it stays selectable even when it is
        // not an installed system font.
        FontChoice.ItemsSource = Fonts.SystemFontFamilies
            .Select(f => f.Source)
            .Append(settings.FontFace)
            .Distinct()
            .OrderBy(f => f)
            .ToArray();
        FontChoice.SelectedItem = settings.FontFace;
        UiSize.Text = settings.FontSize.ToString(CultureInfo.InvariantCulture);
        OverlaySize.Text = settings.OverlayFontSize.ToString(CultureInfo.InvariantCulture);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The sizes are parsed with the invariant culture, the same culture used to display them
        // above.
        if (!double.TryParse(UiSize.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var uiSize) ||
            !double.TryParse(OverlaySize.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out var overlaySize))
        { new TextWindow("Setting", "Enter numeric font sizes.") { Owner = this }.ShowDialog(); return; }
        try
        {
            new ViewerSettings(FontChoice.SelectedItem as string ?? "", uiSize, overlaySize).Save();
            // Save has already set Current to the new record, so Apply pushes the values just
            // saved. Out-of-range sizes make Save throw, which reaches the catch below and keeps
            // the dialog open.
            ViewerSettings.Current.Apply();
            DialogResult = true;
        }
        catch (Exception ex) { new TextWindow("Setting", ex.Message) { Owner = this }.ShowDialog(); }
    }
}
