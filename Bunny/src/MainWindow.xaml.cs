/*
 * Hosts the main window, which owns the DICOM receiver and a 200 ms dispatcher timer that moves
 * work from receiver threads onto the UI. Receiver callbacks only queue file paths and store the
 * latest error. Each timer tick refreshes the visible report tabs, posts that error and previews
 * one image at a time, with files chosen through Open taking priority. Closing waits until the
 * receiver has been disposed.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using NLog;

namespace Bunny;

public partial class MainWindow : DarkWindow
{
    private readonly DicomReceiver receiver = new();
    private readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// Holds paths from receiver threads. It is guarded by locking the queue itself and capped at
    /// 36 entries.
    /// </summary>
    private readonly Queue<string> pendingImages = new();
    /// <summary>
    /// Holds files picked through Open. It is touched only on the UI thread, so it needs no lock.
    /// </summary>
    private readonly Queue<string> openImages = new();
    private string? pendingError;
    private bool previewBusy, stopping, stopped;

    /// <summary>Initializes the 80% window and starts only the shared DICOM receiver.</summary>
    public MainWindow()
    {
        InitializeComponent();
        var workArea = SystemParameters.WorkArea;
        Width = workArea.Width * 0.8;
        Height = workArea.Height * 0.8;
        // Keep the minimum size from exceeding the initial size.
        MinWidth = Math.Min(MinWidth, Width);
        MinHeight = Math.Min(MinHeight, Height);
        receiver.Received += path => { lock (pendingImages)
        {
            // When 36 paths are waiting, the oldest is dropped, so a burst of transfers previews
            // only the newest ones.
            if (pendingImages.Count >= 36) _ = pendingImages.Dequeue();
            pendingImages.Enqueue(path);
        } };
        // Only the most recent error is kept. Earlier errors not yet shown on a tick are
        // overwritten.
        receiver.Error += error => System.Threading.Interlocked.Exchange(ref pendingError, error);
        Loaded += (_, _) =>
        {
            try
            {
                // Settings are read at load time. An invalid file or a busy port is reported in
                // the status text, and the timer starts either way.
                receiver.Start(BunnySettings.Load().LocalPort);
                ReceiverStatus.Text = $"Listening on port {receiver.Port} · Any Called AE Title";
            }
            catch (Exception ex)
            {
                LogManager.GetCurrentClassLogger().Error(ex, "DICOM receiver startup failed.");
                ReceiverStatus.Text = "DICOM receiver could not start: " + ex.Message;
            }
            refresh.Start();
        };
        refresh.Tick += RefreshReceived;
        Closing += StopReceiver;
    }

    // Timer handler: refreshes visible report tabs and publishes at most one image per tick.
    private async void RefreshReceived(object? sender, EventArgs e)
    {
        if (NetworkContent.IsVisible && !stopping)
            NetworkContent.Refresh(receiver.Monitor.Snapshot());
        if (PrintContent.IsVisible && !stopping)
            PrintContent.Refresh(receiver.Printer.Snapshot());
        var error = System.Threading.Interlocked.Exchange(ref pendingError, null);
        if (error is not null) ReceiverStatus.Text = error;
        // Errors and tab refreshes still run while a preview is in progress, but only one preview
        // may be awaited at a time.
        if (previewBusy || stopping) return;
        var openedFile = openImages.Count > 0;
        string? path = openedFile ? openImages.Dequeue() : null;
        // Opened files win: a received path is taken only when no opened file is waiting.
        lock (pendingImages) { if (path is null && pendingImages.Count > 0) path = pendingImages.Dequeue(); }
        if (path is null) return;
        previewBusy = true;
        try
        {
            if (openedFile) StorageContent.RestoreSplitView();
            await StorageContent.ShowFileAsync(path);
            if (openedFile) LogManager.GetCurrentClassLogger().Info("DICOM file opened: {0}", path);
        }
        catch (Exception ex)
        {
            // A malformed image is logged but must not stall preview updates or shutdown.
            LogManager.GetCurrentClassLogger().Error(ex, "Could not display DICOM file.");
            if (!stopping) ReceiverStatus.Text = "Could not display DICOM file: " + ex.Message;
        }
        finally { previewBusy = false; }
    }

    /// <summary>Cancels closing until the receiver has stopped, then closes the window.</summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Async", "VSTHRD101:Async void", Justification = "WindowsBase CancelEventHandler.")]
    private async void StopReceiver(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (stopped) return;
        // The first Closing is cancelled while the receiver shuts down. The Close call in finally
        // re-enters with stopped set and lets the window close. Repeated close requests during
        // shutdown are also cancelled.
        e.Cancel = true;
        if (stopping) return;
        stopping = true;
        refresh.Stop();
        StorageContent.Dispose();
        try { await receiver.DisposeAsync(); }
        finally
        {
            stopped = true;
            Close();
        }
    }

    void Exit_Click(object sender, RoutedEventArgs e) => Close();

    void Open_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open DICOM File", Filter = "DICOM files (*.dcm)|*.dcm",
            DefaultExt = ".dcm", CheckFileExists = true, Multiselect = true
        };
        if (dialog.ShowDialog(this) != true || stopping) return;

        // Show the selected local files in Storage only; the receiver keeps running.
        if (!string.Equals(Path.GetExtension(dialog.FileName), ".dcm", StringComparison.OrdinalIgnoreCase))
        {
            ReceiverStatus.Text = "Select a .dcm DICOM file.";
            return;
        }
        foreach (var path in dialog.FileNames) openImages.Enqueue(path);
        // Pending received images are discarded so the preview shows the opened files rather than
        // older arrivals.
        lock (pendingImages) pendingImages.Clear();
        WorkspaceTabs.SelectedIndex = 0;
        StorageContent.RestoreSplitView();
    }

    void About_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow { Owner = this }.ShowDialog();

    void Setting_Click(object sender, RoutedEventArgs e) =>
        new SettingsWindow { Owner = this }.ShowDialog();
}
