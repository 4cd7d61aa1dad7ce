/*
 * Runs a DICOM viewer window that loads one .dcm file at a time on a background work queue, shows
 * a frame in the image viewport, and lets the user step, scrub or play frames within a range and
 * move between the .dcm files of the same folder. OpenAsync replaces the displayed image, resets
 * all frame state and then lists the folder in the background. ShowFrameAsync decodes other frames
 * of the same file and swaps one in only if no newer open or frame has replaced the display
 * meanwhile. The `loading` token source, `frameBusy` and `pendingFrame` coordinate these async
 * paths: an open in progress blocks frame changes, and rapid frame requests collapse to the latest
 * one. Cine playback drives ShowFrameAsync from a self-rescheduling timer checked against a
 * stopwatch, and export and copy re-decode the current frame with the current window values.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using PrineNia.Controls;
using PrineNia.Imaging;
using Peldevio.UI.Controls;

namespace DCMViewer;

public partial class MainWindow : DarkWindow
{
    /// <summary>
    /// Natural ordering keeps image_2.dcm before image_10.dcm.
    /// </summary>
    private sealed class NaturalPathComparer : IComparer<string>
    {
        /// <summary>
        /// Shared instance used by Array.Sort when the folder listing is ordered.
        /// </summary>
        public static NaturalPathComparer Instance { get; } = new();

        /// <summary>
        /// StrCmpLogicalW is the Windows shell comparison that treats digit runs as numbers, which
        /// is what puts 2 before 10.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrCmpLogicalW(string first, string second);

        /// <summary>
        /// Compares file names only, so directory parts never affect the order; the folder scan
        /// passes paths from a single directory.
        /// </summary>
        public int Compare(string? x, string? y)
            => StrCmpLogicalW(Path.GetFileName(x!), Path.GetFileName(y!));
    }

    /// <summary>
    /// The interval is rewritten on every tick by ScheduleCineTick, so the value set in Play_Click
    /// only times the first tick.
    /// </summary>
    private readonly DispatcherTimer cineTimer = new(DispatcherPriority.Background);
    /// <summary>
    /// cineClock measures time since Play or the last speed change, and cineSteps counts frames
    /// already advanced in that time; elapsed seconds times fps minus cineSteps gives the frames
    /// still owed.
    /// </summary>
    private readonly Stopwatch cineClock = new();
    private long cineSteps;
    /// <summary>
    /// Non-null while an open is in progress. ShowFrameAsync, Play and the arrow keys do nothing
    /// while it is set, and only the open that created it clears it.
    /// </summary>
    private CancellationTokenSource? loading;
    /// <summary>
    /// Owned by the window: it is disposed whenever a new image replaces it and when the window
    /// closes.
    /// </summary>
    private PrineNia.Imaging.DicomDisplayImage? display;
    private DicomMetadata? metadata;
    private string? currentPath;
    /// <summary>
    /// Folder contents in natural order, with fileIndex pointing at the open file; it holds only
    /// the opened path until the folder scan finishes.
    /// </summary>
    private string[] folderFiles = Array.Empty<string>();
    private int fileIndex;
    /// <summary>
    /// Zero-based frame index and inclusive zero-based playback range; the slider and range boxes
    /// show these plus one.
    /// </summary>
    private int frame;
    private int firstFrame;
    private int lastFrame;
    /// <summary>
    /// +1 or -1; only yoyo playback reverses it.
    /// </summary>
    private int direction = 1;
    /// <summary>
    /// Latest frame requested while a decode was running; each new request overwrites the previous
    /// one.
    /// </summary>
    private int? pendingFrame;
    /// <summary>
    /// updating stops FrameSlider_Changed from reacting to values set by code, closed lets late
    /// async continuations bail out, frameBusy marks a running frame decode, and exporting blocks
    /// overlapping save and copy.
    /// </summary>
    private bool updating, closed, frameBusy, exporting;

    public MainWindow()
    {
        InitializeComponent();

        // Open sized to 80% of the work area.
        var work = SystemParameters.WorkArea;
        // For example, a 1920 x 1040 work area gives a 1536 x 832 window.
        Width = work.Width * 0.8;
        Height = work.Height * 0.8;
        // Lowers the XAML minimums on small screens so they never exceed the initial size.
        MinWidth = Math.Min(MinWidth, Width);
        MinHeight = Math.Min(MinHeight, Height);

        ImageViewport.SetValue(PrineNia.Controls.ImageView.IsTextOverlayVisibleProperty, true);
        ImageViewport.SetValue(PrineNia.Controls.ImageView.IsRulerVisibleProperty, true);
        ApplyAppearance();
        cineTimer.Tick += Cine_Tick;
        SetTool("Pan");
        // On close the image is detached from the viewport before it is disposed, and the pending
        // load is cancelled so its continuation returns early.
        Closed += (_, _) =>
        {
            closed = true;
            cineTimer.Stop();
            loading?.Cancel();
            ImageViewport.SetImage(null, 0);
            display?.Dispose();
            display = null;
        };
    }

    /// <summary>Opens the given DICOM file.</summary>
    public async void OpenPath(string path) => await OpenAsync(path);

    /// <summary>
    /// Loads frame 0 of a file, installs it as the display, then replaces the single-file list with
    /// the sorted folder listing.
    /// </summary>
    private async Task OpenAsync(string path)
    {
        // Stops playback and drops any queued frame so a request meant for the previous file is
        // not applied to the new one.
        StopPlayback();
        pendingFrame = null;
        if (!string.Equals(Path.GetExtension(path), ".dcm", StringComparison.OrdinalIgnoreCase))
        {
            ShowError("Only .dcm DICOM files can be opened.");
            return;
        }

        // The new source is disposed by the using when this method ends; the finally clears the
        // field only if no newer open has replaced it.
        loading?.Cancel();
        using var cancellation = new CancellationTokenSource();
        loading = cancellation;
        var token = cancellation.Token;
        Title = $"Opening {Path.GetFileName(path)}… — DCM Viewer";
        PrineNia.Imaging.DicomDisplayImage? image = null;
        try
        {
            // GetFullPath normalizes the path; it does not follow symlinks.
            path = Path.GetFullPath(path);
            image = await DicomWorkQueue.RunAsync(() => DicomImageLoader.OpenImage(
                path, 0, new WindowLevel(), null, 1024, 1024), token);
            // A newer open or a closed window discards this result; the finally disposes the
            // unused image.
            if (closed || token.IsCancellationRequested) { return; }

            // The viewport is switched to the new image before the old one is disposed, and the
            // local is nulled so the finally does not dispose the displayed image.
            var old = display;
            ImageViewport.SetImage(image, 0);
            display = image;
            image = null;
            old?.Dispose();
            currentPath = path;
            metadata = display.Metadata;
            ImageViewport.Tag = metadata.Modality;
            // Resets the range to the whole file; a 30-frame file gives lastFrame 29.
            firstFrame = frame = 0; lastFrame = metadata.FrameCount - 1; direction = 1;
            folderFiles = new[] { path }; fileIndex = 0;
            EmptyHint.Visibility = Visibility.Collapsed;
            updating = true;
            // The slider is one-based, so its maximum equals the frame count.
            FrameSlider.Maximum = metadata.FrameCount;
            FrameSlider.Value = 1;
            RangeStart.Text = "1";
            RangeEnd.Text = metadata.FrameCount.ToString();
            // Clamps the file's rate to the slider range; a rate of 0 becomes 1.
            SpeedSlider.Value = Math.Clamp(metadata.FramesPerSecond, 1, 120);
            updating = false;
            CineBar.Visibility = metadata.FrameCount > 1 ? Visibility.Visible : Visibility.Collapsed;
            UpdateStatus();

            // Listing and sorting the folder stay off the UI thread.
            var folderScan = Task.Run(() =>
            {
                var directory = Path.GetDirectoryName(path)!;
                var files = Directory.EnumerateFiles(directory).Where(p => string.Equals(
                    Path.GetExtension(p), ".dcm", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                token.ThrowIfCancellationRequested();
                Array.Sort(files, NaturalPathComparer.Instance);
                return files;
            }, token);
            var others = await folderScan;
            if (closed || token.IsCancellationRequested) { return; }
            folderFiles = others;
            // FindIndex returns -1 when the path is absent; Math.Max turns that into 0.
            fileIndex = Math.Max(0, Array.FindIndex(folderFiles, p => string.Equals(
                p, path, StringComparison.OrdinalIgnoreCase)));
            UpdateStatus();
        }
        catch (OperationCanceledException) { }
        catch (Exception x)
        {
            // Errors are shown only for the open that is still current.
            if (!closed && !token.IsCancellationRequested)
            {
                UpdateStatus();
                ShowError("Could not open the DICOM file.\n\n" + x.Message);
            }
        }
        finally
        {
            image?.Dispose();
            if (ReferenceEquals(loading, cancellation)) { loading = null; }
        }
    }

    /// <summary>
    /// Decodes and shows one frame of the current file, keeping the user's window, zoom, pan and
    /// orientation.
    /// </summary>
    private async Task ShowFrameAsync(int number)
    {
        if (currentPath is null || metadata is null || loading is not null) { return; }
        // Coalesce requests instead of piling decoders onto the CPU.
        if (frameBusy) { pendingFrame = number; return; }

        number = Math.Clamp(number, firstFrame, lastFrame);
        // Asking for the current frame just refreshes the status, which puts a dragged slider back
        // on the shown frame.
        if (this.frame == number) { UpdateStatus(); return; }
        frameBusy = true;
        // The path, metadata and display are captured before the await so the result can be
        // checked against what is current afterwards.
        var path = currentPath;
        var info = metadata;
        var source = display;
        var window = new WindowLevel { Center = source?.Center, Width = source?.Width };
        PrineNia.Imaging.DicomDisplayImage? next = null;
        try
        {
            next = await DicomWorkQueue.RunAsync(() => DicomImageLoader.OpenImage(
                path, number, window, info, 1024, 1024));
            // Any open, close or other frame swap during the decode discards this frame.
            if (closed || loading is not null || currentPath != path || !ReferenceEquals(display, source)) { return; }
            if (source is not null)
            {
                next.TransformState.CopyOrientationFrom(source.TransformState);
                next.TransformState.Zoom = source.TransformState.Zoom;
                next.TransformState.X = source.TransformState.X;
                next.TransformState.Y = source.TransformState.Y;
            }
            ImageViewport.SetImage(next, 0);
            display = next;
            next = null;
            // The previous frame is disposed only after the viewport shows the new one.
            source?.Dispose();
            this.frame = number;
            UpdateStatus();
        }
        catch (Exception x)
        {
            // Stopping playback keeps the timer from raising the same error on every tick.
            if (!closed && currentPath == path) { StopPlayback(); ShowError("Could not display this frame.\n\n" + x.Message); }
        }
        finally
        {
            next?.Dispose();
            frameBusy = false;
            // Runs the newest queued request once the busy flag is cleared; if frames 5, 6 and 7
            // are asked for while 4 decodes, only 7 is decoded next.
            if (pendingFrame is int queued && !closed) { pendingFrame = null; await ShowFrameAsync(queued); }
        }
    }

    private void UpdateStatus()
    {
        Title = currentPath is null ? "DCM Viewer" : Path.GetFileName(currentPath) + " — DCM Viewer";
        updating = true;
        FrameSlider.Value = frame + 1;
        // Shows "1 / 1" when no file is open.
        FrameText.Text = $"{frame + 1} / {metadata?.FrameCount ?? 1}";
        updating = false;
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        StopPlayback();
        var dialog = new OpenFileDialog { Filter = "DICOM images (*.dcm)|*.dcm", CheckFileExists = true };
        if (dialog.ShowDialog(this) == true) { OpenPath(dialog.FileName); }
    }

    /// <summary>
    /// Saves the current frame as PNG or JPEG; decoding runs on the work queue and encoding and
    /// writing run on the thread pool.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (display is null || exporting) { return; }
        StopPlayback();
        var saveTarget = new SaveFileDialog
        {
            Filter = "PNG image (*.png)|*.png|JPEG image (*.jpg)|*.jpg",
            DefaultExt = ".png",
            FileName = Path.GetFileNameWithoutExtension(currentPath),
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (saveTarget.ShowDialog(this) != true) { return; }
        var output = saveTarget.FileName;
        var ext = Path.GetExtension(output).ToLowerInvariant();
        // The user can type any extension, so only .png, .jpg and .jpeg pass; .jpeg is written as
        // JPEG.
        if (ext is not ".png" and not ".jpg" and not ".jpeg") { ShowError("Choose a .png or .jpg file name."); return; }
        var jpeg = ext is ".jpg" or ".jpeg";
        exporting = true;
        try
        {
            var bitmap = await OriginalBitmapAsync();
            await Task.Run(() =>
            {
                BitmapEncoder encoder = jpeg
                    ? new JpegBitmapEncoder { QualityLevel = 95 }
                    : new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // File.Create overwrites an existing file, which the dialog has already confirmed.
                using var stream = File.Create(output);
                encoder.Save(stream);
            });
        }
        catch (Exception x) { ShowError("Could not save the image.\n\n" + x.Message); }
        finally { exporting = false; }
    }

    /// <summary>
    /// Exports and the clipboard copy reproduce the displayed frame and
    /// window at the original size (the visible canvas may be smaller or
    /// larger than the original pixels).
    /// </summary>
    private Task<System.Windows.Media.Imaging.BitmapSource> OriginalBitmapAsync()
    {
        // Fields are read on the UI thread before the queued work runs; callers check that display
        // is not null first.
        var path = currentPath!;
        var number = frame;
        var info = metadata!;
        var window = new WindowLevel { Center = display!.Center, Width = display.Width };
        return DicomWorkQueue.RunAsync(() =>
        {
            using var image = DicomImageLoader.OpenImage(
                path, number, window, info, int.MaxValue, int.MaxValue);
            return image.Bitmap;
        });
    }

    /// <summary>
    /// Copies the current frame decoded the same way as the save path.
    /// </summary>
    private async void CopyImage_Click(object sender, RoutedEventArgs e)
    {
        if (display is null || exporting) { return; }
        StopPlayback();
        exporting = true;
        try
        {
            var bitmap = await OriginalBitmapAsync();
            if (!closed) { System.Windows.Clipboard.SetImage(bitmap); }
        }
        catch (Exception x) { ShowError("Could not copy the image.\n\n" + x.Message); }
        finally { exporting = false; }
    }

    /// <summary>
    /// Copies what the viewport shows, overlays included, at device pixels; an 800 x 600 viewport
    /// at 150% scaling gives 1200 x 900.
    /// </summary>
    private void CopyScreen_Click(object sender, RoutedEventArgs e)
    {
        if (display is null) { return; }
        StopPlayback();
        try
        {
            // Brings ActualWidth and ActualHeight up to date before the size is taken.
            ImageViewport.UpdateLayout();
            var dpi = VisualTreeHelper.GetDpi(ImageViewport);
            // Math.Max keeps the bitmap at least 1 x 1 when the viewport has no size.
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                Math.Max(1, (int)Math.Ceiling(ImageViewport.ActualWidth * dpi.DpiScaleX)),
                Math.Max(1, (int)Math.Ceiling(ImageViewport.ActualHeight * dpi.DpiScaleY)),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY,
                System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(ImageViewport);
            bitmap.Freeze();
            System.Windows.Clipboard.SetImage(bitmap);
        }
        catch (Exception x) { ShowError("Could not copy the screen.\n\n" + x.Message); }
    }

    /// <summary>
    /// Opens a modal TextWindow built from the current file path.
    /// </summary>
    private void Tags_Click(object sender, RoutedEventArgs e)
    {
        if (currentPath is null) { return; }
        StopPlayback();
        new TextWindow(currentPath) { Owner = this }.ShowDialog();
    }

    private void ShowError(string message)
    {
        // Errors that arrive after the window closed are dropped.
        if (!closed)
        {
            new TextWindow("DCM Viewer", message) { Owner = this }.ShowDialog();
        }
    }

    private void Tool_Click(object sender, RoutedEventArgs e)
    {
        // The tool name comes from the clicked element's Tag.
        if (sender is FrameworkElement { Tag: string tool }) { SetTool(tool); }
    }

    /// <summary>
    /// Enables exactly the named mode and selects its button; an unknown name turns all three modes
    /// off.
    /// </summary>
    private void SetTool(string tool)
    {
        ImageViewport.SetValue(PrineNia.Controls.ImageView.IsZoomEnabledProperty, tool == "Zoom");
        ImageViewport.SetValue(PrineNia.Controls.ImageView.IsPanEnabledProperty, tool == "Pan");
        ImageViewport.SetValue(PrineNia.Controls.ImageView.IsMagnifyEnabledProperty, tool == "Magnify");
        ZoomTool.IsSelected = tool == "Zoom";
        PanTool.IsSelected = tool == "Pan";
        MagnifyTool.IsSelected = tool == "Magnify";
    }

    private void Fit_Click(object sender, RoutedEventArgs e) => display?.TransformState.SetSizing(ImageSizingMode.Fit);

    private void ActualSize_Click(object sender, RoutedEventArgs e) => display?.TransformState.SetSizing(ImageSizingMode.Pixel);

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        StopPlayback();
        if (display is null) { return; }
        try
        {
            // Resets the transform first, then awaits the image's own reset.
            display.TransformState.ResetImage();
            await display.ResetImageAsync();
        }
        catch (Exception x) { ShowError("Could not reset the image.\n\n" + x.Message); }
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void ApplyAppearance()
    {
        var settings = ViewerSettings.Current;
        // The font goes both into the loader's overlay options and into the viewport so the two
        // match.
        DicomImageLoader.OverlayOptions = DicomImageLoader.OverlayOptions with
        {
            FontFamily = settings.FontFace,
            FontSize = settings.OverlayFontSize,
        };
        ImageViewport.SetOverlayFont(
            new System.Windows.Media.FontFamily(settings.FontFace), settings.OverlayFontSize);
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        StopPlayback();
        // Settings are reapplied only when the dialog returns true.
        if (new SettingsWindow { Owner = this }.ShowDialog() == true) { ApplyAppearance(); }
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        StopPlayback();
        new AboutWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Resetting the clock and step count makes the next Play start counting from zero.
    /// </summary>
    private void StopPlayback()
    {
        cineTimer.Stop();
        cineClock.Reset();
        cineSteps = 0;
        // The null check covers calls made before the button field is connected.
        if (PlayButton is not null) { PlayButton.Content = "Play"; }
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        if (cineTimer.IsEnabled) { StopPlayback(); return; }
        // With no metadata the first comparison is false, so the separate null check is what
        // rejects that case.
        if (metadata?.FrameCount <= 1 || metadata is null || loading is not null) { return; }
        ReadRange();
        direction = 1;
        // At 25 fps the first tick comes after 40 ms.
        cineTimer.Interval = TimeSpan.FromSeconds(1.0 / SpeedSlider.Value);
        cineSteps = 0;
        cineClock.Restart();
        cineTimer.Start();
        PlayButton.Content = "Pause";
    }

    /// <summary>
    /// Advances playback by every frame owed since the last tick; at 25 fps after 1.3 s, 32 frames
    /// are due, so with 30 done it steps 2.
    /// </summary>
    private async void Cine_Tick(object? sender, EventArgs e)
    {
        // Ticks that land during a decode are skipped; the owed frames are caught up on the next
        // one.
        if (frameBusy || !cineTimer.IsEnabled) { return; }
        // Timer catch-up: as overhead (for example a slow network drive)
        // grows, advance through intervening frames instead of slowing down.
        var due = (long)Math.Floor(cineClock.Elapsed.TotalSeconds * SpeedSlider.Value);
        var steps = due - cineSteps;
        if (steps <= 0) { ScheduleCineTick(); return; }
        cineSteps = due;
        ScheduleCineTick();
        var loop = LoopCheck.IsChecked == true;
        var yoyo = YoyoCheck.IsChecked == true;
        var count = lastFrame - firstFrame + 1;
        // Skip whole playback cycles when wrapping applies.
        if (count > 1 && (loop || yoyo))
        {
            // A cycle is the range length for loop and 2 x (count - 1) for yoyo; with 10 frames in
            // yoyo, 40 steps become 18 + 4 = 22, keeping the loop short while landing on the same
            // frame.
            var cycle = yoyo ? 2L * (count - 1) : count;
            if (steps > cycle) { steps = cycle + (steps % cycle); }
        }
        var state = (frame, direction, true);
        // The third element turns false when playback reaches the end without wrapping, which
        // stops the loop and then playback.
        for (var i = 0L; i < steps && state.Item3; i++)
        {
            state = CinePlayback.Advance(state.frame, firstFrame, lastFrame, state.direction, loop, yoyo);
        }
        direction = state.direction;
        if (!state.Item3) { StopPlayback(); }
        // Only the final frame of the step run is decoded.
        await ShowFrameAsync(state.frame);
    }

    private async void Frame_Click(object sender, RoutedEventArgs e)
    {
        StopPlayback();
        // Any Tag other than the three names steps forward; ShowFrameAsync clamps the result into
        // the range.
        var target = ((sender as FrameworkElement)?.Tag as string) switch
        {
            "First" => firstFrame,
            "Last" => lastFrame,
            "Previous" => this.frame - 1,
            _ => this.frame + 1,
        };
        await ShowFrameAsync(target);
    }

    private async void FrameSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (updating || !IsLoaded) { return; }
        StopPlayback();
        // Converts the one-based slider value to a frame index.
        await ShowFrameAsync((int)e.NewValue - 1);
    }

    private void Speed_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (cineTimer is null) { return; }
        // During playback the clock restarts so frames owed are not computed with the new speed
        // over time played at the old speed.
        if (cineTimer.IsEnabled)
        {
            cineSteps = 0;
            cineClock.Restart();
        }
        cineTimer.Interval = TimeSpan.FromSeconds(1.0 / Math.Max(1, e.NewValue));
    }

    private void ScheduleCineTick()
    {
        // Time to the next frame boundary; at 25 fps with 32 steps done and 1.30 s elapsed, the
        // next tick is in 20 ms, never less than 1 ms.
        var remaining = (cineSteps + 1) / SpeedSlider.Value - cineClock.Elapsed.TotalSeconds;
        cineTimer.Interval = TimeSpan.FromSeconds(Math.Max(0.001, remaining));
    }

    /// <summary>
    /// Parses the one-based range boxes; unreadable text falls back to the full range, and the end
    /// is kept at or after the start.
    /// </summary>
    private void ReadRange()
    {
        var count = metadata?.FrameCount ?? 1;
        // With 30 frames, a start of "40" and end of "5" both become index 29, and the boxes are
        // rewritten as "30" and "30".
        firstFrame = Math.Clamp(int.TryParse(RangeStart.Text, out var start) ? start - 1 : 0, 0, count - 1);
        lastFrame = Math.Clamp(int.TryParse(RangeEnd.Text, out var end) ? end - 1 : count - 1, firstFrame, count - 1);
        RangeStart.Text = (firstFrame + 1).ToString();
        RangeEnd.Text = (lastFrame + 1).ToString();
    }

    private async void Range_Changed(object sender, RoutedEventArgs e)
    {
        StopPlayback();
        ReadRange();
        // Moves the current frame into the new range if it fell outside.
        await ShowFrameAsync(Math.Clamp(frame, firstFrame, lastFrame));
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into a text box, such as the range boxes, are left to that box.
        if (Keyboard.FocusedElement is TextBox) { return; }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            switch (e.Key)
            {
                case Key.O: Open_Click(this, e); break;
                case Key.S: Save_Click(this, e); break;
                case Key.T: Tags_Click(this, e); break;
                // This case must stay before the plain C case, or Ctrl+Shift+C would copy the
                // image instead of the screen.
                case Key.C when Keyboard.Modifiers.HasFlag(ModifierKeys.Shift):
                    CopyScreen_Click(this, e); break;
                case Key.C: CopyImage_Click(this, e); break;
                default: return;
            }
            e.Handled = true;
            return;
        }
        if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down)
        {
            if (folderFiles.Length == 0 || loading is not null) { return; }
            // Right and Down move to the next file, Left and Up to the previous; the ends do not
            // wrap.
            var target = fileIndex + (e.Key is Key.Right or Key.Down ? 1 : -1);
            if (target >= 0 && target < folderFiles.Length) { OpenPath(folderFiles[target]); }
        }
        else if (e.Key == Key.Space && metadata?.FrameCount > 1)
        {
            Play_Click(this, e);
        }
        else { return; }
        e.Handled = true;
    }

    private void Files_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Files_Drop(object sender, DragEventArgs e)
    {
        // Only the first dropped file opens; OpenAsync rejects any that is not .dcm.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0) { OpenPath(paths[0]); }
    }
}
