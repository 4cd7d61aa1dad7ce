/*
 * Draws the image view's overlays and wires up the control that shows one DicomDisplayImage. The
 * constructor builds a layered grid and a chain of render transforms, and hooks mouse pan and zoom
 * drags that write into the shown image's TransformState. SetImage swaps the image, ends every
 * in-progress interaction, moves event handlers and transform bindings from the old image to the
 * new one, and rebuilds the corner text. Any change to the transform chain or the image size
 * redraws the scout lines, annotations, zoom text, shutter and ruler. This keeps every overlay in
 * step with the same `display` field and transforms.
 */
using Peldevio.Imaging;
using PrineNia.ApplicationServices;
using PrineNia.Imaging;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace PrineNia.Controls
{
    public sealed partial class ImageView : UserControl
    {
        /// <summary>
        /// Redraws the shutter first, so it is refreshed even when the scout lines then return
        /// early. Scout segments hold image pixel coordinates, and each one is mapped onto
        /// scoutCanvas.
        /// </summary>
        private void DrawScoutLines()
        {
            DrawShutter();

            scoutCanvas.Children.Clear();
            // The canvas is already cleared, so without an image or with a zero-sized element the
            // old lines simply vanish.
            if (display == null || PixelImage.ActualWidth <= 0 || PixelImage.ActualHeight <= 0)
                return;

            // Fit factor of the uniform stretch. For example, an 800×600 element showing a 400×400
            // image gives min(2, 1.5) = 1.5, so the image fills 600×600 and Map adds (800 − 600) /
            // 2 = 100 to X. TranslatePoint then carries the point through the element's render
            // transforms into canvas coordinates.
            double scale = Math.Min(PixelImage.ActualWidth / display.PixelWidth, PixelImage.ActualHeight / display.PixelHeight);
            Point Map(Point p) => PixelImage.TranslatePoint(new Point((PixelImage.ActualWidth - display.PixelWidth * scale) / 2 + p.X * scale,
                                                                       (PixelImage.ActualHeight - display.PixelHeight * scale) / 2 + p.Y * scale), scoutCanvas);
            foreach (var segment in scoutSegments)
            {
                var start = Map(segment.Start);
                var end = Map(segment.End);
                // Selected segments use the selected brush and stay solid; the others get a 1-on,
                // 2-off dash pattern scaled by the stroke thickness.
                var line = new Line { X1 = start.X, Y1 = start.Y, X2 = end.X, Y2 = end.Y, Stroke = segment.Selected ? selectedScoutColor : scoutColor, StrokeThickness = scoutWidth };
                if (!segment.Selected)
                    line.StrokeDashArray = new DoubleCollection([1, 2]);
                scoutCanvas.Children.Add(line);
            }
        }

        /// <summary>
        /// Stores the segments and brushes and redraws at once. SetImage empties the segment list,
        /// so scout lines must be set again after each image change.
        /// </summary>
        internal void SetScoutLines(IReadOnlyList<ScoutSegment> segments, Brush color, Brush selected, double width)
        {
            scoutSegments = segments;
            scoutColor = color;
            selectedScoutColor = selected;
            scoutWidth = width;
            DrawScoutLines();
        }

        /// <summary>
        /// Overrides the overlay font that SetImage otherwise takes from the settings. The shown
        /// image is set again, so its overlay takes the font at once.
        /// </summary>
        public void SetOverlayFont(FontFamily family, double size)
        {
            overlayFontOverride = family;
            overlayFontSizeOverride = size;
            // Index 0 leaves the image's ImageIndex as it is, because SetImage only applies an
            // index above zero.
            if (display != null)
                SetImage(display, 0);
        }

        /// <summary>
        /// Draws a vertical scale bar at the right edge from the image's pixel spacing: the longest
        /// round length (1, 2 or 5 times a power of ten millimetres) that fits in half the view
        /// height, with ten ticks and its length written beside it. Nothing is drawn while the
        /// ruler is hidden or when the image has no usable spacing.
        /// </summary>
        private void DrawRuler()
        {
            rulerCanvas.Children.Clear();
            if (!(bool)GetValue(IsRulerVisibleProperty) || display == null || ActualWidth <= 0 || ActualHeight <= 0)
                return;
            // Prefers the pixel spacing of the current frame. Otherwise it builds the pair from
            // the imager spacing in the same order: vertical (Y) first, then horizontal (X). This
            // is why spacing[0] serves the Y axis below and spacing[1] the X axis.
            IReadOnlyList<double>? spacing = display.Metadata?.Frames.ElementAtOrDefault(display.FrameNumber)?.PixelSpacing
                ?? (display.Metadata is { ImagerPixelSpacingX: > 0, ImagerPixelSpacingY: > 0 } m ? new[] { m.ImagerPixelSpacingY!.Value, m.ImagerPixelSpacingX!.Value } : null);
            // Needs two finite, positive values, because each one is used as a divisor.
            if (spacing is not { Count: >= 2 } || spacing.Any(v => !double.IsFinite(v) || v <= 0))
                return;
            // Screen length of one millimetre along each image axis. The axis that runs more
            // upright on screen sets the scale, so a turned image is still measured along the bar.
            var origin = ImageToViewport(new Point());
            // 1 / spacing pixels make one millimetre; for example, 0.2 mm per pixel gives a
            // 5-pixel step along X.
            var alongX = ImageToViewport(new Point(1 / spacing[1], 0)) - origin;
            var alongY = ImageToViewport(new Point(0, 1 / spacing[0])) - origin;
            double perMillimetre = Math.Abs(alongY.Y) >= Math.Abs(alongX.Y) ? alongY.Length : alongX.Length;
            // Catches NaN and infinity from a degenerate transform, such as a zero zoom.
            if (!(perMillimetre > 0) || !double.IsFinite(perMillimetre))
                return;
            // For example, 73 mm fitting gives a power of 10 and a bar of 50 mm.
            double limit = ActualHeight / 2 / perMillimetre;
            // If even 0.1 mm is longer than half the view height, no bar is drawn.
            if (limit < 0.1)
                return;
            // Another example: a limit of 0.34 mm gives a power of 0.1, and since 0.34 ≥ 0.2 but <
            // 0.5, the bar is 0.2 mm.
            double power = Math.Pow(10, Math.Floor(Math.Log10(limit)));
            double millimetres = limit >= 5 * power ? 5 * power : limit >= 2 * power ? 2 * power : power;
            double length = millimetres * perMillimetre;
            // The bar sits 12 units in from the right edge and is centred vertically.
            double x = ActualWidth - 12, top = (ActualHeight - length) / 2;
            // The bar follows the view's text colour, which SetImage may set after drawing; the
            // label inherits it.
            Line Stroke(Line line)
            {
                line.SetBinding(Shape.StrokeProperty, new Binding(nameof(Foreground)) { Source = this });
                return line;
            }
            // Draws the bar itself; the eleven ticks below stand out to its left.
            rulerCanvas.Children.Add(Stroke(new Line { X1 = x, Y1 = top, X2 = x, Y2 = top + length, StrokeThickness = 1 }));
            for (int i = 0; i <= 10; i++)
            {
                double y = top + length * i / 10;
                // The ends and the middle get long ticks.
                double tick = i % 5 == 0 ? 8 : 4;
                rulerCanvas.Children.Add(Stroke(new Line { X1 = x - tick, Y1 = y, X2 = x, Y2 = y, StrokeThickness = 1 }));
            }
            var label = new TextBlock
            {
                Text = millimetres >= 10
                    ? (millimetres / 10).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " cm"
                    : millimetres.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " mm"
            };
            Localization.BindImageFontSize(label, TextBlock.FontSizeProperty);
            // Added before measuring, so the size counts the font it inherits.
            rulerCanvas.Children.Add(label);
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Puts the label 10 units left of the bar, 2 units clear of the 8-unit long ticks, and
            // centres it on the bar vertically.
            Canvas.SetLeft(label, x - 10 - label.DesiredSize.Width);
            Canvas.SetTop(label, top + (length - label.DesiredSize.Height) / 2);
        }

        /// <summary>
        /// Children are added in drawing order: the image at the bottom, then shutter, scout lines,
        /// annotations, ruler, text overlay, and the selection border on top. The overlay layers
        /// are not hit-testable, so mouse input reaches the image beneath them.
        /// </summary>
        public ImageView()
        {
            annotationCanvas = new Canvas { Name = "AnnotationCanvas", IsHitTestVisible = false };
            lineStartMarker = new Ellipse { Width = 6, Height = 6, Fill = Brushes.White, IsHitTestVisible = false };
            annotationLines = [];
            annotationLabels = [];
            annotationArcs = [];
            annotationLeaders = [];
            selectionTimingKind = "clipboard";
            rulerCanvas = new Canvas { IsHitTestVisible = false };
            imageBaseScale = new ScaleTransform(1, 1);
            imageScale = new ScaleTransform(1, 1);
            imageRotation = new RotateTransform();
            imageFlip = new ScaleTransform(1, 1);
            imageOffset = new TranslateTransform();
            mammographyOffset = new TranslateTransform();
            PixelImage = new IppImage() { Stretch = Stretch.Uniform };
            overlay = new Grid { IsHitTestVisible = false, Margin = new Thickness(6) };
            positionLabels = new PositionLabels();
            zoom = new TextBlock();
            selectionBorder = new Border { BorderBrush = Brushes.Yellow, BorderThickness = new Thickness(1), IsHitTestVisible = false, Visibility = Visibility.Collapsed, SnapsToDevicePixels = true };
            scoutCanvas = new Canvas { Name = "ScoutCanvas", IsHitTestVisible = false };
            scoutSegments = [];
            scoutColor = Brushes.Lime;
            selectedScoutColor = Brushes.Orange;
            scoutWidth = 1;
            ctrCanvas = new Canvas { IsHitTestVisible = false };
            // Timers are created here at render priority at about 60 ticks per second; the
            // initialize calls below set them up.
            rotationTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
            gammaTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
            magnifyFrameTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(15) };
            magnifyScale = 2;
            magnifySize = 256;
            captureRegion = new MouseCaptureRegion { Visibility = Visibility.Hidden };
            polylinePoints = [];
            probeCanvas = new Canvas { IsHitTestVisible = false };
            probeText = "";
            roiLabels = new();
            labelHandles = new();
            selectedAnnotations = new();
            selectionBeforeGesture = new();
            editOriginals = [];
            editPreview = new();
            marqueeBounds = new();
            selectionHandles = new();
            selectionFrameTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
            shutter = new ShutterOverlay();
            windowRoiBox = new Rectangle { Stroke = Brushes.White, StrokeThickness = 1, StrokeDashArray = new DoubleCollection([4, 3]), Visibility = Visibility.Collapsed, IsHitTestVisible = false };
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
            Grid content = new() { Background = Brushes.Black, ClipToBounds = true };
            content.Children.Add(PixelImage);
            content.Children.Add(shutter);
            content.Children.Add(scoutCanvas);
            content.Children.Add(annotationCanvas);
            content.Children.Add(rulerCanvas);
            content.Children.Add(overlay);
            content.Children.Add(selectionBorder);
            Content = content;
            InitializeMouseBindings(content);
            InitializeMagnify(content);
            InitializeWindowRoi(content);
            InitializeGamma(content);
            InitializeFreeRotation(content);
            InitializeAnnotations();
            // Passes four callbacks: one raises WindowLevelCompleted, one selects the shown image
            // and raises ShortcutMenuRequested, one reports whether window-level dragging is
            // enabled, and one raises ImageSelected.
            WindowLevelDrag.Attach(PixelImage, image => WindowLevelCompleted?.Invoke(image), () =>
            {
                if (display == null) return;
                ImageSelected?.Invoke(display);
                RaiseEvent(new RoutedEventArgs(ShortcutMenuRequestedEvent, this));
            }, () => (bool)GetValue(IsWindowLevelEnabledProperty), image => ImageSelected?.Invoke(image));
            PixelImage.RenderTransformOrigin = new Point(.5, .5);
            // A TransformGroup applies its children in order. Zoom and base scale act first, then
            // flip and rotation about the centre, and the pan offsets come last, so they move the
            // image in unscaled view units.
            TransformGroup group = new();
            group.Children.Add(imageScale);
            group.Children.Add(imageBaseScale);
            group.Children.Add(imageFlip);
            group.Children.Add(imageRotation);
            group.Children.Add(imageOffset);
            group.Children.Add(mammographyOffset);
            // Any change to one of the child transforms fires here, so every overlay that is
            // mapped through the transforms is redrawn.
            group.Changed += (_, _) =>
            {
                DrawScoutLines();
                DrawAnnotations();
                UpdateZoom();
                positionLabels.Update(display);
            };
            // A new element size changes the fit scale that the scout lines and annotations are
            // mapped with.
            PixelImage.SizeChanged += (_, _) =>
            {
                UpdateImageSizing();
                DrawScoutLines();
                DrawAnnotations();
            };
            PixelImage.RenderTransform = group;
            PixelImage.AttachViewport(content, group);
            MouseLeftButtonDown += (_, e) =>
            {
                // Probe and line or polyline drawing handle their own clicks, so they skip even
                // image selection.
                if (e.Handled || (bool)GetValue(IsProbeEnabledProperty)
                    || (bool)GetValue(IsLineDrawingEnabledProperty)
                    || (bool)GetValue(IsPolylineDrawingEnabledProperty)) return;
                if (display != null) ImageSelected?.Invoke(display);
                var panning = (bool)GetValue(IsPanEnabledProperty);
                // A pan or zoom drag starts only on a single left click, with the right button up,
                // while one of the two modes is on.
                if ((!panning && !(bool)GetValue(IsZoomEnabledProperty)) || display == null || e.ClickCount != 1
                    || Mouse.RightButton == MouseButtonState.Pressed) return;
                // The start point, zoom and offset are saved so that each move is applied relative
                // to them, not step by step.
                zoomOrigin = e.GetPosition(this);
                zoomStart = imageScale.ScaleX;
                panStart = new Point(imageOffset.X, imageOffset.Y);
                panDragging = panning;
                // zoomDragging marks both pan and zoom drags. It is only set if the capture
                // succeeds, so a failed capture starts no drag.
                zoomDragging = CaptureMouse();
                if (zoomDragging)
                    Cursor = panning ? Cursors.SizeAll : Cursors.SizeNS;
            };
            MouseMove += (_, e) =>
            {
                if (!zoomDragging)
                    return;
                // If the button was released unseen or the mode was switched off mid-drag,
                // releasing capture ends the drag through LostMouseCapture.
                if (e.LeftButton != MouseButtonState.Pressed
                    || !(bool)GetValue(panDragging ? IsPanEnabledProperty : IsZoomEnabledProperty))
                {
                    ReleaseMouseCapture();
                    return;
                }
                if (panDragging)
                {
                    var offset = e.GetPosition(this) - zoomOrigin;
                    if (display == null)
                        return;
                    // Writes the TransformState; the binding made in SetImage moves imageOffset,
                    // which triggers the redraw.
                    display.TransformState.X = panStart.X + offset.X;
                    display.TransformState.Y = panStart.Y + offset.Y;
                    e.Handled = true;
                    return;
                }
                // An upward drag of 150 units multiplies the zoom by e (about 2.72), and the same
                // drag downward divides it. From zoom 1, 300 units up gives e² ≈ 7.39, and the
                // result is clamped to 0.05–20.
                var delta = (zoomOrigin.Y - e.GetPosition(this).Y) / 150;
                var zoom = Math.Clamp(zoomStart * Math.Exp(delta), 0.05, 20);
                if (display != null) display.TransformState.Zoom = zoom;
                UpdateZoom();
                e.Handled = true;
            };
            MouseLeftButtonUp += (_, _) =>
            {
                if (!zoomDragging)
                    return;
                var current = display;
                var panned = panDragging;
                // Compares the bound transforms with the values saved at the start, so a click
                // without movement raises no TransformCompleted.
                var changed = panned
                    ? imageOffset.X != panStart.X || imageOffset.Y != panStart.Y
                    : imageScale.ScaleX != zoomStart;
                ReleaseMouseCapture();
                if (changed && current != null)
                    TransformCompleted?.Invoke(current, panned);
            };
            // Every drag ends here, whether capture was released by this control, on unload, or by
            // the system.
            LostMouseCapture += (_, _) =>
            {
                zoomDragging = false;
                Cursor = null;
            };
            Unloaded += (_, _) =>
            {
                if (zoomDragging)
                    ReleaseMouseCapture();
            };
            SizeChanged += (_, _) =>
            {
                UpdateOverlayVisibility();
                UpdateZoom();
            };
        }

        /// <summary>
        /// Order matters here. The view is attached only when the image really changes. Every
        /// interaction still in progress is ended, and handlers are removed from the old image
        /// before `display` is replaced. Bindings are cleared and transforms reset before the new
        /// ones are bound, and the text overlay is rebuilt last. A null value leaves an empty,
        /// untransformed view.
        /// </summary>
        public void SetImage(DicomDisplayImage value, int index = 0)
        {
            if (!ReferenceEquals(display, value))
            {
                display?.DetachView();
                value?.AttachView();
            }
            CancelConfiguredMouse();
            FinishTextEditor(false);
            ClearProbe();
            if (annotationMenu != null) annotationMenu.IsOpen = false;
            CancelAnnotationSelection();
            // Keeps the annotation selection when the new image shares the same annotation
            // collection.
            if (!ReferenceEquals(display?.Annotations, value?.Annotations)) selectedAnnotations.Clear();
            CancelLine();
            if (display != null) CollectionChangedEventManager.RemoveHandler(display.Annotations, AnnotationsChanged);
            // Weak event managers are used so the view does not keep detached images alive; the
            // empty property name listens to every property.
            if (display != null) PropertyChangedEventManager.RemoveHandler(display.TransformState, SizingChanged, "");
            EndMagnify();
            EndWindowRoi();
            EndGamma(false);
            CancelFreeRotation();
            BindingOperations.ClearBinding(selectionBorder, VisibilityProperty);
            selectionBorder.Visibility = Visibility.Collapsed;
            if (value != null)
                selectionBorder.SetBinding(VisibilityProperty, new Binding(nameof(DicomDisplayImage.IsSelected)) { Source = value, Converter = new BooleanToVisibilityConverter() });
            scoutSegments = [];
            DrawShutter();
            scoutCanvas.Children.Clear();
            if (zoomDragging)
                ReleaseMouseCapture();
            BindingOperations.ClearBinding(imageScale, ScaleTransform.ScaleXProperty);
            BindingOperations.ClearBinding(imageScale, ScaleTransform.ScaleYProperty);
            BindingOperations.ClearBinding(imageOffset, TranslateTransform.XProperty);
            BindingOperations.ClearBinding(imageOffset, TranslateTransform.YProperty);
            BindingOperations.ClearBinding(imageRotation, RotateTransform.AngleProperty);
            BindingOperations.ClearBinding(imageFlip, ScaleTransform.ScaleXProperty);
            BindingOperations.ClearBinding(imageFlip, ScaleTransform.ScaleYProperty);
            // After the bindings are cleared, the transforms are set back to identity so nothing
            // from the previous image remains.
            imageFlip.ScaleX = imageFlip.ScaleY = 1;
            imageRotation.Angle = 0;
            imageScale.ScaleX = imageScale.ScaleY = 1;
            imageOffset.X = imageOffset.Y = 0;
            if (PixelImage.IsMouseCaptured)
                PixelImage.ReleaseMouseCapture();
            BindingOperations.ClearBinding(PixelImage, System.Windows.Controls.Image.SourceProperty);
            PixelImage.Source = null;
            PixelImage.Tag = display = value;
            // Sizing handlers are attached before UpdateImageSizing, and annotations are hooked
            // before they are first drawn.
            if (value != null) PropertyChangedEventManager.AddHandler(value.TransformState, SizingChanged, "");
            UpdateImageSizing();
            if (value != null) CollectionChangedEventManager.AddHandler(value.Annotations, AnnotationsChanged);
            DrawAnnotations();
            if (value != null)
            {
                BindingOperations.SetBinding(imageScale, ScaleTransform.ScaleXProperty, new Binding(nameof(ImageTransformState.Zoom)) { Source = value.TransformState });
                BindingOperations.SetBinding(imageScale, ScaleTransform.ScaleYProperty, new Binding(nameof(ImageTransformState.Zoom)) { Source = value.TransformState });
                BindingOperations.SetBinding(imageOffset, TranslateTransform.XProperty, new Binding(nameof(ImageTransformState.X)) { Source = value.TransformState });
                BindingOperations.SetBinding(imageOffset, TranslateTransform.YProperty, new Binding(nameof(ImageTransformState.Y)) { Source = value.TransformState });
                BindingOperations.SetBinding(imageRotation, RotateTransform.AngleProperty, new Binding(nameof(ImageTransformState.Rotation)) { Source = value.TransformState });
                BindingOperations.SetBinding(imageFlip, ScaleTransform.ScaleXProperty, new Binding(nameof(ImageTransformState.FlipScaleX)) { Source = value.TransformState });
                BindingOperations.SetBinding(imageFlip, ScaleTransform.ScaleYProperty, new Binding(nameof(ImageTransformState.FlipScaleY)) { Source = value.TransformState });
            }
            overlay.Children.Clear();
            DrawShutter();
            DrawRuler();
            UpdateOverlayVisibility();
            // A null image ends here, with the overlay cleared and the scout, shutter and ruler
            // redrawn empty.
            if (value == null) return;
            if (index > 0)
                value.ImageIndex = index;
            // Binding to Bitmap lets later frame or window changes of the image update the shown
            // pixels.
            PixelImage.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding("Bitmap") { Source = value });
            {
                // This return leaves SetImage itself, so a disabled overlay gets none of the text
                // below.
                if (!value.OverlayOptions.Enabled)
                    return;
                var settings = value.OverlayOptions;
                overlay.Children.Add(positionLabels);
                positionLabels.Update(value);
                Localization.BindFont(this);
                Localization.BindImageFontSize(this, FontSizeProperty);
                // The override is applied after the settings font is bound, so it takes
                // precedence.
                if (overlayFontOverride != null)
                {
                    FontFamily = overlayFontOverride;
                    FontSize = overlayFontSizeOverride;
                }
                // Text colour comes from the settings, with white as the fallback; the ruler binds
                // its stroke to this Foreground.
                Foreground = new SolidColorBrush((Application.Current as App)?.Settings.GetRGBImageText() ?? Colors.White);
                AddText(AddPanel(HorizontalAlignment.Left, VerticalAlignment.Top), value.Overlay.LeftTop);
                var middle = AddPanel(HorizontalAlignment.Right, VerticalAlignment.Top);
                if (value.Metadata?.Mammography == null && settings.ShowIndex && value.ImageIndex > 0)
                    AddText(middle, value.ImageIndex.ToString());
                AddText(middle, value.Overlay.RightTop);
                AddText(AddPanel(HorizontalAlignment.Left, VerticalAlignment.Bottom), value.Overlay.LeftBottom);
                // A mammography image with Left false moves the bottom info panel to the left
                // side; all other images keep it on the right.
                var mammographyHorizontalAlignment = value.Metadata?.Mammography is { Left: false }
                    ? HorizontalAlignment.Left
                    : HorizontalAlignment.Right;
                var bottom = AddPanel(mammographyHorizontalAlignment, VerticalAlignment.Bottom);
                AddText(bottom, value.Overlay.RightBottom);
                if (BuildEdition.IsDemo)
                    AddText(bottom, "DEMO VERSION");
                if (value.Metadata?.Mammography == null && settings.ShowZoom)
                {
                    // The zoom TextBlock is one shared instance, so it is taken out of its
                    // previous panel before it is added again.
                    if (zoom.Parent is Panel panel) panel.Children.Remove(zoom);
                    zoom.TextAlignment = TextAlignment.Right;
                    bottom.Children.Add(zoom);
                    UpdateZoom();
                }
                if (settings.ShowWindow)
                {
                    // The window text aligns with whichever side the bottom panel is on.
                    var windowText = new TextBlock { TextAlignment = bottom.HorizontalAlignment == HorizontalAlignment.Left ? TextAlignment.Left : TextAlignment.Right };
                    windowText.SetBinding(TextBlock.TextProperty, new Binding(nameof(DicomDisplayImage.WindowText)) { Source = value });
                    bottom.Children.Add(windowText);
                }
                if (value.Metadata?.Mammography == null && settings.ShowDimensions)
                    AddText(bottom, $"{value.PixelWidth} × {value.PixelHeight}");
            }
        }

        /// <summary>
        /// Redraws the shutter and ruler as well, because both depend on the current scale.
        /// </summary>
        private void UpdateZoom()
        {
            DrawShutter();
            DrawRuler();
            if (display == null) return;
            var transform = display.TransformState;
            var zoomPercent = transform.Zoom * 100;
            if (transform.SizingMode == ImageSizingMode.Pixel)
            {
                // In pixel mode the percent counts device pixels per image pixel. For example,
                // zoom 1, fit 0.5, base scale 1 and a DPI scale of 1.5 give 75%.
                var fit = Math.Min(PixelImage.ActualWidth / display.PixelWidth, PixelImage.ActualHeight / display.PixelHeight);
                zoomPercent *= fit * imageBaseScale.ScaleX * VisualTreeHelper.GetDpi(this).DpiScaleX;
            }
            // Physical sizing is labelled RZ; every other mode is labelled Z.
            var unit = transform.SizingMode == ImageSizingMode.Physical ? "RZ" : "Z";
            zoom.Text = $"{unit}: {zoomPercent:0}%";
        }

        private void UpdateOverlayVisibility()
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            // Text is shown only when it is switched on, the image allows it, and the view is
            // large enough in device pixels.
            overlay.Visibility = (bool)GetValue(IsTextOverlayVisibleProperty)
                && display?.OverlayOptions.Enabled == true
                && HasOverlaySpace(ActualWidth, ActualHeight, dpi.DpiScaleX, dpi.DpiScaleY)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Both sides are compared in device pixels; for example, 300 units at a DPI scale of 1.5
        /// count as 450.
        /// </summary>
        internal static bool HasOverlaySpace(double width, double height, double dpiX, double dpiY)
            => width * dpiX >= MinimumOverlaySize && height * dpiY >= MinimumOverlaySize;

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            // A DPI change alters the device-pixel counts that sizing and the overlay space check
            // depend on.
            base.OnDpiChanged(oldDpi, newDpi);
            UpdateImageSizing();
            UpdateOverlayVisibility();
        }

        private bool DrawingCtr => (bool)GetValue(IsCtrDrawingEnabledProperty);

        // Keep international codes in code to avoid modifying several resource files.
        private void DrawCtr(LineAnnotation annotation, Brush brush)
        {
            // The CTR canvas is placed inside the annotation canvas once and then reused.
            if (!annotationCanvas.Children.Contains(ctrCanvas))
                annotationCanvas.Children.Add(ctrCanvas);
            // Segments after the first are drawn with the annotation's own thickness and dot or
            // dash style.
            foreach (var (first, second) in CtrMeasurement.Segments(annotation).Skip(1))
            {
                var start = ImageToViewport(first);
                var end = ImageToViewport(second);
                ctrCanvas.Children.Add(new Line
                {
                    X1 = start.X,
                    Y1 = start.Y,
                    X2 = end.X,
                    Y2 = end.Y,
                    Stroke = brush,
                    StrokeThickness = annotation.Thickness,
                    StrokeDashArray = annotation.Style switch
                    {
                        AnnotationLineStyle.Dotted => AnnotationDots,
                        AnnotationLineStyle.Dashed => AnnotationDashes,
                        _ => null
                    }
                });
            }
            var result = CtrMeasurement.Calculate(annotation, null);
            // Without a calculation result, only the lines are drawn and no labels.
            if (result == null) return;
            // The four names pair by index with the result's Boundaries and Projections.
            string[] names = ["L1", "H1", "H2", "L2"];
            for (var index = 0; index < 4; index++)
            {
                var point = ImageToViewport(result.Boundaries[index]);
                var projection = ImageToViewport(result.Projections[index]);
                var label = new DistanceLabel { Text = names[index] };
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // Each label is centred on the midpoint between a boundary and its projection, and
                // sits 3 units above it.
                Canvas.SetLeft(label, (point.X + projection.X - label.DesiredSize.Width) / 2);
                Canvas.SetTop(label, (point.Y + projection.Y) / 2 - label.DesiredSize.Height - 3);
                ctrCanvas.Children.Add(label);
            }
        }
    }
}
