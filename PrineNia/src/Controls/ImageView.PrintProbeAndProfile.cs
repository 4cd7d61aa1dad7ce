using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Peldevio.Imaging;
using PrineNia.ApplicationServices;
using PrineNia.Imaging;

namespace PrineNia.Controls;

public sealed partial class ImageView : UserControl
{
    internal static BitmapSource PrintBitmap(
        PrintImage item,
        PaperPrintOptions options,
        Size size,
        Thickness? overlayMargin = null,
        double dpi = 150)
    {
        var window = new WindowLevel
        {
            Center = item.Window.Center,
            Width = item.Window.Width,
            VoiLut = item.Window.VoiLut,
            Gamma = item.Window.Gamma,
            Inverted = item.Window.Inverted,
            Filter = item.Window.Filter,
            ColorLut = item.Window.ColorLut,
        };
        using var source = DicomImageLoader.OpenImage(
            item.Image, item.Frame, window, item.Metadata,
            targetWidth: size.Width * dpi / 96,
            targetHeight: size.Height * dpi / 96);
        source.SourceImage = item.Image;
        var state = source.TransformState;
        state.CopyOrientationFrom(item.Transform);
        state.SetSizing(ImageSizingMode.Fit, 0, 0);
        // Zoom option 1 reproduces what the on-screen viewport shows: only the part of the image
        // visible in the viewport is scaled up to fill the page.
        if (options.Zoom == 1)
        {
            var viewport = item.Viewport;
            double angle = state.Rotation * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(angle));
            double sin = Math.Abs(Math.Sin(angle));
            // Bounding box of the rotated image in source pixels; a 90° rotation of a 400×300
            // image gives w = 300, h = 400.
            double w = source.PixelWidth * cos + source.PixelHeight * sin;
            double h = source.PixelWidth * sin + source.PixelHeight * cos;
            // Same fit rule the screen uses, times the user zoom, so image is the on-screen
            // rectangle of the image in viewport units, centred and shifted by the pan.
            double scale = Math.Min(
                viewport.Width / w,
                viewport.Height / h
            ) * item.Transform.Zoom;
            var image = new Rect(
                (viewport.Width - w * scale) / 2 + item.Transform.X,
                (viewport.Height - h * scale) / 2 + item.Transform.Y,
                w * scale,
                h * scale);
            // A panned-away or zero-sized viewport leaves no visible area; then the page keeps the
            // plain fit set above.
            var visible = Rect.Intersect(new Rect(viewport), image);
            if (!visible.IsEmpty && visible.Width > 0 && visible.Height > 0)
            {
                // factor maps the visible part of the viewport onto the page; previous is the fit
                // scale the page would apply to the whole image, so dividing by it turns the
                // on-screen scale into a zoom relative to the page fit.
                double factor = Math.Min(
                    size.Width / visible.Width,
                    size.Height / visible.Height);
                double previous = Math.Min(
                    size.Width / w,
                    size.Height / h);
                state.Zoom = scale * factor / previous;
                // The offset of the image centre from the centre of the visible part, in viewport
                // units, scaled to page units so the visible part lands centred on the page.
                state.X = (
                    viewport.Width / 2 + item.Transform.X
                        - (visible.Left + visible.Width / 2)
                ) * factor;
                state.Y = (
                    viewport.Height / 2 + item.Transform.Y
                        - (visible.Top + visible.Height / 2)
                ) * factor;
            }
        }
        else if (options.Zoom == 2)
        {
            var frame = item.Metadata.Frames[item.Frame];
            // DICOM PixelSpacing lists row spacing first and column spacing second, hence index 1
            // for columns and 0 for rows; imager spacing is the fallback.
            double columnSpacing = frame.PixelSpacing?.ElementAtOrDefault(1)
                ?? item.Metadata.ImagerPixelSpacingX ?? 0;
            double rowSpacing = frame.PixelSpacing?.ElementAtOrDefault(0)
                ?? item.Metadata.ImagerPixelSpacingY ?? 0;
            // The negated comparison also rejects NaN; a zero or missing spacing cannot give a
            // true physical size.
            if (!(columnSpacing > 0) || !(rowSpacing > 0))
                throw new InvalidOperationException(Localization.Text("Message.PixelSpacingisinvalid"));
            // One device-independent unit is 1/96 inch, 25.4 / 96 mm, so Physical sizing with this
            // spacing makes one millimetre of patient print as one millimetre of paper at Ratio
            // 100.
            const double pixel = 25.4 / 96;
            state.SetSizing(ImageSizingMode.Physical, pixel, pixel);
            state.Zoom = options.Ratio / 100d;
            double angle = state.Rotation * Math.PI / 180;
            // Printed size in device-independent units; 512 columns at 0.2 mm and Ratio 100 give
            // 512 * 0.2 * 96 / 25.4 ≈ 387.
            double width = source.PixelWidth * columnSpacing * (96 / 25.4) * state.Zoom;
            double height = source.PixelHeight * rowSpacing * (96 / 25.4) * state.Zoom;
            double rotatedWidth = Math.Abs(Math.Cos(angle)) * width
                + Math.Abs(Math.Sin(angle)) * height;
            double rotatedHeight = Math.Abs(Math.Sin(angle)) * width
                + Math.Abs(Math.Cos(angle)) * height;
            // Align 1 and 3 push the image to the left edge and 2 and 4 to the right; 1 and 2 push
            // it to the top and 3 and 4 to the bottom. Any other value leaves it centred.
            state.X = options.Align switch
            {
                1 or 3 => (rotatedWidth - size.Width) / 2,
                2 or 4 => (size.Width - rotatedWidth) / 2,
                _ => 0,
            };
            state.Y = options.Align switch
            {
                1 or 2 => (rotatedHeight - size.Height) / 2,
                3 or 4 => (size.Height - rotatedHeight) / 2,
                _ => 0,
            };
        }
        // Each annotation is copied with the print line width, so the item's own annotations keep
        // their thickness.
        foreach (var annotation in item.Annotations)
            source.Annotations.Add(annotation with
            {
                Thickness = options.LineSize,
            });
        // The font shrinks with the larger of columns and rows so text stays in proportion on a
        // multi-image page; Math.Max(1, …) guards against zero.
        double fontSize = options.FontSize / Math.Max(1, Math.Max(
            options.Columns, options.Rows));
        var view = new ImageView
        {
            printing = true,
            printFontSize = fontSize,
            Width = size.Width,
            Height = size.Height,
        };
        try
        {
            view.SetValue(IsTextOverlayVisibleProperty, options.Info);
            view.SetValue(IsAnnotationVisibleProperty, options.Annotations);
            view.SetValue(IsRulerVisibleProperty, options.Ruler);
            ((IppImage)view.PixelImage).RasterScale = dpi / 96;
            view.SetImage(source, item.Index);
            if (overlayMargin is { } margin)
                view.overlay.Margin = margin;
            // The binding is cleared first, otherwise the inherited font size would override the
            // print size.
            BindingOperations.ClearBinding(view, FontSizeProperty);
            view.FontSize = fontSize;
            view.Foreground = Brushes.White;
            // The view is never shown, so layout has to be forced by hand before sizing,
            // annotations and ruler can be computed from ActualWidth and ActualHeight.
            view.Measure(size);
            view.Arrange(new Rect(size));
            view.UpdateLayout();
            view.UpdateImageSizing();
            view.mammographyOffset.X = 0;
            view.DrawAnnotations();
            view.DrawRuler();
            view.overlay.Visibility = options.Info
                ? Visibility.Visible : Visibility.Hidden;
            foreach (var label in view.rulerCanvas.Children.OfType<TextBlock>())
            {
                BindingOperations.ClearBinding(label, TextBlock.FontSizeProperty);
                label.FontSize = fontSize;
            }
            view.UpdateLayout();

            // Pixel size follows the DPI; 8 inches of width (768 units) at 150 dpi gives 1200
            // pixels. At least 1 pixel is kept because a zero-sized bitmap cannot be created.
            var bitmap = new RenderTargetBitmap(
                Math.Max(1, (int)Math.Ceiling(size.Width * dpi / 96)),
                Math.Max(1, (int)Math.Ceiling(size.Height * dpi / 96)),
                dpi, dpi, PixelFormats.Pbgra32);
            bitmap.Render(view);
            bitmap.Freeze();
            return bitmap;
        }
        finally
        {
            // Detaches the image in every case, including when rendering throws.
            view.SetImage(null, 0);
        }
    }

    private void EndProbeDrag()
    {
        probeDragging = false;
        if (IsMouseCaptured)
            ReleaseMouseCapture();
    }

    private void ClearProbe()
    {
        EndProbeDrag();
        // Bumping the revision makes any sampling still in flight drop its result.
        probeRevision++;
        probePoint = null;
        probePreparingSource = null;
        probePreparation = null;
        probeCanvas.Children.Clear();
    }

#if OLDER_PIXEL_API // ProbeMouse (ImageView.RoiAndProbe) is the current form of this repeat.
    internal async Task SampleProbe(Point mouse)
    {
        if (display == null || display.FrameCount <= 0)
            return;
        var point = ViewportToImage(mouse, true, false);
        if (point == null)
            return;
        var source = display;
        // Each sample takes a new revision; an older call that finishes later sees a mismatch and
        // does nothing.
        int revision = ++probeRevision;
        probePoint = point.Value;
        DrawProbe();
        // Lets the crosshair draw before the slower pixel read, and lets a newer mouse move
        // replace this one first.
        await Task.Yield();
        if (revision != probeRevision)
            return;
        JpegLsInstruction.Prepare(source.Frames[source.Frame], point.Value);
        var clone = source.FullModifiedImage.DeepClone();
        // The clone is always a new copy and is disposed when sampling ends.
        using var _ = clone as IProcessImage;
        int x = (int)point.Value.X;
        int y = (int)point.Value.Y;
        string value;
        if (clone.Channel == 3)
        {
            value = $"R {clone.GetValue(0, x, y)} / G {clone.GetValue(1, x, y)} / B {clone.GetValue(2, x, y)}";
        }
        else
        {
            // Grey values are passed through the VOI LUT so the number shown matches the displayed
            // window, not the raw stored value.
            var voi = new OpGrayLUT(source.Item.Window.VoiLut, OpGrayLUT.LutMode.Unsigned);
            clone.AttachProcess(voi);
            clone.Transform();
            clone.DetachProcess(voi);
            value = voi.GetValue(0, x, y).ToString();
        }
        // Display or point may have changed during sampling; a stale value is then dropped.
        if (revision != probeRevision || display != source || probePoint != point)
            return;
        probeText = $"X: {x}, Y: {y}, {Localization.Text("Message.Pixelvalue")}: {value}";
        DrawProbe();
    }
#endif

    private void DrawProbe()
    {
        probeCanvas.Children.Clear();
        if (display == null || probePoint is not { } point)
            return;
        if (!((Grid)Content).Children.Contains(probeCanvas))
        {
            Panel.SetZIndex(probeCanvas, 20);
            ((Grid)Content).Children.Add(probeCanvas);
        }
        var center = ImageToViewport(point);
        probeCanvas.Children.Add(new Line
        {
            X1 = center.X - 5, Y1 = center.Y, X2 = center.X + 5, Y2 = center.Y,
            Stroke = Brushes.Red, StrokeThickness = 1,
        });
        probeCanvas.Children.Add(new Line
        {
            X1 = center.X, Y1 = center.Y - 5, X2 = center.X, Y2 = center.Y + 5,
            Stroke = Brushes.Red, StrokeThickness = 1,
        });
        var text = new TextBlock
        {
            Text = probeText,
            Foreground = Brushes.Black,
            FontSize = 16,
            TextAlignment = TextAlignment.Center,
        };
        var panel = new Border
        {
            Child = text,
            Background = Brushes.White,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(24, 10, 24, 10),
        };
        panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // The box is kept inside the control; when it is wider than the control, the upper bound
        // falls to 0 and the box pins to the left.
        Canvas.SetLeft(panel, Math.Clamp(
            center.X - panel.DesiredSize.Width / 2,
            0,
            Math.Max(0, ActualWidth - panel.DesiredSize.Width)));
        Canvas.SetTop(panel, Math.Clamp(
            center.Y + panel.DesiredSize.Height,
            0,
            Math.Max(0, ActualHeight - panel.DesiredSize.Height)));
        probeCanvas.Children.Add(panel);
    }

    private bool DrawingProfile => (bool)GetValue(IsProfileDrawingEnabledProperty);

    private void DrawProfileEnds(LineAnnotation line, Brush brush)
    {
        if (!annotationCanvas.Children.Contains(ctrCanvas))
            annotationCanvas.Children.Add(ctrCanvas);
        var start = ImageToViewport(line.Start);
        var end = ImageToViewport(line.End);
        var direction = end - start;
        // Start and end map to almost the same point, so no direction can be normalized and no
        // arrow heads are drawn.
        if (direction.Length < .001)
            return;
        direction.Normalize();
        var normal = new Vector(-direction.Y, direction.X);
        // Each end gets a chevron pointing outward: 10 units back along the line and 4 to each
        // side.
        foreach ((Point point, var outward) in new[] { (start, direction), (end, -direction) })
            ctrCanvas.Children.Add(new Polyline
            {
                Points = [
                    point + outward * 10 + normal * 4,
                    point,
                    point + outward * 10 - normal * 4,
                ],
                Stroke = brush,
                StrokeThickness = line.Thickness,
            });
    }

    private void ShowProfile(LineAnnotation line)
    {
        // profileOpen stops a second modal dialog from opening while one is already open for this
        // view.
        if (profileOpen || display == null || !display.Annotations.Contains(line))
            return;
        var source = display;
        var marker = new Canvas { IsHitTestVisible = false };
        annotationCanvas.Children.Add(marker);
        Panel.SetZIndex(marker, 10);
        profileOpen = true;
        try
        {
            var dialog = new ProfileDialog(source, line, sample =>
            {
                marker.Children.Clear();
                // The callback may come after the displayed image changed; then the marker stays
                // cleared.
                if (sample == null || display != source)
                    return;
                var point = ImageToViewport(new Point(sample.X, sample.Y));
                marker.Children.Add(new Line
                {
                    X1 = point.X - 10,
                    Y1 = point.Y,
                    X2 = point.X + 10,
                    Y2 = point.Y,
                    Stroke = Brushes.Red,
                    StrokeThickness = 1,
                });
                marker.Children.Add(new Line
                {
                    X1 = point.X,
                    Y1 = point.Y - 10,
                    X2 = point.X,
                    Y2 = point.Y + 10,
                    Stroke = Brushes.Red,
                    StrokeThickness = 1,
                });
            })
            {
                Owner = Window.GetWindow(this),
            };
            dialog.ShowDialog();
        }
        finally
        {
            profileOpen = false;
            annotationCanvas.Children.Remove(marker);
        }
    }

    private bool DrawingRoi => (bool)GetValue(IsRoiDrawingEnabledProperty);

    private string RoiLabel(LineAnnotation annotation, bool preview)
    {
        // Cached labels belong to one image; switching images drops them.
        if (roiSource != display)
        {
            roiSource = display;
            roiLabels.Clear();
        }
        // Entries for annotations that no longer exist are pruned so the cache does not grow.
        foreach (var id in roiLabels.Keys.Where(id => ((ICollection<LineAnnotation>)display!.Annotations).All(item => item.Id != id)).ToArray())
            roiLabels.Remove(id);
        // A cached text is reused only while the geometry is unchanged; a moved or resized region
        // is measured again.
        if (roiLabels.TryGetValue(annotation.Id, out var cached)
            && RoiMeasurement.SameGeometry(cached.Geometry, annotation))
        {
            return cached.Text;
        }
        // Only one calculation runs at a time and previews never start one; the dash shows until
        // the result arrives and a redraw picks it up.
        if (!preview && !calculatingRoi && display != null)
            CalculateRoiAsync(display, annotation);
        return "—";
    }

#if OLDER_PIXEL_API // CalculateRoiAsync (ImageView.RoiAndProbe) is the current form of this repeat.
    private async void CalculateRoiLabel(DicomDisplayImage source, LineAnnotation annotation)
    {
        calculatingRoi = true;
        string text;
        try
        {
            var value = await RoiMeasurement.CalculateAsync(
                source, source.Frame, annotation, CancellationToken.None);
            // A null maximum means no pixels were found in the region, and a message is shown
            // instead of the numbers.
            text = value.MaximumPixelValue is null
                ? Localization.Text("Predicate.Rectangle8002")
                : $"{Localization.Text("Json.Count")} {value.Count}\n"
                  + $"{Localization.Text("Json.Area")} {value.AreaSquareMillimeters:#,0.00} mm²\n"
                  + $"{Localization.Text("Label.SD")} {value.StandardDeviation:#,0.000}\n"
                  + $"{Localization.Text("Label.Average")} {value.Average:#,0.000}\n"
                  + $"Max {value.MaximumStoredPixelValue} / Min {value.MinimumStoredPixelValue}";
        }
        catch (OperationCanceledException) { return; }
        roiLabels[annotation.Id] = (annotation, text);
        calculatingRoi = false;
        DrawAnnotations();
    }
#endif

    internal IReadOnlyCollection<Guid> SelectedAnnotationIds => selectedAnnotations;

    internal void DeleteSelectedAnnotations()
    {
        if (display == null || selectedAnnotations.Count == 0)
            return;
        // The ids are copied because the selection is cleared before removal.
        var ids = selectedAnnotations.ToHashSet();
        CancelAnnotationSelection();
        CancelLine();
        // Removal runs backwards so RemoveAt does not shift indexes still to be visited.
        for (int index = display.Annotations.Count - 1; index >= 0; index--)
        {
            if (ids.Contains(display.Annotations[index].Id))
                display.Annotations.RemoveAt(index);
        }
        selectedAnnotations.Clear();
        DrawAnnotations();
    }

    private bool HasSelectionGesture => selectionGesture != SelectionGesture.None;

    private Cursor SelectionCursor => selectionGesture switch
    {
        SelectionGesture.Marquee => Cursors.Arrow,
        SelectionGesture.Move or SelectionGesture.Label => Cursors.SizeAll,
        _ => Cursors.Cross,
    };

    private LineAnnotation PreviewAnnotation(LineAnnotation original)
        => editPreview.GetValueOrDefault(original.Id) ?? original;

    internal bool BeginAnnotationSelection(Point mouse, bool allowMarquee)
    {
        if (display == null)
            return false;
        selectionBeforeGesture = new HashSet<Guid>(selectedAnnotations);
        labelBeforeGesture = selectedLabelId;
        selectedLabelId = null;
        selectionStartScreen = mouse;
        selectionDragged = false;
        selectionGesture = SelectionGesture.None;
        LineAnnotation? target = null;
        // Topmost annotations are tested first; markings, centres and profiles are not selectable.
        for (int index = display.Annotations.Count - 1; index >= 0; index--)
        {
            if (display.Annotations[index].IsMarking || display.Annotations[index].IsCenter
                || display.Annotations[index].IsProfile)
                continue;
            // On a selected text annotation, a press near a handle is left to the vertex test
            // below rather than the label.
            if (display.Annotations[index].IsText
                && selectedAnnotations.Contains(display.Annotations[index].Id)
                && AreaMeasurement.Handles(display.Annotations[index]).Any(p
                    => (ImageToViewport(p) - mouse).Length <= 9))
                continue;
            var bounds = AnnotationLabelBounds(index);
            bounds.Inflate(3, 3);
            var label = annotationLabels[index];
            var labelPosition = new Point(Canvas.GetLeft(label), Canvas.GetTop(label));
            // The mouse is mapped through the inverse label transform, so hits follow rotated or
            // scaled labels.
            var labelMouse = label.RenderTransform.Inverse.Transform((Point)(mouse - labelPosition))
                + (Vector)labelPosition;
            if (bounds.Contains(labelMouse))
            {
                target = display.Annotations[index];
                selectedLabelId = target.Id;
                selectedAnnotations.Clear();
                selectedAnnotations.Add(target.Id);
                selectionGesture = SelectionGesture.Label;
                labelStartScreen = AnnotationLabelBounds(index).TopLeft;
                break;
            }
        }
        // Vertex dragging is offered only with exactly one selected annotation, within 9 units of
        // a handle.
        if (target == null && selectedAnnotations.Count == 1)
        {
            var selected = display.Annotations.FirstOrDefault(a => selectedAnnotations.Contains(a.Id));
            if (selected != null)
                for (int index = 0; index < AreaMeasurement.Handles(selected).Length; index++)
                    if ((ImageToViewport(AreaMeasurement.Handles(selected)[index]) - mouse).Length <= 9)
                    {
                        target = selected;
                        selectionGesture = SelectionGesture.Vertex;
                        selectedVertex = index;
                        break;
                    }
        }
        target ??= display.Annotations.Reverse().FirstOrDefault(
            annotation => HitsAnnotation(annotation, mouse));
        if (target != null)
        {
            var point = ViewportToImage(mouse, true, false);
            if (point == null)
                return false;
            selectionStartImage = point.Value;
            // Pressing inside an existing selection keeps it, so several items move together.
            if (!selectedAnnotations.Contains(target.Id))
            {
                selectedAnnotations.Clear();
                selectedAnnotations.Add(target.Id);
            }
            if (selectionGesture == SelectionGesture.None)
                selectionGesture = SelectionGesture.Move;
            editOriginals = display.Annotations
                .Where(a => selectedAnnotations.Contains(a.Id)).ToArray();
        }
        else
        {
            if (!allowMarquee)
                return false;
            selectedAnnotations.Clear();
            selectionGesture = SelectionGesture.Marquee;
            marqueeBounds.Clear();
            foreach (var annotation in display.Annotations)
            {
                var bounds = Rect.Empty;
                // Marquee bounds are taken once in viewport units from the annotation handles;
                // annotations without handles cannot be marquee-selected.
                foreach (var point in AreaMeasurement.Handles(annotation))
                    bounds.Union(ImageToViewport(point));
                if (!bounds.IsEmpty)
                    marqueeBounds.Add((annotation.Id, bounds));
            }
            editOriginals = Array.Empty<LineAnnotation>();
        }
        editPreview.Clear();
        DrawAnnotations();
        return true;
    }
}
