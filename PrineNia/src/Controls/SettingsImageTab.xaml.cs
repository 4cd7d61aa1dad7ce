/*
 * Presents the image preferences tab. LoadSettings fills each selector, check box and colour
 * preview from a PrineNiaSettings instance, and the public properties read the current control
 * state back out. The two colour previews are Border backgrounds that LoadSettings and Pick both
 * set to SolidColorBrush instances, which the colour properties cast back. The monitor pixel
 * values live in properties rather than controls. They change only through LoadSettings or an
 * accepted RealSizeWindow dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Peldevio.UI;
using PrineNia.Settings;

namespace PrineNia.Controls
{
    public partial class SettingsImageTab : UserControl
    {
        public SettingsImageTab() { InitializeComponent(); }

        /// <summary>
        /// Falls back to 12 whenever the selected item is not an int, including when nothing is
        /// selected.
        /// </summary>
        public int ImageFontSize => OverlayFontSelector.SelectedItem as int? ?? 12;
        /// <summary>
        /// Inverted from the continuous check box, so both the unchecked and the indeterminate
        /// (null) state mean single measurement.
        /// </summary>
        public bool SingleMeasure => ContinuousCheckBox.IsChecked != true;
        public Color SelectedScoutColor => ((SolidColorBrush)ScoutColor1.Background).Color;
        public Color OtherScoutColor => ((SolidColorBrush)ScoutColor2.Background).Color;
        public double MonitorPixelX { get; private set; }
        public double MonitorPixelY { get; private set; }

        private void ScoutColor1_Click(object sender, RoutedEventArgs e) => Pick(ScoutColor1);
        private void ScoutColor2_Click(object sender, RoutedEventArgs e) => Pick(ScoutColor2);

        private void Pick(Border preview)
        {
            var color = ColorChooser.Show(Window.GetWindow(this), ((SolidColorBrush)preview.Background).Color);
            // A null result from the chooser leaves the preview brush, and so the colour property
            // that reads it, unchanged.
            if (color.HasValue) preview.Background = new SolidColorBrush(color.Value);
        }

        private void RealSize_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new RealSizeWindow(MonitorPixelX, MonitorPixelY) { Owner = Window.GetWindow(this) };
            // Only an accepted dialog replaces both values. A cancel keeps the values that were
            // passed in.
            if (dialog.ShowDialog() == true) { MonitorPixelX = dialog.PixelX; MonitorPixelY = dialog.PixelY; }
        }

        public void LoadSettings(PrineNiaSettings settings)
        {
            MonitorPixelX = settings.GetPrefMonitorPixelX();
            MonitorPixelY = settings.GetPrefMonitorPixelY();
            InterpolationSelector.ItemsSource = new[] { "Nearest Neighbor", "Linear", "Cubic", "Lanczos", "B-spline", "Catmull-Rom spline", "Special two parameter cubic filter", "Supersampling" };
            // Clamped to 0–7 so the index always lands on one of the eight names above.
            InterpolationSelector.SelectedIndex = Math.Clamp(settings.GetPrefInterpolation(), 0, 7);
            // Enumerable.Range(10, 15) yields 10 to 24. Unlike the annotation size, the stored
            // overlay size is assigned unclamped, so a value outside that span matches no item.
            OverlayFontSelector.ItemsSource = Enumerable.Range(10, 15).ToArray();
            OverlayFontSelector.SelectedItem = settings.GetPrefImageFontSize();
            AnnotationFontSelector.ItemsSource = Enumerable.Range(10, 15).ToArray();
            AnnotationFontSelector.SelectedItem = Math.Clamp(settings.GetPrefAnnoFontSize(), 10, 24);
            AnnotationLineSelector.ItemsSource = Enumerable.Range(1, 15).ToArray();
            // Range(1, 15) yields 1 to 15, the same bounds the clamp uses.
            AnnotationLineSelector.SelectedItem = Math.Clamp(settings.GetPrefAnnoLineSize(), 1, 15);
            LengthUnitSelector.ItemsSource = new[] { "mm", "cm" };
            LengthUnitSelector.SelectedIndex = Math.Clamp(settings.GetPrefLengthUnit(), 0, 1);
            ScoutColor1.Background = new SolidColorBrush(settings.GetPrefCrossLineColor1());
            ScoutColor2.Background = new SolidColorBrush(settings.GetPrefCrossLineColor2());
            StationNameTextBox.Text = settings.GetPrefStationNameForSliceLocation();
            ShowRoiCheckBox.IsChecked = settings.GetPrefShowROI();
            // The check box means continuous measuring, the opposite of the stored single-measure
            // flag, and SingleMeasure inverts it back.
            ContinuousCheckBox.IsChecked = !settings.GetPrefSingleMeasure();
            DoNotSyncCheckBox.IsChecked = settings.GetPrefDoNotSyncMultiPlane();
            DicomInfoCheckBox.IsChecked = settings.GetPrefShowDICOMInfo();
            AllowZoomOutCheckBox.IsChecked = settings.GetPrefAllowZoomOut();
        }
    }
}
