namespace PrineNia.Imaging;

/// <summary>Which marking a line annotation draws (ImageView's MarkingKind property).</summary>
public enum MarkingKind
{
    None,
    Default,
    Individual,
    L,
    Line,
    Arrow,
    Cross,
    CalcificationCross,
    Rectangle,
    Ellipse,
    Roi,
    Distance,
    Angle,
    OneImageRulerH,
    OneImageRulerV,
}

/// <summary>The outline of an area annotation (ImageView's AreaShape property).</summary>
public enum AreaShape
{
    None,
    Square,
    PerpendicularLines,
    Rectangle,
    Ellipse,
    Circle,
    Polygon,
    Polyline,
}

/// <summary>How an annotation's line is stroked.</summary>
public enum AnnotationLineStyle
{
    Solid,
    Dashed,
    Dotted,
    Dash = Dashed,
    Dot = Dotted,
    Dashes = Dashed,
    Dots = Dotted,
}

/// <summary>Which text annotation the text tool places (ImageView's TextKind property).</summary>
public enum TextAnnotationKind
{
    None,
    Default,
    Individual,
    Text,
    Title,
    Description,
    Arrow,
    Cross,
    CurvePolyline,
}
