/*
 * Edits the local port and the worklist code page. The constructor shows defaults, then overwrites
 * them with the saved settings if they load. Save_Click checks the port, turns the selected list
 * index into a code page, saves both values, and closes the dialog. The index-to-code-page mapping
 * appears twice, once in each direction, and both must keep the same list order.
 */
using System;
using System.Globalization;
using System.Windows;
using NLog;

namespace Bunny;

public partial class SettingsWindow : DarkWindow
{
    public SettingsWindow()
    {
        InitializeComponent();
        // Stays as the shown value when loading the saved settings fails.
        LocalPortInput.Text = 3000.ToString();
        DefaultEncoding.Content = $"Default: CP_{WorklistEncoding.WindowsCodePage}";

        // Pre-fill with the saved value; if it's unreadable, keep the defaults.
        try
        {
            var current = BunnySettings.Load();
            LocalPortInput.Text = current.LocalPort.ToString(CultureInfo.InvariantCulture);
            // Saved value selects its choice; 0 (Default) selects the first item.
            EncodingChoice.SelectedIndex = current.WorklistCodePage switch
            {
                949 => 1,
                874 => 2,
                65001 => 3,
                _ => 0
        };
        }
        catch (Exception exc)
        {
            LogManager.GetCurrentClassLogger().Error(exc, "Could not load settings.");
            ShowError("Could not load settings. The default Local Port is shown.");
        }

        Loaded += (_, _) =>
        {
            LocalPortInput.Focus();
            LocalPortInput.SelectAll();
        };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // NumberStyles.None accepts digits only, so "+80", " 80" or "8,080" fail, while "080"
        // parses as 80.
        if (!int.TryParse(LocalPortInput.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int port)
            || port < 1 || port > 65535)
        {
            ShowError("Local Port must be a whole number from 1 to 65535.");
            LocalPortInput.Focus();
            LocalPortInput.SelectAll();
            return;
        }

        try
        {
            // The list order in the view matches the saved value.
            int codePage = EncodingChoice.SelectedIndex switch
            {
                1 => 949,
                2 => 874,
                3 => 65001,
                _ => 0
            };
            new BunnySettings(port, codePage).Save();
            LogManager.GetCurrentClassLogger()
                .Info("Worklist character encoding saved; code page {0}.", codePage);
            LogManager.GetCurrentClassLogger()
                .Info("Settings saved; Local Port {0}; applies after restart.", port);
            // Set only after a successful save, so on any failure the window stays open with the
            // error shown.
            DialogResult = true;
        }
        catch (Exception exc)
        {
            LogManager.GetCurrentClassLogger().Error(exc, "Could not save settings.");
            ShowError("Could not save settings. Check your access permissions and try again.");
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
