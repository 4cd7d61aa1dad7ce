using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace PrineNia.Imaging;

/// <summary>
/// Annotation geometry, separate from rendering (DSC §11).
/// </summary>
public sealed record LineAnnotation(Point Start, Point End)
{
    /// <summary>DSC: text marking.</summary>
    public bool IsText { get; init; }

    /// <summary>DSC: the text marking is drawn with an arrow.</summary>
    public bool HasTextArrow { get; init; }

    /// <summary>
    /// Text, TextSize and TextColor are used only when IsText is set.
    /// </summary>
    public string Text { get; init; } = "";

    public double TextSize { get; init; } = 20;

    public Color TextColor { get; init; } = Colors.White;

    public MarkingKind Marking { get; init; } = MarkingKind.None;
    /// <summary>
    /// A marking kind other than None makes this annotation a marking.
    /// </summary>
    public bool IsMarking => Marking != MarkingKind.None;

    public AreaShape AreaShape { get; init; } = AreaShape.None;
    /// <summary>
    /// An area shape other than None makes this annotation an area.
    /// </summary>
    public bool IsArea => AreaShape != AreaShape.None;

    /// <summary>True for a single-box annotation (the text box, or an ellipse or rectangle area).</summary>
    public bool IsBox => IsText || AreaShape is AreaShape.Ellipse or AreaShape.Rectangle;

    /// <summary>
    /// A fresh Guid is made for each constructed record, but `with` copies keep it, so edits keep
    /// the identity that BaselineId pairs refer to.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public Color Color { get; init; } = Colors.White;

    public double Thickness { get; init; } = 1.5;

    public AnnotationLineStyle Style { get; init; } = AnnotationLineStyle.Solid;

    /// <summary>
    /// The user-chosen vector (screen pixels) from the measurement point (Start) to the
    /// text box (DSC §11.2.4 “Move text markings”); null = the text box's natural
    /// direction. Carried with the measurement so moving one moves the other.
    /// </summary>
    public Vector? LabelOffset { get; init; }

    /// <summary>DSC: a measurement line fixed to the edge of its measurement view (§11.2.1).</summary>
    public bool IsProfile { get; init; }

    /// <summary>X0194A: gauge annotation whose measurement sits at the gauge center (§11.2.2).</summary>
    public bool IsCenter { get; init; }

    /// <summary>X0194A: CE angle gauge (DSC §17.5+).</summary>
    public bool IsCe { get; init; }

    /// <summary>CE baseline gauge — its two endpoints are the horizontal reference
    /// line (DSC §17.5).</summary>
    public bool IsCeBaseline { get; init; }

    /// <summary>X0194A: SVA – C7 plumb-line gauge (§10.8.4).</summary>
    public bool IsSva { get; init; }

    /// <summary>X0194D: Cobb angle gauge (§10.8.5) — a multi-segment polyline.</summary>
    public bool IsCobb { get; init; }

    /// <summary>X0194B: CTR gauge (§10.8.1).</summary>
    public bool IsCtr { get; init; }

    /// <summary>X0194A: ROI annotation (§10.8.2.3).</summary>
    public bool IsRoi { get; init; }

    /// <summary>DSC: relative angle marking, numbered by its own running count.</summary>
    public bool IsRelativeAngle { get; init; }

    /// <summary>X0194D: angle gauge (DSC §17.5, 3 points) — 2 legs, interior angle at the vertex.</summary>
    public bool IsAngle { get; init; }

    /// <summary>X0194D: multi-segment gauge (DSC §17.5) whose drawn label is at the first point.</summary>
    public bool IsPolyline { get; init; }

    /// <summary>Stable, unique measurement number.</summary>
    public int GaugeNumber { get; init; }

    /// <summary>DSC Shenton line analogy: the id of the baseline gauge this gauge is paired with;
    /// null = no baseline partner.</summary>
    public Guid? BaselineId { get; init; }

    /// <summary>True for a numbered gauge that has no baseline partner.</summary>
    public bool IsBaseline { get => GaugeNumber > 0 && BaselineId is null; }

    /// <summary>Interior vertices (DSC §17.6.4 angle creation & move — CORE). Empty for a
    /// normal line/profile/gauge; every multi-point marking keeps them.</summary>
    public IReadOnlyList<Point> IntermediatePoints { get; init; } = Array.Empty<Point>();

    /// <summary>DSC: a polyline gauge's label is drawn at its first endpoint; every other marking at its End.</summary>
    public Point LabelAnchor => IsSva ? End : IsPolyline ? Start : End;

    /// <summary>All drawn points: endpoints plus the interior vertices.</summary>
    public Point[] Points => new[] { Start }.Concat(IntermediatePoints).Append(End).ToArray();

    /// <summary>A copy with the same markers (id) but a new point sequence — used by
    /// move/erase of individual points (DSC §17.5+ pencil-point editing).</summary>
    public LineAnnotation WithPoints(IReadOnlyList<Point> points) => this with
    {
        Start = points[0], End = points[^1],
        IntermediatePoints = points.Skip(1).Take(points.Count - 2).ToArray()
    };
}

/// <summary>
/// Holds every annotation and hands out the separate running numbers for Cobb, relative-angle and
/// other gauges.
/// </summary>
public sealed class AnnotationCollection : ObservableCollection<LineAnnotation>
{
    // DSC §10.8.5: next Cobb angle number = max existing + 1. Monotonic so a deleted
    // annotation's number is never reused (DSC §10.8.5.4).
    private int lastCobbNumber;
    /// <summary>
    /// Each counter only ever grows, so a deleted annotation's number is not handed out again.
    /// </summary>
    private int lastAngleNumber;
    /// <summary>
    /// Shared by every annotation that is neither a Cobb nor a relative-angle marking.
    /// </summary>
    private int lastGaugeNumber;

    /// <summary>
    /// Taking the max with the collection also covers numbers that came from annotations added from
    /// outside; with no Cobb annotations DefaultIfEmpty gives 0, so numbering starts at 1.
    /// </summary>
    public int NextCobbNumber() => lastCobbNumber = Math.Max(lastCobbNumber, this.Where(a => a.IsCobb).Select(a => a.GaugeNumber).DefaultIfEmpty().Max()) + 1;

    /// <summary>
    /// Works like NextCobbNumber but counts only relative-angle markings, so angle numbers run
    /// apart from the others.
    /// </summary>
    public int NextAngleNumber() => lastAngleNumber = Math.Max(lastAngleNumber, this.Where(a => a.IsRelativeAngle).Select(a => a.GaugeNumber).DefaultIfEmpty().Max()) + 1;

    /// <summary>DSC measurement numbering "gauge Line Distance (1, 2, …)" — its own running
    /// count over annotations that are neither relative-angle nor Cobb markings;
    /// monotonic like the others (§10.8.5.4).</summary>
    public int NextGaugeNumber() => lastGaugeNumber = Math.Max(lastGaugeNumber, this.Where(a => !a.IsRelativeAngle && !a.IsCobb).Select(a => a.GaugeNumber).DefaultIfEmpty().Max()) + 1;

    /// <summary>
    /// Adds a plain white (or given-colour) line without a gauge number; the caller assigns
    /// numbers.
    /// </summary>
    public LineAnnotation AddLine(Point start, Point end, Color? color = null)
    {
        var annotation = new LineAnnotation(start, end) { Color = color ?? Colors.White };
        // Adding raises CollectionChanged, so observers see the line before it is returned.
        Add(annotation);
        return annotation;
    }
}
