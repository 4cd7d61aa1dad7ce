/*
 * Shows the current study's patient details in a grid and scales their fonts to the space
 * available. One converter turns a measured height into a font size, and another searches for the
 * largest point size at which the patient name fits its box. PatInfo keeps the last study passed
 * to UpdateStudy. It uses that study to enable the context menu and to copy single fields to the
 * clipboard.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using PrineNia.ApplicationServices;
using PrineNia.ViewModels;

namespace PrineNia.Controls;

public sealed class PatientInfoFontSizeConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A missing, non-numeric or non-finite input counts as 0, and negative values are clamped
        // to 0.
        double current = value is double number && double.IsFinite(number) ? Math.Max(0, number) : 0;
        double designHeight = double.Parse((string)parameter, System.Globalization.CultureInfo.InvariantCulture);
        // Scales linearly against a 57-unit reference, for example 57 with parameter "12" gives
        // 57*12/57*0.85 = 10.2, and never returns less than 1.
        return Math.Max(1, current * designHeight / 57 * 0.85);
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

public sealed class PatientNameFontSizeConverter : System.Windows.Data.IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A 10-point size expressed in device-independent pixels (4/3 pixels per point), which is
        // about 13.33.
        const double fallback = 10 * (4.0 / 3);
        if (values.Length < 5 || values[0] is not string text || string.IsNullOrEmpty(text) ||
            values[1] is not double width || values[2] is not double height || width <= 0 || height <= 0 ||
            values[3] is not System.Windows.Media.FontFamily family || values[4] is not FontWeight weight)
        {
            // Used whenever the name is empty or the box size, font family or weight is missing or
            // not positive.
            return fallback;
        }
        var typeface = new System.Windows.Media.Typeface(family, FontStyles.Normal, weight, FontStretches.Normal);
        bool Fits(double size)
        {
            var formatted = new System.Windows.Media.FormattedText(text, culture, FlowDirection.LeftToRight, typeface, size, System.Windows.Media.Brushes.White, 1);
            // Leaves one pixel of slack on each axis so text at the exact box size is not clipped.
            return formatted.WidthIncludingTrailingWhitespace <= Math.Max(0, width - 1) && formatted.Height <= Math.Max(0, height - 1);
        }

        // Binary search over whole point sizes from 1 to 100, assuming larger sizes never fit
        // where smaller ones fail; bestPoints stays 1 if nothing fits.
        int lowerPoints = 1, upperPoints = 100, bestPoints = 1;
        while (lowerPoints <= upperPoints)
        {
            int candidatePoints = (lowerPoints + upperPoints) / 2;
            if (Fits(candidatePoints * (4.0 / 3)))
            {
                bestPoints = candidatePoints;
                lowerPoints = candidatePoints + 1;
            }
            else
                upperPoints = candidatePoints - 1;
        }
        // For example, if 20 pt fits and 21 pt does not, the result is 20*4/3, about 26.67 pixels.
        return bestPoints * (4.0 / 3);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}

public partial class PatInfo : UserControl
{
    private EnStudy currentStudy;

    public PatInfo()
    {
        InitializeComponent();
        // Gives the grid a data context built from no study before any study is loaded.
        UpdateStudy(null);
    }

    private void PatientMenu_Opened(object sender, RoutedEventArgs e)
    {
        var menu = (ContextMenu)sender;
        Localization.BindMenuFonts(menu);
        // Every item is disabled until a study is loaded, because each one copies a field of the
        // current study.
        foreach (MenuItem item in menu.Items.OfType<MenuItem>()) item.IsEnabled = currentStudy != null;
    }

    private void CopyPatientInfo_Click(object sender, RoutedEventArgs e)
    {
        if (currentStudy is null || sender is not MenuItem menuItem) return;
        string value = (menuItem.Tag as string) switch
        {
            "PatientId" => currentStudy.PatientId,
            "PatientName" => currentStudy.PatientName,
            "BirthDate" => currentStudy.BirthDate,
            "StudyDate" => currentStudy.StudyDate,
            "AccessionNumber" => currentStudy.AccessionNumber,
            "StudyUid" => currentStudy.StudyUid,
            _ => ""
        };
        try { Clipboard.SetDataObject(value, copy: true); }
        catch (ExternalException ex) { Trace.TraceError("Patient information clipboard: {0}", ex); }
        e.Handled = true;
    }

    public void UpdateStudy(EnStudy study, bool showPatientIdentity = true)
    {
        currentStudy = study;
        // The identity flag is passed to the view model, which decides what to show.
        InfoGrid.DataContext = PrineNia.ViewModels.PatientInfo.FromStudy(study, showPatientIdentity);
    }
}
