using System.Windows;
using System.Windows.Media;
using Peldevio.UI;

namespace PrineNia.Controls;

/// <summary>
/// Picks a colour from a palette or by its red, green and blue values.
/// </summary>
public partial class ColorChooser : DialogWindow
{
    public Color SelectedColor { get; private set; }

    ColorChooser(Color initial)
    {
        InitializeComponent();
        WindowPresetDialog.ConfigureWindow(this);
        // The swatches are the annotation colour palette's.
        Palette.ColorSelected += SetColor;
        SetColor(initial);
    }

    /// <summary>
    /// Returns the chosen colour, or null when the dialog is cancelled. Alpha is always opaque.
    /// </summary>
    public static Color? Show(Window? owner, Color initial)
    {
        var dialog = new ColorChooser(initial);
        if (owner != null) dialog.Owner = owner;
        return dialog.ShowDialog() == true ? dialog.SelectedColor : null;
    }

    void SetColor(Color color)
    {
        Red.Value = color.R; Green.Value = color.G; Blue.Value = color.B;
        Channel_ValueChanged(this, null!);
    }

    void Channel_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The sliders fire while InitializeComponent builds them, before all three exist.
        if (Red == null || Green == null || Blue == null || Preview == null) return;
        SelectedColor = Color.FromRgb((byte)Red.Value, (byte)Green.Value, (byte)Blue.Value);
        Preview.Background = new SolidColorBrush(SelectedColor);
        Palette.SelectedColor = SelectedColor;
    }

    void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
