/*
 * Declares the inherited attached properties and bubbling routed events through which a parent
 * switches this image view between tools such as zoom, pan, window level, gamma, magnifier, probe
 * and the drawing modes. It also holds the mouse handlers for zoom, pan and magnifier drags. Most
 * property callbacks cancel the edit that the old mode had in progress (polyline, line, text
 * editor, gamma, magnifier or window ROI), so only one tool holds half-finished state. A zoom or
 * pan drag is recorded in OnMouseDown, applied to display.TransformState in OnMouseMove and
 * reported in OnMouseUp. The magnifier drag follows the same capture-driven pattern with its own
 * fields.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Peldevio.Imaging;
using PrineNia.Imaging;
using PrineNia.Settings;
using System.Linq;

namespace PrineNia.Controls;

public sealed partial class ImageView : UserControl
{
    /// <summary>
    /// Turning annotations off drops any edit, the probe and an open annotation menu, so nothing
    /// stays active on a hidden layer. The redraw runs in both directions.
    /// </summary>
    public static readonly DependencyProperty IsAnnotationVisibleProperty =
        DependencyProperty.RegisterAttached(nameof(IsAnnotationVisible), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits, (d, e) =>
            {
                // Inherited values also reach descendants that are not ImageView, and the callback
                // runs for each of them, so those are skipped here.
                if (d is not ImageView view)
                {
                    return;
                }
                if (!(bool)e.NewValue)
                {
                    view.CancelAnnotationEditing();
                    view.ClearProbe();
                    if (view.annotationMenu is not null)
                    {
                        view.annotationMenu.IsOpen = false;
                    }
                }
                view.DrawAnnotations();
            }));
    /// <summary>
    /// A colour change only redraws. No tool state depends on it.
    /// </summary>
    public static readonly DependencyProperty MeasurementColorProperty =
        DependencyProperty.RegisterAttached(nameof(MeasurementColor), typeof(Color), typeof(ImageView),
            new FrameworkPropertyMetadata(Colors.White, FrameworkPropertyMetadataOptions.Inherits,
                (d, _) => (d as ImageView)?.DrawAnnotations()));
    /// <summary>
    /// Only switching off cancels a pending line. Switching on leaves the current state alone.
    /// </summary>
    public static readonly DependencyProperty IsLineDrawingEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsLineDrawingEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, e) =>
                {
                    if (d is ImageView view && !(bool)e.NewValue)
                    {
                        view.CancelLine();
                    }
                }));
    /// <summary>
    /// Any change cancels the pending line, including a switch from one shape to another, because a
    /// line started for one shape is dropped.
    /// </summary>
    public static readonly DependencyProperty AreaShapeProperty =
        DependencyProperty.RegisterAttached(nameof(AreaShape), typeof(AreaShape), typeof(ImageView),
            new FrameworkPropertyMetadata(AreaShape.None, FrameworkPropertyMetadataOptions.Inherits,
                (d, e) =>
                {
                    if (d is ImageView view)
                    {
                        view.CancelLine();
                    }
                }));
    /// <summary>
    /// This and the similar drawing toggles cancel the pending polyline on every change, on or off,
    /// so a half-drawn polyline never carries over into another mode.
    /// </summary>
    public static readonly DependencyProperty IsCeDrawingEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsCeDrawingEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, _) => (d as ImageView)?.CancelPolyline()));
    public static readonly DependencyProperty IsCenterDrawingEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsCenterDrawingEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, _) => (d as ImageView)?.CancelPolyline()));
    public static readonly DependencyProperty IsCobbDrawingEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsCobbDrawingEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, _) => (d as ImageView)?.CancelPolyline()));
    /// <summary>
    /// Static, so one array is shared by every ImageView instance. It starts empty rather than
    /// null.
    /// </summary>
    private static LineAnnotation[] annotationClipboard = Array.Empty<LineAnnotation>();
    /// <summary>
    /// Built once from the values (1, 2) and (4, 2) and shared by every instance.
    /// </summary>
    private static readonly DoubleCollection AnnotationDots = FrozenDashes(1, 2);
    private static readonly DoubleCollection AnnotationDashes = FrozenDashes(4, 2);

    /// <summary>
    /// Bubbling, so any ancestor can handle it without a reference to this control.
    /// </summary>
    public static readonly RoutedEvent MeasurementCompletedEvent = EventManager.RegisterRoutedEvent(
        nameof(MeasurementCompleted), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageView));

    /// <summary>Routed event requesting the parent viewport shortcut menu.</summary>
    public static readonly RoutedEvent ShortcutMenuRequestedEvent = EventManager.RegisterRoutedEvent(
        nameof(ShortcutMenuRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageView));

    /// <summary>
    /// A visibility change redraws the ruler. DrawRuler is expected to honour the new value.
    /// </summary>
    public static readonly DependencyProperty IsRulerVisibleProperty =
        DependencyProperty.RegisterAttached(nameof(IsRulerVisible), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits,
                (d, _) => (d as ImageView)?.DrawRuler()));
    public static readonly DependencyProperty IsTextOverlayVisibleProperty =
        DependencyProperty.RegisterAttached(nameof(IsTextOverlayVisible), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits,
                (d, _) => (d as ImageView)?.UpdateOverlayVisibility()));
    /// <summary>
    /// Enabling window level drops any annotation edit. Disabling it while the left button still
    /// holds PixelImage's capture releases that capture, which ends the running window-level drag.
    /// </summary>
    public static readonly DependencyProperty IsWindowLevelEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsWindowLevelEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, e) =>
                {
                    if (d is not ImageView view)
                    {
                        return;
                    }
                    if ((bool)e.NewValue)
                    {
                        view.CancelAnnotationEditing();
                    }
                    else if (view.PixelImage.IsMouseCaptured && Mouse.LeftButton == MouseButtonState.Pressed)
                    {
                        view.PixelImage.ReleaseMouseCapture();
                    }
                }));
    /// <summary>
    /// No callback. The value is read when a drag starts and on each move, and OnMouseMove ends a
    /// drag once the matching mode is turned off.
    /// </summary>
    public static readonly DependencyProperty IsZoomEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsZoomEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    /// <summary>
    /// Pan also has no callback. OnMouseDown gives it priority over zoom when both are on.
    /// </summary>
    public static readonly DependencyProperty IsPanEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsPanEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    public static readonly DependencyProperty IsCtrDrawingEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsCtrDrawingEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, _) => (d as ImageView)?.CancelPolyline()));
    /// <summary>
    /// Disabling gamma calls EndGamma with complete set to false. Enabling it drops any annotation
    /// edit.
    /// </summary>
    public static readonly DependencyProperty IsGammaEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsGammaEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, e) =>
                {
                    if (d is not ImageView view)
                    {
                        return;
                    }
                    if ((bool)e.NewValue)
                    {
                        view.CancelAnnotationEditing();
                    }
                    else
                    {
                        view.EndGamma(complete: false);
                    }
                }));
    /// <summary>
    /// Disabling the magnifier ends a running magnify. Enabling it drops any annotation edit.
    /// </summary>
    public static readonly DependencyProperty IsMagnifyEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsMagnifyEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, e) =>
                {
                    if (d is not ImageView view)
                    {
                        return;
                    }
                    if (!(bool)e.NewValue)
                    {
                        view.EndMagnify();
                    }
                    else
                    {
                        view.CancelAnnotationEditing();
                    }
                }));
    /// <summary>
    /// Any change of marking kind cancels the pending line.
    /// </summary>
    public static readonly DependencyProperty MarkingKindProperty =
        DependencyProperty.RegisterAttached(nameof(MarkingKind), typeof(MarkingKind), typeof(ImageView),
            new FrameworkPropertyMetadata(MarkingKind.None, FrameworkPropertyMetadataOptions.Inherits,
                (d, _) => (d as ImageView)?.CancelLine()));
    /// <summary>
    /// No callback. The colour is read only when a marking is made, so a change does not repaint
    /// existing ones.
    /// </summary>
    public static readonly DependencyProperty MarkingColorProperty =
        DependencyProperty.RegisterAttached(nameof(MarkingColor), typeof(Color), typeof(ImageView),
            new FrameworkPropertyMetadata(Colors.White, FrameworkPropertyMetadataOptions.Inherits));
    /// <summary>
    /// Only enabling fast paging drops an annotation edit. Disabling it does nothing here.
    /// </summary>
    public static readonly DependencyProperty IsFastPagingEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsFastPagingEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, e) =>
                {
                    if (d is ImageView view && (bool)e.NewValue)
                    {
                        view.CancelAnnotationEditing();
                    }
                }));

    /// <summary>
    /// Defaults to null, so readers must handle the case where no ancestor has set settings.
    /// </summary>
    public static readonly DependencyProperty MouseSettingsProperty =
        DependencyProperty.RegisterAttached(nameof(MouseSettings), typeof(PrineNiaSettings), typeof(ImageView),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
    public static readonly RoutedEvent MouseActionRequestedEvent = EventManager.RegisterRoutedEvent(
        nameof(MouseActionRequested), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ImageView));

    /// <summary>
    /// Only switching off cancels the pending polyline.
    /// </summary>
    public static readonly DependencyProperty IsPolylineDrawingEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsPolylineDrawingEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, e) =>
                {
                    if (d is ImageView view && !(bool)e.NewValue)
                    {
                        view.CancelPolyline();
                    }
                }));
    public static readonly DependencyProperty IsRelativeDistanceEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsRelativeDistanceEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, _) => (d as ImageView)?.CancelPolyline()));
    public static readonly DependencyProperty IsAngleDrawingEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsAngleDrawingEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, _) => (d as ImageView)?.CancelPolyline()));
    public static readonly DependencyProperty IsRelativeAngleEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsRelativeAngleEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, _) => (d as ImageView)?.CancelPolyline()));
    /// <summary>
    /// Switching the probe off clears its display. Switching it on leaves nothing to clear.
    /// </summary>
    public static readonly DependencyProperty IsProbeEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsProbeEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, e) =>
                {
                    if (d is ImageView view && !(bool)e.NewValue)
                    {
                        view.ClearProbe();
                    }
                }));
    /// <summary>
    /// The profile and ROI toggles cancel the pending line on every change, in either direction.
    /// </summary>
    public static readonly DependencyProperty IsProfileDrawingEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsProfileDrawingEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, e) =>
                {
                    if (d is ImageView view)
                    {
                        view.CancelLine();
                    }
                }));
    public static readonly DependencyProperty IsRoiDrawingEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsRoiDrawingEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, e) =>
                {
                    if (d is ImageView view)
                    {
                        view.CancelLine();
                    }
                }));
    /// <summary>
    /// Static with an initial count of 2, so across all instances at most two callers can hold it
    /// at the same time.
    /// </summary>
    private static readonly SemaphoreSlim RoiWorkers = new(2);
    /// <summary>
    /// A change redraws the shutter, both when it is shown and when it is hidden.
    /// </summary>
    public static readonly DependencyProperty IsShutterVisibleProperty =
        DependencyProperty.RegisterAttached(nameof(IsShutterVisible), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, _) => (d as ImageView)?.DrawShutter()));
    public static readonly DependencyProperty IsSvaDrawingEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsSvaDrawingEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, _) => (d as ImageView)?.CancelPolyline()));
    /// <summary>
    /// A change of text kind first finishes the open text editor with false, then cancels the
    /// pending line.
    /// </summary>
    public static readonly DependencyProperty TextKindProperty =
        DependencyProperty.RegisterAttached(nameof(TextKind), typeof(TextAnnotationKind), typeof(ImageView),
            new FrameworkPropertyMetadata(TextAnnotationKind.Text, FrameworkPropertyMetadataOptions.Inherits,
                (d, e) =>
                {
                    if (d is ImageView view)
                    {
                        view.FinishTextEditor(false);
                        view.CancelLine();
                    }
                }));
    public static readonly DependencyProperty TextColorProperty =
        DependencyProperty.RegisterAttached(nameof(TextColor), typeof(Color), typeof(ImageView),
            new FrameworkPropertyMetadata(Colors.White, FrameworkPropertyMetadataOptions.Inherits));
    /// <summary>
    /// Any change ends a running window ROI. Only a switch to on also drops the annotation edit.
    /// </summary>
    public static readonly DependencyProperty IsWindowRoiEnabledProperty =
        DependencyProperty.RegisterAttached(nameof(IsWindowRoiEnabled), typeof(bool), typeof(ImageView),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits,
                (d, e) =>
                {
                    if (d is not ImageView view)
                    {
                        return;
                    }
                    view.EndWindowRoi();
                    if ((bool)e.NewValue)
                    {
                        view.CancelAnnotationEditing();
                    }
                }));

    // CLR wrappers of the properties above. IsWindowLevelEnabled is read through the method of that
    // name.
    public bool IsAnnotationVisible { get => (bool)GetValue(IsAnnotationVisibleProperty); set => SetValue(IsAnnotationVisibleProperty, value); }
    public Color MeasurementColor { get => (Color)GetValue(MeasurementColorProperty); set => SetValue(MeasurementColorProperty, value); }
    public bool IsLineDrawingEnabled { get => (bool)GetValue(IsLineDrawingEnabledProperty); set => SetValue(IsLineDrawingEnabledProperty, value); }
    public AreaShape AreaShape { get => (AreaShape)GetValue(AreaShapeProperty); set => SetValue(AreaShapeProperty, value); }
    public bool IsCeDrawingEnabled { get => (bool)GetValue(IsCeDrawingEnabledProperty); set => SetValue(IsCeDrawingEnabledProperty, value); }
    public bool IsCenterDrawingEnabled { get => (bool)GetValue(IsCenterDrawingEnabledProperty); set => SetValue(IsCenterDrawingEnabledProperty, value); }
    public bool IsCobbDrawingEnabled { get => (bool)GetValue(IsCobbDrawingEnabledProperty); set => SetValue(IsCobbDrawingEnabledProperty, value); }
    public bool IsRulerVisible { get => (bool)GetValue(IsRulerVisibleProperty); set => SetValue(IsRulerVisibleProperty, value); }
    public bool IsTextOverlayVisible { get => (bool)GetValue(IsTextOverlayVisibleProperty); set => SetValue(IsTextOverlayVisibleProperty, value); }
    public bool IsZoomEnabled { get => (bool)GetValue(IsZoomEnabledProperty); set => SetValue(IsZoomEnabledProperty, value); }
    public bool IsPanEnabled { get => (bool)GetValue(IsPanEnabledProperty); set => SetValue(IsPanEnabledProperty, value); }
    public bool IsCtrDrawingEnabled { get => (bool)GetValue(IsCtrDrawingEnabledProperty); set => SetValue(IsCtrDrawingEnabledProperty, value); }
    public bool IsGammaEnabled { get => (bool)GetValue(IsGammaEnabledProperty); set => SetValue(IsGammaEnabledProperty, value); }
    public bool IsMagnifyEnabled { get => (bool)GetValue(IsMagnifyEnabledProperty); set => SetValue(IsMagnifyEnabledProperty, value); }
    public MarkingKind MarkingKind { get => (MarkingKind)GetValue(MarkingKindProperty); set => SetValue(MarkingKindProperty, value); }
    public Color MarkingColor { get => (Color)GetValue(MarkingColorProperty); set => SetValue(MarkingColorProperty, value); }
    public bool IsFastPagingEnabled { get => (bool)GetValue(IsFastPagingEnabledProperty); set => SetValue(IsFastPagingEnabledProperty, value); }
    /// <summary>
    /// Nullable because the property's default value is null.
    /// </summary>
    public PrineNiaSettings? MouseSettings { get => (PrineNiaSettings?)GetValue(MouseSettingsProperty); set => SetValue(MouseSettingsProperty, value); }
    public bool IsPolylineDrawingEnabled { get => (bool)GetValue(IsPolylineDrawingEnabledProperty); set => SetValue(IsPolylineDrawingEnabledProperty, value); }
    public bool IsRelativeDistanceEnabled { get => (bool)GetValue(IsRelativeDistanceEnabledProperty); set => SetValue(IsRelativeDistanceEnabledProperty, value); }
    public bool IsAngleDrawingEnabled { get => (bool)GetValue(IsAngleDrawingEnabledProperty); set => SetValue(IsAngleDrawingEnabledProperty, value); }
    public bool IsRelativeAngleEnabled { get => (bool)GetValue(IsRelativeAngleEnabledProperty); set => SetValue(IsRelativeAngleEnabledProperty, value); }
    public bool IsProbeEnabled { get => (bool)GetValue(IsProbeEnabledProperty); set => SetValue(IsProbeEnabledProperty, value); }
    public bool IsProfileDrawingEnabled { get => (bool)GetValue(IsProfileDrawingEnabledProperty); set => SetValue(IsProfileDrawingEnabledProperty, value); }
    public bool IsRoiDrawingEnabled { get => (bool)GetValue(IsRoiDrawingEnabledProperty); set => SetValue(IsRoiDrawingEnabledProperty, value); }
    public bool IsShutterVisible { get => (bool)GetValue(IsShutterVisibleProperty); set => SetValue(IsShutterVisibleProperty, value); }
    public bool IsSvaDrawingEnabled { get => (bool)GetValue(IsSvaDrawingEnabledProperty); set => SetValue(IsSvaDrawingEnabledProperty, value); }
    public TextAnnotationKind TextKind { get => (TextAnnotationKind)GetValue(TextKindProperty); set => SetValue(TextKindProperty, value); }
    public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
    public bool IsWindowRoiEnabled { get => (bool)GetValue(IsWindowRoiEnabledProperty); set => SetValue(IsWindowRoiEnabledProperty, value); }

    /// <summary>
    /// These wrappers add and remove handlers on the routed events, so listeners on ancestors and
    /// on this control share one mechanism.
    /// </summary>
    public event RoutedEventHandler MeasurementCompleted { add => AddHandler(MeasurementCompletedEvent, value); remove => RemoveHandler(MeasurementCompletedEvent, value); }
    public event RoutedEventHandler ShortcutMenuRequested { add => AddHandler(ShortcutMenuRequestedEvent, value); remove => RemoveHandler(ShortcutMenuRequestedEvent, value); }
    public event RoutedEventHandler MouseActionRequested { add => AddHandler(MouseActionRequestedEvent, value); remove => RemoveHandler(MouseActionRequestedEvent, value); }

    /// <summary>
    /// Unlike the routed events, WindowLevelCompleted is a plain event and reaches only direct
    /// subscribers.
    /// </summary>
    private void RaiseWindowLevelCompleted(DicomDisplayImage image)
    {
        WindowLevelCompleted?.Invoke(image);
    }

    /// <summary>
    /// Without a display there is nothing to select, so no menu is requested. ImageSelected runs
    /// before the routed event, so its handlers see this image selected before
    /// ShortcutMenuRequested handlers run.
    /// </summary>
    private void RaiseShortcutMenuRequested()
    {
        if (display is null)
        {
            return;
        }
        ImageSelected?.Invoke(display);
        RaiseEvent(new RoutedEventArgs(ShortcutMenuRequestedEvent, this));
    }

    private bool IsWindowLevelEnabled()
    {
        return (bool)GetValue(IsWindowLevelEnabledProperty);
    }

    private void RaiseImageSelected(DicomDisplayImage image)
    {
        ImageSelected?.Invoke(image);
    }

    /// <summary>
    /// WPF raises LayoutUpdated after every layout pass on the dispatcher, not only after this
    /// control's layout, so this refresh runs often.
    /// </summary>
    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        DrawScoutLines();
        DrawAnnotations();
        UpdateZoom();
        positionLabels.Update(display);
    }

    /// <summary>
    /// UpdateImageSizing runs before the two redraws, so scout lines and annotations are drawn
    /// after sizing has been updated for the new size.
    /// </summary>
    private void OnSizePropertyChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateImageSizing();
        DrawScoutLines();
        DrawAnnotations();
    }

    /// <summary>
    /// Does nothing if another handler already took the event or if the probe, line or polyline
    /// tool is active, because those tools own the click.
    /// </summary>
    private void OnMouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (e.Handled || (bool)GetValue(IsProbeEnabledProperty)
            || (bool)GetValue(IsLineDrawingEnabledProperty) || (bool)GetValue(IsPolylineDrawingEnabledProperty))
        {
            return;
        }
        // Any other press selects the image, even when no drag follows.
        if (display is not null)
        {
            ImageSelected?.Invoke(display);
        }
        // If both pan and zoom are enabled, this flag makes the drag a pan.
        bool shiftDrag = (bool)GetValue(IsPanEnabledProperty);
        // A drag starts only with a display, on a single click and with the right button up.
        // Double clicks and two-button presses never start one.
        if ((!shiftDrag && !(bool)GetValue(IsZoomEnabledProperty))
            || display is null || e.ClickCount != 1 || Mouse.RightButton == MouseButtonState.Pressed)
        {
            return;
        }
        // The start values are stored so each move is computed from the press point rather than
        // added up from move to move.
        zoomOrigin = e.GetPosition(this);
        zoomStart = imageScale.ScaleX;
        panStart = new Point(imageOffset.X, imageOffset.Y);
        panDragging = shiftDrag;
        // zoomDragging stays false if capture fails, so no drag starts. It serves as the active
        // flag for both pan and zoom.
        zoomDragging = CaptureMouse();
        if (zoomDragging)
        {
            Cursor = shiftDrag ? Cursors.SizeAll : Cursors.SizeNS;
        }
    }

    private void OnMouseMove(object? sender, MouseEventArgs e)
    {
        if (!zoomDragging)
        {
            return;
        }
        // Ends the drag if the left button was released without a mouse-up reaching here, or if
        // the active mode was switched off mid-drag. Resetting zoomDragging and the cursor is left
        // to OnLostMouseCapture.
        if (e.LeftButton != MouseButtonState.Pressed
            || !(bool)GetValue(panDragging ? IsPanEnabledProperty : IsZoomEnabledProperty))
        {
            ReleaseMouseCapture();
            return;
        }
        if (panDragging)
        {
            // The new offset is the start offset plus the total pointer movement. Starting at (10,
            // 20) and moving by (+30, −5) gives (40, 15).
            Vector delta = e.GetPosition(this) - zoomOrigin;
            if (display is null)
            {
                return;
            }
            display.TransformState.X = panStart.X + delta.X;
            display.TransformState.Y = panStart.Y + delta.Y;
            e.Handled = true;
            return;
        }
        // Dragging up makes vertical positive, and every 150 px multiplies the zoom by e. From
        // 1.0, 150 px up gives about 2.72 and 300 px down gives about 0.14. From 10, 150 px up
        // would give 27.2, which is clamped to 20.
        double vertical = zoomOrigin.Y - e.GetPosition(this).Y;
        double zoom = Math.Clamp(zoomStart * Math.Exp(vertical / 150), 0.05, 20);
        if (display is not null)
        {
            display.TransformState.Zoom = zoom;
        }
        // UpdateZoom runs even when display is null.
        UpdateZoom();
        e.Handled = true;
    }

    /// <summary>
    /// Ends a pan or zoom drag and raises TransformCompleted only if the rendered offset or scale
    /// differs from its start value. A click without movement therefore reports nothing.
    /// </summary>
    private void OnMouseUp(object? sender, MouseButtonEventArgs e)
    {
        if (!zoomDragging)
        {
            return;
        }
        // The image and mode are read before capture is released, because that release triggers
        // the lost-capture reset.
        DicomDisplayImage? image = display;
        bool pan = panDragging;
        // For a pan both axes of imageOffset are compared; for a zoom only ScaleX is compared
        // against zoomStart.
        bool changed = pan
            ? imageOffset.X != panStart.X || imageOffset.Y != panStart.Y
            : imageScale.ScaleX != zoomStart;
        ReleaseMouseCapture();
        if (changed && image is not null)
        {
            TransformCompleted?.Invoke(image, pan);
        }
    }

    /// <summary>
    /// Runs on every loss of capture, whether the code released it or something else took it, so
    /// this is the one place the drag flag and cursor are reset. A null Cursor lets the inherited
    /// cursor apply again.
    /// </summary>
    private void OnLostMouseCapture(object? sender, MouseEventArgs e)
    {
        zoomDragging = false;
        Cursor = null;
    }

    /// <summary>
    /// Releasing capture when the control is unloaded mid-drag keeps a removed control from holding
    /// the mouse.
    /// </summary>
    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (zoomDragging)
        {
            ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Handles this control's own size change, separate from OnSizePropertyChanged.
    /// </summary>
    private void OnOwnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        UpdateOverlayVisibility();
        UpdateZoom();
    }

    /// <summary>
    /// Appends a new panel to overlay. Its two alignments decide which edge or corner of the
    /// overlay it sits in.
    /// </summary>
    private StackPanel AddPanel(HorizontalAlignment horizontal, VerticalAlignment vertical)
    {
        StackPanel panel = new() { HorizontalAlignment = horizontal, VerticalAlignment = vertical };
        overlay.Children.Add(panel);
        return panel;
    }

    /// <summary>
    /// Empty text adds nothing at all. For a mammogram, the top panel on the right when
    /// mammography.Left is true (or on the left otherwise) drops its last two lines and gets
    /// MammoLabels after the text.
    /// </summary>
    private void AddText(StackPanel panel, string text)
    {
        if (text.Length == 0)
        {
            return;
        }
        MammographyInfo? mammography = display?.Metadata?.Mammography;
        bool mammogram = mammography is not null && panel.VerticalAlignment == VerticalAlignment.Top
            && panel.HorizontalAlignment == (mammography.Left ? HorizontalAlignment.Right : HorizontalAlignment.Left);
        if (mammogram)
        {
            // Splitting on '\n' counts a trailing newline as an empty line. "a\nb\nc\nd" keeps
            // "a\nb", "a\nb\n" keeps "a", and a single line keeps nothing, leaving an empty
            // TextBlock.
            string[] lines = text.Split('\n');
            text = string.Join("\n", lines.Take(Math.Max(0, lines.Length - 2)));
        }
        // The text is right-aligned in right-side panels and left-aligned in all others.
        panel.Children.Add(new TextBlock
        {
            Text = text,
            TextAlignment = panel.HorizontalAlignment == HorizontalAlignment.Right ? TextAlignment.Right : TextAlignment.Left
        });
        if (mammogram)
        {
            // The null-forgiving operator holds because mammogram is true only when mammography is
            // not null.
            panel.Children.Add(new MammoLabels(mammography!));
        }
    }

    /// <summary>
    /// Starts a magnifier drag only with magnify enabled, a display and the right button up. The
    /// event is marked handled before capture is tried.
    /// </summary>
    private void OnMagnifyMouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (!(bool)GetValue(IsMagnifyEnabledProperty) || display is null
            || Mouse.RightButton == MouseButtonState.Pressed)
        {
            return;
        }
        e.Handled = true;
        Focus();
        ImageSelected?.Invoke(display);
        magnifyCenter = e.GetPosition(this);
        magnifyAdjustmentStart = magnifyCenter;
        // Shift takes priority over Control, so with both held the mode is Shift. With neither
        // held the mode is None.
        magnifyModifier = (Keyboard.Modifiers & ModifierKeys.Shift) != 0
            ? ModifierKeys.Shift
            : Keyboard.Modifiers & ModifierKeys.Control;
        // The scale and size at the press are stored so later moves adjust them relative to the
        // drag's start.
        magnifyScaleStart = magnifyScale;
        magnifySizeStart = magnifySize;
        magnifyDragging = CaptureMouse();
        // If capture fails, nothing is shown and the cursor is left unchanged.
        if (!magnifyDragging)
        {
            return;
        }
        // The previous cursor is saved so it can be restored after the hidden-cursor magnify ends.
        magnifyPreviousCursor = Cursor;
        Cursor = Cursors.None;
        magnifySurface.Visibility = Visibility.Visible;
        RequestMagnifyUpdate();
    }

    /// <summary>
    /// Moves use the modifier held at that moment. With Shift the horizontal movement changes the
    /// scale, with Control it changes the size, and with neither the magnifier follows the pointer.
    /// </summary>
    private void OnMagnifyMouseMove(object? sender, MouseEventArgs e)
    {
        if (!magnifyDragging)
        {
            return;
        }
        // If the button was released without a mouse-up reaching here, the magnify ends.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndMagnify();
            return;
        }
        e.Handled = true;
        Point current = e.GetPosition(this);
        ModifierKeys modifier = (Keyboard.Modifiers & ModifierKeys.Shift) != 0
            ? ModifierKeys.Shift
            : Keyboard.Modifiers & ModifierKeys.Control;
        // When the modifier changes, the start point and values are reset. Otherwise the
        // horizontal distance built up under one modifier would suddenly apply to the other
        // quantity.
        if (modifier != magnifyModifier)
        {
            magnifyAdjustmentStart = current;
            magnifyScaleStart = magnifyScale;
            magnifySizeStart = magnifySize;
            magnifyModifier = modifier;
        }
        double horizontalChange = current.X - magnifyAdjustmentStart.X;
        if (modifier == ModifierKeys.Shift)
        {
            // Every 50 px adds 1 to the scale, clamped to 1–10. From 2, 100 px right gives 4 and
            // 200 px left gives 1.
            magnifyScale = Math.Clamp(magnifyScaleStart + horizontalChange / 50, 1, 10);
        }
        else if (modifier == ModifierKeys.Control)
        {
            // The size can grow up to the control's smaller side. The lower bound is capped at
            // that side so Math.Clamp never gets a minimum above its maximum.
            double maximumSize = Math.Min(ActualWidth, ActualHeight);
            // Each pixel adds 2 to the size. In a 300×200 control, starting at 120 and moving 60
            // px left gives 0, which is clamped to 50. In a 40 px high control both bounds are 40.
            magnifySize = Math.Clamp(magnifySizeStart + horizontalChange * 2,
                Math.Min(50, maximumSize), maximumSize);
        }
        else
        {
            magnifyCenter = current;
        }
        RequestMagnifyUpdate();
    }

    /// <summary>
    /// Only a drag started by OnMagnifyMouseDown is ended and marked handled. Other mouse-ups pass
    /// through.
    /// </summary>
    private void OnMagnifyMouseUp(object? sender, MouseButtonEventArgs e)
    {
        if (!magnifyDragging)
        {
            return;
        }
        e.Handled = true;
        EndMagnify();
    }

    /// <summary>
    /// Leaving the control ends the magnify without checking whether a drag is active.
    /// </summary>
    private void OnMagnifyMouseLeave(object? sender, MouseEventArgs e)
    {
        EndMagnify();
    }

    /// <summary>
    /// Losing capture also ends the magnify without checking whether a drag is active.
    /// </summary>
    private void OnMagnifyLostCapture(object? sender, RoutedEventArgs e)
    {
        EndMagnify();
    }

    /// <summary>
    /// Only the change to hidden ends the magnify. Becoming visible does nothing.
    /// </summary>
    private void OnMagnifyVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (!IsVisible)
        {
            EndMagnify();
        }
    }

    /// <summary>
    /// A size change asks for a magnifier update, which also happens when no drag is running.
    /// </summary>
    private void OnMagnifySizeChanged(object? sender, SizeChangedEventArgs e)
    {
        RequestMagnifyUpdate();
    }
}
