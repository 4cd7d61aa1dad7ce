/*
 * Nested types of ImageView: routed event arguments that carry a command string, empty subclasses
 * of library annotation types, a magnifier lens that draws an enlarged copy of the displayed
 * bitmap around a point, and a dialog that plots the intensity profile along a line annotation. On
 * each Update call, MagnifySurface reads the owner's display, drag flag, lens size, center, scale
 * and PixelImage transform. It caches the image-to-viewport mapping, the lens frame and the
 * caption until their inputs change. ProfileDialog computes the profile on a background task once
 * it has loaded, then draws the graph and reports the chosen sample through its callback, passing
 * null when a drag ends or the window closes.
 */
using PrineNia.ApplicationServices;
using PrineNia.Imaging;
using Microsoft.Win32;
using Peldevio.UI;
using Peldevio.UI.Controls;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace PrineNia.Controls
{
    public sealed partial class ImageView : UserControl
    {
        /// <summary>
        /// Raised as MouseActionRequestedEvent with the ImageView as source; Command holds the
        /// requested action as a plain string.
        /// </summary>
        public sealed class MouseActionEventArgs : RoutedEventArgs
        {
            public string Command { get; }

            public MouseActionEventArgs(string command, ImageView source)
                : base(MouseActionRequestedEvent, source) => Command = command;
        }
        /// <summary>
        /// Empty subclass that adds no members to its base type.
        /// </summary>
        private sealed class AnnotationStroke : Peldevio.UI.Controls.AnnotationStroke
        { }
        internal sealed class DistanceLabel : Peldevio.UI.Controls.DistanceLabel
        { }

        /// <summary>
        /// Hosts one visual child, the lens, clipped to a square. Its layers stack in order
        /// background, pixels, caption, outline, so the caption and border are drawn over the
        /// magnified pixels.
        /// </summary>
        private sealed class MagnifySurface : FrameworkElement
        {
            private static readonly Pen BorderPen = FrozenPen(Brushes.Lime);
            private static readonly Pen TextPen = FrozenPen(Brushes.Black);
            private readonly ImageView owner;
            private readonly ContainerVisual lens = new ContainerVisual();
            private readonly DrawingVisual background = new DrawingVisual();
            private readonly DrawingVisual pixels = new DrawingVisual();
            private readonly DrawingVisual caption = new DrawingVisual();
            private readonly DrawingVisual outline = new DrawingVisual();
            private readonly RectangleGeometry clip = new RectangleGeometry();
            /// <summary>
            /// Maps bitmap pixel coordinates of the copied region into lens coordinates.
            /// </summary>
            private readonly MatrixTransform pixelTransform = new MatrixTransform();
            private ImageSource? source;
            private WriteableBitmap? regionBitmap;
            /// <summary>
            /// Native memory for copied pixels, disposed whenever it is replaced and in
            /// ReleaseImage.
            /// </summary>
            private NativePixelBuffer? regionBuffer;
            private int regionStride;
            /// <summary>
            /// Inputs that decide the caption's text and geometry; the caption is rebuilt only when
            /// this tuple changes.
            /// </summary>
            private (double Size, double Scale, double FontSize, string FontFamily, double Dpi) captionKey;
            private Size previousImageSize;
            private Matrix previousTransform;
            private bool mappingValid;
            /// <summary>
            /// Starts at -1 so the first Update with a positive size always draws the background
            /// and outline.
            /// </summary>
            private double previousSize = -1;
            /// <summary>
            /// Viewport position of bitmap pixel (0,0); x and y are the viewport steps for one
            /// bitmap pixel along each axis.
            /// </summary>
            private Point origin;
            private Vector x;
            private Vector y;

            public MagnifySurface(ImageView owner)
            {
                this.owner = owner;
                lens.Clip = clip;
                pixels.Transform = pixelTransform;
                lens.Children.Add(background);
                lens.Children.Add(pixels);
                lens.Children.Add(caption);
                lens.Children.Add(outline);
                AddVisualChild(lens);
                // Nearest-neighbor scaling shows each enlarged pixel as a sharp block instead of
                // blending neighbors.
                RenderOptions.SetBitmapScalingMode(pixels, BitmapScalingMode.NearestNeighbor);
            }

            private static Pen FrozenPen(Brush brush)
            {
                Pen pen = new Pen(brush, 1);
                pen.Freeze();
                return pen;
            }

            protected override int VisualChildrenCount => 1;
            protected override Visual GetVisualChild(int index)
            {
                if (index != 0)
                    throw new ArgumentOutOfRangeException(nameof(index));
                return lens;
            }

            /// <summary>
            /// Drops the bitmap references and frees the native buffer, and forces the next Update
            /// to recompute the mapping; the empty RenderOpen clears the pixel layer.
            /// </summary>
            public void ReleaseImage()
            {
                source = null;
                regionBitmap = null;
                regionBuffer?.Dispose();
                regionBuffer = null;
                mappingValid = false;
                using (pixels.RenderOpen()) { }
            }

            /// <summary>
            /// Does nothing unless a magnify drag is active and a display image exists.
            /// </summary>
            public void Update()
            {
                DicomDisplayImage? source = owner.display;
                if (!owner.magnifyDragging || source == null)
                    return;
                // The requested lens size is capped at the control's smaller side, e.g.
                // magnifySize 200 in an 800x150 control gives 150.
                double size = Math.Min(owner.magnifySize, Math.Min(owner.ActualWidth, owner.ActualHeight));
                if (size <= 0)
                    return;

                BitmapSource image = source.Bitmap;
                if (!ReferenceEquals(this.source, image))
                {
                    this.source = image;
                    mappingValid = false;
                }
                Size imageSize = owner.PixelImage.RenderSize;
                Matrix pixelMatrix = owner.PixelImage.RenderTransform.Value;
                if (!mappingValid || previousImageSize != imageSize || previousTransform != pixelMatrix)
                {
                    origin = owner.ImageToViewport(new Point(0, 0));
                    // The width ratio turns one bitmap pixel into display-image units, e.g. a
                    // 1024-wide image over a 512-wide bitmap gives a step of 2 image units before
                    // mapping to the viewport.
                    x = owner.ImageToViewport(new Point((double)source.PixelWidth / image.PixelWidth, 0)) - origin;
                    y = owner.ImageToViewport(new Point(0, (double)source.PixelHeight / image.PixelHeight)) - origin;
                    previousImageSize = imageSize;
                    previousTransform = pixelMatrix;
                    mappingValid = true;
                }
                // Background and outline depend only on size. The outline is inset half a unit so
                // the 1-unit pen sits on whole pixels.
                if (previousSize != size)
                {
                    previousSize = size;
                    Rect lensRect = new Rect(0, 0, size, size);
                    clip.Rect = lensRect;
                    using (DrawingContext d = background.RenderOpen())
                        d.DrawRectangle(Brushes.Black, null, lensRect);
                    using (DrawingContext d = outline.RenderOpen())
                        d.DrawRectangle(null, BorderPen, new Rect(.5, .5, size - 1, size - 1));
                }
                Point center = owner.magnifyCenter;
                double scale = owner.magnifyScale;
                // Positions the lens so its middle lies on the magnify center.
                lens.Offset = new Vector(center.X - (size / 2), center.Y - (size / 2));
                // Composes the bitmap-to-viewport mapping with a zoom around the center that lands
                // the center at the lens middle. With origin (0,0), center (100,100), scale 2 and
                // size 200, the offset is 100+(0-100)*2 = -100, so viewport point 100 maps to
                // -100+200 = 100, the middle.
                Matrix zoom = new Matrix(x.X * scale, x.Y * scale, y.X * scale, y.Y * scale, size / 2 + (origin.X - center.X) * scale, size / 2 + (origin.Y - center.Y) * scale);
                pixelTransform.Matrix = zoom;
                // An empty region leaves the pixel layer empty after RenderOpen.
                Int32Rect region = CalculateMagnifySourceRect(zoom, size, image.PixelWidth, image.PixelHeight);
                using (DrawingContext d = pixels.RenderOpen())
                    if (!region.IsEmpty)
                    {
                        // Rounding up to multiples of 32 (e.g. 70 becomes 96) lets the bitmap and
                        // buffer be reused while the region grows a little.
                        int width = (region.Width + 31) / 32 * 32;
                        int height = (region.Height + 31) / 32 * 32;
                        if (regionBitmap == null || regionBitmap.PixelWidth < region.Width || regionBitmap.PixelHeight < region.Height
                            || regionBitmap.Format != image.Format)
                        {
                            regionBitmap = new WriteableBitmap(width, height, 96, 96, image.Format, image.Palette);
                            // Row bytes rounded up to whole bytes, e.g. 96 pixels at 24 bits give
                            // 288; checked below makes stride*height throw on overflow.
                            regionStride = (width * image.Format.BitsPerPixel + 7) / 8;
                            regionBuffer?.Dispose();
                            regionBuffer = new NativePixelBuffer(checked(regionStride * height));
                        }
                        // Pixels go through the buffer into the bitmap's top-left corner. The rest
                        // of the bitmap may hold old pixels, which is why the drawing is clipped
                        // to the region.
                        image.CopyPixels(region, regionBuffer!.Pointer, regionBuffer.Length, regionStride);
                        regionBitmap.WritePixels(new Int32Rect(0, 0, region.Width, region.Height), regionBuffer.Pointer, regionBuffer.Length, regionStride);
                        d.PushClip(new RectangleGeometry(new Rect(region.X, region.Y, region.Width, region.Height)));
                        // Drawn in bitmap pixel coordinates at the region's own position, so
                        // pixelTransform alone places it in the lens.
                        d.DrawImage(regionBitmap, new Rect(region.X, region.Y, regionBitmap.PixelWidth, regionBitmap.PixelHeight));
                        d.Pop();
                    }
                // Scale is rounded to two decimals to match the caption format, so smaller changes
                // do not rebuild the text.
                var key = (Math.Round(scale, 2), size, source.OverlayOptions.FontSize, source.OverlayOptions.FontFamily, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                if (captionKey != key)
                {
                    captionKey = key;
                    FormattedText text = new FormattedText($"x {scale:0.00}", CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, new Typeface(key.FontFamily), key.FontSize, Brushes.White, key.PixelsPerDip);
                    // The text is turned into geometry, centered horizontally 3 units from the
                    // top, and drawn white with a black 1-unit outline.
                    Geometry geometry = text.BuildGeometry(new Point((size - text.Width) / 2, 3));
                    geometry.Freeze();
                    using (DrawingContext d = caption.RenderOpen())
                        d.DrawGeometry(Brushes.White, TextPen, geometry);
                }
            }
        }

        /// <summary>
        /// True when there is no display or no annotation on it has this id.
        /// </summary>
        bool IsAnnotationMissing(Guid id) => display?.Annotations.Any(a => a.Id == id) != true;

        private sealed class ProfileDialog : DialogWindow
        {
            private readonly Canvas graph;
            private readonly TextBlock summary;
            private readonly TextBlock value;
            /// <summary>
            /// Receives the sample to highlight in the view, or null to clear the highlight.
            /// </summary>
            private readonly Action<ProfileMeasurement.Sample?> mark;
            /// <summary>
            /// Cancelled when the window closes; this stops the profile calculation and blocks
            /// later UI updates.
            /// </summary>
            private readonly CancellationTokenSource lifetime = new();
            private ProfileMeasurement.Result? data;
            /// <summary>
            /// -1 means no marker line is drawn.
            /// </summary>
            private int selected = -1;
            private bool dragging;

            public ProfileDialog(DicomDisplayImage source, LineAnnotation line, Action<ProfileMeasurement.Sample?> mark)
            {
                this.mark = mark;
                graph = new Canvas { Background = Brushes.White, ClipToBounds = true, MinHeight = 180 };
                summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
                value = new TextBlock { Margin = new Thickness(0, 10, 0, 10) };
                Title = T("Title");
                Width = 820;
                Height = 580;
                MinWidth = 560;
                MinHeight = 380;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ShowInTaskbar = false;
                Background = SystemColors.ControlBrush;
                Foreground = SystemColors.ControlTextBrush;
                FontFamily = new FontFamily(Localization.FontFamilyName);
                FontSize = Localization.UiFontSize;

                DockPanel root = new DockPanel { Margin = new Thickness(20) };
                Content = root;
                Button close = new Button { Content = Localization.Text("Common.Close"), IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 100, Margin = new Thickness(0, 12, 0, 0) };
                if (TryFindResource("DialogButtonStyle") is Style style)
                    close.Style = style;
                close.Click += (_, _) => Close();
                // Docked children are added before the graph, so the graph, added last, fills the
                // space that remains.
                DockPanel.SetDock(close, Dock.Bottom);
                root.Children.Add(close);
                DockPanel.SetDock(value, Dock.Bottom);
                root.Children.Add(value);
                DockPanel.SetDock(summary, Dock.Top);
                root.Children.Add(summary);
                root.Children.Add(graph);

                graph.SizeChanged += (_, _) => DrawGraph();
                // Clicks are ignored until the profile exists; mouse capture keeps moves arriving
                // after the pointer leaves the canvas.
                graph.MouseLeftButtonDown += (_, e) => { if (data == null) return; dragging = true; graph.CaptureMouse(); Select(e.GetPosition(graph).X); };
                graph.MouseMove += (_, e) => { if (dragging) Select(e.GetPosition(graph).X); };
                // Ending the drag clears the highlight in the view, but selected keeps its value,
                // so the red marker stays on the graph.
                graph.MouseLeftButtonUp += (_, _) => { dragging = false; graph.ReleaseMouseCapture(); mark(null); };
                graph.LostMouseCapture += (_, _) => { dragging = false; mark(null); };
                Closed += (_, _) => { lifetime.Cancel(); mark(null); };
                Loaded += async (_, _) =>
                {
                    int width = source.PixelWidth;   // Capture PixelWidth (int) on UI thread before background work
                    int height = source.PixelHeight; // Capture PixelHeight (int) on UI thread before background work
                    try
                    {
                        CancellationToken token = lifetime.Token;
                        // RoiWorkers is awaited before the background run and released in finally,
                        // even when the calculation throws or is cancelled.
                        await RoiWorkers.WaitAsync(token);
                        try { data = await Task.Run(() => source.CalculateProfile(line.Start, line.End, token), token); }
                        finally { RoiWorkers.Release(); }
                        // If the dialog closed during the await, the controls are left untouched.
                        if (token.IsCancellationRequested) return;
                        // Pixel spacing of the current frame, or null when the metadata or frame
                        // is missing; it is passed to FormatAnnotationDistance.
                        IReadOnlyList<double>? spacing = source.Metadata?.Frames.ElementAtOrDefault(source.FrameNumber)?.PixelSpacing;
                        summary.Text = $"{T("Distance")}: {FormatAnnotationDistance(line.Start, line.End, spacing)}\n" +
                            $"{T("Start")}: [X:{line.Start.X:F3}, Y:{line.Start.Y:F3}]    {T("End")}: [X:{line.End.X:F3}, Y:{line.End.Y:F3}]\n" +
                            $"{T("Min")}: {data.Min}    {T("Max")}: {data.Max}    {T("Mean")}: {data.Mean:F3}";
                        DrawGraph();
                    }
                    catch (OperationCanceledException) { }
                    catch (Exception exception) { if (!lifetime.IsCancellationRequested) summary.Text = exception.Message; }
                };
            }
            private static string T(string key) => Localization.Text("ProfileDialog." + key, key);

            /// <summary>
            /// Plot width is the canvas width minus 65 units of label margin on the left and 15 on
            /// the right, but never below 1.
            /// </summary>
            private double GraphWidth => Math.Max(1, graph.ActualWidth - 80);
            private void Select(double x)
            {
                if (data == null) return;
                // Maps pointer x to a sample index, e.g. plot width 500, 100 samples and x 315
                // give (250/500)*100 = 50; the result is clamped to the valid range.
                selected = Math.Clamp((int)((x - 65) / GraphWidth * data.Samples.Length), 0, data.Samples.Length - 1);
                ProfileMeasurement.Sample position = data.Samples[selected];
                value.Text = $"{T("PixelValue")}: [X:{position.X}, Y:{position.Y}, P:{position.Raw}]";
                mark(position);
                DrawGraph();
            }
            private void DrawGraph()
            {
                graph.Children.Clear();
                if (data == null) return;
                double width = GraphWidth;
                double height = Math.Max(1, graph.ActualHeight - 30);
                Rectangle rectangle = new Rectangle { Width = width, Height = height, Stroke = Brushes.Black, StrokeThickness = 1 };
                Canvas.SetLeft(rectangle, 65); Canvas.SetTop(rectangle, 10);
                graph.Children.Add(rectangle);
                // When range is 0 every point is drawn at mid-height.
                double range = (double)data.Max - data.Min;
                PointCollection points = new PointCollection();
                for (int i = 0; i < data.Samples.Length; i++)
                    points.Add(new Point(65 + i * width / Math.Max(1, data.Samples.Length - 1), 10 + height - (range == 0 ? .5 : (data.Samples[i].Value - (double)data.Min) / range) * height));
                // A single sample becomes a flat line across the full plot width.
                if (points.Count == 1) points.Add(new Point(65 + width, points[0].Y));
                graph.Children.Add(new Polyline { Points = points, Stroke = Brushes.Black, StrokeThickness = 1 });
                // Seven labels mark the range in sixths from Min to Max, right-aligned in a
                // 60-unit column and vertically centered on their level.
                for (int i = 0; i < 7; i++)
                {
                    TextBlock label = new TextBlock { Text = (data.Min + range * i / 6).ToString("0", CultureInfo.InvariantCulture), Foreground = Brushes.Black, Width = 60, TextAlignment = TextAlignment.Right };
                    Canvas.SetLeft(label, 0); Canvas.SetTop(label, 10 + height - height * i / 6 - FontSize / 2);
                    graph.Children.Add(label);
                }
                if (selected >= 0)
                {
                    // Uses the same x formula as the polyline, so the marker lands on the selected
                    // sample's point.
                    double x = 65 + selected * width / Math.Max(1, data.Samples.Length - 1);
                    graph.Children.Add(new Line { X1 = x, X2 = x, Y1 = 10, Y2 = 10 + height, Stroke = Brushes.Red, StrokeThickness = 1 });
                }
            }
        }
    }
}
