/*
 * Switches the pane between normal and image-only layouts by collapsing the menu and info rows and
 * hiding the top bar and info panel, then restoring the saved row heights.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrineNia.Controls;

public partial class MonitorPane : UserControl
{
    private GridLength menuHeight;
    private GridLength infoHeight;
    private bool fullScreen;

    public EnStudy? CurrentStudy { get; set; }

    public MonitorPane()
    {
        InitializeComponent();
    }

    public void SetImageFullScreen(bool enabled)
    {
        // Repeating the current state returns early; otherwise entering full screen twice would
        // overwrite the saved heights with zero.
        if (fullScreen == enabled)
            return;
        fullScreen = enabled;
        if (enabled)
        {
            menuHeight = MenuRow.Height;
            infoHeight = InfoRow.Height;
            MenuRow.Height = InfoRow.Height = new GridLength(0);
        }
        else
        {
            MenuRow.Height = menuHeight;
            InfoRow.Height = infoHeight;
        }
        TopBarControl.Visibility = InfoPanel.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
    }
}
