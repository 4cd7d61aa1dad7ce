/*
 * Draws an open polyline through a point list into one owned DrawingVisual, redrawing on every
 * change to a stroke setting or to the points. The three dependency properties redraw from their
 * change callbacks, while the Stroke and StrokeLineJoin setters redraw directly; Draw reads the
 * points field that the Points callback keeps current.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Peldevio.UI.Controls;

public class AnnotationStroke : FrameworkElement
{
	/// <summary>
	/// The single visual child, exposed through VisualChildrenCount and GetVisualChild so WPF
	/// renders it.
	/// </summary>
	private readonly DrawingVisual visual = new();

	private Brush? stroke;

	private PointCollection points = new();

	private PenLineJoin join;

	public static readonly DependencyProperty StrokeThicknessProperty =
		DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(AnnotationStroke),
			new PropertyMetadata(0.0, (d, _) => ((AnnotationStroke)d).Draw()));

	public static readonly DependencyProperty StrokeDashArrayProperty =
		DependencyProperty.Register(nameof(StrokeDashArray), typeof(DoubleCollection), typeof(AnnotationStroke),
			new PropertyMetadata(null, (d, _) => ((AnnotationStroke)d).Draw()));

	public static readonly DependencyProperty PointsProperty =
		DependencyProperty.Register(nameof(Points), typeof(PointCollection), typeof(AnnotationStroke),
			new PropertyMetadata(null, (d, e) =>
			{
				var self = (AnnotationStroke)d;
				// A null Points value becomes an empty collection, so Draw never sees null and
				// simply clears the drawing.
				self.points = (PointCollection?)e.NewValue ?? new PointCollection();
				self.Draw();
			}));

	public AnnotationStroke()
	{
		AddVisualChild(visual);
	}

	protected override int VisualChildrenCount => 1;

	protected override Visual GetVisualChild(int index)
	{
		if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
		return visual;
	}

	public Brush? Stroke
	{
		get => stroke;
		set { stroke = value; Draw(); }
	}

	public double StrokeThickness
	{
		get => (double)GetValue(StrokeThicknessProperty);
		set => SetValue(StrokeThicknessProperty, value);
	}

	public PenLineJoin StrokeLineJoin
	{
		get => join;
		set { join = value; Draw(); }
	}

	public DoubleCollection? StrokeDashArray
	{
		get => (DoubleCollection?)GetValue(StrokeDashArrayProperty);
		set => SetValue(StrokeDashArrayProperty, value);
	}

	public PointCollection Points
	{
		get => (PointCollection?)GetValue(PointsProperty) ?? points;
		set => SetValue(PointsProperty, value);
	}

	private void Draw()
	{
		using var context = visual.RenderOpen();
		// The context is opened before this check so that an early return still replaces the
		// previous drawing with nothing: fewer than two points or no brush leaves the element
		// blank.
		if (points.Count < 2 || Stroke is null) return;

		var geometry = new StreamGeometry();
		using (var line = geometry.Open())
		{
			line.BeginFigure(points[0], false, false);
			for (var i = 1; i < points.Count; i++) line.LineTo(points[i], true, false);
		}
		geometry.Freeze();

		var pen = new Pen(Stroke, StrokeThickness) { LineJoin = StrokeLineJoin };
		// The dash offset is zero, so the pattern starts at the first point.
		if (StrokeDashArray is not null) pen.DashStyle = new DashStyle(StrokeDashArray, 0);
		pen.Freeze();
		context.DrawGeometry(null, pen, geometry);
	}
}
