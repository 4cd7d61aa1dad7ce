/*
 * Draws the shown image's annotations onto an overlay canvas and handles commands that edit them.
 * It keeps four parallel lists of shapes (stroke, angle arc, label and leader line), with one
 * entry per stored annotation plus one for the draft being drawn. DrawAnnotations is the single
 * redraw pass and sends each annotation kind to helpers such as DrawCe, DrawCenter and DrawCobb.
 * Those helpers add throwaway construction shapes to ctrCanvas, which the pass clears first.
 * Colour, style, copy, paste and menu commands change display.Annotations and then call
 * DrawAnnotations, while CopyViewport and the clipboard timing pair work on the whole control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using PrineNia.Imaging;
using PrineNia.Settings;

namespace PrineNia.Controls
{
 public sealed partial class ImageView : UserControl
 {
    /// <summary>
    /// Rebuilds the overlay from display.Annotations plus an optional draft. Shape lists grow or
    /// shrink to the needed count and are reused, so every shape property is reassigned on each
    /// pass.
    /// </summary>
    private void DrawAnnotations()
    {
      if (!(bool)GetValue(IsAnnotationVisibleProperty))
       {
        // Hiding the canvas leaves the cached shapes in place, so showing annotations again only
        // needs another pass.
        annotationCanvas.Visibility = Visibility.Collapsed;
        return;
       }
      annotationCanvas.Visibility = Visibility.Visible;
      // Construction shapes from the CE, centre, Cobb and CTR helpers are rebuilt from scratch on
      // each pass.
      ctrCanvas.Children.Clear();
      // Clicked polyline points make a polyline draft whose end follows the hover point. Without
      // them, a pending lineStart gives a two-point draft from lineStart to lineEnd. With neither
      // there is no draft.
      LineAnnotation draft = polylinePoints.Count > 0
       ? new LineAnnotation(polylinePoints[0], polylineHover)
        {
         IsPolyline = true, IsCenter = DrawingCenter, IsCe = DrawingCe, IsSva = DrawingSva, IsCobb = DrawingCobb, IsCtr = DrawingCtr,
         IsRelativeAngle = DrawingRelativeAngle, IsAngle = DrawingAngle, IsRoi = DrawingRoi, AreaShape = CurrentAreaShape,
         GaugeNumber = draftGaugeNumber, BaselineId = draftBaselineId,
         IntermediatePoints = polylinePoints.Skip(1).ToArray()
        }
       : lineStart is { } draftStart ? new LineAnnotation(draftStart, lineEnd) { IsProfile = DrawingProfile, IsRoi = DrawingRoi, AreaShape = CurrentAreaShape } : null;
      // An active marking or text tool overrides the draft built above for the same start point.
      if (lineStart is { } markingStart && CurrentMarking != MarkingKind.None) draft = CreateMarking(markingStart, lineEnd);
      if (lineStart is { } textStart && CurrentText != TextAnnotationKind.None) draft = CreateText(textStart, lineEnd, false);
      // The draft, when present, is drawn last and so takes the highest index.
      int count = (display?.Annotations.Count ?? 0) + (draft is null ? 0 : 1);
      // Removing a child that is not on the canvas does nothing, so leaders and arcs that were
      // never added are handled the same way as the rest.
      while (annotationLines.Count > count)
      {
       annotationCanvas.Children.Remove(annotationLines[^1]); annotationLines.RemoveAt(annotationLines.Count - 1);
       annotationCanvas.Children.Remove(annotationArcs[^1]); annotationArcs.RemoveAt(annotationArcs.Count - 1);
       annotationCanvas.Children.Remove(annotationLabels[^1]); annotationLabels.RemoveAt(annotationLabels.Count - 1);
       annotationCanvas.Children.Remove(annotationLeaders[^1]); annotationLeaders.RemoveAt(annotationLeaders.Count - 1);
      }
      while (annotationLines.Count < count)
       {
        AnnotationStroke stroke = new(){StrokeThickness = 1.5, StrokeLineJoin = PenLineJoin.Round};
        annotationLines.Add(stroke);
        AnnotationStroke arc = new() { StrokeThickness = 1.5 };
        annotationArcs.Add(arc);
        annotationCanvas.Children.Add(stroke);
        DistanceLabel label = new(); Panel.SetZIndex(label, 1); annotationLabels.Add(label); annotationCanvas.Children.Add(label);
        // Leaders go onto the canvas only when a label has been moved away from its anchor.
        annotationLeaders.Add(new Line { StrokeThickness = 1, StrokeDashArray = AnnotationDots });
       }
      for(int i=0;i<count;i++)
       {
        // Only the index after the last stored annotation is the draft. With no draft this is
        // never true.
        bool preview=i==(display?.Annotations.Count ?? 0);
        LineAnnotation annotation=preview?draft!:PreviewAnnotation(display!.Annotations[i]);
        ImageToViewport(annotation.Start);
        Point anchor = ImageToViewport(annotation.LabelAnchor);
        AnnotationStroke stroke = annotationLines[i];
        stroke.StrokeThickness = annotation.Thickness;
        stroke.StrokeDashArray = annotation.Style switch { AnnotationLineStyle.Dotted => AnnotationDots, AnnotationLineStyle.Dashed => AnnotationDashes, _ => null };
        // Drafts take the current tool colour, and stored annotations keep their own colour.
        Color color = preview ? (annotation.IsMarking ? (Color)GetValue(MarkingColorProperty) : (Color)GetValue(MeasurementColorProperty)) : display!.Annotations[i].Color;
        // The brush is kept while its colour is unchanged, so a plain redraw creates no new
        // brushes. New brushes are frozen.
        if (stroke.Stroke is not SolidColorBrush current || current.Color != color)
        {
         SolidColorBrush brush=new(color);
         brush.Freeze();
         stroke.Stroke=brush;
        }
        // The outline works in image coordinates and is mapped point by point into the viewport.
        stroke.Points = new PointCollection(AreaMeasurement.Outline(annotation).Select(ImageToViewport));
        if (annotation.IsSva && !preview) DrawSva(annotation, stroke.Stroke);
        if (annotation.IsCtr) DrawCtr(annotation, stroke.Stroke);
        if (annotation.IsText && annotation.HasTextArrow) DrawTextArrow(annotation, stroke.Stroke);
        if (annotation.IsMarking) DrawMarking(annotation, stroke.Stroke);
        if (annotation.IsProfile) DrawProfileEnds(annotation, stroke.Stroke);
        if (annotation.IsCenter) DrawCenter(annotation, stroke.Stroke, preview);
        if (annotation.IsCe && !preview) DrawCe(annotation, stroke.Stroke);
        if (annotation.IsCobb) DrawCobb(annotation, stroke.Stroke);
        AnnotationStroke arc = annotationArcs[i];
        arc.Stroke = stroke.Stroke;
        arc.StrokeThickness = stroke.StrokeThickness;
        // An angle arc needs a vertex, taken from the first intermediate point. Other annotations
        // get an empty arc.
        arc.Points = new PointCollection(annotation.IsAngle && annotation.IntermediatePoints.Count > 0 ? AngleMeasurement.Arc(ImageToViewport(annotation.Start), ImageToViewport(annotation.IntermediatePoints[0]), ImageToViewport(annotation.End)) : []);
        if (arc.Points.Count>0) { if (!annotationCanvas.Children.Contains(arc)) annotationCanvas.Children.Add(arc); }
        else annotationCanvas.Children.Remove(arc);
        DicomMetadata metadata=display?.Metadata;
        // Spacing is null when there is no metadata or the frame number falls outside the frame
        // list.
        IReadOnlyList<double> spacing=metadata is not null&&display!.FrameNumber>=0&&display.FrameNumber<metadata.Frames.Count ? metadata.Frames[display.FrameNumber].PixelSpacing : null;
        DistanceLabel label = annotationLabels[i];
        // Printing uses its own font size. Text uses its chosen size and colour, and measurements
        // use white at 24.
        label.SetTextAppearance(printing?printFontSize:annotation.IsText?TextDisplaySize(annotation.TextSize):24, annotation.IsText?annotation.TextColor:Colors.White);
        // SVA and CE drafts show no text until they are stored, CE uses its angle text, ROI its
        // own label, and everything else the formatted measurement.
        label.Text = (annotation.IsSva || annotation.IsCe) && preview ? "" : annotation.IsCe ? CeText(annotation) : annotation.IsRoi ? RoiLabel(annotation, preview) : FormatMeasurementLabel(annotation, display!.Annotations.Select(PreviewAnnotation), spacing);
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // CE labels use the clamped CE angle, and gauge measurements follow their line. All other
        // labels stay horizontal.
        var labelTransform = new RotateTransform(annotation.IsCe ? CeLabelAngle(stroke.Points) : annotation.GaugeNumber > 0 ? MeasurementLabelAngle(stroke.Points) : 0);
        label.RenderTransform = labelTransform;
        // The offset (6, -height-3) puts the label just above and to the right of the anchor,
        // measured along the rotated label axes.
        Point rotatedCorner = labelTransform.Transform(new Point(6, -label.DesiredSize.Height - 3));
        // A user-set offset wins. After that each kind has its own placement, and the last case is
        // the rotated corner from the anchor.
        Point labelPosition = annotation.LabelOffset is { } offset ? ImageToViewport(annotation.LabelAnchor + offset) : annotation.IsText ? ImageToViewport(annotation.Start) : annotation.IsCe ? CeLabelOrigin(annotation, label.DesiredSize, anchor) : annotation.IsSva ? new(anchor.X + label.DesiredSize.Height, anchor.Y - label.DesiredSize.Height / 2) :annotation.IsAngle ? new(anchor.X - label.DesiredSize.Width / 2, anchor.Y + 28) : annotation.IsArea ? AreaLabelOrigin(annotation, label.DesiredSize) : anchor + (Vector)rotatedCorner;
        Canvas.SetLeft(label, labelPosition.X);
        Canvas.SetTop(label, labelPosition.Y);
        Line leader = annotationLeaders[i];
        if (annotation.LabelOffset is not null)
        {
         leader.Stroke=stroke.Stroke;
         leader.X1=anchor.X;leader.Y1=anchor.Y;
         // The rotation turns about the label's top-left corner. Mapping the anchor into the
         // unrotated label frame and clamping it to the label box gives the nearest point of the
         // label. For example, a label 100 by 20 at (200,100) with no rotation and anchor
         // (150,110) gives local (-50,10), clamped to (0,10), so the leader ends at (200,110).
         Point local=labelTransform.Inverse!.Transform((Point)(anchor-labelPosition));
         Point end=labelTransform.Transform(new(Math.Clamp(local.X,0,label.DesiredSize.Width),Math.Clamp(local.Y,0,label.DesiredSize.Height)))+(Vector)labelPosition;
         leader.X2=end.X;leader.Y2=end.Y;
         if (!annotationCanvas.Children.Contains(leader)) annotationCanvas.Children.Add(leader);
        }
        else annotationCanvas.Children.Remove(leader);
       }
      // While a line is being started, a marker shows the start point in the draft's colour. The
      // draft is the last stroke, and it exists whenever lineStart is set.
      if (lineStart is { } start)
       {
        lineStartMarker.Fill = annotationLines[^1].Stroke;
        if (!annotationCanvas.Children.Contains(lineStartMarker)) annotationCanvas.Children.Add(lineStartMarker);
        Point point = ImageToViewport(start);
        // The marker is moved up and left by 3 so it sits around the start point.
        Canvas.SetLeft(lineStartMarker, point.X - 3); Canvas.SetTop(lineStartMarker, point.Y - 3);
       }
      else annotationCanvas.Children.Remove(lineStartMarker);
      // Selection handles and the probe are drawn after the annotations.
      DrawAnnotationSelection();
      DrawProbe();
    }
    private AreaShape CurrentAreaShape => (AreaShape)GetValue(AreaShapeProperty);
    /// <summary>
    /// Centres the label in the outline's bounding box. If the label with a 4-unit margin on each
    /// side is not fully inside the filled outline, it is moved 4 below the bottom and stays
    /// centred horizontally. For example, a box of 0 to 100 by 0 to 50 with a 40 by 10 label gives
    /// (30,20), or (30,54) if the label does not fit.
    /// </summary>
    private Point AreaLabelOrigin(LineAnnotation annotation, Size size)
     {
      Point[] outline = AreaMeasurement.Outline(annotation).Select(ImageToViewport).ToArray();
      double left = outline.Min(p => p.X), right = outline.Max(p => p.X), top = outline.Min(p => p.Y), bottom = outline.Max(p => p.Y);
      Point origin = new((left+right-size.Width)/2, (top+bottom-size.Height)/2);
      StreamGeometry geometry = new();
      using (StreamGeometryContext context = geometry.Open())
       {
        context.BeginFigure(outline[0], true, true);
        context.PolyLineTo(outline.Skip(1).ToArray(), true, false);
       }
      Rect area = new(origin - new Vector(4, 4), new Size(size.Width + 8, size.Height + 8));
      if (!geometry.FillContainsWithDetail(new RectangleGeometry(area)).Equals(IntersectionDetail.FullyContains)) origin = new((left+right-size.Width)/2, bottom + 4);
      return origin;
     }
    private bool DrawingCe => (bool)GetValue(IsCeDrawingEnabledProperty);
    /// <summary>
    /// Works in viewport coordinates against the first CE baseline found. The result is null for a
    /// baseline itself, when no image is shown or when there is no baseline.
    /// </summary>
    private CeMeasurement.Result CeGeometry(LineAnnotation line)
     {
      if (line.IsCeBaseline || display is null) return null;
      LineAnnotation base0=display.Annotations.Select(PreviewAnnotation).FirstOrDefault(a=>a.IsCe&&a.IsCeBaseline);
      return base0 is null ? null : CeMeasurement.Calculate(ImageToViewport(base0.Start), ImageToViewport(base0.End), ImageToViewport(line.Start), ImageToViewport(line.End));
     }
    private string CeText(LineAnnotation line) => line.IsCeBaseline ? "" : CeMeasurement.Text(CeGeometry(line));
    /// <summary>
    /// Follows the line's angle while it is under 45 degrees either way and stays level otherwise.
    /// For example, 30 gives 30 and 60 gives 0.
    /// </summary>
    private static double CeLabelAngle(IList<Point> points) { double angle = MeasurementLabelAngle(points); return Math.Abs(angle) < 45 ? angle : 0; }
    private Point CeLabelOrigin(LineAnnotation line, Size size, Point fallback)
     {
      CeMeasurement.Result geometry = CeGeometry(line);
      // Centres the label on Other and puts it 5 below Other when Target is higher on screen, or 5
      // above otherwise.
      return geometry is null ? fallback : new(geometry.Other.X - size.Width / 2, geometry.Other.Y + (geometry.Target.Y < geometry.Other.Y ? 5 : -size.Height - 5));
     }
    private void DrawCe(LineAnnotation line, Brush brush)
     {
      CeMeasurement.Result geometry=CeGeometry(line);
      if (geometry is null) return;
      if(!annotationCanvas.Children.Contains(ctrCanvas))annotationCanvas.Children.Add(ctrCanvas);
      var dashes=line.Style switch{AnnotationLineStyle.Dotted=>new DoubleCollection{1,2},AnnotationLineStyle.Dashed=>new DoubleCollection{4,2},_=>null};
      ctrCanvas.Children.Add(new Line { X1 = geometry.Vertex.X, Y1 = geometry.Vertex.Y, X2 = geometry.Target.X, Y2 = geometry.Target.Y, Stroke = brush, StrokeThickness = line.Thickness, StrokeDashArray = dashes });
      Vector a=geometry.Other-geometry.Vertex, b=geometry.Target-geometry.Vertex;
      // The arc radius is a quarter of the distance from Vertex to Other.
      double radius=a.Length/4, start=Math.Atan2(a.Y,a.X), sweep=Math.Atan2(b.Y,b.X)-start;
      // Wrapping the sweep into -π..π makes the arc take the shorter way. For example, a start of
      // 170° and an end of -170° give -340°, which becomes +20°.
      if(sweep>Math.PI)sweep-=Math.PI*2;if(sweep<-Math.PI)sweep+=Math.PI*2;
      // 33 points make 32 equal segments from Other's direction to Target's direction.
      ctrCanvas.Children.Add(new Polyline { Points = new PointCollection(Enumerable.Range(0, 33).Select(i => geometry.Vertex + new Vector(Math.Cos(start+sweep*i/32)*radius, Math.Sin(start+sweep*i/32)*radius))), Stroke = brush, StrokeThickness = line.Thickness });
    }
    private bool DrawingCenter => (bool)GetValue(IsCenterDrawingEnabledProperty);
    /// <summary>
    /// A circle is computed only from exactly three points, mapped into the viewport. Any other
    /// count gives null.
    /// </summary>
    private CenterMeasurement.Circle CenterGeometry(LineAnnotation line)
     {
      Point[] raw=line.Points;
      return raw.Length==3 ? CenterMeasurement.Calculate(ImageToViewport(raw[0]),ImageToViewport(raw[1]),ImageToViewport(raw[2])) : null;
     }
    private void DrawCenter(LineAnnotation line,Brush brush,bool preview)
     {
      void Circle(Point center,double radius){var e=new Ellipse{Width=radius*2,Height=radius*2,Stroke=brush,StrokeThickness=line.Thickness};Canvas.SetLeft(e,center.X-radius);Canvas.SetTop(e,center.Y-radius);ctrCanvas.Children.Add(e);}
      if(!annotationCanvas.Children.Contains(ctrCanvas))annotationCanvas.Children.Add(ctrCanvas);
      // While drawing, each clicked point gets a small ring of radius 4.
      if(preview)foreach(Point p in polylinePoints)Circle(ImageToViewport(p),4);
      CenterMeasurement.Circle geometry=CenterGeometry(line);
      if(geometry is null)return;
      Circle(geometry.Center,geometry.Radius);
      var dashes=line.Style switch{AnnotationLineStyle.Dotted=>new DoubleCollection{1,2},AnnotationLineStyle.Dashed=>new DoubleCollection{4,2},_=>null};
      // A cross 20 units wide marks the centre and uses the annotation's line style.
      ctrCanvas.Children.Add(new Line{X1=geometry.Center.X-10,Y1=geometry.Center.Y,X2=geometry.Center.X+10,Y2=geometry.Center.Y,Stroke=brush,StrokeThickness=line.Thickness,StrokeDashArray=dashes});
      ctrCanvas.Children.Add(new Line{X1=geometry.Center.X,Y1=geometry.Center.Y-10,X2=geometry.Center.X,Y2=geometry.Center.Y+10,Stroke=brush,StrokeThickness=line.Thickness,StrokeDashArray=dashes});
     }
    private bool HitsCenter(LineAnnotation line,Point mouse)
     {
      CenterMeasurement.Circle geometry=CenterGeometry(line);if(geometry is null)return false;
      // The tolerance is at least 6 and grows with line width. For example, a thickness of 10
      // gives 8.
      double tolerance=Math.Max(6,line.Thickness/2+3);
      // A hit lands near the circle's ring or on either arm of the centre cross.
      return Math.Abs((mouse-geometry.Center).Length-geometry.Radius)<=tolerance ||
       AnnotationHitTesting.DistanceToLine(mouse,geometry.Center-new Vector(10,0),geometry.Center+new Vector(10,0))<=tolerance ||
       AnnotationHitTesting.DistanceToLine(mouse,geometry.Center-new Vector(0,10),geometry.Center+new Vector(0,10))<=tolerance;
     }
    internal void BeginClipboardSelection()
     {
      // Clearing the selection and redrawing keeps selection handles out of the copied area.
      CancelAnnotationEditing(); selectedAnnotations.Clear(); selectedLabelId=null; DrawAnnotations();
      // The handler is removed before it is added so repeated calls attach it only once.
      clipboardSelectionPending=true;Cursor=Cursors.Cross;Focus();PreviewKeyDown-=ClipboardKeyDown;PreviewKeyDown+=ClipboardKeyDown;
     }
    private void ClipboardKeyDown(object sender,KeyEventArgs e)
     {
      // Escape cancels only while a clipboard selection is pending or the configured drag is the
      // clipboard copy.
      if(e.Key!=Key.Escape||(!clipboardSelectionPending&&configuredDrag!=MouseDragAction.CopyClipboard))return;
      clipboardSelectionPending=false;CancelConfiguredMouse();Cursor=null;e.Handled=true;
     }
    internal void CopyViewport()
     {
      if(display is null||ActualWidth<1||ActualHeight<1)return;
      // Selection is cleared and layout updated so the bitmap shows the redrawn overlay without
      // handles.
      selectedAnnotations.Clear();selectedLabelId=null;DrawAnnotations();UpdateLayout();
      DpiScale dpi=VisualTreeHelper.GetDpi(this);
      // The bitmap size is the control size scaled by DPI. For example, 800 wide at a scale of 1.5
      // gives 1200 pixels.
      RenderTargetBitmap bitmap=new((int)Math.Ceiling(ActualWidth*dpi.DpiScaleX),(int)Math.Ceiling(ActualHeight*dpi.DpiScaleY),dpi.PixelsPerInchX,dpi.PixelsPerInchY,PixelFormats.Pbgra32);
      bitmap.Render(this);bitmap.Freeze();Clipboard.SetImage(bitmap);
     }
    private void StartClipboardTiming(string kind="clipboard")
     {
      // A run already in progress is not restarted.
      if (clipboardTiming)return;
      clipboardTiming = true;selectionTimingKind=kind;
      // Both timestamps start together, so the first frame gap is measured from the start of the
      // run.
      clipboardStarted = clipboardFrameTime = Stopwatch.GetTimestamp();
      clipboardMoves = clipboardFrames = 0; clipboardMoveMs = clipboardMaxFrameMs = 0;
      if (PixelImage is Peldevio.Imaging.IppImage ipp) { ipp.ResetRenderMeasurements(); ipp.MeasureRendering = true; }
      // The longest gap between rendering callbacks is kept as the longest frame.
      CompositionTarget.Rendering += ClipboardTimingFrame;
     }
    private void ClipboardTimingFrame(object sender,EventArgs e)
     { long now = Stopwatch.GetTimestamp(); clipboardMaxFrameMs = Math.Max(clipboardMaxFrameMs, Stopwatch.GetElapsedTime(clipboardFrameTime, now).TotalMilliseconds); clipboardFrameTime = now; clipboardFrames++; }
    /// <summary>
    /// Ends a timing run started by StartClipboardTiming and writes one trace line with the moves,
    /// frames and render work it counted. Does nothing when no run is active.
    /// </summary>
    private void StopClipboardTiming()
     {
      if (!clipboardTiming) return;
      clipboardTiming = false;
      // Unsubscribing stops frame counting before the totals are read.
      CompositionTarget.Rendering -= ClipboardTimingFrame;
      double total = Stopwatch.GetElapsedTime(clipboardStarted).TotalMilliseconds;
      string render = "";
      if (PixelImage is Peldevio.Imaging.IppImage ipp)
       {
        ipp.MeasureRendering = false;
        render = $", renders {ipp.MeasuredRenderCount}, resamples {ipp.MeasuredResampleCount}, render {ipp.MeasuredRenderMilliseconds:0.0} ms";
       }
      // The move time is averaged over the moves; a run without moves reports 0.
      Trace.TraceInformation($"{selectionTimingKind} timing: {total:0} ms, moves {clipboardMoves} ({(clipboardMoves == 0 ? 0 : clipboardMoveMs / clipboardMoves):0.00} ms each), frames {clipboardFrames}, longest frame {clipboardMaxFrameMs:0.0} ms{render}");
     }
    private bool DrawingCobb => (bool)GetValue(IsCobbDrawingEnabledProperty);
    /// <summary>
    /// Draws the Cobb construction for a measured line: from the middle of the line and of its
    /// baseline, dotted perpendiculars run to the point where they meet. A baseline draws nothing
    /// here, and neither do parallel lines, whose perpendiculars never meet.
    /// </summary>
    private void DrawCobb(LineAnnotation line, Brush brush)
     {
      if (line.IsBaseline || display is null) return;
      // The baseline is found through the line's BaselineId and must itself be a Cobb annotation.
      LineAnnotation baseline = display.Annotations.Select(PreviewAnnotation).FirstOrDefault(a => a.Id == line.BaselineId && a.IsCobb);
      if (baseline is null) return;
      Point a0 = ImageToViewport(baseline.Start), a1 = ImageToViewport(baseline.End), b0 = ImageToViewport(line.Start), b1 = ImageToViewport(line.End);
      // a and b are the midpoints of the baseline and the line.
      Point a = a0 + (a1 - a0) / 2, b = b0 + (b1 - b0) / 2;
      Vector u = a1 - a0, v = b1 - b0;
      // Turning each direction by 90 degrees gives the perpendicular through each midpoint.
      if (CobbMeasurement.Cross(a, new Vector(-u.Y, u.X), b, new Vector(-v.Y, v.X)) is not { } meet) return;
      if(!annotationCanvas.Children.Contains(ctrCanvas))annotationCanvas.Children.Add(ctrCanvas);
      foreach (Point from in new[] { a, b })
        ctrCanvas.Children.Add(new Line { X1 = from.X, Y1 = from.Y, X2 = meet.X, Y2 = meet.Y, Stroke = brush, StrokeThickness = line.Thickness, StrokeDashArray = AnnotationDots });
     }
    /// <summary>
    /// A frozen collection can be shared by many shapes and cannot be changed by them.
    /// </summary>
    internal static DoubleCollection FrozenDashes(double dash, double gap)
     {
      DoubleCollection dashes = new() { dash, gap };
      dashes.Freeze();
      return dashes;
     }
    /// <summary>
    /// Replaces each selected annotation of the shown image with the result of update, then
    /// redraws. An update that returns the same instance leaves that annotation untouched.
    /// </summary>
    private void UpdateSelectedAnnotations(Func<LineAnnotation, LineAnnotation> update)
     {
      if (display is null || selectedAnnotations.Count == 0) return;
      for (int i = 0; i < display.Annotations.Count; i++)
       {
        LineAnnotation current = display.Annotations[i];
        if (!selectedAnnotations.Contains(current.Id)) continue;
        LineAnnotation updated = update(current);
        // Only changed annotations are written back, so unchanged entries keep their instances.
        if (!ReferenceEquals(updated, current)) display.Annotations[i] = updated;
       }
      DrawAnnotations();
     }
    /// <summary>
    /// Measurement colour leaves text and markings alone.
    /// </summary>
    internal void SetSelectedMeasurementColor(Color color) => UpdateSelectedAnnotations(a => a.IsText || a.IsMarking ? a : a with { Color = color });
    internal void SetSelectedMarkingColor(Color color) => UpdateSelectedAnnotations(a => a.IsMarking ? a with { Color = color } : a);
    // Text keeps its frame and letters in one colour, as CreateText makes them.
    internal void SetSelectedTextColor(Color color) => UpdateSelectedAnnotations(a => a.IsText ? a with { Color = color, TextColor = color } : a);
    /// <summary>
    /// Copies the selected annotations to the clipboard shared by all views.
    /// </summary>
    internal void CopySelectedAnnotations()
     {
      if (display is null || selectedAnnotations.Count == 0) return;
      // The copy is an array snapshot in display order, so later edits to the image do not change
      // it.
      annotationClipboard = display.Annotations.Where(a => selectedAnnotations.Contains(a.Id)).ToArray();
     }
    /// <summary>
    /// Adds copies of the clipboard annotations to the shown image and selects them. Each copy gets
    /// a new id; a baseline link between copied annotations is moved over to the copies.
    /// </summary>
    internal void PasteAnnotations()
     {
      if (display is null || annotationClipboard.Length == 0) return;
      CancelLine();
      CancelAnnotationSelection();
      // Copies are keyed by their source ids, which ToDictionary requires to be distinct. Each
      // copy keeps the source's points, so it is pasted over the original.
      Dictionary<Guid, LineAnnotation> copies = annotationClipboard.ToDictionary(a => a.Id, a => new LineAnnotation(a.Start, a.End)
       {
        IsText = a.IsText, HasTextArrow = a.HasTextArrow, Text = a.Text, TextSize = a.TextSize, TextColor = a.TextColor,
        Marking = a.Marking, AreaShape = a.AreaShape, Color = a.Color, Thickness = a.Thickness, Style = a.Style, LabelOffset = a.LabelOffset,
        IsProfile = a.IsProfile, IsCenter = a.IsCenter, IsCe = a.IsCe, IsCeBaseline = a.IsCeBaseline, IsSva = a.IsSva, IsCobb = a.IsCobb,
        IsCtr = a.IsCtr, IsRoi = a.IsRoi, IsRelativeAngle = a.IsRelativeAngle, IsAngle = a.IsAngle, IsPolyline = a.IsPolyline,
        GaugeNumber = a.GaugeNumber, BaselineId = a.BaselineId, IntermediatePoints = a.IntermediatePoints.ToArray()
       });
      selectedAnnotations.Clear();
      selectedLabelId = null;
      foreach (LineAnnotation copy in copies.Values)
       {
        // A link to another copied annotation is moved to that copy. A link to an annotation that
        // was not copied keeps the old id.
        LineAnnotation added = copy.BaselineId is { } link && copies.TryGetValue(link, out LineAnnotation linked) ? copy with { BaselineId = linked.Id } : copy;
        display.Annotations.Add(added);
        selectedAnnotations.Add(added.Id);
       }
      DrawAnnotations();
     }
    /// <summary>
    /// A right click that would open the viewport menu opens the annotation menu instead when it
    /// lands on an annotation. The menu is built anew each time, so its check marks show the
    /// current line style and width of the selection.
    /// </summary>
    private void InitializeAnnotationMenu()
     {
      AddHandler(ShortcutMenuRequestedEvent, new RoutedEventHandler((_, e) =>
       {
        if (display is null || !(bool)GetValue(IsAnnotationVisibleProperty)) return;
        Point mouse = Mouse.GetPosition(this);
        // Searching in reverse finds the annotation drawn last, which is the topmost one.
        LineAnnotation hit = display.Annotations.Reverse().FirstOrDefault(a => HitsAnnotation(a, mouse));
        if (hit is null) return;
        e.Handled = true;
        // Right-clicking an unselected annotation selects only it. Right-clicking a selected one
        // keeps the whole selection.
        if (!selectedAnnotations.Contains(hit.Id))
         {
          selectedAnnotations.Clear(); selectedAnnotations.Add(hit.Id); selectedLabelId = null; DrawAnnotations();
         }
        // The selection is read again each time the menu asks, so its check marks reflect edits
        // made while it is open.
        LineAnnotation[] Selected() => display?.Annotations.Where(a => selectedAnnotations.Contains(a.Id)).ToArray() ?? [];
        // Menu index 0 is solid, 1 dotted and 2 dashed.
        AnnotationLineStyle[] styles = [AnnotationLineStyle.Solid, AnnotationLineStyle.Dotted, AnnotationLineStyle.Dashed];
        // ROI properties are offered only when the clicked annotation is an ROI.
        annotationMenu = Peldevio.UI.Controls.MeasurementMenu.Create(this, key => Localization.Text(key), DeleteSelectedAnnotations,
          hit.IsRoi ? () => ShowRoiProperties(hit) : null, RotateSelectedAnnotations, CopySelectedAnnotations,
          index => Selected().All(a => a.Style == styles[index]), index => UpdateSelectedAnnotations(a => a with { Style = styles[index] }),
          width => Selected().All(a => a.Thickness == width), width => UpdateSelectedAnnotations(a => a with { Thickness = width }));
        annotationMenu.PlacementTarget = this;
        annotationMenu.IsOpen = true;
       }));
     }
    private void ShowRoiProperties(LineAnnotation roi)
     {
      if (display is null) return;
      // Missing metadata or a frame number outside the list gives empty spacing instead of null.
      IReadOnlyList<double> spacing = display.Metadata?.Frames.ElementAtOrDefault(display.FrameNumber)?.PixelSpacing ?? Array.Empty<double>();
      RoiPropertiesWindow window = new() { Owner = Window.GetWindow(this) };
      // Statistics come from the ROI as currently previewed, and the window is modal to this
      // view's window.
      window.ShowStatistics(display.CalculateRoi(PreviewAnnotation(roi)), spacing);
      window.ShowDialog();
     }
 }
}
