using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Peldevio.UI;

namespace PrineNia.Controls;

/// <summary>
/// Picks a colour from a palette or by its red, green and blue values.
/// </summary>
public partial class ColorChooser : DialogWindow
{
    static readonly Color[] palette =
    [
        Colors.White, Colors.Silver, Colors.Gray, Colors.Black, Colors.Red, Colors.Maroon, Colors.Yellow, Colors.Olive,
        Colors.Lime, Colors.Green, Colors.Cyan, Colors.Teal, Colors.Blue, Colors.Navy, Colors.Magenta, Colors.Purple,
        Colors.Orange, Colors.Pink, Colors.SkyBlue, Colors.YellowGreen,
    ];

    public Color SelectedColor { get; private set; }

    ColorChooser(Color initial)
    {
        InitializeComponent();
        WindowPresetDialog.ConfigureWindow(this);
        foreach (var color in palette)
        {
            var swatch = new Button { Width = 24, Height = 24, Margin = new Thickness(0, 0, 4, 4), Background = new SolidColorBrush(color), ToolTip = color.ToString() };
            swatch.Click += (_, _) => SetColor(color);
            Palette.Children.Add(swatch);
        }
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
    }

    void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
