namespace PrineNia.Imaging;

/// <summary>Which marking a drawn line becomes (ImageView's MarkingKind); None draws no marking.</summary>
public enum MarkingKind
{
    None,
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

/// <summary>The outline of an area annotation (ImageView's AreaShape); None is a plain line.</summary>
public enum AreaShape
{
    None,
    Rectangle,
    Ellipse,
    Circle,
    Polygon,
    Polyline,
}

/// <summary>
/// How an annotation's line is stroked. Stored numbers are mapped explicitly by their users
/// (AnnotationXml LineType 0 solid, 1 dashed, 2 dotted; the measurement menu 0 solid, 1 dot, 2 dash).
/// </summary>
public enum AnnotationLineStyle
{
    Solid,
    Dashed,
    Dotted,
}

/// <summary>Which text annotation the text tool places (ImageView's TextKind); None places no text.</summary>
public enum TextAnnotationKind
{
    None,
    Text,
    Title,
    Description,
    Arrow,
    Cross,
    CurvePolyline,
}
