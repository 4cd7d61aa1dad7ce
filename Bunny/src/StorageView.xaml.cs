/*
 * A WPF control that shows DICOM images in a grid of slots and plays the frames of the selected
 * slot as a cine loop, with a start/end range and loop or bounce modes. Opening a file fills the
 * first empty slot or replaces the longest-held one, and the mouse wheel pages through the files
 * opened so far from the same study. The display, ImageViewport and EmptyHint properties point at
 * the selected slot, so frame loading and playback always act on that slot. The imageGate
 * semaphore lets only one file, layout or page operation run at a time. The opening and
 * loadVersion fields let async loads drop results that became stale while they awaited.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PrineNia.Controls;
using PrineNia.Imaging;
using PrineNia.KDicom;

namespace Bunny;

public partial class StorageView : UserControl, IDisposable
{
    /// <summary>
    /// Frame steps already applied since cineClock last restarted; Cine_Tick advances by the gap
    /// between this and the time-based target, so late timer ticks catch up instead of slowing
    /// playback.
    /// </summary>
    private long cineSteps;
    private DicomMetadata? metadata;
    private string? currentPath;
    private int frame;
    private int firstFrame;
    private int lastFrame;
    /// <summary>
    /// Bumped whenever the selection, page or study changes; ShowFrameAsync compares its captured
    /// copy after loading and discards the frame on mismatch.
    /// </summary>
    private int loadVersion;
    /// <summary>
    /// The latest frame requested while a load was running; only the newest request is kept, and it
    /// is shown once that load finishes.
    /// </summary>
    private int? pendingFrame;
    /// <summary>
    /// Set while code moves FrameSlider itself, so FrameSlider_Changed ignores those changes and
    /// doesn't start a second load.
    /// </summary>
    private bool updating;
    private bool frameBusy;
    private bool opening;
    /// <summary>
    /// Fractional frame position summed over drag deltas, so slow mouse moves smaller than one
    /// frame still add up before rounding.
    /// </summary>
    private double rangeDragPosition;
    private ImageSlot selected;
    /// <summary>
    /// Increasing counter stamped on a slot when it gets an image; the slot with the lowest stamp
    /// is the one ShowFileAsync reuses when no slot is empty.
    /// </summary>
    private long imageOrder;
    private bool disposed;
    private bool imageMaximized;
    private GridLength savedImageWidth;
    private GridLength savedTagsWidth;
    private string? currentStudyUid;

    private void InitializePlayback()
    {
        cineTimer.Tick += Cine_Tick;
        // Hiding the control stops playback, so the timer doesn't keep loading frames that nobody
        // sees.
        IsVisibleChanged += (_, _) => { if (!IsVisible) StopPlayback(); };
        Unloaded += (_, _) => StopPlayback();
    }

    /// <summary>
    /// Resets playback to the full frame range of the selected slot's file. For FrameCount 10,
    /// lastFrame is 9 and the 1-based slider runs to 10. With no metadata, the range is just frame
    /// 0 and the cine bar is hidden.
    /// </summary>
    private void ConfigurePlayback(string? path)
    {
        currentPath = path;
        metadata = display?.Metadata;
        frame = firstFrame = 0;
        lastFrame = Math.Max(0, (metadata?.FrameCount ?? 1) - 1);
        // The slider is moved while updating is true, so these assignments don't trigger frame
        // loads.
        updating = true;
        FrameSlider.Maximum = lastFrame + 1;
        FrameSlider.Value = 1;
        // Uses the file's frame rate, or 20 when none is given, held within the speed slider's
        // 1–120 range.
        SpeedSlider.Value = Math.Clamp(metadata?.FramesPerSecond ?? 20d, 1d, 120d);
        updating = false;
        CineBar.Visibility = lastFrame > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateFramePosition();
    }

    private void StopPlayback()
    {
        cineTimer.Stop();
        cineClock.Reset();
        cineSteps = 0;
        // The timer and clock are reset before this guard, so playback stops even when the button
        // is null.
        if (PlayButton is null) return;
        PlayButton.Tag = false;
        PlayButton.ToolTip = "Play";
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        if (cineTimer.IsEnabled)
        {
            StopPlayback();
            return;
        }

        // Playback needs at least two frames and won't start while a file or page is loading.
        if (metadata is null || metadata.FrameCount <= 1 || opening || disposed)
            return;

        direction = 1;
        // Interval is one frame period; at speed 25 that is 40 ms. The actual frame count comes
        // from cineClock, not from the number of ticks.
        cineTimer.Interval = TimeSpan.FromSeconds(1d / SpeedSlider.Value);
        cineSteps = 0;
        cineClock.Restart();
        cineTimer.Start();
        PlayButton.Tag = true;
        PlayButton.ToolTip = "Pause";
    }

    private async void Cine_Tick(object? sender, EventArgs e)
    {
        // Returning while a frame is still loading leaves cineSteps untouched, so the skipped
        // steps are applied on a later tick.
        if (frameBusy || !cineTimer.IsEnabled) return;
        // Target step count from wall time. At speed 20 after 1.23 s the target is 24; if
        // cineSteps is 22, the code advances two frames.
        var target = (long)Math.Floor(cineClock.Elapsed.TotalSeconds * SpeedSlider.Value);
        var elapsedSteps = target - cineSteps;
        if (elapsedSteps <= 0) return;
        cineSteps = target;
        var loop = LoopCheck.IsChecked == true;
        var yoyo = YoyoCheck.IsChecked == true;
        var frames = lastFrame - firstFrame + 1;
        // Steps for one full period: a bounce over 5 frames takes 2×4 = 8 steps to come back to
        // the start, and a loop takes 5.
        var cycle = yoyo ? Math.Max(1L, 2L * (frames - 1)) : Math.Max(1, frames);
        // Caps a long stall to one period plus the remainder, which lands on the same position.
        // With 103 steps and a period of 8 this becomes 8 + 7 = 15.
        elapsedSteps = Math.Min(elapsedSteps, cycle + elapsedSteps % cycle);
        var state = (frame, direction, true);
        for (long i = 0; i < elapsedSteps && state.Item3; i++)
            state = CinePlayback.Advance(state.frame, firstFrame, lastFrame, state.direction, loop, yoyo);
        direction = state.direction;
        // A false third value from CinePlayback.Advance ends the stepping loop, and playback stops
        // on the frame reached.
        if (!state.Item3) StopPlayback();
        await ShowFrameAsync(state.frame);
    }

    /// <summary>
    /// Loads one frame of the selected file off the UI thread and swaps it into the selected slot.
    /// Requests made while a load is running are queued in pendingFrame rather than run in
    /// parallel.
    /// </summary>
    private async Task ShowFrameAsync(int number)
    {
        if (disposed || opening || currentPath is null || metadata is null) return;
        number = Math.Clamp(number, firstFrame, lastFrame);
        if (frameBusy)
        {
            pendingFrame = number;
            return;
        }
        // No load is needed for the frame already shown; the slider and label are only refreshed.
        if (number == frame)
        {
            UpdateFramePosition();
            return;
        }
        frameBusy = true;
        // Fields are copied before the await, so the load uses the file, image and metadata that
        // were current when it was requested.
        var version = loadVersion;
        var path = currentPath;
        var source = display;
        var frameMetadata = metadata;
        // The new frame keeps the current window center and width, so contrast doesn't reset on
        // each frame.
        var window = new WindowLevel { Center = source?.Center, Width = source?.Width };
        DicomDisplayImage? next = null;
        try
        {
            next = await DicomWorkQueue.RunAsync(() => DicomImageLoader.OpenImage(path, number, window, frameMetadata));
            // Drops the loaded frame if the control was disposed, a file is opening, the selection
            // changed, or the image was replaced during the await; the finally block disposes it.
            if (disposed || opening || loadVersion != version || display != source)
                return;
            if (source is not null)
            {
                // Rotation, flip, zoom and pan carry over, so stepping frames doesn't jump the
                // view.
                next.TransformState.CopyOrientationFrom(source.TransformState);
                next.TransformState.Zoom = source.TransformState.Zoom;
                next.TransformState.X = source.TransformState.X;
                next.TransformState.Y = source.TransformState.Y;
            }
            ImageViewport.SetImage(next);
            display = next;
            // Ownership passes to the slot, so the finally block must not dispose it.
            next = null;
            source?.Dispose();
            frame = number;
            UpdateFramePosition();
        }
        catch (Exception exception)
        {
            NLog.LogManager.GetCurrentClassLogger().Error(exception, "Could not display DICOM frame {0}.", number + 1);
            // The error is shown only if this load is still current, so a failure from a stale
            // load doesn't overwrite a newer frame.
            if (!disposed && version == loadVersion)
            {
                StopPlayback();
                FrameText.Text = "Frame error";
            }
        }
        finally
        {
            next?.Dispose();
            frameBusy = false;
            // Runs the queued request only after frameBusy is cleared; otherwise the recursive
            // call would queue itself again.
            if (pendingFrame is { } queued && !disposed && !opening)
            {
                pendingFrame = null;
                await ShowFrameAsync(queued);
            }
        }
    }

    private void UpdateFramePosition()
    {
        updating = true;
        // The slider is 1-based and frame is 0-based.
        FrameSlider.Value = frame + 1;
        FrameText.Text = $"{frame + 1} / {metadata?.FrameCount ?? 1}";
        updating = false;
        PositionRangeHandles();
    }

    private async void Frame_Click(object sender, RoutedEventArgs e)
    {
        StopPlayback();
        // Any tag other than First, Last or Previous steps forward; a target past either end is
        // clamped by ShowFrameAsync.
        await ShowFrameAsync(((sender as FrameworkElement)?.Tag as string) switch
        {
            "First" => firstFrame,
            "Last" => lastFrame,
            "Previous" => frame - 1,
            _ => frame + 1
        });
    }

    private async void FrameSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (updating || !IsLoaded) return;
        StopPlayback();
        // Converts the 1-based slider value back to a frame index.
        await ShowFrameAsync((int)e.NewValue - 1);
    }

    private void Speed_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Restarting the clock while playing applies the new rate from now on. Otherwise the whole
        // elapsed time would be recounted at the new speed and playback would jump.
        if (cineTimer.IsEnabled)
        {
            cineSteps = 0;
            cineClock.Restart();
        }
        cineTimer.Interval = TimeSpan.FromSeconds(1d / Math.Max(1d, e.NewValue));
    }

    /// <summary>
    /// Loop and bounce can't both be on; checking one unchecks the other.
    /// </summary>
    private void Loop_Click(object sender, RoutedEventArgs e) { if (LoopCheck.IsChecked == true) YoyoCheck.IsChecked = false; }
    private void Yoyo_Click(object sender, RoutedEventArgs e) { if (YoyoCheck.IsChecked == true) LoopCheck.IsChecked = false; }
    private void Timeline_SizeChanged(object sender, SizeChangedEventArgs e) => PositionRangeHandles();

    /// <summary>
    /// Maps frame indices to pixel offsets across the timeline. With a 216 px canvas, usable width
    /// is 200; with 11 frames, bound is 10, so start frame 3 sits at 4 + 200·3/10 = 64 px.
    /// </summary>
    private void PositionRangeHandles()
    {
        if (RangeCanvas is null || StartHandle is null) return;
        var usable = Math.Max(1, RangeCanvas.ActualWidth - 16);
        // Bound is at least 1, so a single-frame file doesn't divide by zero.
        var bound = Math.Max(1, (metadata?.FrameCount ?? 1) - 1);
        Canvas.SetLeft(StartHandle, 4 + usable * firstFrame / bound);
        Canvas.SetLeft(EndHandle, 4 + usable * lastFrame / bound);
        StartHandle.ToolTip = $"Start frame: {firstFrame + 1}";
        EndHandle.ToolTip = $"End frame: {lastFrame + 1}";
    }

    private void Range_DragStarted(object sender, DragStartedEventArgs e)
    {
        StopPlayback();
        rangeDragPosition = sender == StartHandle ? firstFrame : lastFrame;
    }

    private async void Range_DragDelta(object sender, DragDeltaEventArgs e)
    {
        var bound = Math.Max(1, (metadata?.FrameCount ?? 1) - 1);
        // Converts the pixel change to frames with the same scale PositionRangeHandles uses.
        rangeDragPosition += e.HorizontalChange * bound / Math.Max(1d, RangeCanvas.ActualWidth - 16);
        // The start is held between 0 and the end, and the end between the start and the last
        // frame, so the handles can't cross.
        if (sender == StartHandle) firstFrame = Math.Clamp((int)Math.Round(rangeDragPosition), 0, lastFrame);
        else lastFrame = Math.Clamp((int)Math.Round(rangeDragPosition), firstFrame, bound);
        PositionRangeHandles();
        // Pulls the shown frame inside the new range if the range moved past it.
        await ShowFrameAsync(Math.Clamp(frame, firstFrame, lastFrame));
    }

    private sealed record LayoutChoice(int Rows, int Columns)
    {
        public string Label => $"{Rows} × {Columns}";
    }

    /// <summary>
    /// One cell of the image grid. Frame holds the frame to return to when the slot is selected
    /// again, and Order holds the stamp from imageOrder.
    /// </summary>
    private sealed class ImageSlot
    {
        public required Border Root;
        public required ImageView View;
        public required TextBlock Hint;
        public DicomDisplayImage? Image;
        public string? Path;
        public int Frame;
        public string Tags = "";
        public long Order;
    }

    /// <summary>
    /// Background priority lets input and layout run ahead of cine ticks on the dispatcher.
    /// </summary>
    private readonly DispatcherTimer cineTimer = new(DispatcherPriority.Background);
    private readonly Stopwatch cineClock = new();
    private int direction = 1;
    private readonly List<ImageSlot> slots = [];
    private int savedRows = 1;
    private int savedColumns = 1;
    /// <summary>
    /// One permit, shared by ShowFileAsync, SetImageLayoutAsync and NavigateImageAsync, so slot
    /// contents change under only one of them at a time.
    /// </summary>
    private readonly SemaphoreSlim imageGate = new(1, 1);
    /// <summary>
    /// Files opened in the current study, oldest first, capped at 36 by ShowFileAsync; pages of the
    /// grid are cut from this list.
    /// </summary>
    private readonly List<string> recentPaths = [];

    public StorageView()
    {
        InitializeComponent();
        InitializePlayback();
        InitializeLayout();
    }

    private void InitializeLayout()
    {
        // 36 choices, rows 1–6 by columns 1–6, in row-major order.
        LayoutChoices.ItemsSource = Enumerable.Range(1, 6).SelectMany(r => Enumerable.Range(1, 6).Select(c => new LayoutChoice(r, c))).ToArray();
        SetImageLayout(1, 1);
    }

    private void SetImageLayout(int rows, int columns)
    {
        // The first slots keep their images and paths; slots past the new count are dropped with
        // their images, and missing ones are built from ImageSlotTemplate.
        foreach (var slot in slots.Skip(rows * columns).ToArray())
        {
            slot.View.SetImage(null);
            slot.Image?.Dispose();
            ImageSlots.Children.Remove(slot.Root);
            slots.Remove(slot);
        }
        while (slots.Count < rows * columns)
        {
            var root = (Border)((DataTemplate)Resources["ImageSlotTemplate"]).LoadContent();
            var grid = (Grid)root.Child;
            var slot = new ImageSlot { Root = root, View = grid.Children.OfType<ImageView>().Single(), Hint = grid.Children.OfType<TextBlock>().Single() };
            root.Tag = slot;
            slots.Add(slot);
            ImageSlots.Children.Add(root);
        }
        // Saved even while maximized, so RestoreSplitView brings back the newest layout.
        savedRows = rows;
        savedColumns = columns;
        if (!imageMaximized)
        {
            ImageSlots.Rows = rows;
            ImageSlots.Columns = columns;
        }
        LayoutLabel.Text = $"{rows} × {columns}";
        // If the selected slot was dropped, selection falls back to the first slot.
        if (!slots.Contains(selected)) SelectSlot(slots[0]);
        UpdateMaximizedSlots();
        UpdateSelectionBorders();
    }

    /// <summary>
    /// After a layout change, the grid is refilled with the page that holds the file in the first
    /// slot, aligned to the new slot count. With that file at history index 7 and a 2×2 grid, the
    /// page starts at 7/4·4 = 4.
    /// </summary>
    private async Task SetImageLayoutAsync(int rows, int columns)
    {
        await imageGate.WaitAsync();
        try
        {
            if (disposed) return;
            SetImageLayout(rows, columns);
            if (recentPaths.Count > 0)
            {
                var recent = Math.Max(0, recentPaths.IndexOf(slots[0].Path ?? ""));
                await ShowPageAsync(recent / slots.Count * slots.Count);
            }
        }
        finally { imageGate.Release(); }
    }

    private void SelectSlot(ImageSlot slot)
    {
        // Reselecting the current slot only refreshes borders, without resetting its frame or
        // playback.
        if (selected == slot)
        {
            UpdateSelectionBorders();
            return;
        }
        StopPlayback();
        pendingFrame = null;
        // Invalidates any frame load still running for the old slot.
        loadVersion++;
        if (selected is not null)
        {
            // The old slot remembers its frame, so selecting it again returns to that frame.
            selected.Frame = frame;
            selected.Root.BorderBrush = new SolidColorBrush(Color.FromRgb(51, 51, 51));
        }
        selected = slot;
        UpdateMaximizedSlots();
        UpdateSelectionBorders();
        Tags.Text = slot.Tags;
        // ConfigurePlayback sets frame to 0, so the slot's remembered frame is restored after it.
        ConfigurePlayback(slot.Path ?? "");
        frame = slot.Frame;
        UpdateFramePosition();
    }

    private void UpdateSelectionBorders()
    {
        foreach (var item in slots)
            item.Root.BorderBrush = item == selected && item.Image is not null ? Brushes.SteelBlue : Brushes.Transparent;
    }

    private void Slot_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (opening || sender is not Border { Tag: ImageSlot slot }) return;
        SelectSlot(slot);
    }

    private async void Slot_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Marked handled first, so the wheel never scrolls a parent even when no navigation
        // happens.
        e.Handled = true;
        if (sender is not Border { Tag: ImageSlot slot } || e.Delta == 0) return;
        try { await NavigateImageAsync(selected, e.Delta > 0 ? -1 : 1); }
        catch (Exception exception)
        {
            NLog.LogManager.GetCurrentClassLogger().Warn(exception, "Could not navigate DICOM images.");
        }
    }

    private async Task NavigateImageAsync(ImageSlot slot, int step)
    {
        // A zero timeout skips the step when another operation holds the gate, so fast wheel spins
        // don't pile up page loads.
        if (!await imageGate.WaitAsync(0)) return;
        try
        {
            if (disposed || recentPaths.Count == 0) return;
            var firstRecent = Math.Max(0, recentPaths.IndexOf(slots[0].Path ?? ""));
            var slotCount = slots.Count;
            // Pages are aligned to the slot count. With 10 files and 4 slots, pages start at 0, 4
            // and 8; a step from page 4 goes to 8 or 0, and a step past either end returns without
            // loading.
            var firstPage = firstRecent / slotCount * slotCount;
            var maximumStart = (recentPaths.Count - 1) / slotCount * slotCount;
            var start = Math.Clamp(firstPage + Math.Sign(step) * slotCount, 0, maximumStart);
            if (start == firstPage) return;
            await ShowPageAsync(start);
        }
        finally { imageGate.Release(); }
    }

    /// <summary>
    /// Fills every slot with the files from history index start onward; slots past the end of
    /// history are left empty with their hint shown. Both callers hold imageGate.
    /// </summary>
    private async Task ShowPageAsync(int start)
    {
        var loaded = new List<(string Path, string Tags, DicomDisplayImage Image)>();
        StopPlayback();
        pendingFrame = null;
        loadVersion++;
        opening = true;
        LayoutButton.IsEnabled = false;
        ImageSlots.IsHitTestVisible = false;
        try
        {
            // Every file is read before any slot changes, so a failure partway through leaves the
            // grid as it was; the finally block disposes what was already loaded.
            foreach (var candidate in recentPaths.Skip(start).Take(slots.Count))
            {
                var path = candidate;
                var tags = await DicomWorkQueue.RunAsync(() => DicomTagText.Read(path));
                if (disposed) return;
                var image = await DicomWorkQueue.RunAsync(() => DicomImageLoader.OpenImage(path, 0, new WindowLevel()));
                loaded.Add((path, tags, image));
                if (disposed) return;
            }
            for (var i = 0; i < slots.Count; i++)
            {
                var slot = slots[i];
                var previous = slot.Image;
                // The default tuple has a null image, path and tags, which empties the slot.
                var next = i < loaded.Count ? loaded[i] : default;
                slot.View.SetImage(next.Image);
                slot.View.Tag = next.Image?.Metadata?.Modality;
                slot.Image = next.Image;
                slot.Path = next.Path;
                slot.Tags = next.Tags ?? "";
                slot.Frame = 0;
                slot.Order = ++imageOrder;
                slot.Hint.Visibility = next.Image is null ? Visibility.Visible : Visibility.Collapsed;
                previous?.Dispose();
            }
            // Cleared once the images belong to slots, so the finally block doesn't dispose them.
            loaded.Clear();
            frame = 0;
            // If slots[0] is already selected, SelectSlot only redraws borders, so the tags and
            // playback are set explicitly after it.
            SelectSlot(slots[0]);
            Tags.Text = selected.Tags;
            ConfigurePlayback(selected.Path ?? "");
        }
        finally
        {
            foreach (var item in loaded) item.Image.Dispose();
            opening = false;
            LayoutButton.IsEnabled = true;
            ImageSlots.IsHitTestVisible = true;
        }
    }

    private void LayoutButton_Click(object sender, RoutedEventArgs e) => LayoutPopup.IsOpen = !LayoutPopup.IsOpen;

    private async void LayoutChoice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: LayoutChoice choice }) return;
        LayoutPopup.IsOpen = false;
        try { await SetImageLayoutAsync(choice.Rows, choice.Columns); }
        catch (Exception exception)
        {
            NLog.LogManager.GetCurrentClassLogger().Warn(exception, "Could not change DICOM image layout.");
        }
    }

    private void LayoutChoice_Enter(object sender, MouseEventArgs e)
    {
        if (sender is not Button { Tag: LayoutChoice choice }) return;
        HighlightChoices(LayoutChoices, choice);
    }

    /// <summary>
    /// Walks the visual tree recursively. Buttons whose choice fits within the hovered one are
    /// highlighted, so hovering 2×3 lights a 2-by-3 block of six cells.
    /// </summary>
    private static void HighlightChoices(DependencyObject parent, LayoutChoice choice)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is Button button && button.Tag is LayoutChoice item)
                button.Background = item.Rows <= choice.Rows && item.Columns <= choice.Columns
                    ? Brushes.SteelBlue
                    : new SolidColorBrush(Color.FromRgb(37, 37, 37));
            else HighlightChoices(child, choice);
        }
    }

    /// <summary>
    /// Loads one file into the given slot. The slot is selected first, so playback and display
    /// refer to it. If reading the tags or the image throws, the slot keeps its old content and the
    /// exception reaches the caller.
    /// </summary>
    private async Task ShowFileCoreAsync(string path, ImageSlot slot)
    {
        SelectSlot(slot);
        var previous = selected;
        StopPlayback();
        pendingFrame = null;
        loadVersion++;
        opening = true;
        LayoutButton.IsEnabled = false;
        ImageSlots.IsHitTestVisible = false;
        DicomDisplayImage? image = null;
        try
        {
            var currentPath = path;
            var tags = await DicomWorkQueue.RunAsync(() => DicomTagText.Read(currentPath));
            if (disposed) return;
            image = await DicomWorkQueue.RunAsync(() => DicomImageLoader.OpenImage(currentPath, 0, new WindowLevel()));
            if (disposed) return;
            var oldImage = previous.Image;
            previous.View.SetImage(image);
            previous.View.Tag = image.Metadata?.Modality;
            previous.Image = image;
            // The slot now owns the image, so the finally block must not dispose it.
            image = null;
            UpdateSelectionBorders();
            previous.Path = currentPath;
            previous.Frame = 0;
            previous.Order = ++imageOrder;
            Tags.Text = previous.Tags = tags;
            previous.Hint.Visibility = Visibility.Collapsed;
            // The old image is disposed only after the view shows the new one.
            oldImage?.Dispose();
            ConfigurePlayback(currentPath);
        }
        finally
        {
            image?.Dispose();
            opening = false;
            LayoutButton.IsEnabled = true;
            ImageSlots.IsHitTestVisible = true;
        }
    }

    private DicomDisplayImage? display { get => selected.Image; set => selected.Image = value; }
    private ImageView ImageViewport => selected.View;
    private TextBlock EmptyHint => selected.Hint;

    /// <summary>
    /// Adds a file to the view. A different study, or a file with no study UID, clears every slot
    /// and the history first. The path moves to the end of the history, and the file goes into the
    /// first empty slot or the slot with the lowest Order.
    /// </summary>
    public async Task ShowFileAsync(string path)
    {
        await imageGate.WaitAsync();
        try
        {
            if (disposed) return;
            var studyUid = await DicomWorkQueue.RunAsync(() =>
            {
                using var file = KDicomFile.OpenMapped(path);
                // Trailing spaces and NUL characters are trimmed, so padded values of the same UID
                // compare equal.
                return file.Dataset.GetSingleValueOrDefault(KDicomTag.StudyInstanceUID, "")?.Trim(' ', '\0') ?? "";
            });
            if (disposed) return;
            if (string.IsNullOrEmpty(studyUid) || !string.Equals(currentStudyUid, studyUid, StringComparison.Ordinal))
                ResetStudy();
            currentStudyUid = studyUid;
            // Removing before adding moves a reopened file to the newest position instead of
            // listing it twice.
            recentPaths.Remove(path);
            recentPaths.Add(path);
            if (recentPaths.Count > 36) recentPaths.RemoveAt(0);
            var currentPath = path;
            var slot = slots.FirstOrDefault(s => s.Path is null) ?? slots.MinBy(s => s.Order)!;
            try { await ShowFileCoreAsync(currentPath, slot); }
            catch
            {
                // A file that failed to load is taken out of the history before the exception goes
                // on to the caller.
                recentPaths.Remove(currentPath);
                throw;
            }
        }
        finally { imageGate.Release(); }
    }

    /// <summary>
    /// Empties every slot and the history and resets playback state. The fields are reset here
    /// because SelectSlot does nothing beyond redrawing borders when slots[0] is already selected.
    /// </summary>
    private void ResetStudy()
    {
        StopPlayback();
        pendingFrame = null;
        loadVersion++;
        recentPaths.Clear();
        imageOrder = 0;
        foreach (var slot in slots)
        {
            slot.View.SetImage(null);
            slot.View.Tag = null;
            slot.Image?.Dispose();
            slot.Image = null;
            slot.Path = null;
            slot.Tags = "";
            slot.Frame = 0;
            slot.Order = 0;
            slot.Hint.Text = "";
            slot.Hint.Visibility = Visibility.Visible;
        }
        frame = firstFrame = lastFrame = 0;
        metadata = null;
        currentPath = null;
        Tags.Text = "";
        CineBar.Visibility = Visibility.Collapsed;
        SelectSlot(slots[0]);
        UpdateFramePosition();
    }

    private void ImagePane_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click toggles between the single maximized image and the split view with
        // tags.
        if (e.ClickCount != 2) return;
        imageMaximized = !imageMaximized;
        if (imageMaximized)
        {
            // The grid size and column widths are saved, so RestoreSplitView can put them back.
            savedRows = ImageSlots.Rows;
            savedColumns = ImageSlots.Columns;
            ImageSlots.Rows = ImageSlots.Columns = 1;
            UpdateMaximizedSlots();
            savedImageWidth = ImageColumn.Width;
            savedTagsWidth = TagsColumn.Width;
            TagsPanel.Visibility = Divider.Visibility = Visibility.Collapsed;
            TagsColumn.MinWidth = 0;
            TagsColumn.Width = DividerColumn.Width = new GridLength(0);
            ImageColumn.Width = new GridLength(1, GridUnitType.Star);
        }
        else RestoreSplitView();
        e.Handled = true;
    }

    /// <summary>
    /// Returns early unless the tags panel is collapsed, so saved widths are applied only after
    /// they have been saved.
    /// </summary>
    public void RestoreSplitView()
    {
        if (TagsPanel.Visibility != Visibility.Collapsed) return;
        imageMaximized = false;
        ImageSlots.Rows = savedRows;
        ImageSlots.Columns = savedColumns;
        foreach (var slot in slots) slot.Root.Visibility = Visibility.Visible;
        ImageColumn.Width = savedImageWidth;
        TagsColumn.Width = savedTagsWidth;
        TagsColumn.MinWidth = 200;
        DividerColumn.Width = new GridLength(6);
        TagsPanel.Visibility = Divider.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// While maximized, only the selected slot is visible; the grid is 1×1 then.
    /// </summary>
    private void UpdateMaximizedSlots()
    {
        if (!imageMaximized) return;
        foreach (var slot in slots) slot.Root.Visibility = slot == selected ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CopyTags_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(Tags.Text)) return;
        // The clipboard can be held by another process, and SetText then throws ExternalException.
        try { Clipboard.SetText(Tags.Text, TextDataFormat.UnicodeText); }
        catch (System.Runtime.InteropServices.ExternalException exception)
        {
            NLog.LogManager.GetCurrentClassLogger().Warn(exception, "Could not copy DICOM tags to clipboard.");
            MessageBox.Show(Window.GetWindow(this), "Could not access the clipboard. Please try again.", "Bunny", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    public void Dispose()
    {
        // Set first, so async loads that resume after their await see it and drop their results.
        disposed = true;
        StopPlayback();
        pendingFrame = null;
        loadVersion++;
        foreach (var slot in slots)
        {
            slot.View.SetImage(null);
            slot.Image?.Dispose();
            slot.Image = null;
        }
    }
}
