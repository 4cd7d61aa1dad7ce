/*
 * Adds text annotations, SVA line drawing and a drag-to-set window region to the image view. Text
 * is created by a drag or by two clicks for an arrow, then edited in a floating editor; the
 * annotation is written back to the image it was opened for only when that image is still
 * displayed. A left-button drag in window ROI mode draws a rubber-band box and maps it to image
 * coordinates. The box is analysed on a background thread, and a revision counter throws away
 * results that are overtaken by a newer drag or cancellation.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PrineNia.Imaging;

namespace PrineNia.Controls;

public sealed partial class ImageView : UserControl
{
    private void DrawSva(LineAnnotation line, Brush brush)
    {
        // The shared canvas is attached on first use, so repeated calls do not add it twice.
        if (!annotationCanvas.Children.Contains(ctrCanvas))
        {
            annotationCanvas.Children.Add(ctrCanvas);
        }

        // The first segment returned for the line is skipped; only the remaining segments are
        // drawn, in viewport coordinates.
        foreach (var segment in SvaMeasurement.Segments(line).Skip(1))
        {
            var start = ImageToViewport(segment.Start);
            var end = ImageToViewport(segment.End);
            ctrCanvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = start.X,
                Y1 = start.Y,
                X2 = end.X,
                Y2 = end.Y,
                Stroke = brush,
                StrokeThickness = line.Thickness,
                StrokeDashArray = line.Style switch
                {
                    AnnotationLineStyle.Dotted => [1d, 2d],
                    AnnotationLineStyle.Dashed => [4d, 2d],
                    _ => null,
                },
            });
        }
    }
    private TextAnnotationKind CurrentText => (TextAnnotationKind)GetValue(TextKindProperty);

    /// <summary>
    /// Scales a nominal text size by the larger on-screen extent of the image relative to 800
    /// units. For example, an image shown 1600 wide gives 20 * 1600 / 800 = 40. The result is
    /// clamped to 7–512, and the size is returned unchanged when no image is shown.
    /// </summary>
    private double TextDisplaySize(double size)
    {
        if (display == null)
        {
            return size;
        }

        var origin = ImageToViewport(new Point());
        var width = (ImageToViewport(new Point(display.PixelWidth, 0)) - origin).Length;
        var height = (ImageToViewport(new Point(0, display.PixelHeight)) - origin).Length;
        return Math.Clamp(size * Math.Max(width, height) / 800d, 7d, 512d);
    }

    private LineAnnotation CreateText(Point start, Point end, bool arrow)
    {
        // Title, description and other kinds map to nominal sizes 52, 36 and 20.
        var size = CurrentText == TextAnnotationKind.Title ? 52 : CurrentText == TextAnnotationKind.Description ? 36 : 20;
        var viewRect = new Rect(ImageToViewport(start), ImageToViewport(end));
        // An arrow text gets a box 160 wide and 1.5 lines tall at the arrow's end point. A dragged
        // box is kept but grown to at least that size.
        viewRect = arrow
            ? new Rect(ImageToViewport(end), new Size(160, TextDisplaySize(size) * 1.5))
            : new Rect(viewRect.TopLeft, new Size(Math.Max(160, viewRect.Width), Math.Max(TextDisplaySize(size) * 1.5, viewRect.Height)));
        // If a corner falls outside the image, the original drag point is used instead. For
        // arrows, the click points are kept as the arrow's two ends.
        return new LineAnnotation(
            ViewportToImage(viewRect.TopLeft).GetValueOrDefault(start),
            ViewportToImage(viewRect.BottomRight).GetValueOrDefault(end))
        {
            IsText = true,
            HasTextArrow = arrow,
            TextSize = size,
            TextColor = (System.Windows.Media.Color)GetValue(TextColorProperty),
            Color = (System.Windows.Media.Color)GetValue(TextColorProperty),
            IntermediatePoints = arrow ? [start, end] : [],
        };
    }

    private void AddTextArrowPoint(Point point)
    {
        // The first click only records the arrow tail and starts a hover preview.
        if (polylinePoints.Count == 0)
        {
            polylinePoints.Add(point);
            polylineHover = point;
            DrawAnnotations();
            return;
        }

        var start = polylinePoints[0];
        // A second click on the same spot is ignored, so a zero-length arrow is never created.
        if ((start - point).LengthSquared < 1e-6)
        {
            return;
        }

        polylinePoints.Clear();
        Cursor = null;
        DrawAnnotations();
        OpenTextEditor(CreateText(start, point, true), true);
    }

    private bool HitsText(LineAnnotation line, Point mouse)
    {
        // The text box test runs in viewport space. An arrow also counts as hit within 6 viewport
        // units of its shaft.
        if (new Rect(ImageToViewport(line.Start), ImageToViewport(line.End)).Contains(mouse))
        {
            return true;
        }

        return line.HasTextArrow && line.IntermediatePoints.Count == 2
            && AnnotationHitTesting.DistanceToLine(mouse, ImageToViewport(line.IntermediatePoints[0]), ImageToViewport(line.IntermediatePoints[1])) <= 6;
    }

    private LineAnnotation? FindText(Point mouse)
    {
        var source = display;
        // Searches from the end of the list, so the most recently added overlapping text wins.
        return source?.Annotations.Reverse().FirstOrDefault(a => a.IsText && HitsText(a, mouse));
    }

    private void DrawTextArrow(LineAnnotation text, Brush brush)
    {
        if (text.IntermediatePoints.Count != 2)
        {
            return;
        }

        // A temporary arrow built from the text's style is drawn and never stored in the
        // annotation list.
        var arrow = new LineAnnotation(text.IntermediatePoints[0], text.IntermediatePoints[1])
        {
            Marking = MarkingKind.Arrow,
            Color = text.Color,
            Thickness = text.Thickness,
            Style = text.Style,
        };
        DrawMarking(arrow, brush);
    }
    internal void OpenTextEditor(LineAnnotation annotation, bool creating)
    {
        // Any editor that is already open is discarded without committing before a new one
        // replaces it.
        FinishTextEditor(false);
        if (display == null)
        {
            return;
        }

        // The image is remembered so a commit can be refused if the view has since switched
        // images.
        textSource = display;
        editingText = annotation;
        newText = creating;
        var viewRect = new Rect(ImageToViewport(annotation.Start), ImageToViewport(annotation.End));
        textEditor = new Peldevio.UI.Controls.AnnotationTextEditor
        {
            Text = annotation.Text,
            Width = Math.Max(120, viewRect.Width),
            MinHeight = TextDisplaySize(annotation.TextSize) * 1.5,
            Height = Math.Max(TextDisplaySize(annotation.TextSize) * 1.5, viewRect.Height),
            FontFamily = new(global::PrineNia.ApplicationServices.Localization.FontFamilyName),
            FontSize = TextDisplaySize(annotation.TextSize),
        };
        textEditorLayer = new Canvas();
        textEditorLayer.Children.Add(textEditor);
        Canvas.SetLeft(textEditor, viewRect.Left);
        Canvas.SetTop(textEditor, viewRect.Top);
        // The editor sits on its own overlay layer above the rest of the root grid.
        Panel.SetZIndex(textEditorLayer, 100);
        ((Grid)Content).Children.Add(textEditorLayer);
        textEditor.PreviewKeyDown += (_, e) =>
        {
            // Escape cancels and Ctrl+Enter commits. Plain Enter is left to the editor.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                FinishTextEditor(false);
                Focus();
            }
            else if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                e.Handled = true;
                FinishTextEditor(true);
                Focus();
            }
        };
        // Clicking away commits the text.
        textEditor.LostKeyboardFocus += (_, _) => FinishTextEditor(true);
        textEditor.Focus();
        textEditor.CaretIndex = textEditor.Text.Length;
    }

    internal void FinishTextEditor(bool commit)
    {
        var editor = textEditor;
        var source = editingText;
        var sourceImage = textSource;
        var creating = newText;
        if (editor == null)
        {
            return;
        }
        // State is cleared before the layer is removed. A focus-loss event raised during removal
        // then calls back in, finds no editor and returns.
        textEditor = null;
        editingText = null;
        textSource = null;
        if (textEditorLayer != null)
        {
            ((Grid)Content).Children.Remove(textEditorLayer);
        }
        textEditorLayer = null;
        // Cancelling, a changed image or blank text ends the edit with nothing saved.
        if (!commit || source == null || sourceImage == null || sourceImage != display
            || string.IsNullOrWhiteSpace(editor.Text))
        {
            return;
        }
        var textBlock = new System.Windows.Controls.TextBlock
        {
            Text = editor.Text,
            FontFamily = editor.FontFamily,
            FontSize = editor.FontSize,
        };
        // The text is measured unconstrained so the stored box grows, with 6 units of padding, to
        // fit the typed text. The box never shrinks below the editor's size.
        textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var end = ImageToViewport(source.Start) + new Vector(
            Math.Max(editor.Width, textBlock.DesiredSize.Width + 6),
            Math.Max(editor.Height, textBlock.DesiredSize.Height + 6));
        var updated = source with
        {
            Text = editor.Text,
            End = ViewportToImage(end) ?? source.End,
        };
        if (creating)
        {
            sourceImage.Annotations.Add(updated);
        }
        else
        {
            // An annotation removed while being edited is not re-added.
            var index = sourceImage.Annotations.IndexOf(source);
            if (index < 0)
            {
                return;
            }
            sourceImage.Annotations[index] = updated;
        }
        selectedAnnotations.Clear();
        selectedAnnotations.Add(updated.Id);
        DrawAnnotations();
        // Only newly created text raises the completion event; edits do not.
        if (creating)
        {
            RaiseEvent(new RoutedEventArgs(MeasurementCompletedEvent, this));
        }
    }

    private void InitializeWindowRoi(Grid root)
    {
        var layer = new Canvas { IsHitTestVisible = false };
        layer.Children.Add(windowRoiBox);
        root.Children.Add(layer);
        PreviewMouseLeftButtonDown += (_, e) =>
        {
            // The preview handler takes the left button before other tools when ROI mode is on. A
            // press with the right button held is left alone.
            if (!(bool)GetValue(IsWindowRoiEnabledProperty) || display is null || Mouse.RightButton == MouseButtonState.Pressed)
            {
                return;
            }
            e.Handled = true;
            Focus();
            ImageSelected?.Invoke(display);
            // Bumping the revision invalidates any analysis still running from an earlier drag.
            windowRoiRevision++;
            windowRoiStart = e.GetPosition(this);
            // Dragging starts only if the mouse could be captured.
            windowRoiDragging = CaptureMouse();
            if (windowRoiDragging)
            {
                UpdateWindowRoi(windowRoiStart);
            }
        };
        PreviewMouseMove += (_, e) =>
        {
            if (!windowRoiDragging)
            {
                return;
            }
            e.Handled = true;
            // A move with the button already up means the release was missed, so the drag is
            // ended.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndWindowRoi();
                return;
            }
            UpdateWindowRoi(e.GetPosition(this));
        };
        PreviewMouseLeftButtonUp += async (_, e) =>
        {
            if (!windowRoiDragging)
            {
                return;
            }
            e.Handled = true;
            var target = display;
            var rect = new Rect(windowRoiStart, e.GetPosition(this));
            // All four corners are mapped, so a rotated or flipped view still yields correct image
            // bounds.
            var corners = new[] { rect.TopLeft, rect.TopRight, rect.BottomLeft, rect.BottomRight }.Select(p => ViewportToImage(p)).ToArray();
            EndWindowRoi();
            // The revision is read after EndWindowRoi has incremented it. Only a later press or
            // cancellation changes it again.
            var revision = windowRoiRevision;
            // Boxes under one unit, or with any corner outside the image, are dropped.
            if (target is null || rect.Width < 1 || rect.Height < 1 || corners.Any(p => !p.HasValue))
            {
                return;
            }
            var points = corners.Select(p => p!.Value).ToArray();
            var bounds = new Rect(new Point(points.Min(p => p.X), points.Min(p => p.Y)), new Point(points.Max(p => p.X), points.Max(p => p.Y)));
            try
            {
                var result = await Task.Run(() => target.CalculateWindowRoi(bounds));
                // The result is applied only if no newer drag or cancellation happened and the
                // same image is still shown.
                if (revision == windowRoiRevision && display == target && result.HasValue)
                {
                    var value = result.Value;
                    await target.SetWindowAsync(value.Center, value.Width);
                }
            }
            catch (Exception exception)
            {
                // Failures from analysis or from applying the window are reported rather than
                // thrown from the async handler.
                MessageBox.Show(Window.GetWindow(this), exception.Message, "ROI", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
        // Losing capture to another element, unloading, or hiding the control cancels an active
        // drag.
        LostMouseCapture += (_, _) =>
        {
            if (windowRoiDragging)
            {
                EndWindowRoi();
            }
        };
        Unloaded += (_, _) => EndWindowRoi();
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                EndWindowRoi();
            }
        };
    }

    private void UpdateWindowRoi(Point end)
    {
        // Rect orders the corners. Dragging from (100,50) to (40,80) gives left 40, top 50, width
        // 60 and height 30.
        var rect = new Rect(windowRoiStart, end);
        Canvas.SetLeft(windowRoiBox, rect.Left);
        Canvas.SetTop(windowRoiBox, rect.Top);
        windowRoiBox.Width = rect.Width;
        windowRoiBox.Height = rect.Height;
        windowRoiBox.Visibility = Visibility.Visible;
    }

    private void EndWindowRoi()
    {
        // Ending also bumps the revision, so a cancelled drag cannot apply a pending result.
        windowRoiRevision++;
        var captured = windowRoiDragging;
        windowRoiDragging = false;
        windowRoiBox.Visibility = Visibility.Collapsed;
        // Capture is released only when this drag took it. The flag is cleared first, so the
        // LostMouseCapture handler raised by the release does nothing.
        if (captured && IsMouseCaptured)
        {
            ReleaseMouseCapture();
        }
    }
}
