using PrineNia.Imaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
namespace PrineNia.Controls { public sealed partial class ImageView : UserControl {

    /// <summary>
    /// Raises MeasurementCompleted once for a CTR finished on release, then clears the flag.
    /// </summary>
    internal void FinishCtrOnRelease() { if (ctrCompletedOnRelease) { ctrCompletedOnRelease = false; RaiseEvent(new RoutedEventArgs(MeasurementCompletedEvent, this)); } }

    /// <summary>
    /// Direction of the first non-degenerate segment from the first point, folded into -90..90
    /// degrees so labels never read upside down. Example: 135 degrees becomes -45. Returns 0 if all
    /// points coincide.
    /// </summary>
    internal static double MeasurementLabelAngle(IList<Point> points)
    {
        for (int i = 1; i < points.Count; i++)
        {
            Vector v = points[i] - points[0];
            if (v.LengthSquared < 0.000001) continue;
            double angle = Math.Atan2(v.Y, v.X) * 180 / Math.PI;
            if (angle > 90) angle -= 180;
            if (angle < -90) angle += 180;
            return angle;
        }
        return 0;
    }
    internal static string FormatAnnotationDistance(Point start, Point end, IReadOnlyList<double>? spacing) => FormatAnnotationDistance(new[] { start, end }, spacing);
    internal static string FormatAnnotationDistance(IReadOnlyList<Point> points, IReadOnlyList<double>? spacing)
    {
        // Spacing counts as calibrated only with exactly two finite positive values; otherwise the
        // length is in pixels.
        bool calibrated = spacing is { Count: 2 } && spacing.All(v => double.IsFinite(v) && v > 0);
        return AnnotationLength(points, spacing).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + (calibrated ? "mm" : "px");
    }
    internal static double AnnotationLength(IReadOnlyList<Point> points, IReadOnlyList<double>? spacing)
    {
        bool calibrated = spacing is { Count: 2 } && spacing.All(v => double.IsFinite(v) && v > 0);
        // spacing[1] scales X and spacing[0] scales Y, i.e. row spacing first. Example: spacing
        // (0.5, 0.2) and a step of (10, 10) gives sqrt(2² + 5²) ≈ 5.39 mm.
        double length = 0; for (int i = 1; i < points.Count; i++) { double dx = (points[i].X - points[i - 1].X) * (calibrated ? spacing![1] : 1), dy = (points[i].Y - points[i - 1].Y) * (calibrated ? spacing![0] : 1); length += Math.Sqrt(dx * dx + dy * dy); }
        return length;
    }

    internal static string FormatMeasurementLabel(LineAnnotation annotation, IEnumerable<LineAnnotation> annotations, IReadOnlyList<double>? spacing)
    {
        if (annotation.IsText) return annotation.Text;
        if (annotation.IsMarking || annotation.IsCenter || annotation.IsProfile) return "";
        if (annotation.IsCe)
        {
            if (annotation.IsCeBaseline) return "";
            LineAnnotation? baseline = annotations.FirstOrDefault(a => a.IsCe && a.IsCeBaseline);
            return baseline == null ? "—" : CeMeasurement.Text(CeMeasurement.Calculate(baseline.Start, baseline.End, annotation.Start, annotation.End));
        }
        if (annotation.IsSva)
            return "SVA: " + FormatAnnotationDistance(annotation.End, new Point(annotation.Start.X, annotation.End.Y), spacing);
        if (annotation.IsCobb)
        {
            if (annotation.IsBaseline) return "";
            var baseline = annotations.FirstOrDefault(a => a.Id == annotation.BaselineId && a.IsCobb);
            return baseline == null ? "—" : "@" + (CobbMeasurement.Degrees(baseline, annotation)?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "—");
        }
        if (annotation.IsCtr) return CtrMeasurement.Text(CtrMeasurement.Calculate(annotation, spacing), spacing);
        if (annotation.IsAngle) return (AngleMeasurement.Degrees(annotation, spacing)?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)) + "°";
        if (annotation.IsArea) { double area = AreaMeasurement.Area(annotation, spacing); return area.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + (AreaMeasurement.HasSpacing(spacing) ? "mm²" : "px²"); }
        if (annotation.IsRelativeAngle)
        {
            if (annotation.IsBaseline) return $"Base#{annotation.GaugeNumber})";
            var gauge = annotations.FirstOrDefault(a => a.Id == annotation.BaselineId && a.IsRelativeAngle);
            // Both lines are shifted to the origin so the angle is measured between their
            // directions.
            var value = gauge == null ? null : AngleMeasurement.Degrees(new LineAnnotation(new Point(), (Point)(annotation.End - annotation.Start)) { IntermediatePoints = new[] { (Point)(gauge.End - gauge.Start) } }, spacing);
            return annotation.GaugeNumber + ")" + (value?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "—");
        }
        if (annotation.IsBaseline) return $"Gauge#{annotation.GaugeNumber})";
        // A line without a baseline shows its own length; one with a baseline shows its length as
        // a ratio of the baseline.
        if (annotation.BaselineId is not Guid baselineId) return FormatAnnotationDistance(annotation.Points, spacing);
        LineAnnotation? baseLine = annotations.FirstOrDefault(a => a.Id == baselineId);
        double baseLength = baseLine == null ? 0 : AnnotationLength(baseLine.Points, spacing);
        // The ratio is shown only when the baseline length is positive; a missing baseline or zero
        // length gives "—". Example: 30 over 20 reads "1.500x".
        return annotation.GaugeNumber + ")" + (!(baseLength > 0) ? "—" : (AnnotationLength(annotation.Points, spacing) / baseLength).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + "x");
    }

    internal void BeginFreeRotation(Window owner, Action completed)
    {
        if (display is null) return;
        CancelFreeRotation(); CancelAnnotationEditing();
        // Captured so the close handler can tell whether the displayed image changed while the
        // dialog was open.
        DicomDisplayImage? target = display;
        rotationOffset = 0;
        FreeRotationDialog? dialog = null;
        dialog = new FreeRotationDialog { Owner = owner };
        rotationDialog = dialog;
        rotationGuide.Visibility = Visibility.Visible;
        UpdateFreeRotationGuide();
        dialog.Closed += (_, _) =>
        {
            // Apply any recorded move before reading the angle, otherwise the last drag step would
            // be lost.
            FlushFreeRotation();
            double angle = RotationFromGuide(rotationTop, rotationBottom);
            rotationTimer.Stop(); rotationPending = false; rotationDialog = null; rotationDragging = false;
            rotationGuide.Visibility = Visibility.Collapsed;
            if (IsMouseCaptured) ReleaseMouseCapture();
            // The rotation is applied only if the dialog was confirmed and the image shown is
            // still the one rotation began on.
            if (dialog.Confirmed && target == display) target.TransformState.RotateBy(angle);
            completed();
        };
        dialog.Show();
    }

    internal void CancelFreeRotation() => rotationDialog?.Close();

    /// <summary>
    /// Angle in degrees of the guide measured from the downward vertical, negated; a vertical guide
    /// gives 0. Example: top (0,0), bottom (10,10) gives -45.
    /// </summary>
    internal static double RotationFromGuide(Point top, Point bottom) => -Math.Atan2(bottom.X - top.X, bottom.Y - top.Y) * 180 / Math.PI;

    private void InitializeFreeRotation(Grid root)
    {
        rotationGuide = new FreeRotationGuide { Visibility = Visibility.Collapsed };
        root.Children.Add(rotationGuide);
        // Mouse moves only record the latest position; the timer applies it, so a burst of moves
        // costs one conversion per tick. The timer stops itself once nothing is pending.
        rotationTimer.Tick += (_, _) => { if (!rotationPending) rotationTimer.Stop(); else FlushFreeRotation(); };
        PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (rotationDialog is null) return;
            e.Handled = true;
            // Only a press within 12 px of the top end starts a drag; any other press is still
            // swallowed while the dialog is open.
            if ((e.GetPosition(this) - rotationTop).Length <= 12) rotationDragging = CaptureMouse();
        };
        PreviewMouseMove += (_, e) =>
        {
            if (!rotationDragging) return;
            e.Handled = true;
            if (e.LeftButton != MouseButtonState.Pressed) { rotationDragging = false; ReleaseMouseCapture(); return; }
            rotationMouse = e.GetPosition(this); rotationPending = true;
            if (!rotationTimer.IsEnabled) rotationTimer.Start();
        };
        PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (rotationDialog is null) return;
            e.Handled = true;
            if (rotationDragging) { rotationMouse = e.GetPosition(this); rotationPending = true; FlushFreeRotation(); }
            rotationTimer.Stop(); rotationDragging = false;
            if (IsMouseCaptured) ReleaseMouseCapture();
        };
        LostMouseCapture += (_, _) => { FlushFreeRotation(); rotationTimer.Stop(); rotationDragging = false; };
        SizeChanged += (_, _) => UpdateFreeRotationGuide();
        Unloaded += (_, _) => CancelFreeRotation();
        IsVisibleChanged += (_, _) => { if (!IsVisible) CancelFreeRotation(); };
    }

    private void FlushFreeRotation()
    {
        if (!rotationPending) return;
        rotationPending = false;
        if (display is not null && ViewportToImage(rotationMouse, false, true) is { } image)
        {
            // The offset is the horizontal distance of the dragged point from the image centre
            // column; the top end moves by +offset and the bottom end by -offset, so the guide
            // turns about the image centre.
            rotationOffset = image.X - display.PixelWidth / 2.0;
            UpdateFreeRotationGuide();
        }
    }

    private void UpdateFreeRotationGuide()
    {
        if (rotationDialog is null || display is null) return;
        double x = display.PixelWidth / 2.0, height = display.PixelHeight;
        rotationTop = ImageToViewport(new Point(x + rotationOffset, height * 0.1));
        rotationBottom = ImageToViewport(new Point(x - rotationOffset, height * 0.9));
        rotationGuide.Update(rotationTop, rotationBottom);
        long now = Environment.TickCount64;
        // While dragging, the dialog angle is refreshed at most every 100 ms; the guide itself is
        // redrawn on every flush.
        if (!rotationDragging || now - rotationAngleUpdated >= 100)
        {
            rotationAngleUpdated = now;
            rotationDialog.UpdateAngle(RotationFromGuide(rotationTop, rotationBottom));
        }
    }

    public event System.Action<DicomDisplayImage>? GammaCompleted;

    private void InitializeGamma(Grid root)
    {
        gammaCurve = new GammaCurve { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12), Visibility = Visibility.Collapsed };
        root.Children.Add(gammaCurve);
        gammaTimer.Tick += async (_, _) =>
        {
            // A tick is skipped while an earlier SetGammaAsync is still running, so calls never
            // overlap; the pending flag keeps the newest value for a later tick.
            if (gammaBusy || !gammaPending || gammaTarget is null) return;
            gammaPending = false; gammaBusy = true;
            try { await gammaTarget.SetGammaAsync(gammaValue); }
            catch (Exception ex) { EndGamma(false); MessageBox.Show(ex.Message, "PrineNia"); }
            finally { gammaBusy = false; }
        };
        PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Gamma dragging needs the property enabled, an image with a colour LUT, and the right
            // button up.
            if (!(bool)GetValue(IsGammaEnabledProperty) || display?.SupportsColorLut != true || Mouse.RightButton == MouseButtonState.Pressed) return;
            e.Handled = true; Focus(); ImageSelected?.Invoke(display);
            if (!CaptureMouse()) return;
            gammaTarget = display; gammaStart = gammaValue = display.Gamma; gammaDelta = 0;
            gammaLastX = e.GetPosition(this).X;
            gammaCurve.Update(gammaValue); gammaCurve.Visibility = Visibility.Visible;
            gammaTimer.Start();
        };
        PreviewMouseMove += (_, e) =>
        {
            if (gammaTarget is null) return;
            e.Handled = true;
            if (e.LeftButton != MouseButtonState.Pressed) { EndGamma(true); return; }
            UpdateGamma(e.GetPosition(this).X);
        };
        PreviewMouseLeftButtonUp += (_, e) => { if (gammaTarget is not null) { e.Handled = true; UpdateGamma(e.GetPosition(this).X); EndGamma(true); } };
        LostMouseCapture += (_, _) => EndGamma(false);
        Unloaded += (_, _) => EndGamma(false);
        IsVisibleChanged += (_, _) => { if (!IsVisible) EndGamma(false); };
    }

    private void UpdateGamma(double x)
    {
        double delta = (x - gammaLastX) * 0.1; gammaLastX = x;
        // Below a gamma of 1 a drag step counts half, giving finer control in the low range.
        // Example: 20 px right adds 2.0 above 1 but 1.0 when it would end below 1.
        if (gammaStart + gammaDelta + delta < 1) delta *= 0.5;
        // The unclamped sum is kept in gammaDelta, so dragging back out of the clamped range has
        // to travel the overshoot first; only the applied value is held to 0.3–5.
        gammaDelta += delta; gammaValue = Math.Clamp(gammaStart + gammaDelta, 0.3, 5);
        gammaPending = true; gammaCurve?.Update(gammaValue);
    }

    private async void EndGamma(bool complete)
    {
        DicomDisplayImage? target = gammaTarget;
        if (target is null) return;
        // gammaTarget is cleared first, so the LostMouseCapture raised by releasing capture below
        // finds no target and returns early.
        gammaTarget = null; gammaTimer.Stop(); gammaPending = false;
        if (gammaCurve is not null) gammaCurve.Visibility = Visibility.Collapsed;
        if (IsMouseCaptured) ReleaseMouseCapture();
        // Cancelled drags keep whatever value the timer last applied; only a completed drag
        // applies the final value and raises GammaCompleted.
        if (!complete) return;
        try { await target.SetGammaAsync(gammaValue); GammaCompleted?.Invoke(target); }
        catch (Exception ex) { MessageBox.Show(ex.Message, "PrineNia"); }
    }

    private void InitializeMagnify(Grid root)
    {
        magnifyFrameTimer.Tick += RenderMagnifyFrame;
        magnifySurface = new MagnifySurface(this) { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        root.Children.Add(magnifySurface);
#if false // The same handlers as OnMagnify* in ImageView.PropertiesAndEvents, which are the ones built (MagnifySurface has no IsMouseOverLens).
        PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (!magnifySurface.IsMouseOverLens(e.GetPosition(magnifySurface))) return;
            Focus(); e.Handled = true;
            if (!CaptureMouse()) return;
            magnifyDragging = true;
            // The cursor is hidden during the drag and the previous one is restored in EndMagnify.
            magnifyPreviousCursor = Cursor;
            Cursor = Cursors.None;
            magnifySurface.Visibility = Visibility.Visible;
            RequestMagnifyUpdate();
        };
        PreviewMouseMove += (_, e) =>
        {
            // Any move without the left button pressed ends the magnifier, even if no drag is
            // active.
            if (e.LeftButton != MouseButtonState.Pressed) { EndMagnify(); return; }
            if (!magnifyDragging) return;
            e.Handled = true;
            RequestMagnifyUpdate();
        };
        PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (!magnifyDragging) return;
            e.Handled = true;
            EndMagnify();
        };
        LostMouseCapture += (_, _) => EndMagnify();
        Unloaded += (_, _) => EndMagnify();
        IsVisibleChanged += (_, _) => { if (!IsVisible) EndMagnify(); };
        SizeChanged += (_, _) =>
        {
            if (magnifyDragging) RequestMagnifyUpdate();
            else magnifySurface?.Update();
        };
#else
        // The handlers live in ImageView.PropertiesAndEvents: the lens starts on a press while the
        // magnify tool is on, follows the pointer, and ends when the button is released or the
        // view goes away.
        PreviewMouseLeftButtonDown += OnMagnifyMouseDown;
        PreviewMouseMove += OnMagnifyMouseMove;
        PreviewMouseLeftButtonUp += OnMagnifyMouseUp;
        MouseLeave += OnMagnifyMouseLeave;
        LostMouseCapture += OnMagnifyLostCapture;
        Unloaded += (_, _) => EndMagnify();
        IsVisibleChanged += OnMagnifyVisibilityChanged;
        SizeChanged += OnMagnifySizeChanged;
#endif
    }

    private void RequestMagnifyUpdate()
    {
        if (!magnifyDragging) return;
        magnifyFramePending = true;
        if (!magnifyFrameTimer.IsEnabled) magnifyFrameTimer.Start();
    }

    /// <summary>
    /// Renders at most one lens update per tick and stops the timer once no update is waiting.
    /// </summary>
    private void RenderMagnifyFrame(object? sender, EventArgs e)
    {
        if (!magnifyDragging || !magnifyFramePending)
        {
            magnifyFrameTimer.Stop();
            return;
        }
        magnifyFramePending = false;
        magnifySurface?.Update();
    }

    private void EndMagnify()
    {
        magnifyFrameTimer.Stop();
        magnifyFramePending = false;
        if (!magnifyDragging) return;
        magnifyDragging = false;
        if (magnifySurface is not null)
        {
            magnifySurface.Visibility = Visibility.Collapsed;
            magnifySurface.ReleaseImage();
        }
        Cursor = magnifyPreviousCursor;
        if (IsMouseCaptured) ReleaseMouseCapture();
    }

    /// <summary>
    /// Returns the image pixel region covered by a square lens of the given size, widened by one
    /// pixel each side for sampling and clipped to the image. Empty means nothing to copy.
    /// </summary>
    internal static Int32Rect CalculateMagnifySourceRect(Matrix imageToLens, double size, int width, int height)
    {
        if (!imageToLens.HasInverse || size <= 0 || width <= 0 || height <= 0) return Int32Rect.Empty;
        imageToLens.Invert();
        Rect source = Rect.Transform(new Rect(0, 0, size, size), imageToLens);
        if (!double.IsFinite(source.X) || !double.IsFinite(source.Y) || !double.IsFinite(source.Right) || !double.IsFinite(source.Bottom)) return Int32Rect.Empty;
        // Example: a source spanning 10.4..20.2 on X becomes pixels 9..22, width 13, before
        // clipping to 0..width.
        int left = (int)Math.Clamp(Math.Floor(source.Left) - 1, 0, width);
        int top = (int)Math.Clamp(Math.Floor(source.Top) - 1, 0, height);
        int right = (int)Math.Clamp(Math.Ceiling(source.Right) + 1, 0, width);
        int bottom = (int)Math.Clamp(Math.Ceiling(source.Bottom) + 1, 0, height);
        return right <= left || bottom <= top ? Int32Rect.Empty : new Int32Rect(left, top, right - left, bottom - top);
    }

    private MarkingKind CurrentMarking => (MarkingKind)GetValue(MarkingKindProperty);
    private LineAnnotation CreateMarking(Point start, Point end)
    {
        // Points that fall outside the image fall back to the start point.
        Point Image(Point p) => ViewportToImage(p, false, true) ?? start;
        var line = new LineAnnotation(start, end)
        {
            Marking = CurrentMarking,
            AreaShape = CurrentAreaShape,
            Color = (System.Windows.Media.Color)GetValue(MarkingColorProperty)
        };
        if (CurrentMarking != MarkingKind.Cross) return line;
        Point center = ImageToViewport(start);
        double size = (ImageToViewport(end) - center).Length;
        // The cross is built in viewport space so its arms stay square on screen, then stored as
        // four image points: horizontal pair then vertical pair.
        return line.WithPoints(new[] { Image(center - new Vector(size,0)), Image(center + new Vector(size,0)), Image(center - new Vector(0,size)), Image(center + new Vector(0,size)) });
    }
    private LineAnnotation ResizeMarkingCross(LineAnnotation original, int vertex, Point point)
    {
        // The centre is the midpoint of the first arm; the new radius is the mouse distance
        // projected onto the dragged vertex's direction, at least 1.
        Point[] origin=original.Points.Select(ImageToViewport).ToArray(); Point center=origin[0]+(origin[1]-origin[0])/2; Vector u=origin[vertex]-center; if(u.Length<0.001) return original; u.Normalize();
        double radius=Math.Max(1,Vector.Multiply(ImageToViewport(point)-center,u));
        Vector a=origin[1]-center, b=origin[3]-center; if(a.Length<0.001||b.Length<0.001) return original; a.Normalize();b.Normalize();a*=radius;b*=radius;
        Point[] result={center-a, center+a, center-b, center+b};
        return original.WithPoints(result.Select(x=>ViewportToImage(x,false,true)??point).ToArray());
    }

    private void DrawMarking(LineAnnotation line, System.Windows.Media.Brush brush)
    {
        if (line.Marking is not (MarkingKind.Arrow or MarkingKind.Cross)) return;
        if (!annotationCanvas.Children.Contains(ctrCanvas)) annotationCanvas.Children.Add(ctrCanvas);
        if (line.Marking == MarkingKind.Cross)
        {
            Point[] p=line.Points;
            if(p.Length!=4) return;
            Point a1=ImageToViewport(p[2]),a2=ImageToViewport(p[3]);
            // Only the second arm is drawn here.
            ctrCanvas.Children.Add(new Line{X1=a1.X,Y1=a1.Y,X2=a2.X,Y2=a2.Y,Stroke=brush,StrokeThickness=line.Thickness,StrokeDashArray=line.Style==AnnotationLineStyle.Dotted?AnnotationDots:line.Style==AnnotationLineStyle.Dashed?AnnotationDashes:null});
            return;
        }
        Point start = ImageToViewport(line.Start);
        Vector direction = ImageToViewport(line.End) - start;
        if (direction.Length < 0.001) return;
        direction.Normalize();
        Vector normal = new(-direction.Y, direction.X);
        // Arrowhead at the start point, 14 px long and 10 px wide, pointing back along the line.
        ctrCanvas.Children.Add(new Polygon { Points = new PointCollection { start, start + direction * 14 + normal * 5, start + direction * 14 - normal * 5 }, Fill = brush, Stroke = brush, StrokeThickness = line.Thickness });
    }
    private bool HitsMarkingCross(LineAnnotation line, Point mouse)
    {
        Point[] p=line.Points;
        if(p.Length!=4) return false;
        // The hit tolerance grows with stroke thickness but is never below 6 px.
        double threshold=Math.Max(6,line.Thickness/2+3);
        return AnnotationHitTesting.DistanceToLine(mouse,ImageToViewport(p[0]),ImageToViewport(p[1]))<=threshold||AnnotationHitTesting.DistanceToLine(mouse,ImageToViewport(p[2]),ImageToViewport(p[3]))<=threshold;
    }

    private void InitializeMouseBindings(Grid root)
    {
        root.Children.Add(captureRegion);
        PreviewMouseLeftButtonDown += ConfiguredMouseDown;
        PreviewMouseRightButtonDown += ConfiguredMouseDown;
        PreviewMouseDown += (_, e) => { if (e.ChangedButton == MouseButton.Middle) ConfiguredMouseDown(this, e); };
        PreviewMouseMove += ConfiguredMouseMove;
        PreviewMouseLeftButtonUp += ConfiguredMouseUp;
        PreviewMouseRightButtonUp += ConfiguredMouseUp;
        PreviewMouseUp += (_, e) => { if (e.ChangedButton == MouseButton.Middle) ConfiguredMouseUp(this, e); };
        // Cancels only when capture is really gone, not when it moves within this control.
        LostMouseCapture += (_, _) => { if (!IsMouseCaptured) CancelConfiguredMouse(); };
        Unloaded += (_, _) => { clipboardSelectionPending = false; CancelConfiguredMouse(); Cursor = null; };
    } }
}
