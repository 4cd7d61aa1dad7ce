using System.IO;
using System.Windows;
using System.Windows.Input;
using PrineNia.ApplicationServices;
using PrineNia.Controls;
using PrineNia.Imaging;
using PrineNia.Integration;

namespace PrineNia;

public partial class MainWindow
{
    // The controls of the pane initialized last, then of the pane the user last pressed or
    // focused; the window-level menu handlers act on these.
    private TopBar TopBarControl = null!;
    private ThumbWnd ThumbWndControl = null!;
    private ImageWnd ImageWndControl = null!;
    private MonitorPane PrimaryScreen = null!;
    private App? app;
    private string[] colorLuts = [];
    private Dictionary<string, ImageSortOrder> sortCommands = new();

    /// <summary>
    /// One monitor pane's controls with the window and application they belong to; the commands
    /// registered for that pane run on these.
    /// </summary>
    private sealed partial class PaneContext
    {
        public MainWindow owner = null!;
        public App app = null!;
        public MonitorPane pane = null!;
        public int monitorIndex;
        public TopBar TopBarControl = null!;
        public ThumbWnd ThumbWndControl = null!;
        public ImageWnd ImageWndControl = null!;

        /// <summary>
        /// Brings the cine commands in line with the image window: stepping and playing need a
        /// playable series, stop needs a running playback.
        /// </summary>
        internal void UpdateCineCommands()
        {
            bool cine = ImageWndControl.CanCine;
            TopBarControl.SetCommandState("ID_VIEW_CINEMODE", ImageWndControl.CanToggleCineMode, ImageWndControl.IsCineMode);
            foreach (var id in new[] { "ID_CINE_FIRST", "ID_CINE_LAST", "ID_CINE_PREVIOUS", "ID_CINE_NEXT", "ID_CINE_PLAY", "ID_CINE_REVERSE" })
                TopBarControl.SetCommandState(id, cine);
            TopBarControl.SetCommandState("ID_CINE_STOP", cine && ImageWndControl.CinePlaying);
            TopBarControl.SetCommandState("ID_CINE_LOOP", cine, ImageWndControl.CineLoopEnabled);
            TopBarControl.SetCommandState("ID_CINE_YOYO", cine, ImageWndControl.CineYoyoEnabled);
        }

        /// <summary>
        /// Checks the view layout that the image window shows.
        /// </summary>
        internal void CheckLayoutCommand()
        {
            foreach (var (rows, columns) in new[] { (1, 1), (1, 2), (1, 3), (2, 1), (2, 2), (2, 3) })
                TopBarControl.SetCommandState($"ID_VIEWLAYOUT_{rows}X{columns}", true,
                    ImageWndControl.RowCount == rows && ImageWndControl.ColumnCount == columns);
        }

        /// <summary>
        /// The floating window can only show a pane that holds images.
        /// </summary>
        internal void CheckFloatingCommand()
        {
            TopBarControl.SetCommandState("ID_VIEW_FLOATING", ImageWndControl.FloatingSource?.IsOpen == true);
        }

        internal void UpdateWorkspaceCommands()
        {
            bool ready = owner.WorkspaceReady;
            foreach (var id in new[] { "ID_FILE_LOADWORKSPACE", "ID_FILE_SAVEWORKSPACE", "ID_FILE_RESETWORKSPACE" })
                TopBarControl.SetCommandState(id, ready);
            // Loading and saving annotations share one busy flag and need an open study.
            bool annotations = !owner.savingAnnotations &&
                owner.monitorPanes.Any(p => p.ImageWndControl.OpenAnnotationStudies.Any());
            TopBarControl.SetCommandState("ID_FILE_LOADANNOTATION", annotations);
            TopBarControl.SetCommandState("ID_FILE_SAVEANNOTATION", annotations);
        }

        /// <summary>
        /// Checks the colour table of the active image, or "none"; images without colour table
        /// support disable the whole group.
        /// </summary>
        internal void UpdateLutCommands()
        {
            DicomDisplayImage? image = ImageWndControl.ActiveImage;
            bool enabled = image?.SupportsColorLut == true;
            string? current = image?.ColorLutName;
            TopBarControl.SetCommandState("ID_COLORLUT_NONE", enabled, current is null);
            foreach (var lut in owner.colorLuts)
                TopBarControl.SetCommandState($"ID_COLORLUT_FILE:{lut}", enabled,
                    string.Equals(current, lut, StringComparison.OrdinalIgnoreCase));
        }

        internal void UpdateUndoCommand()
        {
            TopBarControl.SetCommandState("ID_FILTER_UNDO", ImageWndControl.ActiveImage?.WindowState.Filter is not null);
        }

        /// <summary>
        /// The flip commands show whether the active image is mirrored that way.
        /// </summary>
        internal void UpdateMirroredCommand()
        {
            ImageTransformState? transform = ImageWndControl.ActiveImage?.TransformState;
            TopBarControl.SetCommandState("ID_IMAGE_FLIPHORIZONTALLY", transform is not null, transform?.FlipScaleX < 0);
            TopBarControl.SetCommandState("ID_IMAGE_FLIPVERTICALLY", transform is not null, transform?.FlipScaleY < 0);
        }

        /// <summary>
        /// Fills the window menu with the active image's own DICOM windows and VOI LUTs.
        /// </summary>
        internal void ShowWindowPresets()
        {
            var presets = new ImagePresetAction { image = ImageWndControl.ActiveImage, monitor = this };
            TopBarControl.UpdateVoiMenu(presets.image, ImageWndControl.ApplyVoiLutAsync, presets.ApplyPresetWindowAsync);
        }

        /// <summary>
        /// Opens the preset editor for the active image; afterwards every toolbar reads the
        /// presets again, since they may have changed.
        /// </summary>
        internal void OpenWindowPreset()
        {
            if (ImageWndControl.ActiveImage is not { } image) return;
            var presets = new ImagePresetAction { image = image, monitor = this };
            try
            {
                new WindowPresetDialog(image, Path.Combine(app.Settings.GetPathUserSetting(), "WindowPreset.xml"),
                    presets.ApplyPresetWindowAsync, ImageWndControl.ResetWindowAsync) { Owner = owner }.ShowDialog();
                foreach (MonitorPane other in owner.monitorPanes)
                    other.ToolBarControl.ReloadConfiguration();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException or FormatException)
            {
                MessageBox.Show(owner, ex.Message, "PrineNia", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        internal void OpenTagViewWindow()
        {
            if (ImageWndControl.ActiveImage?.SourceImage is not { } image) return;
            new DicomInfoWindow(image) { Owner = owner }.ShowDialog();
        }

        /// <summary>
        /// Shows the report of the active image's study, else of the pane's study, through the
        /// report plug-in.
        /// </summary>
        internal void ShowReport()
        {
            EnStudy? study = ImageWndControl.ActiveImage?.SourceImage?.Series.Study ?? pane.CurrentStudy;
            if (study is null) return;
            try
            {
                if (!PacsReport.Show(study))
                    MessageBox.Show(owner, Localization.Text("Report.NotFound", "No report exists for this study."),
                        "PrineNia", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException)
            {
                MessageBox.Show(owner, ex.Message, "PrineNia", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private sealed partial class ImageWndScope
    {
        public ImageWnd ImageWndControl = null!;
    }

    private PaneContext PaneCommands(MonitorPane pane) => new()
    {
        owner = this,
        app = (Application.Current as App)!,
        pane = pane,
        monitorIndex = pane.DataContext is int index ? index : 1,
        TopBarControl = pane.TopBarControl,
        ThumbWndControl = pane.ThumbWndControl,
        ImageWndControl = pane.ImageWndControl,
    };

    private MonitorPane? PaneOf(object? sender) =>
        monitorPanes.FirstOrDefault(p => ReferenceEquals(p, sender) || ReferenceEquals(p.ImageWndControl, sender));

    /// <summary>
    /// The pane last pressed or focused becomes the active monitor: keyboard shortcuts and the
    /// window-level handlers act on its controls.
    /// </summary>
    private void ActivateMonitor(object? sender)
    {
        if (sender is not MonitorPane pane || !monitorPanes.Contains(pane)) return;
        activeMonitor = pane;
        TopBarControl = pane.TopBarControl;
        ThumbWndControl = pane.ThumbWndControl;
        ImageWndControl = pane.ImageWndControl;
    }

    private void OnMonitorPanePreviewMouseDown(object sender, MouseButtonEventArgs e) => ActivateMonitor(sender);

    private void OnMonitorPaneGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => ActivateMonitor(sender);

    /// <summary>
    /// With single measurement set, each finished measurement hands the mouse back to the pointer
    /// of the pane it was drawn in; continuous measurement keeps the tool.
    /// </summary>
    private void OnMeasurementCompleted(object sender, RoutedEventArgs e)
    {
        if (app?.Settings.GetPrefSingleMeasure() == true && PaneOf(sender) is { } pane)
            pane.TopBarControl.Execute("ID_IMAGE_POINTER");
    }

    /// <summary>
    /// A mouse click bound in the settings to a menu command runs that command of the pane.
    /// </summary>
    private void OnChangeMouseAction(object sender, RoutedEventArgs e)
    {
        if (e is not ImageView.MouseActionEventArgs action || !action.Command.StartsWith("ID_", StringComparison.Ordinal) ||
            PaneOf(sender) is not { } pane)
            return;
        e.Handled = true;
        pane.TopBarControl.Execute(action.Command);
    }

    private void OnOpenShortcutMenu(object sender, RoutedEventArgs e)
    {
        if (PaneOf(sender) is not { } pane) return;
        e.Handled = true;
        pane.TopBarControl.ShowShortcutMenu(e.OriginalSource as FrameworkElement ?? pane.ImageWndControl);
    }

    /// <summary>
    /// Fast paging and the magnifier follow their check marks, so choosing another mouse tool
    /// turns them off.
    /// </summary>
    private void UpdateChangeCommand(TopBar topBar, ImageWnd imageWnd)
    {
        OnDisplayFastPagingTopClick(topBar, imageWnd);
        OnImageMagnifyTopChecked(topBar, imageWnd);
    }

    /// <summary>
    /// The window presets and the window reset need an active image.
    /// </summary>
    private void UpdateCtWindowCommand(TopBar topBar, ImageWnd imageWnd)
    {
        bool shown = imageWnd.ActiveImage is not null;
        topBar.SetCommandState("ID_WINDOW_PRESET", shown);
        topBar.SetCommandState("ID_WINDOW_RESET", shown);
    }

    private void UpdateWindowCommands() => OnPrintWindowTopUpdate();

    private void UpdateSeriesCommand()
    {
        OnDisplayNextSeriesTopUpdate();
        OnDisplayPreviousSeriesTopUpdate();
    }

    private void UpdateSeriesCommands()
    {
        OnDisplayShiftLeftTopUpdate();
        OnDisplayShiftRightTopUpdate();
        OnDisplayCopySeriesTopUpdate();
    }

    /// <summary>
    /// Sets the image window's modes for a mouse tool. The tools that only follow their check mark
    /// (magnifier, gamma, window level, ROI window, free rotation) first leave every drawing mode.
    /// </summary>
    internal void ApplyImageTool(ImageWnd imageWnd, MouseAction action)
    {
        PaneContext monitor = PaneOf(imageWnd) is { } pane ? PaneCommands(pane) : new PaneContext { owner = this, TopBarControl = TopBarControl, ImageWndControl = imageWnd };
        TopBar topBar = monitor.TopBarControl;
        var scope = new ImageWndScope { ImageWndControl = imageWnd };
        if (action is MouseAction.Magnify or MouseAction.GammaCorrection or MouseAction.WindowLevel or MouseAction.RoiWindowing)
            OnImagePointerTopUnchecked(imageWnd);
        switch (action)
        {
            case MouseAction.Pointer:
                OnImagePointerTopUnchecked(imageWnd);
                UpdateFreeRotateCommand(topBar, imageWnd);
                break;
            case MouseAction.Zoom: OnImageZoomTopChecked(imageWnd); break;
            case MouseAction.Magnify: OnImageMagnifyTopChecked(topBar, imageWnd); break;
            case MouseAction.Rotate: OnImagePointerTopUnchecked2(topBar, imageWnd); break;
            case MouseAction.GammaCorrection: UpdateGammaCommand(topBar, imageWnd); break;
            case MouseAction.WindowLevel: UpdateWindowCommand(topBar, imageWnd); break;
            case MouseAction.RoiWindowing: UpdateRoiWindowCommand(topBar, imageWnd); break;
            case MouseAction.Pan: ButtonOpen_Click(imageWnd); break;
            case MouseAction.Distance: ButtonLine_Click(imageWnd); break;
            case MouseAction.Parallel: ButtonRelativeDistance_Click(imageWnd); break;
            case MouseAction.LineProfilePixels: scope.ApplyProfileMode(); break;
            case MouseAction.LineProfileCentered: scope.ApplyCenterMode(); break;
            case MouseAction.AngleCenter: scope.ApplyCeMode(); break;
            case MouseAction.AngleSva: scope.ApplySvaMode(); break;
            case MouseAction.AngleCobb: scope.ApplyCobbMode(); break;
            case MouseAction.Ctr: scope.ApplyCtrMode(); break;
            case MouseAction.Probe: scope.ApplyProbeMode(); break;
            case MouseAction.AngleBase: scope.ApplyRelativeAngleMode(); break;
            case MouseAction.Angle: monitor.EnableAngleDrawing(); break;
        }
    }

    /// <summary>
    /// Area measurement, or ROI statistics when roi is set, drawn with the given shape.
    /// </summary>
    internal void ApplyImageTool(ImageWnd imageWnd, AreaShape shape, bool roi)
    {
        var monitor = new PaneContext { owner = this, ImageWndControl = imageWnd };
        if (roi) new RoiToolAction { shape = shape, view = monitor }.Run();
        else new LineToolAction { shape = shape, view = monitor }.Run();
    }

    /// <summary>
    /// Text annotations: the arrow, cross and curve have their own tools; plain text, title and
    /// description share the text tool with their own kind.
    /// </summary>
    internal void ApplyImageTool(ImageWnd imageWnd, TextAnnotationKind kind)
    {
        switch (kind)
        {
            case TextAnnotationKind.Arrow: ButtonArrow_Click(imageWnd); break;
            case TextAnnotationKind.Cross: ButtonCross_Click(imageWnd); break;
            case TextAnnotationKind.CurvePolyline: ButtonCurvePolyline_Click(imageWnd); break;
            default:
                ButtonText_Click(imageWnd);
                imageWnd.SetValue(ImageView.TextKindProperty, kind);
                break;
        }
    }

    /// <summary>
    /// Markings: cross and ROI have their own tools; the other shapes share the line-marking tool
    /// with their own kind.
    /// </summary>
    internal void ApplyImageTool(ImageWnd imageWnd, MarkingKind kind)
    {
        switch (kind)
        {
            case MarkingKind.Cross: ButtonMarkingCross_Click(imageWnd); break;
            case MarkingKind.Roi: ButtonMarkingRoi_Click(imageWnd); break;
            default:
                ButtonMarkingLine_Click(imageWnd);
                imageWnd.SetValue(ImageView.MarkingKindProperty, kind);
                break;
        }
    }
}
