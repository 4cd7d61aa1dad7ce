/*
 * Shows text in a dark window in one of two modes. The path constructor reads DICOM tag text on
 * the work queue once the window loads, then enables saving. The title-and-message constructor
 * shows a fixed, wrapped message and hides the save button. The cancellation source lives exactly
 * as long as the window.
 */
using System;
using Microsoft.Win32;
using PrineNia.Imaging;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace DCMViewer;

public partial class TextWindow : DarkWindow
{
    private readonly CancellationTokenSource lifetime = new();
    private readonly CancellationToken token;

    public TextWindow(string path)
    {
        InitializeComponent();
        token = lifetime.Token;
        // Closing the window cancels the pending read, so the Loaded handler stops instead of
        // finishing its work.
        Closed += (_, _) => { lifetime.Cancel(); lifetime.Dispose(); };
        Loaded += async (_, _) =>
        {
            try
            {
                var text = await DicomWorkQueue.RunAsync(() => DicomTagText.Read(path, token), token);
                // This is checked again because the window may have closed while the read was
                // running.
                if (!token.IsCancellationRequested)
                {
                    TextContent.Text = text;
                    SaveButton.IsEnabled = true;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                    TextContent.Text = "Could not read DICOM tags.\n\n" + ex.Message;
            }
        };
    }

    public TextWindow(string title, string message)
    {
        InitializeComponent();
        token = lifetime.Token;
        Title = title;
        TextContent.Text = message;
        SaveButton.Visibility = Visibility.Collapsed;
        Width = 600; Height = 320;
        TextContent.TextWrapping = TextWrapping.Wrap;
        // Nothing in this mode uses the token, so closing only disposes the source.
        Closed += (_, _) => lifetime.Dispose();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Text files (*.txt)|*.txt",
            DefaultExt = ".txt",
            FileName = "DICOM Tags.txt"
        };
        if (dialog.ShowDialog(this) != true) return;
        try { await File.WriteAllTextAsync(dialog.FileName, TextContent.Text); }
        catch (Exception ex) { new TextWindow("Save failed", ex.Message) { Owner = this }.ShowDialog(); }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
