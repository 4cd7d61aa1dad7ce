/*
 * Shows the unavailable state when statistics are null; otherwise count, mean, standard deviation,
 * minimum, maximum and pixel spacing go to the base window's display.
 */
using System;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using PrineNia.Settings;

namespace PrineNia;

public class RoiPropertiesWindow : Peldevio.UI.RoiPropertiesWindow
{
  internal void ShowStatistics(Imaging.RoiStatistics? statistics, System.Collections.Generic.IReadOnlyList<double> spacing)
  {
    if (statistics is null)
    {
      ShowUnavailable();
      return;
    }
    ShowStatistics(statistics.Count, statistics.Mean, statistics.StandardDeviation, statistics.Minimum,
      statistics.Maximum, spacing);
  }
}
