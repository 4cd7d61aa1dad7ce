/*
 * Line size is font size × 1.4 × the numeric parameter, e.g. 10 with parameter 2 gives 28;
 * non-double input gives 0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PrineNia.Controls;

public sealed class StudyTextLineSizeConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		return value is double fontSize ? fontSize * 1.4 * System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture) : 0d;
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
