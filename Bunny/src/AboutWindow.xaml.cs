/*
 * Shows the About dialog. Its hyperlink handler passes the link to the shell and reports any
 * launch failure in a message box.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace Bunny;

/// <summary>Shows application details.</summary>
public partial class AboutWindow : DarkWindow
{
    /// <summary>Initializes the small About window.</summary>
    public AboutWindow() => InitializeComponent();

    void Close_Click(object sender, RoutedEventArgs e) => Close();

    void Website_Click(object sender, RequestNavigateEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Bunny", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        // Marks the navigation as handled so WPF does not also try to navigate the hyperlink
        // itself.
        e.Handled = true;
    }
}
