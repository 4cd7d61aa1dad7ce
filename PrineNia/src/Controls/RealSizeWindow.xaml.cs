using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Peldevio.UI;

namespace PrineNia.Controls;

/// <summary>
/// Calibrates the monitor pixel pitch (millimetres per device pixel) that real-size display uses:
/// two bars of a known number of device pixels are shown and the user enters their measured
/// length.
/// </summary>
public partial class RealSizeWindow : DialogWindow
{
    const int HorizontalPixels = 400, VerticalPixels = 300;

    public double PixelX { get; private set; }
    public double PixelY { get; private set; }

    public RealSizeWindow(double monitorPixelX, double monitorPixelY)
    {
        PixelX = monitorPixelX; PixelY = monitorPixelY;
        InitializeComponent();
        WindowPresetDialog.ConfigureWindow(this);
        // An unset pitch (0 or below) leaves the boxes empty.
        if (monitorPixelX > 0) HorizontalLength.Text = (monitorPixelX * HorizontalPixels).ToString("0.#", CultureInfo.CurrentCulture);
        if (monitorPixelY > 0) VerticalLength.Text = (monitorPixelY * VerticalPixels).ToString("0.#", CultureInfo.CurrentCulture);
        // The bars are sized in device pixels, which needs the monitor's DPI scale once shown.
        Loaded += (_, _) =>
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            HorizontalBar.Width = HorizontalPixels / dpi.DpiScaleX;
            VerticalBar.Height = VerticalPixels / dpi.DpiScaleY;
        };
    }

    void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Both lengths must be positive numbers; otherwise the box with the bad value keeps focus.
        if (!double.TryParse(HorizontalLength.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var x) || !(x > 0))
        { HorizontalLength.Focus(); HorizontalLength.SelectAll(); return; }
        if (!double.TryParse(VerticalLength.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var y) || !(y > 0))
        { VerticalLength.Focus(); VerticalLength.SelectAll(); return; }
        PixelX = x / HorizontalPixels; PixelY = y / VerticalPixels;
        DialogResult = true;
    }
}
