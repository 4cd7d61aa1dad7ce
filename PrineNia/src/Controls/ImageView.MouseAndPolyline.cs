/*
 * Handles configurable mouse gestures on the image view and builds polyline measurements point by
 * point. On mouse down, a drag action and a click action are resolved from the settings. The
 * view's pan, zoom and window state is saved in the configured* fields, and the mouse is captured.
 * Mouse move applies the drag relative to that saved state, and mouse up may copy a selected
 * region to the clipboard. FinishConfiguredMouse then compares against the saved state to report a
 * finished change or run a click command, and CancelConfiguredMouse clears the shared gesture
 * state. AddPolylinePoint collects image-space points until the measurement's finish condition and
 * then turns them into a LineAnnotation.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrineNia.Settings;
using PrineNia.Imaging;

namespace PrineNia.Controls;

public sealed partial class ImageView : UserControl
{
    #region Configured mouse actions

    /// <summary>
    /// A pending clipboard selection claims the left button first, and fast paging claims it next.
    /// Both return before the settings are read, so mouse bindings never apply to those clicks.
    /// </summary>
    private void ConfiguredMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (display is null || e.Handled) return;
        if (clipboardSelectionPending && e.ChangedButton == MouseButton.Left)
        {
            // This starts a CopyClipboard drag without consulting the bindings. The gesture only
            // becomes active if mouse capture succeeds.
            clipboardSelectionPending = false; e.Handled = true; Focus();
            configuredOrigin = e.GetPosition(this); configuredDrag = MouseDragAction.CopyClipboard;
            configuredClick = MouseClickAction.Default; configuredButton = MouseButton.Left;
            configuredChord = configuredMoved = false; configuredActive = CaptureMouse(); return;
        }
        if (e.ChangedButton == MouseButton.Left && (bool)GetValue(IsFastPagingEnabledProperty))
        {
            e.Handled = true; Focus(); ImageSelected?.Invoke(display!);
            RaiseEvent(new MouseActionEventArgs("FastScrollMenu", this)); return;
        }
        if (GetValue(MouseSettingsProperty) is not PrineNiaSettings settings) return;
        // Drawing tools, the probe, an open text editor or an open rotation dialog leave the
        // button to their own handlers. The event is not marked handled here.
        if ((bool)GetValue(IsLineDrawingEnabledProperty) || (bool)GetValue(IsPolylineDrawingEnabledProperty)
            || (bool)GetValue(IsProbeEnabledProperty) || textEditor is not null || rotationDialog is not null) return;
        // The button index selects an entry in bindings.Click; X buttons map to -1 and are
        // ignored.
        int button = e.ChangedButton switch {
            MouseButton.Left => 0, MouseButton.Right => 1, MouseButton.Middle => 2, _ => -1 };
        if (button < 0) return;
        MouseBindings bindings = MouseBindings.Read(settings);
        // A chord needs both left and right pressed and a non-default binding in Drag slot 3.
        // While chorded, the click action is suppressed so only the drag can happen.
        bool chord = Mouse.LeftButton == MouseButtonState.Pressed && Mouse.RightButton == MouseButtonState.Pressed && (MouseDragAction)bindings.Drag[3] != MouseDragAction.Default;
        MouseDragAction drag = bindings.Resolve(button, Mouse.LeftButton == MouseButtonState.Pressed,
            Mouse.RightButton == MouseButtonState.Pressed, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift), Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
        MouseClickAction click = chord ? MouseClickAction.Default : (MouseClickAction)bindings.Click[button];
        // When nothing is bound, the event stays unhandled so other handlers still receive it.
        if (drag == MouseDragAction.Default && click == MouseClickAction.Default) return;
        e.Handled = true;
        // A gesture that is still active, such as a distance click sequence, which holds no
        // capture, is finished without a click so its change events still fire. Otherwise any
        // stale capture on PixelImage or on this control is released.
        if (configuredActive) FinishConfiguredMouse(false);
        else
        {
            if (PixelImage.IsMouseCaptured) PixelImage.ReleaseMouseCapture();
            if (IsMouseCaptured) ReleaseMouseCapture();
        }
        Focus(); // move_focus_to_this_view
        ImageSelected?.Invoke(display!);
        configuredOrigin = e.GetPosition(this);
        // FastScroll and SyncScroll are forwarded as routed events and never become active
        // gestures.
        if (drag is MouseDragAction.FastScroll or MouseDragAction.SyncScroll)
        {
            RaiseEvent(new MouseActionEventArgs(drag.ToString(), this)); return;
        }
        configuredDrag = drag; configuredClick = click; configuredButton = e.ChangedButton;
        configuredChord = chord; configuredMoved = false;
        // Move handlers compute absolute values from this snapshot plus the total delta, rather
        // than adding per-move increments. FinishConfiguredMouse also compares against it.
        configuredPan = new Point(imageOffset.X, imageOffset.Y); configuredZoom = imageScale.ScaleX;
        configuredCenter = display.Center; configuredWidth = display.Width;
        if (drag == MouseDragAction.Default && click == MouseClickAction.Distance)
        {
            // Distance is a click sequence, not a drag gesture:
            // the first click starts it and motion previews the next point.
            configuredActive = true;
            // A double click passes finish = true to the polyline.
            AddPolylinePoint(configuredOrigin, e.ClickCount > 1);
            return;
        }
        // If capture fails, the gesture stays inactive and ConfiguredMouseMove ignores later
        // motion.
        configuredActive = CaptureMouse();
        if (!configuredActive) return;
        if (drag == MouseDragAction.Magnify && magnifySurface is not null)
        {
            // One logical piece of state owns cursor position, applied mode, and magnifier scale.
            magnifyCenter = magnifyAdjustmentStart = configuredOrigin; magnifyScaleStart = magnifyScale;
            magnifySizeStart = magnifySize; magnifyModifier = ModifierKeys.None;
            magnifyPreviousCursor = Cursor; magnifyDragging = true;
            magnifySurface.Visibility = Visibility.Visible; Cursor = Cursors.None;
            RequestMagnifyUpdate(); // hardware cursor is suppressed
            return;
        }
        Cursor = drag == MouseDragAction.CopyClipboard ? Cursors.Cross : Cursors.SizeAll;
    }

    /// <summary>
    /// Delta is always measured from the mouse-down origin, not from the previous move.
    /// </summary>
    private async void ConfiguredMouseMove(object sender, MouseEventArgs e)
    {
        if (!configuredActive || display is null) return;
        e.Handled = true;
        Point point = e.GetPosition(this);
        Vector delta = point - configuredOrigin;
        // The |= makes configuredMoved sticky. Once the system drag threshold is crossed,
        // returning to the start still counts as a drag, not a click.
        configuredMoved |= Math.Abs(delta.X) >= SystemParameters.MinimumHorizontalDragDistance
            || Math.Abs(delta.Y) >= SystemParameters.MinimumVerticalDragDistance;
        switch (configuredDrag)
        {
            case MouseDragAction.Window:
                if (configuredMoved)
                {
                    // Keeping the image in a local ensures the awaited call and any error handling
                    // apply to the image that was active when the move began.
                    DicomDisplayImage live = display;
                    try
                    {
                        // Vertical motion shifts the center and horizontal motion changes the
                        // width, scaled by max(1, width/256). With a width of 2048 the factor is
                        // 8, so 10 px right adds 80 to the width; with a width of 100 the factor
                        // stays 1.
                        await live.SetWindowAsync(configuredCenter + delta.Y * Math.Max(1d, configuredWidth / 256d),
                            configuredWidth + delta.X * Math.Max(1d, configuredWidth / 256d));
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception ex) { ToolTip = ex.Message; }
                }
                break;
            case MouseDragAction.Zoom:
                // Zoom follows exp(-dy/150): dragging up 150 px multiplies the starting zoom by
                // about 2.72, and dragging down 150 px divides it. The result is clamped to
                // 0.05..20.
                display.TransformState.Zoom = Math.Clamp(configuredZoom * Math.Exp(-delta.Y / 150d), .05, 20);
                break;
            case MouseDragAction.Pan:
                // Pan sets an absolute offset: the saved pan plus the total pointer delta.
                display.TransformState.X = configuredPan.X + delta.X; display.TransformState.Y = configuredPan.Y + delta.Y;
                break;
            case MouseDragAction.Magnify:
                // Shift adjusts size, Control adjusts power, and both return to cursor motion when released.
                ModifierKeys currentModifiers = Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift);
                // When the held modifier set changes, the adjustment restarts from the current
                // point and current values, so switching modes does not make the magnifier jump.
                if (currentModifiers != magnifyModifier) { magnifyAdjustmentStart = point; magnifyScaleStart = magnifyScale; magnifySizeStart = magnifySize; magnifyModifier = currentModifiers; }
                double adjustment = point.X - magnifyAdjustmentStart.X;
                // Control changes power by one unit per 50 px of horizontal motion, within 1..10.
                // For example, starting at 2 and moving 100 px right gives 4.
                if (currentModifiers.HasFlag(ModifierKeys.Control)) magnifyScale = Math.Clamp(magnifyScaleStart + adjustment / 50d, 1d, 10d);
                else if (currentModifiers.HasFlag(ModifierKeys.Shift))
                    magnifySize = Math.Clamp(magnifySizeStart + adjustment * 2d, Math.Min(50d, Math.Min(ActualWidth, ActualHeight)), Math.Min(ActualWidth, ActualHeight));
                else magnifyCenter = point;
                RequestMagnifyUpdate(); break;
            case MouseDragAction.CopyClipboard:
                // The selection runs from the origin to the pointer, clipped to the control.
                Rect copyBounds = CaptureRectangle(point);
                StartClipboardTiming("clipboard");
                long moveStarted = Stopwatch.GetTimestamp();
                captureRegion.SetRectangle(copyBounds);
                // Counts rectangle updates and adds up the time spent in SetRectangle, inside the
                // clipboard timing window.
                clipboardMoves++; clipboardMoveMs += Stopwatch.GetElapsedTime(moveStarted).TotalMilliseconds;
                captureRegion.Visibility = Visibility.Visible; break;
            case MouseDragAction.Default:
                // Configured distance preview follows every motion sample until the next click.
                if (configuredClick == MouseClickAction.Distance) QueuePolylineFrame(point);
                break;
        }
    }

    /// <summary>
    /// Rect(Point, Point) normalizes any drag direction. If the rectangle does not overlap the
    /// control, default (zero size) is returned, and mouse up rejects that because its width is
    /// below 1.
    /// </summary>
    private Rect CaptureRectangle(Point end)
    {
        Rect rectangle = new(configuredOrigin, end);
        rectangle.Intersect(new Rect(0, 0, ActualWidth, ActualHeight));
        return rectangle.IsEmpty ? default : rectangle;
    }

    private void ConfiguredMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Only releasing the button that started the gesture ends it. In a chord, releasing either
        // button ends it.
        if (!configuredActive || (!configuredChord && configuredButton != e.ChangedButton)) return;
        e.Handled = true;
        // A CopyClipboard press released without movement copies nothing and just finishes.
        if (configuredDrag == MouseDragAction.CopyClipboard && configuredMoved)
        {
            StopClipboardTiming();
            // Crop the rendered content after hiding the selection outline.
            Rect bounds = CaptureRectangle(e.GetPosition(this)); captureRegion.Visibility = Visibility.Hidden;
            if (bounds.Width >= 1 && bounds.Height >= 1)
            {
                // This control is painted through a VisualBrush whose viewbox is the selected
                // rectangle, into a drawing placed at the origin. The bitmap therefore holds only
                // that region.
                DrawingVisual capture = new();
                using (DrawingContext context = capture.RenderOpen()) context.DrawRectangle(new VisualBrush(this)
                { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = bounds, Stretch = Stretch.Fill }, null, new Rect(bounds.Size));
                DpiScale dpi = VisualTreeHelper.GetDpi(this);
                // Pixel size is the DIP size times the DPI scale, rounded up. For example, 100.4
                // DIP at 150% gives ceil(150.6) = 151 pixels.
                RenderTargetBitmap image = new((int)Math.Ceiling(bounds.Width * dpi.DpiScaleX),
                    (int)Math.Ceiling(bounds.Height * dpi.DpiScaleY), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
                image.Render(capture); image.Freeze();
                // A clipboard failure raises ExternalException, and its message is shown in the
                // tooltip instead of ending the gesture.
                try { Clipboard.SetImage(image); } catch (System.Runtime.InteropServices.ExternalException ex) { ToolTip = ex.Message; }
            }
        }
        FinishConfiguredMouse(true);
    }

    /// <summary>
    /// Gesture state is read into locals, and the change is judged against the snapshot before
    /// CancelConfiguredMouse deactivates the gesture. Comparisons are exact, so a drag that ends at
    /// its starting values raises no completion event.
    /// </summary>
    private void FinishConfiguredMouse(bool click)
    {
        DicomDisplayImage? activeDisplay = display; MouseDragAction drag = configuredDrag;
        MouseClickAction clickAction = configuredClick; bool moved = configuredMoved;
        bool changed = activeDisplay is not null && (drag switch {
            MouseDragAction.Zoom => activeDisplay.TransformState.Zoom != configuredZoom,
            MouseDragAction.Window => activeDisplay.Center != configuredCenter || activeDisplay.Width != configuredWidth,
            MouseDragAction.Pan => activeDisplay.TransformState.X != configuredPan.X || activeDisplay.TransformState.Y != configuredPan.Y,
            _ => false });
        CancelConfiguredMouse();
        if (activeDisplay is null) return;
        if (changed)
        {
            // A window change raises WindowLevelCompleted. Zoom and pan raise TransformCompleted,
            // whose flag is true for pan.
            if (drag == MouseDragAction.Window) WindowLevelCompleted?.Invoke(activeDisplay);
            else TransformCompleted?.Invoke(activeDisplay, drag == MouseDragAction.Pan);
        }
        // Click actions run only on a real release (click is true), below the drag threshold, with
        // no drag bound.
        if (click && !moved && drag == MouseDragAction.Default)
        {
            if (clickAction == MouseClickAction.Select)
            {
                // Select toggles the image's selection and raises no command.
                activeDisplay.IsSelected = !activeDisplay.IsSelected;
                return;
            }
            // These click actions map to command strings raised as MouseActionEventArgs. Any other
            // click action raises nothing.
            string? command = clickAction switch
            {
                MouseClickAction.Inverse => "ID_IMAGE_INVERSE", MouseClickAction.RotateLeft => "ID_IMAGE_ROTATELEFT",
                MouseClickAction.RotateRight => "ID_IMAGE_ROTATERIGHT", MouseClickAction.FlipV => "ID_IMAGE_FLIPVERTICALLY",
                MouseClickAction.FlipH => "ID_IMAGE_FLIPHORIZONTALLY", _ => (string?)null };
            if (command is not null) RaiseEvent(new MouseActionEventArgs(command, this));
        }
    }

    /// <summary>
    /// Clipboard timing stops even for an inactive gesture. Capture release and the cursor reset
    /// happen only when a gesture was active.
    /// </summary>
    private void CancelConfiguredMouse()
    {
        StopClipboardTiming();
        if (!configuredActive) return;
        configuredActive = false; captureRegion.Visibility = Visibility.Hidden;
        if (configuredDrag == MouseDragAction.Magnify) EndMagnify();
        if (IsMouseCaptured) ReleaseMouseCapture(); Cursor = null;
    }

    #endregion

    private bool DrawingRelativeAngle => (bool)GetValue(IsRelativeAngleEnabledProperty);

    private bool DrawingAngle => (bool)GetValue(IsAngleDrawingEnabledProperty);

    internal void AddPolylinePoint(Point mouse, bool finish)
    {
        // Returns without adding a point when there is no image or ViewportToImage yields no
        // point. Text arrows and SVA then take their own paths before any polyline logic.
        if (display is null || ViewportToImage(mouse, polylinePoints.Count > 0, false) is not Point point) return;
        StopSelectionFrames();
        if (CurrentText == TextAnnotationKind.Arrow) { AddTextArrowPoint(point); return; }
        if (DrawingSva) { AddSvaPoint(mouse, point); return; }
        // The first point of a draft decides its gauge number and baseline.
        if (polylinePoints.Count == 0)
        {
            // Relative distances continue through any number of measurements until an
            // unmodified first draft; holding Shift starts a new independent number.
            draftGaugeNumber = 0; draftBaselineId = null;
            // For relative distance or angle, Shift takes a fresh number. Otherwise the last
            // non-Cobb baseline of the same kind is continued; if none exists, the click is
            // ignored and no point is added.
            if ((bool)GetValue(IsRelativeDistanceEnabledProperty) || DrawingRelativeAngle)
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    draftGaugeNumber = DrawingRelativeAngle ? display.Annotations.NextAngleNumber() : display.Annotations.NextGaugeNumber();
                else if (display.Annotations.LastOrDefault(a => a.IsBaseline && !a.IsCobb && a.IsRelativeAngle == DrawingRelativeAngle) is not { } last)
                    return;
                else { draftGaugeNumber = last.GaugeNumber; draftBaselineId = last.Id; }
            }
            // When no Cobb baseline exists yet, a new number is taken whether or not Shift is
            // held.
            if (DrawingCobb)
            {
                // Cobb baselines are independent. Plain drag continues the previous
                // baseline, whereas Shift deliberately starts a fresh baseline.
                    if (display.Annotations.LastOrDefault(a => a.IsCobb && a.IsBaseline) is not { } previous || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                        draftGaugeNumber = display.Annotations.NextCobbNumber();
                    else { draftGaugeNumber = previous.GaugeNumber; draftBaselineId = previous.Id; }
            }
            selectedAnnotations.Clear();
        }
        // A third center point is rejected when CenterMeasurement.Calculate returns null for the
        // three points.
        if (DrawingCenter && polylinePoints.Count == 2 && CenterMeasurement.Calculate(polylinePoints[0], polylinePoints[1], point) is null) return;
        // Points within a squared distance of 1e-6 of the first point are rejected: the second CTR
        // point, and any later angle point.
        if (DrawingCtr && polylinePoints.Count == 1 && (polylinePoints[0] - point).LengthSquared < 1e-6) return;
        if (DrawingAngle && polylinePoints.Count > 0 && (polylinePoints[0] - point).LengthSquared < 1e-6) return;
        // A repeated point is not stored, but the finish logic still runs. A double click on the
        // last point therefore finishes without duplicating it.
        if (polylinePoints.Count == 0 || (polylinePoints[^1] - point).LengthSquared > 1e-6) polylinePoints.Add(point);
        polylineHover = point;
        // Fixed-point measurements finish at their exact point count
        // rather than accepting an arbitrary double-click finish anywhere.
        if (DrawingCenter) finish = polylinePoints.Count == 3;
        // If several drawing modes are set, the last matching assignment decides finish.
        if (DrawingCe) finish = polylinePoints.Count == 2;
        if (DrawingCtr) finish = polylinePoints.Count == 6;
        if (DrawingCobb) finish = polylinePoints.Count == 2;
        if (DrawingRelativeAngle) finish = polylinePoints.Count == 2;
        if (DrawingAngle) finish = polylinePoints.Count == 3;
        // A finished draft needs at least 2 points, or 3 for a circle shape; otherwise it is
        // discarded. A double click on the first point of a distance, with a count of 1, leaves no
        // annotation.
        bool completePolyline = finish && polylinePoints.Count >= (CurrentAreaShape == AreaShape.Circle ? 3 : 2);
        if (finish)
        {
            if (completePolyline)
            {
                // The first and last points become the endpoints and the rest become
                // IntermediatePoints. For three angle points A, B, C, this gives start A, end C
                // and intermediates [B]. Only the first CE annotation on the image becomes the CE
                // baseline.
                LineAnnotation line = new(polylinePoints[0], polylinePoints[^1])
                {
                    IsPolyline = true, IsCenter = DrawingCenter, IsCe = DrawingCe,
                    IsCeBaseline = DrawingCe && !display.Annotations.Any(a => a.IsCe && a.IsCeBaseline), IsCobb = DrawingCobb, IsCtr = DrawingCtr,
                    IsRelativeAngle = DrawingRelativeAngle, IsAngle = DrawingAngle, IsRoi = DrawingRoi, AreaShape = CurrentAreaShape, GaugeNumber = draftGaugeNumber,
                    BaselineId = draftBaselineId, IntermediatePoints = polylinePoints.Skip(1).Take(polylinePoints.Count - 2).ToArray(),
                    Color = (Color)GetValue(MeasurementColorProperty) };
                // The new annotation becomes the only selected annotation.
                polylinePoints.Clear(); display.Annotations.Add(line); selectedAnnotations.Clear(); selectedAnnotations.Add(line.Id);
            }
            else polylinePoints.Clear();
            Cursor = null;
        }
        else Cursor = Cursors.Cross;
        DrawAnnotations();
        // The flag is set for completed center, CTR and non-baseline CE measurements;
        // CancelPolyline clears it.
        if (completePolyline && (DrawingCenter || DrawingCtr || (DrawingCe && !display.Annotations.Last().IsCeBaseline))) ctrCompletedOnRelease = true;
        // MeasurementCompletedEvent is raised only for kinds other than center, CE, Cobb, CTR,
        // relative angle and relative distance, such as plain distance, angle or area.
        if (completePolyline && !DrawingCenter && !DrawingCe && !DrawingCobb && !DrawingCtr && !DrawingRelativeAngle && !(bool)GetValue(IsRelativeDistanceEnabledProperty))
            RaiseEvent(new RoutedEventArgs(MeasurementCompletedEvent, this));
    }

    /// <summary>
    /// The completion flag is cleared even without a draft. With no points, nothing is stopped or
    /// redrawn.
    /// </summary>
    private void CancelPolyline()
    {
        ctrCompletedOnRelease = false;
        if (polylinePoints.Count == 0) return;
        StopSelectionFrames();
        polylinePoints.Clear(); Cursor = null; DrawAnnotations();
    }

    /// <summary>
    /// Text, cross markings and center measurements use dedicated tests. SVA and CTR test their own
    /// segment lists, and every other kind tests consecutive segments of its area outline.
    /// </summary>
    private bool HitsAnnotation(LineAnnotation line, Point mouse)
    {
        if (line.IsText) return HitsText(line, mouse);
        if (line.Marking == MarkingKind.Cross) return HitsMarkingCross(line, mouse);
        if (line.IsCenter) return HitsCenter(line, mouse);
        // The tolerance is max(6, thickness/2 + 3) viewport pixels: thickness 4 gives 6, and
        // thickness 10 gives 8.
        if (line.IsSva) return SvaMeasurement.Segments(line).Any(s =>
            AnnotationHitTesting.DistanceToLine(mouse, ImageToViewport(s.Item1), ImageToViewport(s.Item2)) <= Math.Max(6, line.Thickness / 2 + 3));
        if (line.IsCtr) return CtrMeasurement.Segments(line).Any(s =>
            AnnotationHitTesting.DistanceToLine(mouse, ImageToViewport(s.Item1), ImageToViewport(s.Item2)) <= Math.Max(6, line.Thickness / 2 + 3));
        // Outline points are in image space and are mapped to the viewport per segment before
        // measuring distance.
        Point[] points = AreaMeasurement.Outline(line);
        return Enumerable.Range(1, points.Length - 1).Any(i =>
            AnnotationHitTesting.DistanceToLine(mouse, ImageToViewport(points[i - 1]), ImageToViewport(points[i])) <= Math.Max(6, line.Thickness / 2 + 3));
    }
}
