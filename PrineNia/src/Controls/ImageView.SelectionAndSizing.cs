/*
 * Handles pointer-driven editing of line annotations (marquee selection, moving several
 * annotations, dragging a vertex or a label), draws the shutter mask, and computes the image's
 * base scale. Mouse moves are coalesced: a Queue method stores only the latest point and kind, and
 * the timer tick hands it to MoveAnnotationSelection, MoveLine or the polyline hover update.
 * MoveAnnotationSelection writes results into editPreview, keyed by annotation id and built from
 * editOriginals. CompleteAnnotationSelection copies those previews into display.Annotations, while
 * CancelAnnotationSelection drops them and restores the previous selection. UpdateImageSizing gets
 * its scale from CalculateImageSizing and then asks the image to render at the new size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Peldevio.UI.Controls;
using PrineNia.Imaging;

namespace PrineNia.Controls;

public sealed partial class ImageView : UserControl
{
    internal void MoveAnnotationSelection(Point mouse)
    {
        if (!HasSelectionGesture || display is null) return;
        // The |= latches the flag, so once either axis passes the system drag distance the gesture
        // counts as a drag until it ends. Smaller jitter returns early, so a plain click changes
        // nothing.
        selectionDragged |= Math.Abs(mouse.X - selectionStartScreen.X) >= SystemParameters.MinimumHorizontalDragDistance
            || Math.Abs(mouse.Y - selectionStartScreen.Y) >= SystemParameters.MinimumVerticalDragDistance;
        if (!selectionDragged) return;
        if (selectionGesture == SelectionGesture.Marquee)
        {
            // The Rect constructor normalizes the two corners, so dragging up or left gives the
            // same rectangle as dragging down or right.
            Rect rectangle = new(selectionStartScreen, mouse);
            bool changed = false;
            foreach (var (id, bounds) in marqueeBounds)
                changed |= rectangle.Contains(bounds) ? selectedAnnotations.Add(id) : selectedAnnotations.Remove(id);
            captureRegion.SetRectangle(rectangle);
            captureRegion.Visibility = Visibility.Visible;
            if (changed) DrawAnnotationSelection();
        }
        else if (selectionGesture == SelectionGesture.Label && editOriginals.Length > 0)
        {
            LineAnnotation annotation = editOriginals[0];
            // The label follows the mouse offset measured from the gesture start in screen space,
            // then is converted to image coordinates.
            Point? point = ViewportToImage(labelStartScreen + (mouse - selectionStartScreen), false, true);
            if (point is { } p)
                editPreview[annotation.Id] = annotation.IsText
                    ? annotation with { Start = p, End = annotation.End + (p - annotation.Start) }
                    : annotation with { LabelOffset = p - annotation.LabelAnchor };
        }
        else
        {
            Point? maskImage = ViewportToImage(mouse, true, false);
            if (maskImage is { } value)
            {
                Point image = value;
                if (editOriginals.Length > 0)
                {
                    if (selectionGesture == SelectionGesture.Move)
                    {
                        // The delta is always measured from the gesture start against
                        // editOriginals, so it does not build up across frames. It is clamped so
                        // that every moved point stays within 0..PixelWidth and 0..PixelHeight;
                        // for example, with min X 10, max X 490 and width 500, the X delta is held
                        // to -10..10.
                        Point[] start = editOriginals.SelectMany(a => a.Points).ToArray();
                        Vector moveDelta = image - selectionStartImage;
                        moveDelta.X = Math.Clamp(moveDelta.X, -start.Min(p => p.X), display.PixelWidth - start.Max(p => p.X));
                        moveDelta.Y = Math.Clamp(moveDelta.Y, -start.Min(p => p.Y), display.PixelHeight - start.Max(p => p.Y));
                        foreach (LineAnnotation annotation in editOriginals)
                            editPreview[annotation.Id] = annotation.WithPoints([.. annotation.Points.Select(point => point + moveDelta)]);
                    }
                    else
                    {
                        LineAnnotation annotation = editOriginals[0];
                        Point[] points = annotation.Points;
                        // Calcification crosses and boxes have their own resize rules, so they
                        // redraw and return before the generic vertex update below.
                        if (annotation.Marking == MarkingKind.CalcificationCross)
                        {
                            editPreview[annotation.Id] = ResizeMarkingCross(annotation, selectedVertex, image);
                            DrawAnnotations();
                            return;
                        }
                        if (annotation.IsBox)
                        {
                            editPreview[annotation.Id] = AreaMeasurement.Resize(annotation, selectedVertex, image);
                            DrawAnnotations();
                            return;
                        }
                        if (annotation.IsCe || annotation.Marking is MarkingKind.Distance or MarkingKind.Angle)
                        {
                            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                            {
                                // With Shift held, the dragged endpoint snaps horizontal or
                                // vertical relative to the opposite endpoint, tested in viewport
                                // space so the snap follows on-screen axes under rotation. For
                                // example, anchor (100,100) and drag (160,120) give 60 > 20, so Y
                                // becomes 100. If converting back fails, the unsnapped point is
                                // kept.
                                Point anchor = ImageToViewport(points[1 - selectedVertex]);
                                Point dragged = ImageToViewport(image);
                                if (Math.Abs(dragged.X - anchor.X) > Math.Abs(dragged.Y - anchor.Y)) dragged.Y = anchor.Y; else dragged.X = anchor.X;
                                image = ViewportToImage(dragged, true, false) ?? image;
                            }
                        }
                        // The first two SVA vertices share one X, so dragging either moves both
                        // sideways and keeps each one's Y.
                        if (annotation.IsSva && selectedVertex < 2) { points[0] = new Point(image.X, points[0].Y); points[1] = new Point(image.X, points[1].Y); }
                        else points[selectedVertex] = image;
                        // The preview is updated only if some point lies more than a tiny distance
                        // from the first one. A collapsed, zero-length result is ignored and the
                        // last preview stays.
                        if (points.Skip(1).Any(point => (point - points[0]).LengthSquared > 1e-6))
                            editPreview[annotation.Id] = annotation.WithPoints(points);
                    }
                }
            }
        }
        DrawAnnotations();
    }

    internal void CompleteAnnotationSelection(Point mouse)
    {
        if (!HasSelectionGesture || display is null) return;
        // Stopping the timer first keeps a queued tick from running another move after the gesture
        // is committed.
        selectionFrameTimer.Stop();
        // One last move is applied at the release point, so the committed geometry matches where
        // the button went up.
        MoveAnnotationSelection(mouse);
        // The snapshot lets editPreview be cleared before display.Annotations is written. Entries
        // whose id is no longer in the list are dropped.
        Dictionary<Guid, LineAnnotation> updates = editPreview.ToDictionary(pair => pair.Key, pair => pair.Value);
        selectionGesture = SelectionGesture.None;
        editPreview.Clear();
        editOriginals = [];
        // Annotations are replaced in place by index, so list order is kept. The current selection
        // is kept as well, unlike on cancel.
        for (int i = 0; i < display.Annotations.Count; i++)
            if (updates.TryGetValue(display.Annotations[i].Id, out LineAnnotation? updated)) display.Annotations[i] = updated;
        captureRegion.Visibility = Visibility.Hidden;
        StopSelectionFrames();
        marqueeBounds.Clear();
        if (IsMouseCaptured) ReleaseMouseCapture();
        Cursor = null;
        DrawAnnotations();
    }

    internal void CancelAnnotationSelection()
    {
        // The null-forgiving use of selectionBeforeGesture relies on it being set whenever a
        // gesture is active.
        if (!HasSelectionGesture) return;
        selectionGesture = SelectionGesture.None;
        selectedAnnotations.Clear();
        // The selection and selected label return to what they were before the gesture. Discarded
        // previews leave display.Annotations unchanged.
        selectedAnnotations.UnionWith(selectionBeforeGesture!);
        selectedLabelId = labelBeforeGesture;
        editPreview.Clear();
        editOriginals = [];
        captureRegion.Visibility = Visibility.Hidden;
        StopSelectionFrames();
        marqueeBounds.Clear();
        if (IsMouseCaptured) ReleaseMouseCapture();
        Cursor = null;
        DrawAnnotations();
    }

    private void DrawAnnotationSelection()
    {
        // Preview geometry is used, so handles track an annotation while it is being dragged.
        LineAnnotation[] annotations = display?.Annotations.Where(a => selectedAnnotations.Contains(a.Id)).Select(PreviewAnnotation).ToArray() ?? [];
        // Ids whose annotations no longer exist are dropped from the selection, and a selected
        // label whose annotation is no longer selected is cleared.
        selectedAnnotations.IntersectWith(annotations.Select(a => a.Id));
        if (selectedLabelId is { } labelId && !selectedAnnotations.Contains(labelId)) selectedLabelId = null;
        // Handles for the points of an unfinished polyline come after the annotation handles.
        Point[] handles = [.. annotations.SelectMany(AreaMeasurement.Handles), .. polylinePoints];
        // Existing handle shapes are reused. The list is trimmed or grown to exactly the handle
        // count, then each handle is positioned, offset by 6 on each axis around its point.
        while (selectionHandles.Count > handles.Length)
        {
            annotationCanvas.Children.Remove(selectionHandles[^1]);
            selectionHandles.RemoveAt(selectionHandles.Count - 1);
        }
        while (selectionHandles.Count < handles.Length)
        {
            var handle = MeasurementVisuals.CreateHandle();
            Panel.SetZIndex(handle, 2);
            selectionHandles.Add(handle);
            annotationCanvas.Children.Add(handle);
        }
        for (int i = 0; i < handles.Length; i++)
        {
            var point = ImageToViewport(handles[i]);
            Canvas.SetLeft(selectionHandles[i], point.X - 6);
            Canvas.SetTop(selectionHandles[i], point.Y - 6);
        }
        DrawLabelSelection();
    }

    Rect AnnotationLabelBounds(int index)
    {
        DistanceLabel label = annotationLabels[index];
        // These are layout bounds from the canvas position and DesiredSize. The label's
        // RenderTransform is not applied here.
        return new(new Point(Canvas.GetLeft(label), Canvas.GetTop(label)), label.DesiredSize);
    }

    void DrawLabelSelection()
    {
        // All label handles are hidden first, so with no selected label, or a stale id, none stay
        // visible.
        foreach (System.Windows.Shapes.Rectangle handle in labelHandles) handle.Visibility = Visibility.Collapsed;
        if (display is null || selectedLabelId is not { } id) return;
        // The annotation index is also used to index annotationLabels, which assumes both lists
        // are in the same order.
        int index = display.Annotations.ToList().FindIndex(a => a.Id == id);
        if (index < 0) return;
        // The four corner squares are created once and reused afterwards.
        while (labelHandles.Count < 4)
        {
            var h = new System.Windows.Shapes.Rectangle { Width = 7, Height = 7, Stroke = Brushes.White, Fill = Brushes.Gray, StrokeThickness = 1, IsHitTestVisible = false };
            Panel.SetZIndex(h, 2);
            labelHandles.Add(h);
            annotationCanvas.Children.Add(h);
        }
        Rect layout = AnnotationLabelBounds(index);
        Point origin = layout.TopLeft;
        Transform transform = annotationLabels[index].RenderTransform;
        // Each corner is transformed relative to the label's top-left, because the RenderTransform
        // acts in the label's own coordinates. It is then shifted back onto the canvas, and the
        // -3.5 centres each 7-unit square on its corner.
        var corners = new[] { layout.TopLeft, layout.TopRight, layout.BottomLeft, layout.BottomRight }
            .Select(p => transform.Transform((Point)(p - origin)) + (Vector)origin).ToArray();
        for (int i = 0; i < 4; i++)
        {
            labelHandles[i].Visibility = Visibility.Visible;
            Canvas.SetLeft(labelHandles[i], corners[i].X - 3.5);
            Canvas.SetTop(labelHandles[i], corners[i].Y - 3.5);
        }
    }

    private void QueuePolylineFrame(Point point)
    {
        // Only the latest point and kind are kept, so several moves between ticks collapse into
        // one frame. A later call of a different kind overrides an earlier one.
        pendingSelectionPoint = point;
        pendingFrameKind = AnnotationFrameKind.Polyline;
        selectionFramePending = true;
        if (!selectionFrameTimer.IsEnabled) selectionFrameTimer.Start();
    }

    private void QueueLineFrame(Point point)
    {
        pendingSelectionPoint = point;
        pendingFrameKind = AnnotationFrameKind.Line;
        selectionFramePending = true;
        if (!selectionFrameTimer.IsEnabled) selectionFrameTimer.Start();
    }

    private void QueueSelectionFrame(Point point)
    {
        pendingFrameKind = AnnotationFrameKind.Selection;
        pendingSelectionPoint = point;
        selectionFramePending = true;
        // This starts timing for selection moves; SelectionFrameTick adds each move's count and
        // elapsed time to it.
        StartClipboardTiming("measurement-selection");
        if (!selectionFrameTimer.IsEnabled) selectionFrameTimer.Start();
    }

    private void SelectionFrameTick(object? sender, EventArgs e)
    {
        // What counts as a live interaction depends on the kind: a started line, a polyline with
        // points, or an active selection gesture.
        bool hasInteraction = pendingFrameKind == AnnotationFrameKind.Line
            ? lineStart is not null
            : pendingFrameKind == AnnotationFrameKind.Polyline ? polylinePoints.Count > 0 : HasSelectionGesture;
        // When nothing is pending, or the interaction has ended, the timer stops itself and stays
        // idle until the next Queue call.
        if (!selectionFramePending || !hasInteraction)
        {
            selectionFrameTimer.Stop();
            return;
        }
        selectionFramePending = false;
        if (pendingFrameKind == AnnotationFrameKind.Polyline)
        {
            // A polyline redraws only when the hover point actually changes, which avoids
            // redundant full redraws.
            if (ViewportToImage(pendingSelectionPoint, true, false) is { } hover && hover != polylineHover)
            { polylineHover = hover; DrawAnnotations(); }
            return;
        }
        if (pendingFrameKind == AnnotationFrameKind.Line)
        {
            MoveLine(pendingSelectionPoint);
            return;
        }
        long start = Stopwatch.GetTimestamp();
        MoveAnnotationSelection(pendingSelectionPoint);
        clipboardMoves++;
        clipboardMoveMs += Stopwatch.GetElapsedTime(start).TotalMilliseconds;
    }

    private void StopSelectionFrames()
    {
        selectionFrameTimer.Stop();
        selectionFramePending = false;
        StopClipboardTiming();
    }

    private void DrawShutter()
    {
        // The mask is cleared first, so any early return leaves no shutter drawn.
        shutter.SetMask(null);
        if (!(bool)GetValue(IsShutterVisibleProperty) || display?.Metadata is not { } metadata || ActualWidth <= 0 || ActualHeight <= 0)
            return;
        Geometry? hidden = null;
        foreach (string shape in metadata.ShutterShapes)
        {
            Geometry? geometry = null;
            // A rectangle is read as left, top, right, bottom, and a circle as centre x, centre y,
            // radius. Malformed or degenerate values and unknown shape names are skipped.
            if (shape == "RECTANGULAR" && metadata.ShutterRectangle is { Count: 4 } r
                && r[2] > r[0] && r[3] > r[1])
                geometry = new RectangleGeometry(new Rect(r[0], r[1], r[2] - r[0], r[3] - r[1]));
            if (shape == "CIRCULAR" && metadata.ShutterCircle is { Count: 3 } c && c[2] > 0)
                geometry = new EllipseGeometry(new Point(c[0], c[1]), c[2], c[2]);
            // Several shapes are intersected, so the open area is the region common to all of
            // them.
            if (geometry is not null) hidden = hidden is null
                ? geometry : new CombinedGeometry(GeometryCombineMode.Intersect, hidden, geometry);
        }
        if (hidden is null) return;
        // The images of the origin and the two unit vectors give an affine matrix. For example,
        // origin (50,20) with axes (2,0) and (0,2) means scale 2 and offset (50,20). A singular
        // matrix, such as a zero scale, leaves the shutter off.
        Point origin = ImageToViewport(new Point(0, 0));
        Vector xAxis = ImageToViewport(new Point(1, 0)) - origin;
        Vector yAxis = ImageToViewport(new Point(0, 1)) - origin;
        // This matrix maps the unrotated image into the viewport.
        Matrix matrix = new(xAxis.X, xAxis.Y, yAxis.X, yAxis.Y, origin.X, origin.Y);
        if (!matrix.HasInverse) return;
        hidden.Transform = new MatrixTransform(matrix);
        // The mask is the whole control with the open shape cut out, so the shutter covers
        // everything outside it.
        var visible = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)), hidden);
        visible.Freeze();
        shutter.SetMask(visible);
    }

    private void SizingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these transform properties affect sizing; other change notifications are ignored.
        if (e.PropertyName is nameof(ImageTransformState.PendingAutoFov)
            or nameof(ImageTransformState.SizingMode) or nameof(ImageTransformState.Rotation)
            or nameof(ImageTransformState.Zoom))
            UpdateImageSizing();
    }

    private void UpdateImageSizing()
    {
        // The offset is reset first, so images that are not mammograms, or no image at all, stay
        // centred.
        mammographyOffset.X = 0;
        if (display is null)
        {
            imageBaseScale.ScaleX = imageBaseScale.ScaleY = 1;
            return;
        }
        ImageTransformState state = display.TransformState;
        // A pending auto field of view needs the DIPs per image pixel that fit the rotated
        // bounding box, converted to device pixels. For example, a 1000x500 image at 90° uses
        // width/500 and height/1000.
        if (state.PendingAutoFov is { } fov && PixelImage.ActualWidth > 0 && PixelImage.ActualHeight > 0)
        {
            double radians = state.Rotation * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(radians)), sin = Math.Abs(Math.Sin(radians));
            double dip = Math.Min(PixelImage.ActualWidth / (display.PixelWidth * cos + display.PixelHeight * sin),
                PixelImage.ActualHeight / (display.PixelWidth * sin + display.PixelHeight * cos));
            state.CompleteAutoFov(dip * VisualTreeHelper.GetDpi(this).DpiScaleX);
        }
        // Per-frame spacing comes first. The imager spacing fallback is built as [Y, X] to match
        // the [row, column] order CalculateImageSizing expects.
        IReadOnlyList<double>? spacing = display.Metadata?.Frames.ElementAtOrDefault(display.FrameNumber)?.PixelSpacing
            ?? (display.Metadata is { ImagerPixelSpacingX: > 0, ImagerPixelSpacingY: > 0 } m ? new[] { m.ImagerPixelSpacingY!.Value, m.ImagerPixelSpacingX!.Value } : null);
        Vector scale = CalculateImageSizing(state, display.PixelWidth, display.PixelHeight, PixelImage.ActualWidth, PixelImage.ActualHeight, VisualTreeHelper.GetDpi(this), spacing);
        imageBaseScale.ScaleX = scale.X;
        imageBaseScale.ScaleY = scale.Y;
        RequestRenderSize();

        MammographyInfo? info = display.Metadata?.Mammography;
        if (info is not null)
        {
            double fit = Math.Min(PixelImage.ActualWidth / display.PixelWidth,
                PixelImage.ActualHeight / display.PixelHeight);
            double radians = state.Rotation * Math.PI / 180;
            // size is the on-screen horizontal extent of the rotated, scaled image. Half the
            // leftover width shifts it toward the side given by info.Left (left means negative X),
            // and the shift is zero when the image is wider than the view.
            double size = fit * (Math.Abs(Math.Cos(radians)) * display.PixelWidth * scale.X
                + Math.Abs(Math.Sin(radians)) * display.PixelHeight * scale.Y);
            mammographyOffset.X = (info.Left ? -1 : 1) * Math.Max(0, (PixelImage.ActualWidth - size) / 2);
        }
    }

    private async void RequestRenderSize()
    {
        // While printing, no new render size is requested.
        if (printing) return;
        DicomDisplayImage? imageWhenRequested = display;
        if (imageWhenRequested is null) return;
        DpiScale dpi = VisualTreeHelper.GetDpi(this);
        try
        {
            // The requested size is viewport × base scale × zoom × DPI, that is, device pixels.
            // Because the method is async void, failures are caught and traced here rather than
            // passed to the caller.
            await imageWhenRequested.SetRenderSizeAsync(PixelImage.ActualWidth * imageBaseScale.ScaleX
                * imageWhenRequested.TransformState.Zoom * dpi.DpiScaleX,
                PixelImage.ActualHeight * imageBaseScale.ScaleY * imageWhenRequested.TransformState.Zoom * dpi.DpiScaleY);
        }
        catch (Exception e)
        {
            Trace.TraceError("Image resize: {0}", e);
        }
    }

    // Pixel spacing belongs to [0] = row/y and [1] = column/x.
    internal static Vector CalculateImageSizing(
        ImageTransformState state,
        int width, int height,
        double viewportWidth, double viewportHeight,
        DpiScale dpi,
        IReadOnlyList<double>? spacing)
    {
        // Degenerate dimensions give an identity scale instead of dividing by zero.
        if (width <= 0 || height <= 0 || viewportWidth <= 0 || viewportHeight <= 0)
            return new Vector(1, 1);
        // fit is the uniform scale the base layout already gives the unrotated image, so every
        // result below is divided by it to stay relative to that layout.
        double fit = Math.Min(viewportWidth / width, viewportHeight / height);
        // Rotation % 180 != 0 is true for any angle that is not a multiple of 180, and then the X
        // and Y DPI and monitor pitch are swapped.
        bool odd = state.Rotation % 180 != 0;
        if (state.SizingMode == ImageSizingMode.Fit)
        {
            // Relate the rotated bounding rectangle back to the unrotated image.
            double radians = state.Rotation * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(radians)), sin = Math.Abs(Math.Sin(radians));
            // For example, a 1000x500 image in an 800x400 view at 90°: fit = 0.8 and available =
            // min(800/500, 400/1000) = 0.4, so the scale is 0.5.
            double available = Math.Min(viewportWidth / (width * cos + height * sin),
                viewportHeight / (width * sin + height * cos));
            return new Vector(available / fit, available / fit);
        }
        double dpiX = odd ? dpi.DpiScaleY : dpi.DpiScaleX;
        double dpiY = odd ? dpi.DpiScaleX : dpi.DpiScaleY;
        if (state.SizingMode == ImageSizingMode.Pixel)
            return new Vector(1 / (fit * dpiX), 1 / (fit * dpiY));
        // True-size mode needs valid spacing and monitor pitch in the same unit; otherwise it
        // falls back to 1,1. For example, spacing 0.1, pitch 0.25, DPI 1 and fit 0.5 give
        // 0.1/0.25/1/0.5 = 0.8.
        if (spacing is not { Count: >= 2 } || spacing.Any(v => !double.IsFinite(v) || v <= 0)
            || state.MonitorPixelX <= 0 || state.MonitorPixelY <= 0)
            return new Vector(1, 1);
        double monitorX = odd ? state.MonitorPixelY : state.MonitorPixelX;
        double monitorY = odd ? state.MonitorPixelX : state.MonitorPixelY;
        return new Vector(spacing[1] / monitorX / dpiX / fit,
            spacing[0] / monitorY / dpiY / fit);
    }

    private bool DrawingSva => (bool)GetValue(IsSvaDrawingEnabledProperty);

    private void AddSvaPoint(Point mouse, Point point)
    {
        if (display is null) return;
        // The first click lays a vertical reference line at the mouse X, from 5% to 95% of the
        // control height. If either end falls outside the image, nothing is added.
        if (polylinePoints.Count == 0)
        {
            Point? a = ViewportToImage(new Point(mouse.X, ActualHeight * .05), false, true);
            Point? b = ViewportToImage(new Point(mouse.X, ActualHeight * .95), false, true);
            if (a is null || b is null) return;
            selectedAnnotations.Clear();
            polylinePoints.Add(a.Value); polylinePoints.Add(b.Value);
            polylineHover = point;
            Cursor = Cursors.Cross;
        }
        else
        {
            // The second click builds the SVA annotation: the reference line's top as Start, its
            // bottom as the intermediate point, and the clicked point as End. It is then added
            // with the current measurement colour and becomes the only selected annotation.
            var annotation = new LineAnnotation(polylinePoints[0], point) { IsSva = true, IsPolyline = true,
                IntermediatePoints = [polylinePoints[1]], Color = (Color)GetValue(MeasurementColorProperty) };
            polylinePoints.Clear();
            display.Annotations.Add(annotation);
            selectedAnnotations.Clear(); selectedAnnotations.Add(annotation.Id);
            Cursor = null; ctrCompletedOnRelease = true;
        }
        DrawAnnotations();
    }
}
