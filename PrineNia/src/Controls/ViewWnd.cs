/*
 * Hosts a grid of image cells that pages through the frames of opened DICOM images, loading
 * metadata in batches, rendering the current page through a shared work queue and caching rendered
 * displays per frame. Wheel, scroll bar, drag, cine playback and incoming synchronisation all set
 * page, update the scroll bar under the updatingScroll guard, then call RenderPageAsync. Async
 * work captures generation and a LatestRenderRequest ticket and drops its result once CloseImages
 * or a newer request has moved on. Window, transform and annotation edits are applied by scope to
 * frames and, for images not loaded yet, to pendingOrientations.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using PrineNia.ApplicationServices;
using PrineNia.Imaging;
using PrineNia.Settings;
using ImageSizingMode = PrineNia.Imaging.ImageSizingMode;

namespace PrineNia.Controls;

public partial class ViewWnd : UserControl
{
    /// <summary>
    /// Icon images shared by every instance, keyed by symbol; each is frozen once drawn so the same
    /// source can back many buttons.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> cineIcons = [];

    /// <summary>
    /// Attached and inherited, so a value set on an ancestor reaches each ViewWnd; any change
    /// recomputes the scroll bar range and steps.
    /// </summary>
    public static readonly DependencyProperty PageModeProperty = DependencyProperty.RegisterAttached("PageMode",
        typeof(bool), typeof(ViewWnd), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
            (d, _) => (d as ViewWnd)?.UpdateStackScroll()));

    public static readonly DependencyProperty StackModeProperty = DependencyProperty.RegisterAttached("StackMode",
        typeof(bool), typeof(ViewWnd), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
            (d, _) => (d as ViewWnd)?.UpdateStackScroll()));

    /// <summary>
    /// Drives playback; its interval comes from the speed slider and each tick advances one frame.
    /// </summary>
    private readonly DispatcherTimer cineTimer = new();
    private readonly TextBlock cinePosition = new()
    {
        Foreground = Brushes.White,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new(0, 0, 8, 0)
    };
    private readonly TextBlock cineSpeedText = new()
    {
        Foreground = Brushes.White,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new(0, 0, 8, 0)
    };
    /// <summary>
    /// Position slider in 1-based frame numbers; its maximum follows the visible frame count.
    /// </summary>
    private readonly Slider cinePositionSlider = new()
    {
        Minimum = 1,
        IsSnapToTickEnabled = true,
        TickFrequency = 1,
        VerticalAlignment = VerticalAlignment.Center,
        MinWidth = 275,
        Margin = new(8, 0, 12, 0)
    };
    /// <summary>
    /// Playback speed in frames per second, from 1 to 180.
    /// </summary>
    private readonly Slider cineSpeed = new()
    {
        Minimum = 1,
        Maximum = 180,
        Width = 92,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new(4, 0, 8, 0)
    };
    private readonly Canvas cineRangeCanvas = new()
    {
        Background = Brushes.Transparent
    };
    private readonly Thumb cineStartHandle = CreateRangeHandle(Localization.Text("Wpf.CineRangeStart"));
    private readonly Thumb cineEndHandle = CreateRangeHandle(Localization.Text("Wpf.CineRangeEnd"));
    private readonly Button cinePlay = new();
    private readonly ToggleButton cineLoop = new();
    private readonly ToggleButton cineYoyo = new();
    /// <summary>
    /// cineStart and cineEnd bound the playback range as inclusive 1-based frame numbers while page
    /// is 0-based; cineCount is the frame count the range was last clamped to, 0 meaning not yet
    /// set up.
    /// </summary>
    private int cineStart;
    private int cineEnd;
    private int cineCount;
    /// <summary>
    /// 1 for forward, -1 for reverse playback.
    /// </summary>
    private int cineDirection;
    /// <summary>
    /// Set while the position slider is updated from code so its ValueChanged handler does not
    /// seek.
    /// </summary>
    private bool updatingCine;
    /// <summary>
    /// True while a tick's seek is in flight; later ticks are skipped until it finishes.
    /// </summary>
    private bool cineBusy;
    /// <summary>
    /// Fractional frame position accumulated while a range handle is dragged, so small pointer
    /// moves add up.
    /// </summary>
    private double rangeDragPosition;
    /// <summary>
    /// Null follows the frames, meaning cine is on when any visible frame has several frames; true
    /// or false is an explicit choice.
    /// </summary>
    private bool? manualCineMode;
    /// <summary>
    /// Grid layout saved when cine mode is switched on and restored when it is switched off.
    /// </summary>
    private (int Rows, int Columns)? beforeCineLayout;

    /// <summary>
    /// Tickets for expanded-image reads; a newer request makes older reads drop their result.
    /// </summary>
    private readonly LatestRenderRequest expandedRequests = new();
    /// <summary>
    /// Page at which synchronised scrolling was last anchored; scrollOffset accumulates movement
    /// since then.
    /// </summary>
    private int syncStart;
    private int scrollOffset;
    private readonly LatestRenderRequest syncSearchRequests = new();
    private bool splitRight;
    private bool splitBottom;
    private bool readingMetadata;
    private IReadOnlyList<EnImage> openedImages = [];
    /// <summary>
    /// Opens multi-frame objects; replaced with a new instance by each CloseImages.
    /// </summary>
    private DicomImageLoader.MovieSource movieSource = new();
    private int completedFrameCount;
    private string loadingModality = "";
    /// <summary>
    /// All loaded frames in display order, hidden ones included; visibleFrames is the filtered copy
    /// that page and the cine range index into.
    /// </summary>
    private readonly List<Frame> frames = [];
    /// <summary>
    /// Transform state for images whose metadata has not loaded yet; orientation edits go here and
    /// are copied into each frame as it loads.
    /// </summary>
    private readonly Dictionary<EnImage, ImageTransformState> pendingOrientations = [];
    private Frame[] visibleFrames = [];
    private readonly LatestRenderRequest renderRequests = new();
    /// <summary>
    /// Rendered display per frame; reference comparison is needed because Frame is a record, and
    /// two frames with the same image, number and metadata would otherwise be the same key.
    /// </summary>
    private readonly Dictionary<Frame, CachedDisplay> displayCache = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Set by SuspendDisplays; page renders are then skipped unless cine is expanded.
    /// </summary>
    private bool displaySuspended;
    /// <summary>
    /// Linked to the caller's token in OpenAsync; null means nothing is open, which most navigation
    /// methods check first.
    /// </summary>
    private CancellationTokenSource? loading;
    /// <summary>
    /// Allows one render at a time and is shared by page renders and expanded reads, so
    /// displayCache is never changed by both at once.
    /// </summary>
    private readonly SemaphoreSlim rendering = new(1, 1);
    /// <summary>
    /// Incremented by CloseImages; async work compares its captured value to discard results
    /// belonging to an earlier set of images.
    /// </summary>
    private int generation;
    /// <summary>
    /// 0-based index in visibleFrames of the frame in the first cell.
    /// </summary>
    private int page;
    /// <summary>
    /// Number of cells, rows times imageColumns; rows are recovered as pageSize / imageColumns.
    /// </summary>
    private int pageSize;
    /// <summary>
    /// Images whose metadata failed to load.
    /// </summary>
    private int failures;
    private int imageColumns;
    private bool updatingScroll;
    private bool mammographyMode;
    private string mammographyPattern = "MLO_CC";
    /// <summary>
    /// Incremented on every layout change so renders and sync searches started under an older grid
    /// drop their results.
    /// </summary>
    private int layoutRevision;
    private bool showScrollBar;
    private bool allImagesSelected;
    /// <summary>
    /// When set, frames loaded later start hidden, matching a hide applied to everything already
    /// loaded.
    /// </summary>
    private bool hideIncomingFrames;

    /// <summary>
    /// InitializeComponent runs first because the cine bar and handlers attach to named elements
    /// such as CineHost.
    /// </summary>
    public ViewWnd()
    {
        InitializeComponent();
        InitializeCine();
        InitializeConfiguredScroll();
        MouseWheel += OnMouseWheel;
    }

    internal event Action? CineStateChanged;
    internal event Action? CineFramePresented;
    internal bool CineExpanded { get; set; }

    /// <summary>
    /// Cine commands work only when there are frames to play and the cine bar is shown.
    /// </summary>
    internal bool CanCine => cineCount > 0 && CineHost.Visibility == Visibility.Visible;
    internal bool CineLoopEnabled => cineLoop.IsChecked == true;
    internal bool CineYoyoEnabled => cineYoyo.IsChecked == true;
    internal bool CinePlaying => cineTimer.IsEnabled;
    /// <summary>
    /// Maps command ids to cine actions and raises CineStateChanged after each one, unknown ids
    /// included. Previous and Next seek to page and page + 2 because page is 0-based and seeks take
    /// 1-based numbers: on frame 5 (page 4) they go to frames 4 and 6.
    /// </summary>
    internal async Task ExecuteCineAsync(string command)
    {
        if (!CanCine) return;
        switch (command)
        {
            case "ID_CINE_FIRST": await SeekCine(cineStart); break;
            case "ID_CINE_LAST": await SeekCine(cineEnd); break;
            case "ID_CINE_PREVIOUS": await SeekCine(page); break;
            case "ID_CINE_NEXT": await SeekCine(page + 2); break;
            case "ID_CINE_PLAY": await StartCine(1); break;
            case "ID_CINE_REVERSE": await StartCine(-1); break;
            case "ID_CINE_STOP": StopCine(); break;
            case "ID_CINE_LOOP":
                cineLoop.IsChecked = !CineLoopEnabled;
                // Loop and yoyo exclude each other: turning one on turns the other off.
                if (CineLoopEnabled) cineYoyo.IsChecked = false;
                break;
            case "ID_CINE_YOYO":
                cineYoyo.IsChecked = !CineYoyoEnabled;
                if (CineYoyoEnabled) cineLoop.IsChecked = false;
                break;
        }
        CineStateChanged?.Invoke();
    }

    private async Task StartCine(int direction)
    {
        // A range of one frame has nothing to play.
        if (!CanCine || cineStart >= cineEnd) return;
        // Captured before the seek so a close or reopen during it cancels the start.
        var version = generation;
        StopCine();
        // Seek to the range start only for a fresh play request. Toggling Play/Stop stays at the current frame.
        if (page + 1 < cineStart || page + 1 > cineEnd || (direction > 0 ? page + 1 == cineEnd : page + 1 == cineStart))
        {
            // A play request from outside the range, or from its last frame going forward or its
            // first frame going back, first seeks to the start of the run: with range 3-10 and
            // frame 10 showing, forward play seeks to 3.
            await SeekCine(direction > 0 ? cineStart : cineEnd);
        }
        // The view may have been hidden, emptied or reopened while seeking; since && binds before
        // ||, play goes on if the view is visible or cine is expanded.
        if (generation != version || !CanCine || !IsVisible && !CineExpanded) return;
        cineDirection = direction;
        // The play button shows the pause icon while the timer runs.
        SetCineIcon(cinePlay, "Ⅱ");
        cineTimer.Start();
        CineStateChanged?.Invoke();
    }

    /// <summary>
    /// Builds a small draggable range marker whose template is a single bordered rectangle, with a
    /// horizontal resize cursor.
    /// </summary>
    private static Thumb CreateRangeHandle(string tooltip)
    {
        FrameworkElementFactory border = new(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.LightSteelBlue);
        border.SetValue(Border.BorderBrushProperty, Brushes.Black);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        return new()
        {
            Width = 9,
            Height = 10,
            Cursor = Cursors.SizeWE,
            ToolTip = tooltip,
            Template = new(typeof(Thumb)) { VisualTree = border }
        };
    }

    /// <summary>
    /// Builds the cine bar in code: position text, a slider track with the two range handles on an
    /// overlaid canvas, transport buttons, speed slider and speed text in five columns, inside a
    /// Viewbox that only shrinks. It also wires seeking, speed, ticks and range dragging, and stops
    /// playback when the view unloads or is hidden.
    /// </summary>
    private void InitializeCine()
    {
        Grid bar = new()
        {
            Height = 30,
            MinWidth = 644,
            Margin = new(4, 0, 4, 0),
            Background = new SolidColorBrush(Color.FromRgb(28, 34, 42))
        };
        void column(UIElement element, int column)
        {
            Grid.SetColumn(element, column);
            bar.Children.Add(element);
        }
        // Column widths: position text 96, the track takes the rest, buttons 292, speed slider
        // 100, speed text 58.
        foreach (GridLength width in new GridLength[] { new(96), new(1, GridUnitType.Star), new(292), new(100), new(58) })
            bar.ColumnDefinitions.Add(new() { Width = width });
        column(cinePosition, 0);
        Grid track = new();
        track.Children.Add(cinePositionSlider);
        track.Children.Add(cineRangeCanvas);
        cineRangeCanvas.Children.Add(cineStartHandle);
        cineRangeCanvas.Children.Add(cineEndHandle);
        // Handles sit 18 units from the top of the canvas that overlays the slider.
        Canvas.SetTop(cineStartHandle, 18);
        Canvas.SetTop(cineEndHandle, 18);
        // Handle positions depend on the track width, so they are recomputed whenever it resizes.
        track.SizeChanged += (_, _) => PositionRangeHandles();
        column(track, 1);
        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(20, 0, 20, 0)
        };
        // Gives each transport button the same look: a borderless template whose Surface border
        // shows the button's Background, a hover colour and, for toggle buttons, a checked colour.
        // Buttons are not focusable, so clicking them leaves keyboard focus where it was.
        void add(ButtonBase button, string symbol, string tooltip, RoutedEventHandler click)
        {
            SetCineIcon(button, symbol);
            button.ToolTip = tooltip;
            button.Width = 32;
            button.Margin = new(2, 0, 2, 0);
            button.Height = 30;
            button.FontFamily = new("Segoe UI Symbol");
            button.FontSize = button is ToggleButton ? 24 : 16;
            button.Foreground = Brushes.White;
            button.Background = Brushes.Transparent;
            button.BorderThickness = new(0);
            button.Padding = new(0);
            button.Focusable = false;
            FrameworkElementFactory surface = new(typeof(Border));
            surface.Name = "Surface";
            // Binding Background through the templated parent shows the button's own background
            // until a trigger replaces it.
            surface.SetBinding(Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background")
                {
                    RelativeSource = new(RelativeSourceMode.TemplatedParent)
                });
            FrameworkElementFactory content = new(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            surface.AppendChild(content);
            ControlTemplate template = new(button is ToggleButton ? typeof(ToggleButton) : typeof(Button))
            {
                VisualTree = surface
            };
            Trigger hovered = new() { Property = IsMouseOverProperty, Value = true };
            hovered.Setters.Add(new Setter(Border.BackgroundProperty,
                new SolidColorBrush(Color.FromRgb(62, 76, 91)), "Surface"));
            template.Triggers.Add(hovered);
            if (button is ToggleButton)
            {
                Trigger pressed = new()
                {
                    Property = ToggleButton.IsCheckedProperty,
                    Value = true
                };
                pressed.Setters.Add(new Setter(Border.BackgroundProperty,
                    new SolidColorBrush(Color.FromRgb(91, 115, 139)), "Surface"));
                template.Triggers.Add(pressed);
            }
            button.Template = template;
            button.Click += click;
            buttons.Children.Add(button);
        }
        add(new Button(), "|◀", Localization.Text("MenuTitle.CineFirst"), async (_, _) => await SeekCine(cineStart));
        add(new Button(), "◀◀", Localization.Text("MenuTitle.CinePrevious"), async (_, _) => await SeekCine(page));
        // The play button toggles: stop when the timer runs, otherwise start forward.
        add(cinePlay, "▶", Localization.Text("MenuTitle.CinePlay") + " / " + Localization.Text("MenuTitle.CineStop"),
            async (_, _) =>
            {
                if (cineTimer.IsEnabled) StopCine();
                else await StartCine(1);
            });
        add(new Button(), "▶▶", Localization.Text("MenuTitle.CineNext"), async (_, _) => await SeekCine(page + 2));
        add(new Button(), "▶|", Localization.Text("MenuTitle.CineLast"), async (_, _) => await SeekCine(cineEnd));
        add(cineLoop, "↻", Localization.Text("MenuTitle.CineLoop"), (_, _) =>
        {
            if (cineLoop.IsChecked == true) cineYoyo.IsChecked = false;
            CineStateChanged?.Invoke();
        });
        add(cineYoyo, "↔", Localization.Text("MenuTitle.CineYoyo"), (_, _) =>
        {
            if (cineYoyo.IsChecked == true) cineLoop.IsChecked = false;
            CineStateChanged?.Invoke();
        });
        column(buttons, 2);
        column(cineSpeed, 3);
        column(cineSpeedText, 4);
        // DownOnly lets the bar shrink into a narrow view but never grow beyond its own size.
        CineHost.Child = new Viewbox
        {
            Child = bar,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // The bar fills the host width less 8 for its margins but never drops under its 644
        // minimum, below which the Viewbox scales it down.
        CineHost.SizeChanged += (_, _) => bar.Width = Math.Max(644, CineHost.ActualWidth - 8);
        // User moves of the slider seek; code updates are masked by updatingCine.
        cinePositionSlider.ValueChanged += async (_, _) =>
        {
            if (!updatingCine) await SeekCine((int)cinePositionSlider.Value);
        };
        cineSpeed.ValueChanged += (_, _) => UpdateCineSpeed();
        cineTimer.Tick += OnCineTick;
        foreach (var handle in new[] { cineStartHandle, cineEndHandle })
        {
            // Dragging a range handle stops playback and starts from that handle's current frame
            // number.
            handle.DragStarted += (_, _) =>
            {
                StopCine();
                rangeDragPosition = handle == cineStartHandle ? cineStart : cineEnd;
            };
            handle.DragDelta += async (_, e) =>
            {
                // Pixels map to frames over the canvas width less 25, the same travel
                // PositionRangeHandles uses: with 300 pixels of travel and 11 frames, 30 pixels
                // move one frame.
                var range = Math.Max(1, cineRangeCanvas.ActualWidth - 25);
                rangeDragPosition += e.HorizontalChange * Math.Max(1, cineCount - 1) / range;
                // The start stays between 1 and the end and the end between the start and the
                // frame count, so the handles cannot cross.
                if (handle == cineStartHandle)
                    cineStart = Math.Clamp((int)Math.Round(rangeDragPosition), 1, cineEnd);
                else cineEnd = Math.Clamp((int)Math.Round(rangeDragPosition), cineStart, Math.Max(1, cineCount));
                UpdateCine();
                // If the current frame falls outside the new range, the view moves to the nearest
                // frame inside it.
                if (page + 1 < cineStart || page + 1 > cineEnd)
                    await SeekCine(Math.Clamp(page + 1, cineStart, cineEnd));
            };
        }
        // Playback stops when the view unloads or becomes hidden so the timer does not keep
        // rendering.
        Unloaded += (_, _) => StopCine();
        IsVisibleChanged += (_, _) => { if (!IsVisible) StopCine(); };
        // Wheel turns over the cine bar are consumed so they do not page the images.
        CineHost.MouseWheel += (_, e) => e.Handled = true;
        UpdateCineSpeed();
    }

    /// <summary>
    /// Sets a button's icon, doing nothing when it already shows that symbol. Each symbol's drawing
    /// is built once from path data, frozen and kept in cineIcons; each button gets its own Image
    /// element around the shared source.
    /// </summary>
    private static void SetCineIcon(ButtonBase button, string symbol)
    {
        if (button.Content is Image image && Equals(image.Tag, symbol)) return;
        if (!cineIcons.TryGetValue(symbol, out var source))
        {
            // Symbols without their own arm fall to the last one, which serves the yoyo button.
            var data = symbol switch
            {
                "|◀" => "M 4,4 L 7,4 L 7,20 L 4,20 Z M 20,4 L 9,12 L 20,20 Z",
                "◀◀" => "M 12,4 L 2,12 L 12,20 Z M 22,4 L 12,12 L 22,20 Z",
                "▶" => "M 6,4 L 20,12 L 6,20 Z",
                "Ⅱ" => "M 5,4 L 10,4 L 10,20 L 5,20 Z M 14,4 L 19,4 L 19,20 L 14,20 Z",
                "▶▶" => "M 2,4 L 12,12 L 2,20 Z M 12,4 L 22,12 L 12,20 Z",
                "▶|" => "M 4,4 L 15,12 L 4,20 Z M 17,4 L 20,4 L 20,20 L 17,20 Z",
                "↻" => "M 20,10 A 8,8 0 1 0 19,17 M 15,9 L 21,11 L 21,5",
                _ => "M 3,8 L 21,8 M 16,3 L 21,8 L 16,13 M 21,16 L 3,16 M 8,11 L 3,16 L 8,21"
            };
            // Loop and yoyo icons are drawn as strokes.
            bool stroked = symbol is "↻" or "↔";
            DrawingGroup drawing = new();
            // A transparent 24 by 24 rectangle fixes each drawing's bounds so icons of different
            // extents scale and align alike.
            drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null,
                new RectangleGeometry(new(0, 0, 24, 24))));
            // Filled shapes get a brush and no pen; stroked ones get a round-capped 2-unit pen and
            // no fill.
            drawing.Children.Add(new GeometryDrawing(stroked ? null : Brushes.White,
                stroked ? new Pen(Brushes.White, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round } : null,
                Geometry.Parse(data)));
            source = new DrawingImage(drawing);
            source.Freeze();
            cineIcons.Add(symbol, source);
        }
        Image icon = new() { Source = source, Width = 24, Height = 24, Stretch = Stretch.Uniform, Tag = symbol };
        TextBrightness.SetDimImage(icon, true);
        button.Content = icon;
    }


    /// <summary>
    /// Interval is one second divided by frames per second: 25 fps gives 40 ms, 180 fps about 5.6
    /// ms.
    /// </summary>
    private void UpdateCineSpeed()
    {
        cineTimer.Interval = TimeSpan.FromSeconds(1 / cineSpeed.Value);
        cineSpeedText.Text = $" {cineSpeed.Value:0} fps";
    }

    /// <summary>
    /// Places each handle at 8 plus its frame's share of the canvas width less 25: with a 325-wide
    /// canvas (300 travel) and 11 frames, frame 6 lands at 8 + 5 × 300 / 10 = 158. Max(1, count -
    /// 1) keeps a single frame from dividing by zero.
    /// </summary>
    private void PositionRangeHandles()
    {
        var travel = Math.Max(0, cineRangeCanvas.ActualWidth - 25);
        Canvas.SetLeft(cineStartHandle,
            8 + (cineStart - 1) * travel / Math.Max(1, cineCount - 1));
        Canvas.SetLeft(cineEndHandle,
            8 + (cineEnd - 1) * travel / Math.Max(1, cineCount - 1));
    }

    /// <summary>
    /// An explicit choice wins; otherwise cine is on when any visible frame holds more than one
    /// frame.
    /// </summary>
    internal bool IsCineMode => manualCineMode ?? visibleFrames.Any(frame => frame.Metadata.FrameCount > 1);
    /// <summary>
    /// Switching is offered only outside mammography and with more than one visible frame.
    /// </summary>
    internal bool CanToggleCineMode => !mammographyMode && visibleFrames.Length > 1;

    /// <summary>
    /// Flips cine mode. Turning it on saves the current rows and columns and shows one image;
    /// turning it off restores the saved layout, or 1 by 1 if none was saved. Either way the view
    /// returns to the first frame and the range is reset to the whole visible series.
    /// </summary>
    internal async Task ToggleCineModeAsync()
    {
        if (!CanToggleCineMode) return;
        bool enable = !IsCineMode;
        StopCine();
        if (enable) beforeCineLayout = (Math.Max(1, pageSize / imageColumns), imageColumns);
        manualCineMode = enable;
        var layout = enable ? (1, 1) : beforeCineLayout ?? (1, 1);
        page = 0;
        cineStart = 1;
        cineEnd = visibleFrames.Length;
        UpdateCine();
        await SetImageLayoutAsync(layout.Item1, layout.Item2);
        // The saved layout is dropped only after it has been restored.
        if (!enable) beforeCineLayout = null;
        CineStateChanged?.Invoke();
    }

    /// <summary>
    /// Shows or hides the cine bar and re-clamps the range to the visible count, then refreshes the
    /// slider, the position text such as "5 [3-10]" and the handles. CineStateChanged fires only
    /// when the frame count changed.
    /// </summary>
    private void UpdateCine()
    {
        bool visible = IsCineMode && visibleFrames.Length > 0;
        CineHost.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible) { StopCine(); return; }
        int total = visibleFrames.Length;
        // Before the first switch the expanded bounds default to the whole series. Keep that
        // whole-series semantic when late series arrive; explicit ranges must remain clamped.
        bool defaultEnd = cineEnd == cineCount || cineCount == 0;
        // On the first update the speed starts at the first frame's rate, rounded; the slider
        // keeps the value within 1 to 180.
        if (cineCount == 0)
            cineSpeed.Value = Math.Round(visibleFrames[0].Metadata.FramesPerSecond);
        var changed = cineCount != total;
        cineCount = total;
        cineStart = Math.Clamp(cineStart, 1, total);
        // An end that sat at the old count follows the new one: with 20 frames and end 20, growing
        // to 30 moves the end to 30, while an end of 15 stays 15.
        cineEnd = defaultEnd ? total : Math.Clamp(cineEnd, cineStart, total);
        // updatingCine stops the slider's ValueChanged from seeking while its range and value are
        // set here.
        updatingCine = true;
        cinePositionSlider.Maximum = total;
        cinePositionSlider.Value = Math.Clamp(page + 1, 1, total);
        updatingCine = false;
        cinePosition.Text = $"{page + 1} [{cineStart}-{cineEnd}]";
        PositionRangeHandles();
        if (changed) CineStateChanged?.Invoke();
    }

    /// <summary>
    /// CineStateChanged fires only if playback was actually running.
    /// </summary>
    private void StopCine()
    {
        bool wasPlaying = cineTimer.IsEnabled;
        cineTimer.Stop();
        SetCineIcon(cinePlay, "▶");
        if (wasPlaying) CineStateChanged?.Invoke();
    }

    /// <summary>
    /// Returns cine to its empty state for a new set of images: automatic mode, no saved layout,
    /// range 1 to 1 and count 0, so the next UpdateCine treats the range as the whole series and
    /// takes the speed from the frames.
    /// </summary>
    private void ResetCine()
    {
        StopCine();
        manualCineMode = null;
        beforeCineLayout = null;
        cineCount = 0;
        cineStart = cineEnd = 1;
        CineHost.Visibility = Visibility.Collapsed;
        CineExpanded = false;
        CineStateChanged?.Invoke();
    }

    /// <summary>
    /// Moves to a 1-based frame number clamped into the cine range and renders it. Manual seeks
    /// stop playback, while ticks pass playback so the timer keeps running. CineFramePresented
    /// fires only when the render finished for the same images and no later seek moved page.
    /// </summary>
    private async Task SeekCine(int position, bool playback = false)
    {
        if (!playback) StopCine();
        if (loading == null || visibleFrames.Length == 0) return;
        // With range 3-10, position 12 gives page 9, which is frame 10.
        var next = Math.Clamp(position, cineStart, cineEnd) - 1;
        page = next;
        updatingScroll = true;
        // updatingScroll keeps OnScrollValueChanged from treating this assignment as a user
        // scroll.
        ImageScroll.Value = page / ScrollUnit;
        updatingScroll = false;
        UpdateCine();
        try
        {
            var version = generation;
            await RenderPageAsync(version, loading.Token);
            if (version == generation && page == next) CineFramePresented?.Invoke();
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// cineBusy drops ticks that arrive while the previous frame is still rendering, so slow
    /// renders lower the frame rate instead of queuing seeks. When CinePlayback.Advance reports no
    /// next frame, playback stops.
    /// </summary>
    private async void OnCineTick(object? sender, EventArgs e)
    {
        if (cineBusy || loading == null) return;
        var (next, direction, hasNext) = CinePlayback.Advance(
            page + 1,
            cineStart,
            cineEnd,
            cineDirection,
            cineLoop.IsChecked == true,
            cineYoyo.IsChecked == true);
        if (!hasNext) { StopCine(); return; }
        cineDirection = direction;
        cineBusy = true;
        try { await SeekCine(next, true); }
        finally { cineBusy = false; }
    }

    /// <summary>
    /// Matches a display to its frame through the shared window state object; -1 when no visible
    /// frame has it.
    /// </summary>
    internal int FindImageIndex(DicomDisplayImage display) =>
        Array.FindIndex(visibleFrames, frame => frame.Window == display.WindowState);
    /// <summary>
    /// Taking a new ticket makes any expanded read in flight discard its result.
    /// </summary>
    internal void CancelExpandedRender() => expandedRequests.Next();

    /// <summary>
    /// Renders one visible frame for an expanded view at a 1024 by 1024 target, reusing the cached
    /// display when its window, inversion, colour table, gamma and filter still match the frame. On
    /// success the display becomes the only cached one, page moves to the frame and synchronised
    /// views receive the step. Returns null when rendering is off, the index is out of range or the
    /// request was superseded.
    /// </summary>
    internal async Task<DicomDisplayImage?> ReadExpandedImageAsync(int index, bool shift)
    {
        if (DicomImageLoader.RenderingDisabled) return null;
        if (loading == null || index < 0 || index >= visibleFrames.Length) return null;
        long request = expandedRequests.Next();
        var version = generation;
        var token = loading.Token;
        var frame = visibleFrames[index];
        // Shares the render semaphore with page renders, so the cache is never changed by both at
        // once.
        await rendering.WaitAsync(token);
        try
        {
            // Checked again after the wait, since a close or newer request may have happened while
            // queued.
            if (version != generation || !expandedRequests.IsCurrent(request)) return null;
            DicomDisplayImage? display = null;
            if (displayCache.TryGetValue(frame, out var cached) &&
                cached is (var cachedDisplay, var center, var width, var inverted, var lut, var gamma, var _) &&
                center == frame.Window.Center && width == frame.Window.Width &&
                inverted == frame.Window.Inverted && ReferenceEquals(lut, frame.Window.ColorLut) &&
                gamma == frame.Window.Gamma && ReferenceEquals(cached.Filter, frame.Window.Filter))
            {
                display = cachedDisplay;
            }
            bool created = display == null;
            display ??= await DicomWorkQueue.RunAsync(() =>
                DicomImageLoader.OpenImage(frame.Image, frame.Number, frame.Window, frame.Metadata, token, 1024, 1024),
                token, false, this);
            if (token.IsCancellationRequested || version != generation || !expandedRequests.IsCurrent(request))
            {
                // Only a display created here is retired; a cached one still belongs to
                // displayCache.
                if (created) display.Retire();
                return null;
            }
            display.SourceImage = frame.Image;
            display.TransformState = frame.Transform;
            display.Annotations = frame.Annotations;
            display.IsSelected = allImagesSelected;
            if (displaySuspended) SuspendDisplays(display);
            // Retires every other cached display and empties the cache while keeping this one,
            // which is then cached alone.
            ClearCachedDisplays([display]);
            displayCache[frame] = new(display, display.Center, display.Width, frame.Window.Inverted, frame.Window.ColorLut, frame.Window.Gamma, frame.Window.Filter);
            // delta is measured from the old page, so syncing views follow the jump: from page 2
            // to index 7 they receive +5.
            int delta = index - page;
            page = index;
            updatingScroll = true;
            ImageScroll.Value = page / (double)ScrollUnit;
            updatingScroll = false;
            RequestSync(delta, shift);
            UpdateStatus();
            return display;
        }
        finally { rendering.Release(); }
    }

    internal async Task RefreshAfterExpansionAsync()
    {
        if (loading == null) return;
        try { await RenderPageAsync(generation, loading.Token); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Sets up drag scrolling started by an ImageView mouse action: the action captures the mouse,
    /// moves change page by pointer distance, and releasing a button or losing capture ends it.
    /// configuredScrollOrigin and configuredScrollStart keep the pointer and page from the start,
    /// so each move is computed from there rather than from the previous move.
    /// </summary>
    private void InitializeConfiguredScroll()
    {
        AddHandler(ImageView.MouseActionRequestedEvent, new RoutedEventHandler((_, e) =>
        {
            if (e is not ImageView.MouseActionEventArgs action ||
                action.Command is not ("FastScroll" or "FastScrollMenu" or "SyncScroll")) return;
            e.Handled = true;
            // Fast scroll needs a one-image layout while sync scroll works with any layout;
            // nothing starts without loaded frames or in mammography.
            if (mammographyMode || loading == null || frames.Count == 0 ||
                (action.Command != "SyncScroll" && pageSize != 1)) return;
            menuFastScrolling = action.Command == "FastScrollMenu";
            configuredScrollOrigin = Mouse.GetPosition(this);
            configuredScrollStart = page;
            // Scrolling starts only if capture succeeds; the size cursor shows it is active.
            configuredScrolling = CaptureMouse();
            if (configuredScrolling) Cursor = Cursors.SizeNS;
        }));
        PreviewMouseMove += async (_, e) =>
        {
            if (!configuredScrolling || loading == null) return;
            e.Handled = true;
            // Menu-started fast scroll needs the left button held and fast paging enabled to go
            // on; otherwise capture is released, which ends the drag through LostMouseCapture.
            if (menuFastScrolling && (e.LeftButton != MouseButtonState.Pressed ||
                    !(bool)GetValue(ImageView.IsFastPagingEnabledProperty)))
            { ReleaseMouseCapture(); return; }
            if (e.LeftButton != MouseButtonState.Pressed && e.RightButton != MouseButtonState.Pressed &&
                e.MiddleButton != MouseButtonState.Pressed)
            { ReleaseMouseCapture(); return; }
            // Every 10 units of combined horizontal and vertical travel is one NavigationStep: 35
            // down and 0 across gives 3 steps. The result is clamped between 0 and the last image
            // in page mode, or the last scroll position times ScrollUnit otherwise.
            var delta = e.GetPosition(this) - configuredScrollOrigin;
            int next = Math.Clamp(configuredScrollStart +
                (int)((delta.X + delta.Y) / 10) * NavigationStep, 0,
                PageMode ? Math.Max(0, VisibleImageCount - 1) : (int)ImageScroll.Maximum * ScrollUnit);
            if (next == page) return;
            var step = next - page;
            page = next;
            updatingScroll = true;
            ImageScroll.Value = page / ScrollUnit;
            updatingScroll = false;
            RequestSync(step, false);
            try { await RenderPageAsync(generation, loading.Token); }
            catch (OperationCanceledException) { }
        };
        PreviewMouseUp += (_, e) =>
        {
            if (!configuredScrolling) return;
            e.Handled = true;
            ReleaseMouseCapture();
        };
        // Capture may be lost to another element; state is reset only once this control no longer
        // holds it.
        LostMouseCapture += (_, _) =>
        {
            if (!IsMouseCaptured)
            {
                configuredScrolling = false;
                Cursor = null;
            }
        };
        Unloaded += (_, _) =>
        {
            if (configuredScrolling) ReleaseMouseCapture();
        };
    }

    /// <summary>
    /// Yields the frames to print for a range code: 0 the source's own frame, 1 and 6 selected
    /// frames, 2 the source's series, 3 its study, 4 and 5 every frame; other codes yield nothing.
    /// Hidden frames are skipped. Each item carries the current cell size and its 1-based position
    /// in frames, a count that includes hidden frames.
    /// </summary>
    internal IEnumerable<PrintImage> PrintImages(DicomDisplayImage source, int range)
    {
        // Selection is read from the displays currently in cells and matched to frames by their
        // window state.
        var selectedWindows = ImageViews.Where(v => v.Display?.IsSelected == true)
            .Select(v => v.Display!.WindowState).ToHashSet();
        for (int i = 0; i < frames.Count; i++)
        {
            var f = frames[i];
            bool selected = allImagesSelected || selectedWindows.Contains(f.Window);
            bool include = range switch
            {
                0 => f.Window == source.WindowState,
                1 or 6 => selected,
                2 => f.Image.Series == source.SourceImage?.Series,
                3 => f.Image.Series.Study == source.SourceImage?.Series.Study,
                4 or 5 => true,
                _ => false
            };
            if (!include || f.IsHidden) continue;
            yield return new(f.Image, f.Number, f.Metadata, f.Window, f.Transform, f.Annotations,
                new(Math.Max(1, ImageGrid.ActualWidth / imageColumns),
                    Math.Max(1, ImageGrid.ActualHeight / Math.Max(1, pageSize / imageColumns))), i + 1);
        }
    }

    /// <summary>
    /// Take(2) stops the scan as soon as a second distinct series is found.
    /// </summary>
    internal bool ContainsMultipleSeries =>
        openedImages.Select(image => image.Series).Distinct().Take(2).Count() > 1;

    /// <summary>
    /// Finds the first visible frame in the same study whose series Index is the current one plus
    /// direction, or -1. The current series comes from the active display, else from the frame at
    /// page.
    /// </summary>
    internal int AdjacentSeriesIndex(DicomDisplayImage? active, int direction)
    {
        EnSeries? current = active?.SourceImage?.Series ??
            visibleFrames.ElementAtOrDefault(page)?.Image.Series;
        return current == null ? -1 :
            Array.FindIndex(visibleFrames, frame =>
                frame.Image.Series.Study == current.Study &&
                frame.Image.Series.Index == current.Index + direction);
    }

    /// <summary>
    /// Jumps page to a visible index and renders it; out-of-range indices are ignored and no sync
    /// request is raised.
    /// </summary>
    internal async Task ShowSeriesIndexAsync(int index)
    {
        if (loading == null || index < 0 || index >= visibleFrames.Length) return;
        page = index;
        updatingScroll = true;
        ImageScroll.Value = page / (double)ScrollUnit;
        updatingScroll = false;
        try { await RenderPageAsync(generation, loading.Token); }
        catch (OperationCanceledException) { }
    }

    internal bool CanSort => CanCopySeries;
    internal ImageSortOrder SortOrder { get; private set; } = ImageSortOrder.SeriesImageAcquisition;
    internal bool SortDescending { get; private set; }

    /// <summary>
    /// Re-sorts all frames with ImageSorting; a null order or direction keeps the current one, and
    /// descending swaps the compared pair. page is kept as an index, so the cells then show
    /// whatever frames sorted into those positions.
    /// </summary>
    internal async Task SortImagesAsync(ImageSortOrder? order, bool? descending)
    {
        if (!CanSort || loading == null) return;
        StopCine();
        SortOrder = order ?? SortOrder;
        SortDescending = descending ?? SortDescending;
        Comparer<Frame> comparer = Comparer<Frame>.Create((a, b) => SortDescending
            ? ImageSorting.Compare(b.Metadata, b.Number, a.Metadata, a.Number, SortOrder)
            : ImageSorting.Compare(a.Metadata, a.Number, b.Metadata, b.Number, SortOrder));
        // OrderBy is a stable sort, so frames that compare equal keep their relative order.
        var sorted = frames.OrderBy(frame => frame, comparer).ToArray();
        frames.Clear();
        frames.AddRange(sorted);
        RebuildFrameIndex();
        UpdateStackScroll();
        try { await RenderPageAsync(generation, loading.Token); }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Stack mode overrides page mode.
    /// </summary>
    private bool PageMode => (bool)GetValue(PageModeProperty) && !StackMode;
    /// <summary>
    /// A drag or step moves a full page in page mode, otherwise one ScrollUnit.
    /// </summary>
    private int NavigationStep => PageMode ? pageSize : ScrollUnit;
    private bool StackMode => (bool)GetValue(StackModeProperty);
    /// <summary>
    /// Throughout, the scroll value is page / ScrollUnit and a page is value × ScrollUnit.
    /// </summary>
    private int ScrollUnit => StackNavigation.Unit(StackMode, imageColumns);
    private int ScrollMaximum => StackNavigation.Maximum(StackMode, VisibleImageCount, imageColumns, pageSize);

    /// <summary>
    /// Recomputes range, steps and value after a mode change: small change is the row count in page
    /// mode, else 1; large change is pageSize in stack mode, else the row count.
    /// </summary>
    private void UpdateStackScroll()
    {
        // Returns early if called before InitializeComponent has assigned ImageScroll.
        if (ImageScroll == null) return;
        updatingScroll = true;
        ImageScroll.Maximum = ScrollMaximum;
        ImageScroll.SmallChange = PageMode ? Math.Max(1, pageSize / imageColumns) : 1;
        ImageScroll.LargeChange = StackMode ? pageSize : Math.Max(1, pageSize / imageColumns);
        ImageScroll.Value = page / (double)ScrollUnit;
        updatingScroll = false;
        UpdateScrollBarVisibility();
    }

    internal SyncScrollMode SyncMode { get; private set; } = SyncScrollMode.Off;
    internal int SyncOffset { get; set; }
    internal int SyncGroup { get; set; } = -1;
    internal event Action<ViewWnd, int, int, int, DicomMetadata, int>? SyncRequested;

    /// <summary>
    /// Changing mode cancels any pending position search, re-anchors syncStart at the current page
    /// and clears accumulated movement.
    /// </summary>
    internal void SetSyncMode(SyncScrollMode mode)
    {
        SyncMode = mode;
        syncSearchRequests.Next();
        syncStart = page;
        scrollOffset = 0;
        SyncButton.IsChecked = mode != SyncScrollMode.Off;
    }

    /// <summary>
    /// Broadcasts a page step to synchronised viewers, for CT, MR, PT, CR and RF frames only. With
    /// Shift the step instead moves this view's own SyncOffset by one against the scroll direction
    /// and nothing is sent: a forward step (delta &gt; 0) lowers it by 1.
    /// </summary>
    private void RequestSync(int delta, bool shift)
    {
        // Any manual or synchronised step ends a pending source search from another viewer.
        syncSearchRequests.Next();
        if (SyncMode == SyncScrollMode.Off || SyncButton.IsChecked != true) return;
        var frame = page < visibleFrames.Length ? visibleFrames[page] : null;
        if (frame == null || frame.Metadata.Modality is not ("CT" or "MR" or "PT" or "CR" or "RF"))
            return;
        if (shift) SyncOffset += delta > 0 ? -1 : 1;
        else
        {
            // scrollOffset is total movement since syncStart, so receivers can apply it to their
            // own anchor.
            scrollOffset += delta;
            SyncRequested?.Invoke(this, page, SyncOffset, scrollOffset, frame.Metadata, frame.Number);
        }
    }

    internal int SyncColumns => imageColumns;
    internal int SyncPageSize => pageSize;
    /// <summary>
    /// Views ignore their own broadcasts and any from a view in mammography mode.
    /// </summary>
    internal Task ReceiveSyncAsync(ViewWnd source, int start, int offset, int movement,
        DicomMetadata metadata, int frameNumber, bool excludeMultiPlane, string stations) =>
        ReferenceEquals(source, this) || source.mammographyMode ? Task.CompletedTask :
        ReceiveSyncCoreAsync(source.imageColumns, source.pageSize, source.SyncGroup, start, offset,
            movement, metadata, frameNumber, excludeMultiPlane, stations);

    /// <summary>
    /// Moves this view in response to another's scroll. Both must be synced with the same columns
    /// and page size, and this view visible and not in mammography. Row and scroll number modes
    /// compute the target from the sender's start, offset and movement; other modes search the
    /// visible frames on a worker thread for one that matches the sender's frame.
    /// </summary>
    internal async Task ReceiveSyncCoreAsync(int columns, int size, int group, int start, int offset, int movement,
        DicomMetadata metadata, int frameNumber, bool excludeMultiPlane, string stations)
    {
        if (mammographyMode || Visibility != Visibility.Visible || loading == null ||
            SyncMode == SyncScrollMode.Off || SyncButton.IsChecked != true ||
            imageColumns != columns || pageSize != size) return;
        // A new ticket cancels any search still running from an earlier broadcast.
        long search = syncSearchRequests.Next();
        var version = generation;
        var layout = layoutRevision;
        var token = loading.Token;
        // The array is kept as a snapshot so the background search reads a stable list; a rebuilt
        // list fails the reference check after the search.
        var available = visibleFrames;
        if (available.Length == 0 || available[0].Metadata.Modality is not ("CT" or "MR" or "PT" or "CR" or "RF"))
            return;
        var position = metadata.Frames[frameNumber].Position;
        // A sender whose frame has a non-zero position and an assigned group reaches only views in
        // that same group.
        if (position?.Any(v => v != 0) == true && group != -1 && group != SyncGroup) return;
        int target = -1;
        if (SyncMode is SyncScrollMode.RowNumber or SyncScrollMode.ScrollNumber)
        {
            target = SyncScroll.TargetIndex(SyncMode, start, offset, syncStart, movement, available.Length);
        }
        else
        {
            var source = metadata.Frames[frameNumber];
            if (source.Position == null || source.Position.All(v => v == 0) || available.Length == 0) return;
            // When asked, views whose visible frames mix orientations take no part in position
            // matching.
            if (excludeMultiPlane && !singlePlane) return;
            target = await Task.Run(() =>
            {
                for (int i = 0; i < available.Length; i++)
                {
                    // The loop stops early once a newer search or cancellation arrives.
                    if (!syncSearchRequests.IsCurrent(search) || token.IsCancellationRequested) return -1;
                    var candidate = available[i];
                    if (SyncScroll.Matches(metadata, frameNumber, candidate.Metadata, candidate.Number, stations))
                        return i;
                }
                return -1;
            });
        }
        // The target is applied only if nothing changed meanwhile: same search ticket, images,
        // layout, frame list and sync switch.
        if (!syncSearchRequests.IsCurrent(search) || version != generation || layout != layoutRevision ||
            token.IsCancellationRequested || !ReferenceEquals(available, visibleFrames) ||
            SyncButton.IsChecked != true) return;
        if (target < 0 || target >= available.Length || target == page) return;
        page = target;
        updatingScroll = true;
        ImageScroll.Value = page / (double)ScrollUnit;
        updatingScroll = false;
        try { await RenderPageAsync(version, token); } catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Selects the VOI LUT at index for each frame in scope that has one, writing it with its
    /// center and width into the frame's window after dropping that frame's cached display.
    /// Displays sharing the window are told to switch too, and the returned task waits for all of
    /// them. Frames without that index are skipped.
    /// </summary>
    internal Task ApplyVoiLutAsync(DicomDisplayImage source, ApplyType scope, int index)
    {
        var tasks = new List<Task>();
        foreach (var frame in frames)
        {
            if (!AppliesTo(frame, source, scope) || index < 0 || index >= frame.Metadata.VoiLuts.Count)
                continue;
            var lut = frame.Metadata.VoiLuts[index];
            RemoveCachedDisplay(frame);
            frame.Window.VoiLut = lut;
            frame.Window.Center = lut.Center;
            frame.Window.Width = lut.Width;
            foreach (var display in ImageViews.Select(v => v.Display).Append(source)
                .Where(d => d != null && ReferenceEquals(d!.WindowState, frame.Window))
                .Distinct())
                tasks.Add(display!.SetVoiLutAsync(lut));
        }
        return Task.WhenAll(tasks);
    }

    internal bool IsWorkspaceLoading => readingMetadata;
    /// <summary>
    /// Writes the pane's grid, position and split percentages and, for an open study, one Image
    /// element per frame, hidden ones included. Pan is stored as a fraction of the cell size: 200
    /// in a 400-wide cell is saved as 0.5; OpenAsync hands WorkspaceXml.Apply the cell size when
    /// restoring.
    /// </summary>
    internal XElement SaveWorkspacePane(int x, int y, EnStudy? study, double percentH, double percentV)
    {
        XElement pane = new("Pane",
            new XAttribute("x", x), new XAttribute("y", y),
            new XAttribute("row", Math.Max(1, pageSize / imageColumns)), new XAttribute("col", imageColumns),
            new XAttribute("percentH", percentH), new XAttribute("percentV", percentV), new XAttribute("seed", 0), new XAttribute("link", -1));
        if (study == null || !IsOpen) return pane;
        pane.Add(new XElement("Study", study.StudyUid));
        foreach (var frame in frames)
        {
            var transform = frame.Transform;
            var orientation = WorkspaceXml.Geometry(transform);
            pane.Add(new XElement("Image",
                new XAttribute("uid", frame.Image.InstanceUid),
                new XAttribute("frame", frame.Number),
                new XAttribute("flag", 0),
                new XAttribute("width", frame.Window.Width ?? 0),
                new XAttribute("center", frame.Window.Center ?? 0),
                new XAttribute("zoom", transform.Zoom),
                new XAttribute("pan_x", transform.X / Math.Max(1, ImageGrid.ActualWidth / imageColumns)),
                new XAttribute("pan_y", transform.Y / Math.Max(1, ImageGrid.ActualHeight / Math.Max(1, pageSize / imageColumns))),
                new XAttribute("geo_org", orientation.turns),
                new XAttribute("geo_dir", orientation.flipped),
                new XAttribute("inverse", frame.Window.Inverted ? 1 : 0),
                new XAttribute("wpf_rotation", transform.Rotation),
                new XAttribute("wpf_flipx", transform.FlipScaleX),
                new XAttribute("wpf_flipy", transform.FlipScaleY)));
        }
        return pane;
    }

    internal int FloatingStartIndex => page;
    internal bool IsOpen => openedImages.Count > 0;
    /// <summary>
    /// Copying is refused while metadata is still loading, in mammography, or with no frames.
    /// </summary>
    internal bool CanCopySeries => IsOpen && !readingMetadata && !mammographyMode && frames.Count > 0;
    internal (IReadOnlyList<EnImage> Images, int Rows, int Columns) CopySource =>
        (openedImages, Math.Max(1, pageSize / imageColumns), imageColumns);

    internal void SetSplitEdges(bool right, bool bottom)
    {
        splitRight = right;
        splitBottom = bottom;
        UpdateSplitEdges();
    }

    /// <summary>
    /// Edge thickness is one device pixel in device-independent units: at 150% scaling it is 1 /
    /// 1.5, about 0.67.
    /// </summary>
    private void UpdateSplitEdges()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var thickness = new Thickness(0, 0, splitRight ? 1 / dpi.DpiScaleX : 0,
            splitBottom ? 1 / dpi.DpiScaleY : 0);
        SplitColorBorder.BorderThickness = thickness;
        SplitBlackBorder.BorderThickness = thickness;
    }

    /// <summary>
    /// Recomputes the edge so it stays one device pixel after a DPI change.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        UpdateSplitEdges();
    }
    /// <summary>
    /// The display is retired only when the frame had a cache entry.
    /// </summary>
    private void RemoveCachedDisplay(Frame frame)
    {
        if (!displayCache.Remove(frame, out var cached)) return;
        cached.Display.Retire();
    }

    /// <summary>
    /// Retires every cached display not listed in retained and empties the cache; retained displays
    /// leave the cache without being retired, so the caller caches or shows them again. Null
    /// entries in retained are ignored.
    /// </summary>
    private void ClearCachedDisplays(IEnumerable<DicomDisplayImage?>? retained = null)
    {
        var keep = retained == null ? null :
            retained.Where(d => d != null).ToHashSet();
        foreach (var cached in displayCache.Values)
            if (keep == null || !keep.Contains(cached.Display)) cached.Display.Retire();
        displayCache.Clear();
    }

    /// <summary>
    /// A new render ticket makes pending page renders drop their result; cells are then cleared and
    /// cache entries removed, except those holding keep.
    /// </summary>
    internal void SuspendDisplays(DicomDisplayImage? keep = null)
    {
        displaySuspended = true;
        renderRequests.Next();
        foreach (var view in ImageViews) if (!ReferenceEquals(view.Display, keep)) view.SetImage(null, 0);
        foreach (var key in displayCache.Keys.Where(key => !ReferenceEquals(displayCache[key].Display, keep)).ToArray())
            RemoveCachedDisplay(key);
    }

    /// <summary>
    /// Any exception is traced here rather than escaping the async void method; resuming repaints
    /// the current page.
    /// </summary>
    internal async void ResumeDisplays()
    {
        if (!displaySuspended) return;
        displaySuspended = false;
        try { await RefreshAfterExpansionAsync(); }
        catch (Exception exception) { Trace.TraceError("Resume display: {0}", exception); }
    }

    /// <summary>
    /// Rebuilds visibleFrames from frames and recomputes singlePlane: true only when the first
    /// visible frame has an orientation and each visible frame's orientation equals it element by
    /// element, so an empty list or a frame without orientation makes it false.
    /// </summary>
    private void RebuildFrameIndex()
    {
        visibleFrames = frames.Where(f => !f.IsHidden).ToArray();
        UpdateHeaderVisibility();
        var first = visibleFrames.FirstOrDefault();
        var orientation = first == null ? null : first.Metadata.Frames[first.Number].Orientation;
        singlePlane = orientation != null && visibleFrames.All(f =>
        {
            var value = f.Metadata.Frames[f.Number].Orientation;
            return value != null && orientation.SequenceEqual(value);
        });
    }
    public void SetScrollBarVisible(bool visible)
    {
        showScrollBar = visible;
        UpdateScrollBarVisibility();
    }

    private void UpdateScrollBarVisibility()
    {
        // Mammography displays a fixed pattern and hides the page navigation control.
        bool visible = !mammographyMode && showScrollBar && loading != null &&
            ImageScroll.Maximum > 0 && VisibleImageCount > 0;
        ImageScroll.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The right margin of 4 leaves room for the scroll bar when it is shown.
        ImageGrid.Margin = new(0, 36, visible ? 4 : 0, 0);
    }

    /// <summary>
    /// The flag is also read by selection-scoped edits and printing, so it covers frames not in any
    /// cell.
    /// </summary>
    public void SelectAllImages(bool selected = true)
    {
        allImagesSelected = selected;
        foreach (var view in ImageViews) if (view.Display is { } display) display.IsSelected = selected;
    }

    /// <summary>
    /// Replaces the annotations of each frame in the study that has a loaded entry, matched by SOP
    /// instance UID, or by the image's instance UID when that is empty. An entry for the exact
    /// frame number wins, else one without a frame; frames with no entry keep theirs.
    /// </summary>
    internal void LoadAnnotations(EnStudy study, IReadOnlyList<AnnotationXml.LoadedImage> images)
    {
        var lookup = images.ToLookup(i => i.Uid);
        foreach (var frame in frames)
        {
            if (!ReferenceEquals(frame.Image.Series.Study, study)) continue;
            string uid = string.IsNullOrEmpty(frame.Metadata.SopInstanceUid)
                ? frame.Image.InstanceUid : frame.Metadata.SopInstanceUid;
            var loaded = lookup[uid].FirstOrDefault(i => i.Frame == frame.Number)
                ?? lookup[uid].FirstOrDefault(i => i.Frame == null);
            if (loaded == null) continue;
            // Editing in any cell showing this collection is cancelled before the collection is
            // replaced.
            foreach (var view in ImageViews.Where(v => ReferenceEquals(v.Display?.Annotations, frame.Annotations)))
                view.CancelAnnotationEditing();
            frame.Annotations.Clear();
            foreach (var line in loaded.Lines) frame.Annotations.Add(line);
        }
    }

    internal void ResetAnnotations(DicomDisplayImage source, ApplyType scope)
    {
        foreach (var frame in frames)
        {
            if (!AppliesTo(frame, source, scope)) continue;
            foreach (var view in ImageViews.Where(v => ReferenceEquals(v.Display?.Annotations, frame.Annotations)))
                view.CancelAnnotationEditing();
            frame.Annotations.Clear();
        }
    }

    /// <summary>
    /// Yields one XML snapshot per frame that has annotations, paired with its study; frames whose
    /// collection was never created are skipped without creating it.
    /// </summary>
    internal IEnumerable<(EnStudy Study, XElement Xml)> AnnotationSnapshots()
    {
        foreach (var frame in frames)
            if (frame.HasAnnotations)
                yield return (frame.Image.Series.Study,
                    AnnotationXml.Image(string.IsNullOrEmpty(frame.Metadata.SopInstanceUid) ? frame.Image.InstanceUid
                        : frame.Metadata.SopInstanceUid, frame.Number, frame.Annotations, "Segoe UI",
                        frame.Metadata.Frames[frame.Number].PixelSpacing));
    }

    public int ImageCount => frames.Count;
    public int VisibleImageCount => visibleFrames.Length;
    public int HiddenImageCount => frames.Count - visibleFrames.Length;
    public IEnumerable<ScoutFrame> ScoutFrames => visibleFrames.Select(f => new ScoutFrame(f.Metadata, f.Number));

    /// <summary>
    /// Hides or shows every frame at once; hiding requires all images to be selected, and the
    /// choice also applies to frames still to load. When something changed, the index and cache are
    /// rebuilt and the grid is recreated with its current rows and columns before repainting.
    /// </summary>
    public async Task SetImagesHiddenAsync(bool hidden)
    {
        if (loading == null || frames.Count == 0 || (hidden && !allImagesSelected)) return;
        hideIncomingFrames = hidden;
        var changed = false;
        foreach (var frame in frames)
            if (frame.IsHidden != hidden) { frame.IsHidden = hidden; changed = true; }
        if (!changed) return;
        RebuildFrameIndex();
        ClearCachedDisplays();
        var token = loading.Token;
        ApplyImageLayout(Math.Max(1, pageSize / imageColumns), imageColumns);
        ImagesChanged?.Invoke();
        try { await RenderPageAsync(generation, token); }
        catch (OperationCanceledException) { }
    }

    public IEnumerable<ImageView> ImageViews => ImageGrid.Children.OfType<ImageView>();
    /// <summary>
    /// Frames in scope lose their cached display. Frames with a display on screen are updated
    /// through it; the others get the values written directly, with width at least 1 and any VOI
    /// LUT cleared.
    /// </summary>
    public Task ApplyWindowAsync(DicomDisplayImage source, ApplyType scope, double center, double width)
    {
        var tasks = new List<Task>();
        foreach (var frame in frames)
        {
            if (!AppliesTo(frame, source, scope)) continue;
            RemoveCachedDisplay(frame);
            var displays = ImageViews.Select(v => v.Display)
                .Append(source)
                .Where(d => d != null && ReferenceEquals(d!.WindowState, frame.Window))
                .Distinct()
                .ToArray();
            if (displays.Length == 0)
            {
                frame.Window.VoiLut = null;
                frame.Window.Center = center;
                frame.Window.Width = Math.Max(1, width);
                continue;
            }
            foreach (var display in displays)
                tasks.Add(display!.SetWindowAsync(center, width));
        }
        return Task.WhenAll(tasks);
    }

    public int FailedFileCount => failures;

    public event Action? ImagesChanged;
    public event Action<DicomDisplayImage?>? ImageSelected;
    public event Action<DicomDisplayImage?>? GammaCompleted;
    public event Action<DicomDisplayImage?>? WindowLevelCompleted;
    public event Action<DicomDisplayImage?, bool>? TransformCompleted;
    public event Action<DicomDisplayImage?>? ExpandRequested;
    public event Action<ViewWnd, EnSeries>? SeriesDropRequested;
    internal event Action<ViewWnd, string[]>? FilesDropRequested;
    internal event Action<ViewWnd, ViewWnd>? ViewDropRequested;

    /// <summary>
    /// Decides whether an edit reaches a frame: Active only the source's own frame; Select every
    /// frame when all are selected, the source's frame when it is selected, or any frame whose
    /// display in a cell is selected; Series and Study by the source image's series or study; All
    /// every frame.
    /// </summary>
    private bool AppliesTo(Frame frame, DicomDisplayImage source, ApplyType scope) => scope switch
    {
        ApplyType.Active => ReferenceEquals(frame.Window, source.WindowState),
        ApplyType.Select => allImagesSelected ||
            (ReferenceEquals(frame.Window, source.WindowState) && source.IsSelected) ||
            ImageViews.Any(view => view.Display is { IsSelected: true } display && ReferenceEquals(display.WindowState, frame.Window)),
        ApplyType.Series => ReferenceEquals(frame.Image.Series, source.SourceImage?.Series),
        ApplyType.Study => ReferenceEquals(frame.Image.Series.Study, source.SourceImage?.Series.Study),
        ApplyType.All => true,
        _ => false
    };

    /// <summary>
    /// Copies the source's transform into each frame in scope; pan is passed on to each Apply call.
    /// </summary>
    public void ApplyTransform(DicomDisplayImage source, ApplyType scope, bool pan)
    {
        foreach (var frame in frames)
            if (AppliesTo(frame, source, scope))
                frame.Transform.Apply(source.TransformState, pan);
    }

    /// <summary>
    /// Calls RequestAutoFov with each image's ZoomScale for frames in scope and for images not
    /// loaded yet; Active scope never reaches unloaded images, and Select reaches them only when
    /// everything is selected.
    /// </summary>
    internal void ApplyAutoFov(DicomDisplayImage source, ApplyType scope)
    {
        foreach (var frame in frames)
            if (AppliesTo(frame, source, scope))
                frame.Transform.RequestAutoFov(frame.Image.ZoomScale);
        foreach (var (image, state) in pendingOrientations)
        {
            bool target = scope switch
            {
                ApplyType.Select => allImagesSelected,
                ApplyType.Series => ReferenceEquals(image.Series, source.SourceImage?.Series),
                ApplyType.Study => ReferenceEquals(image.Series.Study, source.SourceImage?.Series.Study),
                ApplyType.All => true,
                _ => false
            };
            if (target) state.RequestAutoFov(image.ZoomScale);
        }
    }

    public void RotateImages(DicomDisplayImage source, ApplyType scope, bool clockwise) =>
        ApplyOrientation(source, scope, state => state.Rotate(clockwise));

    public void ZoomIn(DicomDisplayImage source, ApplyType scope) =>
        ApplyOrientation(source, scope, state => state.Zoom += .1);
    public void ZoomOut(DicomDisplayImage source, ApplyType scope) =>
        ApplyOrientation(source, scope, state => state.Zoom -= .1);

    /// <summary>
    /// Physical mode needs positive monitor pixel sizes and touches only loaded frames with
    /// calibration: two or more finite positive pixel spacings, or positive imager spacing in both
    /// directions, since &amp;&amp; binds before ||. Other modes go through ApplyOrientation and so
    /// also reach unloaded images.
    /// </summary>
    public void SetImageSizing(DicomDisplayImage source, ApplyType scope, ImageSizingMode mode,
        double monitorX, double monitorY)
    {
        if (mode == ImageSizingMode.Physical && !(monitorX > 0 && monitorY > 0)) return;
        // Physical sizing is geometric per image and may differ inside the selected scope.
        // Bitmaps without calibration keep their current final scale.
        if (mode == ImageSizingMode.Physical)
            foreach (var frame in frames)
            {
                var pixel = frame.Metadata.Frames[frame.Number].PixelSpacing;
                bool detector = pixel is { Count: >= 2 } && pixel.All(value => double.IsFinite(value) && value > 0) ||
                    frame.Metadata.ImagerPixelSpacingX is > 0 && frame.Metadata.ImagerPixelSpacingY is > 0;
                if (detector && AppliesTo(frame, source, scope))
                    frame.Transform.SetSizing(mode, monitorX, monitorY);
            }
        else ApplyOrientation(source, scope, state => state.SetSizing(mode, monitorX, monitorY));
    }

    /// <summary>
    /// Monitor pixel size goes to every frame and pending state regardless of scope.
    /// </summary>
    public void UpdateMonitorPixel(double x, double y)
    {
        foreach (var frame in frames) frame.Transform.SetMonitorPixel(x, y);
        foreach (var state in pendingOrientations.Values) state.SetMonitorPixel(x, y);
    }

    public void FlipImages(DicomDisplayImage source, ApplyType scope, bool vertical) =>
        ApplyOrientation(source, scope, state => state.Flip(vertical));

    /// <summary>
    /// Runs an edit on the transform of each frame in scope and of each image not loaded yet.
    /// Pending states have no window, so they are matched by series or study only: Active scope
    /// skips them and Select needs all images selected.
    /// </summary>
    private void ApplyOrientation(DicomDisplayImage source, ApplyType scope, Action<ImageTransformState> apply)
    {
        foreach (var frame in frames)
            if (AppliesTo(frame, source, scope))
                apply(frame.Transform);
        foreach (var image in pendingOrientations.Keys)
        {
            bool target = scope switch
            {
                ApplyType.Select => allImagesSelected,
                ApplyType.Series => ReferenceEquals(image.Series, source.SourceImage?.Series),
                ApplyType.Study => ReferenceEquals(image.Series.Study, source.SourceImage?.Series.Study),
                ApplyType.All => true,
                _ => false
            };
            if (target) apply(pendingOrientations[image]);
        }
    }

    /// <summary>
    /// Flips the stored inversion through ApplyOrientation, then for each frame in scope toggles it
    /// on the first display sharing its window, or on the window directly when none is shown.
    /// </summary>
    public Task InvertImagesAsync(DicomDisplayImage source, ApplyType scope)
    {
        ApplyOrientation(source, scope, state => state.Inverted = !state.Inverted);
        var tasks = new List<Task>();
        foreach (var target in frames)
        {
            if (!AppliesTo(target, source, scope)) continue;
            RemoveCachedDisplay(target);
            var display = ReferenceEquals(source.WindowState, target.Window) ? source :
                ImageViews.Select(v => v.Display).FirstOrDefault(d => d != null && ReferenceEquals(d.WindowState, target.Window));
            if (display != null) tasks.Add(display.ToggleInverseAsync());
            else target.Window.Inverted = !target.Window.Inverted;
        }
        return Task.WhenAll(tasks);
    }

    /// <summary>
    /// A null kind steps back to the previous filter; any other kind adds a new step onto the
    /// current chain. Each frame's window takes its transform's filter, and displays in scope are
    /// updated one after another.
    /// </summary>
    public async Task ApplyFilterAsync(DicomDisplayImage source, ApplyType scope, ImageFilterKind? kind)
    {
        ApplyOrientation(source, scope, state => state.Filter = kind == null ? state.Filter?.Previous : new(kind.Value, state.Filter));
        foreach (var frame in frames)
            if (AppliesTo(frame, source, scope))
            {
                RemoveCachedDisplay(frame);
                frame.Window.Filter = frame.Transform.Filter;
            }
        var displays = ImageViews.Select(v => v.Display).Append(source)
            .Where(d => d != null).Distinct().ToArray();
        foreach (var display in displays)
        {
            var frame = frames.FirstOrDefault(f => ReferenceEquals(f.Window, display!.WindowState));
            if (frame != null && AppliesTo(frame, source, scope))
                await display!.SetFilterAsync(frame.Window.Filter);
        }
    }

    /// <summary>
    /// Gamma is stored in the transform, then pushed to each display sharing the frame's window, or
    /// written to the window when none is on screen.
    /// </summary>
    public Task SetGammaAsync(DicomDisplayImage source, ApplyType scope, double gamma)
    {
        ApplyOrientation(source, scope, state => state.Gamma = gamma);
        var tasks = new List<Task>();
        foreach (var target in frames)
        {
            if (!AppliesTo(target, source, scope)) continue;
            RemoveCachedDisplay(target);
            var displays = ImageViews.Select(v => v.Display).Append(source)
                .Where(d => d != null && ReferenceEquals(d!.WindowState, target.Window))
                .Distinct()
                .ToArray();
            if (displays.Length == 0)
                target.Window.Gamma = gamma;
            else foreach (var display in displays)
                tasks.Add(display!.SetGammaAsync(gamma));
        }
        return Task.WhenAll(tasks);
    }

    /// <summary>
    /// Same path as gamma: stored in the transform, pushed to matching displays, or written to the
    /// window when none is shown.
    /// </summary>
    public Task SetColorLutAsync(DicomDisplayImage source, ApplyType scope, ColorLookupTable? lut)
    {
        ApplyOrientation(source, scope, state => state.ColorLut = lut);
        var tasks = new List<Task>();
        foreach (var target in frames)
        {
            if (!AppliesTo(target, source, scope)) continue;
            RemoveCachedDisplay(target);
            var displays = ImageViews.Select(v => v.Display).Append(source)
                .Where(d => d != null && ReferenceEquals(d!.WindowState, target.Window))
                .Distinct()
                .ToArray();
            if (displays.Length == 0)
                target.Window.ColorLut = lut;
            else foreach (var display in displays)
                tasks.Add(display!.SetColorLutAsync(lut));
        }
        return Task.WhenAll(tasks);
    }

    /// <summary>
    /// Resets transforms and windows of frames in scope, then resets each on-screen display whose
    /// frame is in scope, one at a time.
    /// </summary>
    public async Task ResetImageAsync(DicomDisplayImage source, ApplyType scope)
    {
        ApplyOrientation(source, scope, state => state.ResetImage());
        foreach (var target in frames)
        {
            if (!AppliesTo(target, source, scope)) continue;
            RemoveCachedDisplay(target);
            target.Window.ResetImage();
        }
        foreach (var display in ImageViews.Select(v => v.Display).Append(source)
            .Where(d => d != null).Distinct())
        {
            var target = frames.FirstOrDefault(f => ReferenceEquals(f.Window, display!.WindowState));
            if (target != null && AppliesTo(target, source, scope))
                await display!.ResetImageAsync();
        }
    }

    /// <summary>
    /// Frames with a display on screen reset through it; the others reset their window directly.
    /// </summary>
    public Task ResetWindowAsync(DicomDisplayImage source, ApplyType scope)
    {
        var tasks = new List<Task>();
        foreach (var target in frames)
        {
            if (!AppliesTo(target, source, scope)) continue;
            RemoveCachedDisplay(target);
            var displays = ImageViews.Select(v => v.Display).Append(source)
                .Where(d => d != null && ReferenceEquals(d!.WindowState, target.Window))
                .Distinct().ToArray();
            if (displays.Length == 0) target.Window.Reset();
            else foreach (var display in displays) tasks.Add(display!.ResetWindowAsync());
        }
        return Task.WhenAll(tasks);
    }

    /// <summary>
    /// Asks the work queue to favour this view's jobs.
    /// </summary>
    internal void PrioritizeDownloads() => DicomWorkQueue.Prefer(this);

    private Point? moveDragStart;
    /// <summary>
    /// Drag payload format for moving views; the data is the sending view's viewDragId.
    /// </summary>
    private const string ViewDragFormat = "PrineNia.ViewWindowId";
    /// <summary>
    /// Identifies this instance within a drag so the drop target can find it among its siblings.
    /// </summary>
    private readonly string viewDragId = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Records the press point and captures the mouse so moves are seen even off the button.
    /// </summary>
    private void MoveButton_MouseDown(object sender, MouseButtonEventArgs e)
    {
        moveDragStart = e.GetPosition(MoveButton);
        MoveButton.CaptureMouse();
        MoveButton.Tag = "Dragging";
        e.Handled = true;
    }

    private void MoveButton_MouseUp(object sender, MouseButtonEventArgs e)
    {
        moveDragStart = null;
        MoveButton.ReleaseMouseCapture();
        MoveButton.Tag = null;
        e.Handled = true;
    }

    /// <summary>
    /// A drag starts only after the pointer passes the system minimum drag distance; capture is
    /// released first so DoDragDrop can track the mouse, and the Tag stays set until the drag call
    /// returns.
    /// </summary>
    private void MoveButton_MouseMove(object sender, MouseEventArgs e)
    {
        if (moveDragStart is not { } start || e.LeftButton != MouseButtonState.Pressed)
            return;
        var position = e.GetPosition(MoveButton);
        if (Math.Abs(position.X - start.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        moveDragStart = null;
        MoveButton.ReleaseMouseCapture();
        MoveButton.Tag = "Dragging";
        try
        {
            DragDrop.DoDragDrop(MoveButton, new DataObject(ViewDragFormat, viewDragId),
                DragDropEffects.Move);
        }
        finally { MoveButton.Tag = null; }
        e.Handled = true;
    }

    /// <summary>
    /// Returns the sibling view in the same parent panel whose id the payload carries, never this
    /// view; null when Move is not allowed or no sibling matches.
    /// </summary>
    private ViewWnd? GetDraggedView(DragEventArgs e)
    {
        if ((e.AllowedEffects & DragDropEffects.Move) == 0 ||
            Parent is not Panel parent || e.Data.GetData(ViewDragFormat) is not string id)
            return null;
        return parent.Children.OfType<ViewWnd>()
            .FirstOrDefault(view => !ReferenceEquals(view, this) && view.viewDragId == id);
    }

    /// <summary>
    /// Builds the 6 by 6 layout picker once, in row-major order. rows and columns are copied per
    /// cell because the lambdas would otherwise share the loop variables and all see 7.
    /// </summary>
    private void EnsureLayoutChoices()
    {
        if (LayoutChoices.Children.Count > 0) return;
        for (int row = 1; row <= 6; row++)
            for (int column = 1; column <= 6; column++)
            {
                int rows = row, columns = column;
                Button button = new()
                {
                    Width = 42,
                    Height = 42,
                    FontSize = 18,
                    Foreground = Brushes.Black,
                    Background = new SolidColorBrush(Color.FromRgb(27, 33, 41))
                };
                AutomationProperties.SetName(button, string.Format(Localization.Text("Wpf.LayoutDimensions"), columns, rows));
                button.MouseEnter += (_, _) => PreviewLayout(rows, columns);
                button.GotKeyboardFocus += (_, _) => PreviewLayout(rows, columns);
                button.Click += async (_, _) =>
                {
                    LayoutPopup.IsOpen = false;
                    await SetImageLayoutAsync(rows, columns);
                };
                LayoutChoices.Children.Add(button);
            }
    }
    /// <summary>
    /// Refreshes the overlay text of cached and on-screen displays, then gives each cell its
    /// display again.
    /// </summary>
    internal void RefreshTextOverlays()
    {
        foreach (var cached in displayCache.Values)
            cached.Display.RefreshOverlay();
        foreach (var view in ImageViews)
            if (view.Display is { } display)
            {
                display.RefreshOverlay();
                view.SetImage(display, 0);
            }
    }

    /// <summary>
    /// Returns the view to empty: resets sort, mammography, cine, sync and selection state,
    /// increments generation and takes new sync and render tickets so async work in flight discards
    /// its result, cancels loading, then clears frames, cells, scroll bar and status. ImagesChanged
    /// fires last.
    /// </summary>
    public void CloseImages()
    {
        openedImages = [];
        SortOrder = ImageSortOrder.SeriesImageAcquisition;
        SortDescending = false;
        mammographyMode = false;
        mammographyPattern = "MLO_CC";
        MammoPopup.IsOpen = false;
        ResetCine();
        movieSource = new();
        CancelExpandedRender();
        DicomWorkQueue.ClearPreference(this);
        SyncOffset = 0;
        SyncGroup = -1;
        syncStart = scrollOffset = 0;
        allImagesSelected = false;
        hideIncomingFrames = false;
        LayoutPopup.IsOpen = false;
        LayoutButton.IsEnabled = false;
        StudyMark.Source = null;
        StudyMark.Visibility = Visibility.Collapsed;
        generation++;
        syncSearchRequests.Next();
        renderRequests.Next();
        ClearCachedDisplays();
        loading?.Cancel();
        loading?.Dispose();
        loading = null;
        frames.Clear();
        pendingOrientations.Clear();
        visibleFrames = [];
        UpdateHeaderVisibility();
        singlePlane = false;
        foreach (var view in ImageViews) view.SetImage(null, 0);
        ClearCachedDisplays();
        ImageGrid.Children.Clear();
        page = failures = 0;
        updatingScroll = true;
        ImageScroll.Value = 0;
        ImageScroll.Visibility = Visibility.Collapsed;
        ImageGrid.Margin = new(0, 36, 0, 0);
        updatingScroll = false;
        Status.Text = "";
        readingMetadata = false;
        completedFrameCount = 0;
        loadingModality = "";
        ImagesChanged?.Invoke();
    }

    private void LayoutButton_Click(object sender, RoutedEventArgs e)
    {
        // In mammography the layout button opens the view-pattern popup instead of the grid
        // picker.
        if (mammographyMode) { MammoPopup.IsOpen = !MammoPopup.IsOpen; return; }
        LayoutPopup.IsOpen = !LayoutPopup.IsOpen;
    }

    /// <summary>
    /// Marks the button whose Tag equals the current pattern.
    /// </summary>
    private void MammoPopup_Opened(object? sender, EventArgs e)
    {
        foreach (var button in MammoChoices.Children.OfType<Button>())
            button.BorderBrush = Equals(button.Tag, mammographyPattern)
                ? new SolidColorBrush(Color.FromRgb(123, 139, 157)) : Brushes.Transparent;
    }

    /// <summary>
    /// Stores the chosen pattern; ApplyImageLayout replaces the requested 1 by 4 with the pattern's
    /// own grid.
    /// </summary>
    private async void MammoLayout_Click(object sender, RoutedEventArgs e)
    {
        mammographyPattern = (string)((Button)sender).Tag;
        MammoPopup.IsOpen = false;
        await SetImageLayoutAsync(1, 4);
    }

    /// <summary>
    /// For each view and laterality key of the pattern, in order, picks the first visible frame
    /// that matches; keys without a match are dropped, so the remaining frames move up into the
    /// leading cells.
    /// </summary>
    private Frame?[] MammographyFrames()
    {
        var keys = mammographyPattern switch
        {
            "MLO" => new[] { ("MLO", false), ("MLO", true) },
            "CC" => new[] { ("CC", false), ("CC", true) },
            _ => new[] { ("MLO", false), ("MLO", true), ("CC", false), ("CC", true) }
        };
        return keys.Select(key => visibleFrames.FirstOrDefault(f =>
            f.Metadata.Mammography is { } mammography &&
            mammography.View == key.Item1 && mammography.Left == key.Item2))
            .Where(f => f != null).ToArray();
    }

    /// <summary>
    /// Shades the picker cells inside rows by columns; cell i sits at row i / 6 + 1 and column i %
    /// 6 + 1, so cell 8 is row 2, column 3. Shaded cells in the first row show their column number
    /// and those in the first column their row number.
    /// </summary>
    private void PreviewLayout(int rows, int columns)
    {
        for (int i = 0; i < LayoutChoices.Children.Count; i++)
        {
            int row = i / 6 + 1, column = i % 6 + 1;
            bool covered = row <= rows && column <= columns;
            var button = (Button)LayoutChoices.Children[i];
            button.Background = new SolidColorBrush(covered ? Color.FromRgb(123, 139, 157) : Color.FromRgb(27, 33, 41));
            button.Content = !covered ? "" : row == 1 ? column.ToString() :
                column == 1 ? row.ToString() : "";
        }
    }

    /// <summary>
    /// Closes whatever is open, then loads metadata in batches through ProgressiveImageLoader,
    /// turning each loaded image into one Frame per frame. The first batch sets up the grid and
    /// renders; later batches extend the frame list, keep the shown frame in place and repaint only
    /// when new frames could appear. The generation captured at the start makes every callback and
    /// the final cleanup ignore work once another open or close has happened.
    /// </summary>
    public async Task OpenAsync(IReadOnlyList<EnImage> images, int rows, int columns, CancellationToken token,
        int? mark = null, XElement? workspace = null)
    {
        CloseImages();
        openedImages = images.ToArray();
        // Saved workspace entries grouped by instance UID, one element per saved frame.
        Dictionary<string, XElement[]>? workspaceImages = workspace?
            .Elements("Image").GroupBy(n => (string?)n.Attribute("uid") ?? "")
            .ToDictionary(g => g.Key, g => g.ToArray());
        // Study marks 1 to 12 show an image; other values show none.
        if (mark is >= 1 and <= 12)
        {
            StudyMark.Source = new BitmapImage(new($"pack://application:,,,/Peldevio.UI;component/Assets/Mark/mark_bigger_{mark:00}.png"));
            StudyMark.Visibility = Visibility.Visible;
        }
        // Linked so both the caller's token and CloseImages can cancel this load.
        loading = CancellationTokenSource.CreateLinkedTokenSource(token);
        var cancellation = loading.Token;
        var version = generation;
        readingMetadata = true;
        loadingModality = images.FirstOrDefault()?.Series.Study.Modality ?? "";
        UpdateStatus();
        // Each image gets a pending transform so edits made before its metadata arrives are kept.
        foreach (var image in images) pendingOrientations[image] = new();
        try
        {
            bool firstShown = false;
            var initialLayout = PrineNia.Imaging.StartupLayout.ResolveImageLayout(rows, columns);
            // The startup's active slice is shown first; all other images follow from it.
            string activeUid = workspace != null ? "" :
                System.Windows.Application.Current is App app ? app.StartParameter.ActiveSliceUid : "";
            // Position of the startup's active image, -1 when none is given or found.
            var activeIndex = string.IsNullOrWhiteSpace(activeUid) ? -1 :
                Enumerable.Range(0, images.Count).FirstOrDefault(i =>
                    images[i].InstanceUid == activeUid, -1);
            // When the active image is not first, loading starts from it and wraps around, and
            // sourceOrder maps each image to its first original index so frames can be put back in
            // order: images A, B, C, D with C active load as C, D, A, B and are sorted back to A,
            // B, C, D.
            var sourceOrder = activeIndex > 0 ? images.Select((image, index) => (image, index))
                .GroupBy(item => item.image).ToDictionary(group => group.Key, group => group.First().index) : null;
            var layoutImages = activeIndex > 0
                ? images.Skip(activeIndex).Concat(images.Take(activeIndex)).ToArray()
                : images;
            bool activeApplied = false;
            // Batch size is the cell count of the initial layout.
            await ProgressiveImageLoader.LoadAsync(layoutImages, initialLayout.Rows * initialLayout.Columns,
                async (batch, showFirst) =>
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (version != generation) return;
                    var previousPage = page;
                    // The frame in the first cell before this batch; its new index keeps it in
                    // view.
                    var anchor = firstShown && page < visibleFrames.Length ? visibleFrames[page] : null;
                    foreach (var loaded in batch)
                    {
                        var orientation = pendingOrientations.GetValueOrDefault(loaded.Image);
                        pendingOrientations.Remove(loaded.Image);
                        var metadata = loaded.Metadata;
                        // Failed metadata counts as a failure and adds no frames.
                        if (metadata == null)
                        {
                            failures++;
                            continue;
                        }
                        // A study without an accession number takes one from loaded metadata while
                        // it still has none.
                        if (loaded.Image.Series.Study.AccessionNumber.Length == 0)
                            loaded.Image.Series.Study.AccessionNumber = metadata.AccessionNumber;
                        for (int frame = 0; frame < metadata.FrameCount; frame++)
                        {
                            var item = new Frame(loaded.Image, frame, metadata)
                            {
                                IsHidden = hideIncomingFrames
                            };
                            // Edits recorded before loading are copied into the new frame's
                            // transform and window.
                            if (orientation != null)
                            {
                                item.Transform.CopyOrientationFrom(orientation);
                                item.Window.Inverted = orientation.Inverted;
                                item.Window.ColorLut = orientation.ColorLut;
                                item.Window.Gamma = orientation.Gamma;
                                item.Window.Filter = orientation.Filter;
                                item.Transform.Zoom = orientation.Zoom;
                            }
                            // A saved workspace supplies each loaded frame's window, zoom and pan.
                            if (workspaceImages != null && workspaceImages.TryGetValue(loaded.Image.InstanceUid, out var savedImages) &&
                                (savedImages.FirstOrDefault(n => WorkspaceXml.Integer(n, "frame", 0) == frame) ??
                                savedImages.FirstOrDefault(n => n.Attribute("frame") == null)) is { } saved)
                                WorkspaceXml.Apply(saved, item.Window, item.Transform,
                                    Math.Max(1, ImageGrid.ActualWidth / initialLayout.Columns),
                                    Math.Max(1, ImageGrid.ActualHeight / initialLayout.Rows));
                            frames.Add(item);
                        }
                    }
                    bool mammographyOld = mammographyMode;
                    // Mammography is on when any frame has mammography data; a change after the
                    // first paint rebuilds the grid.
                    mammographyMode = frames.Any(f => f.Metadata.Mammography != null);
                    if (mammographyMode != mammographyOld && firstShown)
                        ApplyImageLayout(rows, columns);
                    var previousVisibleCount = VisibleImageCount;
                    // Restores the original image order, ties broken by frame number.
                    if (sourceOrder != null)
                        frames.Sort((a, b) => sourceOrder[a.Image].CompareTo(sourceOrder[b.Image]) is var c && c == 0 ? a.Number.CompareTo(b.Number) : c);
                    RebuildFrameIndex();
                    if (anchor != null)
                    {
                        // Keep the image that was shown first in place when new frames arrive.
                        var updatedIndex = Array.IndexOf(visibleFrames, anchor);
                        if (updatedIndex >= 0)
                        {
                            // syncStart moves with page so the sync anchor keeps pointing at the
                            // same frame.
                            syncStart += updatedIndex - page;
                            page = updatedIndex;
                        }
                    }
                    // The active image is looked up by instance or SOP UID until it has been found
                    // once.
                    int desiredIndex = !activeApplied && activeUid.Length > 0
                        ? Array.FindIndex(visibleFrames, f => f.Image.InstanceUid == activeUid ||
                        f.Metadata.SopInstanceUid == activeUid)
                        : -1;
                    if (desiredIndex >= 0 && !mammographyMode)
                    {
                        page = desiredIndex;
                        activeApplied = true;
                    }
                    // The first batch builds the grid and renders.
                    if (showFirst)
                    {
                        // Resets sync movement and pending searches before the first paint.
                        SetSyncMode(SyncMode);
                        ApplyImageLayout(rows, columns);
                        // ApplyImageLayout snaps page to a scroll boundary, so the active image
                        // index is set again after it.
                        if (desiredIndex >= 0 && !mammographyMode) page = desiredIndex;
                        syncStart = page;
                        updatingScroll = true;
                        ImageScroll.Value = page / (double)ScrollUnit;
                        updatingScroll = false;
                        LayoutButton.IsEnabled = frames.Count > 0;
                        await RenderPageAsync(version, cancellation);
                        firstShown = true;
                    }
                    else if (firstShown)
                    {
                        updatingScroll = true;
                        ImageScroll.Maximum = ScrollMaximum;
                        ImageScroll.Value = page / (double)ScrollUnit;
                        updatingScroll = false;
                        UpdateScrollBarVisibility();
                        // Repaint only when new frames could actually enter the current viewport.
                        if (page == previousPage && desiredIndex < 0 && !mammographyMode &&
                            (previousVisibleCount >= page + pageSize || VisibleImageCount <= previousVisibleCount))
                        {
                            // Example: page 0 with 4 cells and 10 frames already loaded fills the
                            // view, so only status and listeners are updated.
                            UpdateStatus();
                            ImagesChanged?.Invoke();
                        }
                        else await RenderPageAsync(version, cancellation);
                    }
                    // Yields at background priority so input and rendering run between batches.
                    await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
                }, cancellation, null,
                count =>
                {
                    // Progress updates are ignored after a close or cancellation.
                    if (version != generation || cancellation.IsCancellationRequested) return;
                    completedFrameCount = count;
                    UpdateStatus();
                }, this);
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Only the load that still owns the view clears the loading state.
            if (version == generation)
            {
                readingMetadata = false;
                DicomWorkQueue.ClearPreference(this);
                UpdateStatus();
                ImagesChanged?.Invoke();
            }
        }
    }

    public async Task SetImageLayoutAsync(int rows, int columns)
    {
        if (loading == null || frames.Count == 0) return;
        ApplyImageLayout(rows, columns);
        try { await RenderPageAsync(generation, loading.Token); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Rebuilds the grid for a layout. Mammography forces its pattern's grid (MLO_CC_V 2 by 2,
    /// MLO_CC 1 by 4, others 1 by 2) and page 0. The layout is resolved by StartupLayout, scroll
    /// range and steps are recomputed, the cache is cleared and pageSize new ImageView cells are
    /// created with their events forwarded. Incrementing layoutRevision makes renders started under
    /// the old grid drop their results.
    /// </summary>
    private void ApplyImageLayout(int rows, int columns)
    {
        layoutRevision++;
        if (mammographyMode)
        {
            rows = mammographyPattern == "MLO_CC_V" ? 2 : 1;
            columns = mammographyPattern == "MLO_CC" ? 4 : 2;
            page = 0;
        }
        var layout = PrineNia.Imaging.StartupLayout.ResolveImageLayout(rows, columns);
        pageSize = layout.Rows * layout.Columns;
        imageColumns = layout.Columns;
        updatingScroll = true;
        ImageScroll.Maximum = ScrollMaximum;
        ImageScroll.LargeChange = StackMode ? pageSize : layout.Rows;
        ImageScroll.SmallChange = PageMode ? layout.Rows : 1;
        // The scroll range follows density; keep the currently displayed first image at a page boundary.
        page = Math.Min(page / ScrollUnit, (int)ImageScroll.Maximum) * ScrollUnit;
        // page has just been snapped to a multiple of ScrollUnit: with unit 3, page 7 and maximum
        // 5 it becomes 2 × 3 = 6, and the scroll value 2.
        ImageScroll.Value = page / ScrollUnit; ImageScroll.ViewportSize = 1;
        UpdateScrollBarVisibility();
        updatingScroll = false;
        foreach (var view in ImageViews) view.SetImage(null, 0);
        ClearCachedDisplays();
        ImageGrid.Children.Clear();
        ImageGrid.RowDefinitions.Clear();
        ImageGrid.ColumnDefinitions.Clear();
        for (int row = 0; row < layout.Rows; row++) ImageGrid.RowDefinitions.Add(new());
        for (int column = 0; column < layout.Columns; column++) ImageGrid.ColumnDefinitions.Add(new());
        for (int i = 0; i < pageSize; i++)
        {
            ImageView view = new()
            {
                Margin = new(1)
            };
            // Cell events are re-raised from the view so listeners subscribe once per ViewWnd.
            view.ImageSelected += selected => ImageSelected?.Invoke(selected);
            view.GammaCompleted += selected => GammaCompleted?.Invoke(selected);
            view.WindowLevelCompleted += selected => WindowLevelCompleted?.Invoke(selected);
            view.TransformCompleted += (selected, pan) => TransformCompleted?.Invoke(selected, pan);
            // Cells fill row by row: with 3 columns, cell 4 goes to row 1, column 1.
            Grid.SetRow(view, i / layout.Columns);
            Grid.SetColumn(view, i % layout.Columns);
            ImageGrid.Children.Add(view);
        }
    }

    /// <summary>
    /// Wheel down steps forward and wheel up back through StackNavigation; Shift turns the sync
    /// broadcast into a local offset change.
    /// </summary>
    private async void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (mammographyMode || frames.Count == 0 || loading == null) return;
        int next = StackNavigation.Next(StackMode, PageMode, page, e.Delta < 0 ? 1 : -1,
            VisibleImageCount, imageColumns, pageSize);
        if (next == page) return;
        int requestedStep = next - page;
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        page = next;
        updatingScroll = true;
        ImageScroll.Value = page / ScrollUnit;
        updatingScroll = false;
        e.Handled = true;
        RequestSync(requestedStep, shift);
        try { await RenderPageAsync(generation, loading.Token); }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Scroll values become pages as the rounded value times ScrollUnit; updatingScroll screens out
    /// changes made by code.
    /// </summary>
    private async void OnScrollValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (updatingScroll || loading == null || frames.Count == 0) return;
        int next = (int)Math.Round(e.NewValue) * ScrollUnit;
        if (next == page) return;
        int requestedStep = next - page;
        page = next;
        RequestSync(requestedStep, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
        try { await RenderPageAsync(generation, loading.Token); }
        catch (OperationCanceledException) { }
    }

    // While page renders are outstanding (first frame included) the scout stays pending.
    private int pendingPageRenders;
    internal bool ScoutPresentationPending => readingMetadata || pendingPageRenders > 0;

    /// <summary>
    /// Counts pending renders for ScoutPresentationPending and raises ImagesChanged after each, so
    /// listeners see the pending state end.
    /// </summary>
    private async Task RenderPageAsync(int version, CancellationToken token)
    {
        pendingPageRenders++;
        try { await RenderPageCoreAsync(version, token); }
        finally { pendingPageRenders--; ImagesChanged?.Invoke(); }
    }

    /// <summary>
    /// Renders the current page into the cells. It takes a render ticket and the semaphore, reuses
    /// cached displays whose window settings still match, and renders the rest in parallel on
    /// DicomWorkQueue at the cell's device-pixel size. If page, layout, images and ticket are
    /// unchanged, it replaces the cache with the new displays and hands them to the cells. A failed
    /// frame leaves its cell empty; cancellation ends the render.
    /// </summary>
    private async Task RenderPageCoreAsync(int version, CancellationToken token)
    {
        // While suspended, rendering goes on only with cine expanded, and then just for the first
        // cell.
        if (displaySuspended && !CineExpanded) return;
        if (DicomImageLoader.RenderingDisabled) return;
        if (version != generation || token.IsCancellationRequested) return;
        long request = renderRequests.Next();
        await rendering.WaitAsync(token);
        try
        {
            if (version != generation || !renderRequests.IsCurrent(request)) return;
            int requestedPage = page;
            int requestedLayout = layoutRevision;
            IEnumerable<Frame?> source = mammographyMode
                ? MammographyFrames()
                : visibleFrames.Skip(page).Take(pageSize);
            var visible = source.Take(displaySuspended ? Math.Min(1, ImageGrid.Children.Count) : ImageGrid.Children.Count).ToArray();
            // Cache entries for frames no longer on the page are retired before rendering.
            foreach (var stale in displayCache.Keys.Where(key => !visible.Contains(key)).ToArray())
                RemoveCachedDisplay(stale);
            var dpi = VisualTreeHelper.GetDpi(this);
            // Target size in device pixels: a 400 by 300 cell at 150% asks for 600 by 450.
            var targetWidth = Math.Max(1, ImageGrid.ActualWidth / imageColumns * dpi.DpiScaleX);
            var targetHeight = Math.Max(1, ImageGrid.ActualHeight / Math.Max(1, pageSize / imageColumns) * dpi.DpiScaleY);
            // Captured so a CloseImages during the render cannot switch movie source partway
            // through the page.
            var currentMovieSource = movieSource;
            var rendered = visible.Select(frame =>
                displayCache.TryGetValue(frame!, out var cached) &&
                cached is (var display, var center, var width, var inverted, var lut, var gamma, var _) &&
                center == frame!.Window.Center && width == frame.Window.Width &&
                inverted == frame.Window.Inverted && ReferenceEquals(lut, frame.Window.ColorLut) &&
                gamma == frame.Window.Gamma && ReferenceEquals(cached.Filter, frame.Window.Filter) ? display : null)
                .ToArray();
            try
            {
                await Task.WhenAll(Enumerable.Range(0, visible.Length).Select(async i =>
                {
                    // Cached or superseded cells are skipped.
                    if (rendered[i] != null || !renderRequests.IsCurrent(request)) return;
                    // Cancellation propagates; any other exception becomes a null display, leaving
                    // that cell empty.
                    var display = await DicomWorkQueue.RunAsync(() =>
                    {
                        token.ThrowIfCancellationRequested();
                        if (!renderRequests.IsCurrent(request)) return null;
                        var frame = visible[i]!;
                        try
                        {
                            // Multi-frame objects are opened through the movie source.
                            return frame.Metadata.FrameCount > 1 ? currentMovieSource.Open(
                                frame.Image, frame.Number, frame.Window, frame.Metadata, token,
                                targetWidth, targetHeight)
                                : DicomImageLoader.OpenImage(frame.Image, frame.Number, frame.Window, frame.Metadata, token,
                                    targetWidth, targetHeight);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception) { return null; }
                    }, token);
                    rendered[i] = display;
                }));
                token.ThrowIfCancellationRequested();
                if (version != generation) return;
                if (!renderRequests.IsCurrent(request) || page != requestedPage ||
                    requestedLayout != layoutRevision) return;
                // Cached displays not reused on this page are retired; the reused and new ones are
                // cached again just after.
                ClearCachedDisplays(rendered);
                for (int i = 0; i < rendered.Length; i++)
                {
                    if (rendered[i] is { } display)
                        displayCache[visible[i]!] = new(display, display.Center, display.Width,
                            visible[i]!.Window.Inverted, visible[i]!.Window.ColorLut, visible[i]!.Window.Gamma, visible[i]!.Window.Filter);
                }
                if (!renderRequests.IsCurrent(request)) return;
                if (version != generation ||
                    page != requestedPage || requestedLayout != layoutRevision) return;
                // Cells past the rendered frames are cleared; the numbers passed to cells are
                // 1-based from requestedPage.
                for (int i = 0; i < ImageGrid.Children.Count; i++)
                {
                    var view = (ImageView)ImageGrid.Children[i];
                    if (i < rendered.Length && rendered[i] is { } display)
                    {
                        display.IsSelected = allImagesSelected;
                        display.SourceImage = visible[i]!.Image;
                        display.TransformState = visible[i]!.Transform;
                        display.Annotations = visible[i]!.Annotations;
                    }
                    view.SetImage(i < rendered.Length ? rendered[i] : null, requestedPage + i + 1);
                }
                ImagesChanged?.Invoke();
                UpdateStatus();
            }
            finally
            {
                // Displays retained by displayCache survive; everything else is retired for reuse.
                foreach (var display in rendered)
                    if (display != null && !displayCache.Values.Any(c => ReferenceEquals(c.Display, display)))
                        display.Retire();
            }
        }
        finally { rendering.Release(); }
    }

    /// <summary>
    /// Headers are hidden, and the layout popup closed, when no frame is visible.
    /// </summary>
    private void UpdateHeaderVisibility()
    {
        var visibility = visibleFrames.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        LeftHeader.Visibility = RightHeader.Visibility = visibility;
        if (visibility == Visibility.Collapsed) LayoutPopup.IsOpen = false;
    }

    /// <summary>
    /// Shows modality, 1-based position, total and study type. While metadata is loading the total
    /// is completed frames less hidden ones when that is larger: 40 completed with 5 hidden and 20
    /// visible shows 35.
    /// </summary>
    private void UpdateStatus()
    {
        UpdateCine();
        var first = page < visibleFrames.Length ? visibleFrames[page] : frames.FirstOrDefault();
        var modality = first?.Metadata.Modality ?? loadingModality;
        var type = (first?.Image ?? openedImages.FirstOrDefault())?.Series.Study.Type ?? "";
        var total = readingMetadata ? Math.Max(VisibleImageCount, completedFrameCount - HiddenImageCount) : VisibleImageCount;
        Status.Text = $"{modality} [{(VisibleImageCount == 0 ? 0 : page + 1)}/{total}] {type}".Trim();
    }

    /// <summary>
    /// One frame of an image with its own window, transform and annotations. As a positional record
    /// it compares by image, number and metadata, which is why displayCache uses reference
    /// comparison.
    /// </summary>
    private sealed record Frame(EnImage Image, int Number, DicomMetadata Metadata)
    {
        public string Path => Image.Path;
        public WindowLevel Window { get; } = new();
        public ImageTransformState Transform { get; } = new();
        private AnnotationCollection? annotations;
        /// <summary>
        /// Created on first use, so HasAnnotations can check without allocating.
        /// </summary>
        public AnnotationCollection Annotations => annotations ??= new();
        public bool HasAnnotations => annotations is { Count: > 0 };
        public bool IsHidden { get; set; }
    }

    /// <summary>
    /// A rendered display with the window settings it was rendered under; reuse requires every one
    /// of them to still match the frame.
    /// </summary>
    private sealed record CachedDisplay(DicomDisplayImage Display, double Center, double Width,
        bool Inverted, ColorLookupTable? ColorLut, double Gamma, ImageFilterStep? Filter);
}
