/*
 * Handles mouse and keyboard input for drawing, selecting and editing annotations on the displayed
 * DICOM image. InitializeAnnotations wires preview handlers that send a left press to one of
 * several paths: probe sampling, the text editor, polyline points, a selection gesture or a
 * two-point line. Later moves and releases follow whichever of those states is active. A line goes
 * through BeginLine, MoveLine and then either CompleteLine, which adds it to display.Annotations,
 * or CancelLine, which discards it. Mouse capture ties the drag together, and losing capture
 * cancels it. Points move between control space and image pixel space through ImageToViewport and
 * ViewportToImage, which assume the image is scaled uniformly and centred inside PixelImage.
 */
using System.Linq;

namespace PrineNia.Controls;

public sealed partial class ImageView : System.Windows.Controls.UserControl
{
    private readonly System.Windows.Controls.Canvas annotationCanvas;
    private readonly System.Windows.Shapes.Ellipse lineStartMarker;
    private readonly System.Collections.Generic.List<AnnotationStroke> annotationLines;
    private readonly System.Collections.Generic.List<DistanceLabel> annotationLabels;
    private readonly System.Collections.Generic.List<AnnotationStroke> annotationArcs;
    private readonly System.Collections.Generic.List<System.Windows.Shapes.Line> annotationLeaders;
    /// <summary>
    /// Start of the line being drawn, in image pixels. It is null when no line drag is in progress,
    /// and the move, release and Escape handlers test it to decide whether a line owns the gesture.
    /// </summary>
    private System.Nullable<System.Windows.Point> lineStart;
    /// <summary>
    /// Current end of the line in image pixels, updated by MoveLine and sometimes replaced by a
    /// default size in CompleteLine.
    /// </summary>
    private System.Windows.Point lineEnd;

    /// <summary>
    /// Press position in control coordinates, kept so the drag threshold is measured in screen
    /// pixels rather than image pixels.
    /// </summary>
    private System.Windows.Point lineMouseStart;

    /// <summary>
    /// Becomes true once the pointer has moved past the system drag distance. While it stays false,
    /// a release is treated as a click and CompleteLine gives the shape a default size.
    /// </summary>
    private bool lineDragged;

    private bool clipboardSelectionPending;

    private bool clipboardTiming;

    private long clipboardStarted;

    private long clipboardFrameTime;

    private int clipboardMoves;

    private int clipboardFrames;

    private double clipboardMoveMs;

    private double clipboardMaxFrameMs;
    private string selectionTimingKind;
    private System.Windows.Controls.ContextMenu annotationMenu;
    private System.Windows.Media.FontFamily overlayFontOverride;
    private double overlayFontSizeOverride;

    public const double MinimumOverlaySize = 300.0;

    private readonly System.Windows.Controls.Canvas rulerCanvas;
    private readonly System.Windows.Media.ScaleTransform imageBaseScale;
    private readonly System.Windows.Media.ScaleTransform imageScale;
    private readonly System.Windows.Media.RotateTransform imageRotation;
    private readonly System.Windows.Media.ScaleTransform imageFlip;
    private readonly System.Windows.Media.TranslateTransform imageOffset;
    private readonly System.Windows.Media.TranslateTransform mammographyOffset;
    private bool panDragging;
    private System.Windows.Point panStart;
    private bool zoomDragging;
    private System.Windows.Point zoomOrigin;
    private double zoomStart;
    private readonly System.Windows.Controls.Grid overlay;
    private readonly PositionLabels positionLabels;
    private readonly System.Windows.Controls.TextBlock zoom;
    private PrineNia.Imaging.DicomDisplayImage display;
    private readonly System.Windows.Controls.Border selectionBorder;
    private readonly System.Windows.Controls.Canvas scoutCanvas;
    private System.Collections.Generic.IReadOnlyList<PrineNia.Imaging.ScoutSegment> scoutSegments;
    private System.Windows.Media.Brush scoutColor;
    private System.Windows.Media.Brush selectedScoutColor;
    private double scoutWidth;
    /// <summary>
    /// When set, the next left release goes to FinishCtrOnRelease ahead of every other release
    /// path.
    /// </summary>
    private bool ctrCompletedOnRelease;
    private readonly System.Windows.Controls.Canvas ctrCanvas;
    private FreeRotationGuide rotationGuide;
    private FreeRotationDialog rotationDialog;
    private bool rotationDragging;
    private bool rotationPending;
    private System.Windows.Point rotationMouse;
    private readonly System.Windows.Threading.DispatcherTimer rotationTimer;
    private long rotationAngleUpdated;
    private double rotationOffset;
    private System.Windows.Point rotationTop;
    private System.Windows.Point rotationBottom;
    private GammaCurve gammaCurve;
    private PrineNia.Imaging.DicomDisplayImage gammaTarget;
    private double gammaStart;
    private double gammaDelta;
    private double gammaLastX;
    private double gammaValue;
    private bool gammaPending;
    private bool gammaBusy;
    private readonly System.Windows.Threading.DispatcherTimer gammaTimer;
    private MagnifySurface magnifySurface;
    private bool magnifyDragging;
    private bool magnifyFramePending;
    private readonly System.Windows.Threading.DispatcherTimer magnifyFrameTimer;
    private System.Windows.Point magnifyCenter;
    private System.Windows.Point magnifyAdjustmentStart;
    private System.Windows.Input.ModifierKeys magnifyModifier;
    private double magnifyScale;
    private double magnifySize;
    private double magnifyScaleStart;
    private double magnifySizeStart;
    private System.Windows.Input.Cursor magnifyPreviousCursor;
    private PrineNia.Settings.MouseDragAction configuredDrag;
    private PrineNia.Settings.MouseClickAction configuredClick;
    private System.Windows.Input.MouseButton configuredButton;
    private bool configuredActive;
    private bool configuredChord;
    private bool configuredMoved;
    private System.Windows.Point configuredOrigin;
    private System.Windows.Point configuredPan;
    private double configuredZoom;
    private double configuredCenter;
    private double configuredWidth;
    private readonly MouseCaptureRegion captureRegion;
    private int draftGaugeNumber;
    private System.Nullable<System.Guid> draftBaselineId;
    /// <summary>
    /// A non-empty list means a polyline is in progress; presses then add points, and moves and
    /// releases are consumed by it.
    /// </summary>
    private readonly System.Collections.Generic.List<System.Windows.Point> polylinePoints;
    private System.Windows.Point polylineHover;
    private bool printing;
    private double printFontSize;
    private readonly System.Windows.Controls.Canvas probeCanvas;
    private System.Nullable<System.Windows.Point> probePoint;
    private string probeText;
    private int probeRevision;
    /// <summary>
    /// True only while a probe drag holds mouse capture, so that moves keep sampling and the
    /// release ends the drag.
    /// </summary>
    private bool probeDragging;
    private PrineNia.Imaging.DicomDisplayImage probePreparingSource;
    private System.Threading.Tasks.Task probePreparation;
    private bool profileOpen;
    private readonly System.Collections.Generic.Dictionary<System.Guid, (PrineNia.Imaging.LineAnnotation Geometry, string Text)> roiLabels;
    private PrineNia.Imaging.DicomDisplayImage roiSource;
    private bool calculatingRoi;
    private int selectedVertex;
    private System.Nullable<System.Guid> selectedLabelId;
    private System.Nullable<System.Guid> labelBeforeGesture;
    private System.Windows.Point labelStartScreen;
    private readonly System.Collections.Generic.List<System.Windows.Shapes.Rectangle> labelHandles;
    private SelectionGesture selectionGesture;
    /// <summary>
    /// Ids of the selected annotations. Copy and delete act on this set, and starting a new line
    /// clears it.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<System.Guid> selectedAnnotations;
    private System.Collections.Generic.HashSet<System.Guid> selectionBeforeGesture;
    private PrineNia.Imaging.LineAnnotation[] editOriginals;
    private readonly System.Collections.Generic.Dictionary<System.Guid, PrineNia.Imaging.LineAnnotation> editPreview;
    private System.Windows.Point selectionStartScreen;
    private System.Windows.Point selectionStartImage;
    private bool selectionDragged;
    private readonly System.Collections.Generic.List<(System.Guid, System.Windows.Rect)> marqueeBounds;
    private readonly System.Collections.Generic.List<System.Windows.Shapes.Ellipse> selectionHandles;
    private readonly System.Windows.Threading.DispatcherTimer selectionFrameTimer;
    private System.Windows.Point pendingSelectionPoint;
    private bool selectionFramePending;
    private AnnotationFrameKind pendingFrameKind;
    private readonly ShutterOverlay shutter;
    private System.Windows.Controls.TextBox textEditor;
    private System.Windows.Controls.Canvas textEditorLayer;
    internal Peldevio.Imaging.IppImage PixelImage { get; }

    /// <summary>The image shown, or null when the view is empty.</summary>
    public PrineNia.Imaging.DicomDisplayImage? Display => display;

    public event System.Action<PrineNia.Imaging.DicomDisplayImage?>? ImageSelected;
    public event System.Action<PrineNia.Imaging.DicomDisplayImage?>? WindowLevelCompleted;
    /// <summary>The flag is true for a pan and false for a zoom.</summary>
    public event System.Action<PrineNia.Imaging.DicomDisplayImage?, bool>? TransformCompleted;
    private PrineNia.Imaging.LineAnnotation editingText;
    private PrineNia.Imaging.DicomDisplayImage textSource;
    private bool newText;
    private readonly System.Windows.Shapes.Rectangle windowRoiBox;
    private System.Windows.Point windowRoiStart;
    private bool windowRoiDragging;
    private int windowRoiRevision;

    /// <summary>
    /// Closes the text editor with false, cancels any line, polyline or selection gesture, clears
    /// both the annotation and label selection, and then redraws once at the end.
    /// </summary>
    internal void CancelAnnotationEditing()
    {
        FinishTextEditor(false);
        CancelLine();
        CancelAnnotationSelection();
        selectedAnnotations.Clear();
        selectedLabelId = null;
        DrawAnnotations();
    }
    private void InitializeAnnotations()
    {
        // The control must be focusable to receive the PreviewKeyDown events used for copy, paste,
        // delete and Escape.
        Focusable = true;
        InitializeAnnotationMenu();
        selectionFrameTimer.Tick += SelectionFrameTick;
        Unloaded += (_, _) => FinishTextEditor(false);
        PreviewMouseLeftButtonDown += async (_, e) =>
        {
            // Leaves the press unhandled when the rotation dialog is open, annotations are hidden,
            // or another tool mode is on, so that tool receives the press instead.
            if (rotationDialog is not null || !(bool)GetValue(IsAnnotationVisibleProperty) || (bool)GetValue(IsMagnifyEnabledProperty) || (bool)GetValue(IsWindowLevelEnabledProperty) || (bool)GetValue(IsWindowRoiEnabledProperty) || (bool)GetValue(IsGammaEnabledProperty)) return;
            if (display is null || System.Windows.Input.Mouse.RightButton == System.Windows.Input.MouseButtonState.Pressed || (bool)GetValue(IsZoomEnabledProperty) || (bool)GetValue(IsPanEnabledProperty)) return;
            // Probe mode consumes the press. probeDragging is true only if capture succeeds, and
            // the first sample is taken at the press point.
            if ((bool)GetValue(IsProbeEnabledProperty))
            {
                e.Handled = true;
                Focus();
                ImageSelected?.Invoke(display);
                probeDragging = CaptureMouse();
                await ProbeMouse(e.GetPosition(this));
                return;
            }
            // While a text editor is open, a click outside it passes true to FinishTextEditor and
            // is consumed. A click inside falls through to the editor itself.
            if (textEditor is not null)
            {
                if (!textEditor.IsMouseOver)
                {
                    FinishTextEditor(true);
                    e.Handled = true;
                }
                return;
            }
            if (e.ClickCount == 2)
            {
                var hit = FindText(e.GetPosition(this));
                if (hit is not null)
                {
                    CancelAnnotationSelection();
                    OpenTextEditor(hit, false);
                    e.Handled = true;
                    return;
                }
            }
            var polyline = (bool)GetValue(IsPolylineDrawingEnabledProperty);
            var drawing = ((bool)GetValue(IsLineDrawingEnabledProperty) || polyline);
            // Once a polyline has its first point, every press adds a point, and a multi-click is
            // flagged through the second argument.
            if (polyline && polylinePoints.Count > 0)
            {
                AddPolylinePoint(e.GetPosition(this), e.ClickCount > 1);
                e.Handled = true;
                return;
            }
            // The second and later clicks of a multi-click are swallowed only in drawing modes;
            // otherwise they pass through unhandled.
            if (e.ClickCount != 1)
            {
                if (drawing) e.Handled = true;
                return;
            }
            var mouse = e.GetPosition(this);
            // Hitting an existing annotation for selection takes priority over drawing. The second
            // argument is true only outside drawing modes. If no selection starts, a polyline
            // takes its first point without capture; otherwise a line begins, provided the press
            // is on the image.
            if (!BeginAnnotationSelection(mouse, !drawing))
            {
                if (polyline)
                {
                    AddPolylinePoint(mouse, false);
                    e.Handled = true;
                    Focus();
                    ImageSelected?.Invoke(display);
                    return;
                }
                if (!drawing || !BeginLine(mouse)) return;
            }
            e.Handled = true;
            Focus();
            ImageSelected?.Invoke(display);
            // The release would not reliably reach this control without capture, so a failed
            // capture abandons both the line and the selection gesture.
            if (!CaptureMouse())
            {
                CancelLine(); CancelAnnotationSelection();
                return;
            }
            Cursor = lineStart is not null ? System.Windows.Input.Cursors.Cross : SelectionCursor;
        };
        PreviewMouseMove += async (_, e) =>
        {
            // Moves are routed in a fixed order: probe, then polyline, then selection gesture,
            // then line. In each case, finding the left button already up means the release was
            // missed, so the gesture is ended or cancelled.
            if (probeDragging)
            {
                e.Handled = true;
                if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) EndProbeDrag(); else await ProbeMouse(e.GetPosition(this));
                return;
            }
            if (polylinePoints.Count > 0)
            {
                QueuePolylineFrame(e.GetPosition(this));
                e.Handled = true;
                return;
            }
            if (HasSelectionGesture)
            {
                e.Handled = true;
                if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) CancelAnnotationSelection();
                else QueueSelectionFrame(e.GetPosition(this));
                return;
            }
            if (lineStart is null) return;
            e.Handled = true;
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            {
                CancelLine();
                return;
            }
            // The new end point is queued as a frame rather than applied here; CompleteLine
            // applies the final position itself on release.
            QueueLineFrame(e.GetPosition(this));
        };
        PreviewMouseLeftButtonUp += async (_, e) =>
        {
            if (ctrCompletedOnRelease)
            {
                e.Handled = true;
                FinishCtrOnRelease();
            }
            else if (probeDragging)
            {
                e.Handled = true;
                // The last sample is started before EndProbeDrag and awaited afterwards, so the
                // drag ends at once while the release position is still sampled.
                var sampling = ProbeMouse(e.GetPosition(this));
                EndProbeDrag();
                await sampling;
            }
            else if (polylinePoints.Count > 0)
            {
                // Polyline points are added on presses, so the release is only consumed here.
                e.Handled = true;
            }
            else if (HasSelectionGesture)
            {
                e.Handled = true;
                CompleteAnnotationSelection(e.GetPosition(this));
            }
            else if (lineStart is not null)
            {
                e.Handled = true;
                CompleteLine(e.GetPosition(this));
            }
        };
        PreviewKeyDown += (_, e) =>
        {
            // Uses the same gating as the press handler, and while a text editor is open every key
            // goes to the editor.
            if (rotationDialog is not null || !(bool)GetValue(IsAnnotationVisibleProperty) || (bool)GetValue(IsMagnifyEnabledProperty) || (bool)GetValue(IsWindowLevelEnabledProperty) || (bool)GetValue(IsWindowRoiEnabledProperty) || (bool)GetValue(IsGammaEnabledProperty)) return;
            if (textEditor is not null) return;
            // The modifier test is an exact equality, so Ctrl+Shift+C or Ctrl+Shift+V does not
            // copy or paste.
            if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control && e.Key == System.Windows.Input.Key.C && selectedAnnotations.Count > 0)
            {
                CopySelectedAnnotations();
                e.Handled = true;
                return;
            }
            if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control && e.Key == System.Windows.Input.Key.V && display is not null && annotationClipboard.Length > 0)
            {
                PasteAnnotations();
                e.Handled = true;
                return;
            }
            if (e.Key == System.Windows.Input.Key.Delete && selectedAnnotations.Count > 0)
            {
                DeleteSelectedAnnotations();
                e.Handled = true;
                return;
            }
            // Escape undoes one level per press: first any drawing in progress, then a selection
            // gesture, then the selection itself.
            if (e.Key != System.Windows.Input.Key.Escape) return;
            if (lineStart is not null || polylinePoints.Count > 0)
            {
                CancelLine(); e.Handled = true;
            }
            else if (HasSelectionGesture)
            {
                CancelAnnotationSelection(); e.Handled = true;
            }
            else if (selectedAnnotations.Count > 0)
            {
                selectedAnnotations.Clear();
                DrawAnnotations();
                e.Handled = true;
            }
        };
        // ReleaseMouseCapture raises this event synchronously, so any path that releases capture
        // also passes through these cancels. CompleteLine clears lineStart before releasing for
        // that reason.
        LostMouseCapture += (_, _) =>
        {
            probeDragging = false;
            CancelLine();
            CancelAnnotationSelection();
        };
        Unloaded += (_, _) =>
        {
            ClearProbe();
            CancelLine();
            CancelAnnotationSelection();
        };
    }

    internal System.Windows.Point ImageToViewport(System.Windows.Point point)
    {
        if (display is null) return default;
        // Fit scale for a uniformly scaled image. Example: PixelImage is 800×600 and the image is
        // 400×400, so scale = min(2, 1.5) = 1.5. The drawn image is 600×600, offset (100, 0), and
        // image point (10, 20) lands at local (115, 30).
        var scale = System.Math.Min(PixelImage.ActualWidth / display.PixelWidth, PixelImage.ActualHeight / display.PixelHeight);
        // TranslatePoint carries the local point through the zoom, rotation and flip transforms
        // into this control's coordinates. With no display, the method returns (0, 0).
        return PixelImage.TranslatePoint(new((PixelImage.ActualWidth - display.PixelWidth * scale) / 2 + point.X * scale, (PixelImage.ActualHeight - display.PixelHeight * scale) / 2 + point.Y * scale), this);
    }

    System.Nullable<System.Windows.Point> ViewportToImage(System.Windows.Point point, bool clamp = false, bool allowOutside = false)
    {
        if (display is null) return null;
        var scale = System.Math.Min(PixelImage.ActualWidth / display.PixelWidth, PixelImage.ActualHeight / display.PixelHeight);
        // The inverse of the PixelImage-to-control transform. It is null when that transform
        // cannot be inverted, and the method then returns null.
        var transform = PixelImage.TransformToAncestor(this).Inverse;
        if (scale <= 0 || transform is null || !transform.TryTransform(point, out var local)) return null;
        // Reverses ImageToViewport: local (115, 30) in the 800×600 example gives ((115 − 100) /
        // 1.5, 30 / 1.5) = (10, 20).
        var x = (local.X - (PixelImage.ActualWidth - display.PixelWidth * scale) / 2) / scale;
        var y = (local.Y - (PixelImage.ActualHeight - display.PixelHeight * scale) / 2) / scale;
        if (!double.IsFinite(x) || !double.IsFinite(y)) return null;
        // allowOutside returns the raw coordinates, even negative ones or ones beyond the image
        // size.
        if (allowOutside) return new(x, y);
        // Without clamp, a point off the image yields null. For example, local x = 50 gives image
        // x ≈ −33.3, which is rejected here but clamped to 0 when clamp is true.
        if (!clamp && (x < 0 || y < 0 || x > display.PixelWidth || y > display.PixelHeight)) return null;
        return new(System.Math.Clamp(x, 0, display.PixelWidth), System.Math.Clamp(y, 0, display.PixelHeight));
    }

    internal bool BeginLine(System.Windows.Point mouse)
    {
        // The press must land on the image itself, because clamping is off. Start and end begin at
        // the same point, so the line starts with zero length.
        if (ViewportToImage(mouse, false) is not {} start) return false;
        selectedAnnotations.Clear();
        lineStart = lineEnd = start;
        lineMouseStart = mouse;
        lineDragged = false;
        DrawAnnotations();
        return true;
    }

    internal void MoveLine(System.Windows.Point mouse)
    {
        // Clamping pins the end to the image border while the pointer is outside it. Off-image
        // moves are not ignored.
        if (!lineStart.HasValue || ViewportToImage(mouse, true) is not {} point) return;
        // The |= makes the flag sticky, so a drag that returns to its start still counts as a
        // drag.
        lineDragged |= System.Math.Abs(mouse.X - lineMouseStart.X) >= System.Windows.SystemParameters.MinimumHorizontalDragDistance ||
            System.Math.Abs(mouse.Y - lineMouseStart.Y) >= System.Windows.SystemParameters.MinimumVerticalDragDistance;
        lineEnd = point;
        DrawAnnotations();
    }

    internal void CompleteLine(System.Windows.Point mouse)
    {
        if (lineStart is not {} start || display is null) return;
        // Stops any pending frame updates before the final position is applied directly.
        StopSelectionFrames();
        MoveLine(mouse);
        // A click without a drag gets a default size. Four 80-pixel screen offsets are tried
        // (along the axes for an ellipse, diagonally otherwise), each mapped into the image with
        // clamping. The offset that stays farthest from the press on screen wins. For example, at
        // the right edge, +80 in x clamps back to length 0, so −80 wins.
        if (!lineDragged)
        {
            var origin = ImageToViewport(start);
            var probes = CurrentAreaShape == PrineNia.Imaging.AreaShape.Ellipse
                ? new[] { new System.Windows.Vector(80, 0), new System.Windows.Vector(-80, 0), new System.Windows.Vector(0, 80), new System.Windows.Vector(0, -80) }
                : new[] { new System.Windows.Vector(80, 80), new System.Windows.Vector(-80, 80), new System.Windows.Vector(80, -80), new System.Windows.Vector(-80, -80) };
            lineEnd = probes.Select(v => ViewportToImage(origin + v, true) ?? start).OrderByDescending(p => (ImageToViewport(p) - origin).LengthSquared).First();
        }
        var end = lineEnd;
        // A non-ellipse shape needs non-zero extent on both axes, so dx = 5 with dy = 0 gives a
        // product of 0 and nothing is added. An ellipse only needs two distinct points.
        var valid = CurrentAreaShape != PrineNia.Imaging.AreaShape.Ellipse
            ? System.Math.Abs((end.X - start.X) * (end.Y - start.Y)) > 1E-6
            : (end - start).LengthSquared > 1E-6;
        // lineStart is cleared before capture is released, so the CancelLine run by the
        // LostMouseCapture handler returns early and does not redraw a second time.
        lineStart = null;
        if (valid)
        {
            var annotation = new PrineNia.Imaging.LineAnnotation(start, end) { IsProfile = DrawingProfile, IsRoi = DrawingRoi, AreaShape = CurrentAreaShape, Color = (System.Windows.Media.Color)GetValue(MeasurementColorProperty) };
            // For text, CreateText builds the annotation and the editor opens with its new flag
            // set. The method returns early here, so it neither adds the annotation itself nor
            // raises MeasurementCompleted.
            if (CurrentText != PrineNia.Imaging.TextAnnotationKind.None)
            {
                annotation = CreateText(start, end, false);
                if (IsMouseCaptured) ReleaseMouseCapture();
                Cursor = null;
                DrawAnnotations();
                OpenTextEditor(annotation, true);
                return;
            }
            // A marking replaces the plain annotation built above and is then added in the same
            // way.
            if (CurrentMarking != PrineNia.Imaging.MarkingKind.None) annotation = CreateMarking(start, end);
            display.Annotations.Add(annotation);
            selectedAnnotations.Clear();
            selectedAnnotations.Add(annotation.Id);
        }
        if (IsMouseCaptured) ReleaseMouseCapture();
        Cursor = null;
        DrawAnnotations();
        if (valid)
        {
            // Reads back the last annotation, which is the one just added. MeasurementCompleted is
            // raised before the profile opens, and BeginInvoke defers the profile until the
            // current input handling has finished.
            var profile = display.Annotations.Last();
            RaiseEvent(new System.Windows.RoutedEventArgs(MeasurementCompletedEvent, this));
            if (profile.IsProfile) Dispatcher.BeginInvoke(() => ShowProfile(profile));
        }
    }

    void CancelLine()
    {
        // Any polyline is cancelled even when no two-point line is active. Only after that does a
        // missing lineStart end the method.
        CancelPolyline();
        if (lineStart is null) return;
        StopSelectionFrames();
        lineStart = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
        Cursor = null;
        DrawAnnotations();
    }

    /// <summary>
    /// Redraws on every kind of collection change; it does not look at the action or the changed
    /// items.
    /// </summary>
    void AnnotationsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => DrawAnnotations();
}
