/*
 * Converts line annotations to and from an XML layout of an Annotation root holding Image
 * elements, each with an AOL list of AO objects. Image and Object build one AO per annotation,
 * Document wraps the images with a study UID and a timestamp, and Save writes the result. Load and
 * Read parse a file back, and ReadObjects maps each AO type back to annotation flags. Point orders
 * and Base/Ref encodings written by Object are undone by ReadObjects, so the two must change
 * together.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace PrineNia.Imaging;

/// <summary>Bitmap-XML annotation document.</summary>
public static class AnnotationXml
{
    /// <summary>
    /// Emits one AO per annotation in enumeration order, passing font and spacing through to
    /// Object.
    /// </summary>
    public static XElement Image(string uid, int frame,
        IEnumerable<LineAnnotation> annotations, string font,
        IReadOnlyList<double>? spacing = null) =>
        new("Image", new XAttribute("uid", uid), new XAttribute("frame", frame),
            new XElement("AOL", annotations.Select(a => Object(a, font, spacing))));

    /// <summary>
    /// Builds one AO element: a type string, style attributes, type-specific Base/Ref values,
    /// points in a type-specific order, CTR items, and a label point or saved label offset.
    /// </summary>
    public static XElement Object(LineAnnotation line, string font,
        IReadOnlyList<double>? spacing = null)
    {
        // Values are written with two decimals in invariant culture, e.g. 0.5 becomes "0.50".
        static XElement Item(string type, string itemUnit, double value) =>
            new("Item", new XAttribute("type", type), new XAttribute("unit", itemUnit),
                value.ToString("0.00", CultureInfo.InvariantCulture));

        // The first matching test wins, so a text annotation with an arrow is COMMENT whatever its
        // other flags are, and anything matching no test becomes CALIPER.
        var type = line.IsText
            ? line.HasTextArrow ? "COMMENT" : "TEXT"
            : line.Marking == MarkingKind.Line ? "LINE"
            : line.Marking == MarkingKind.Arrow ? "LINE_ARROW"
            : line.Marking == MarkingKind.Cross ? "CROSS"
            : line.IsProfile ? "PROFILE"
            : line.IsCenter ? "CENTER"
            : line.IsCe ? "CE"
            : line.IsSva ? "SVA"
            : line.IsCobb ? "COBB"
            : line.IsCtr ? "CTR2"
            : line.IsRelativeAngle ? "ANGLE_COMPARE"
            : line.IsAngle ? "ANGLE"
            : line.AreaShape == AreaShape.Ellipse ? "ELLIPSE"
            : line.AreaShape == AreaShape.Rectangle ? "RECT"
            : line.AreaShape == AreaShape.Polygon ? "POLY"
            : line.GaugeNumber > 0 ? "POLY_LINE_COMPARE"
            : line.IsPolyline ? "POLY_LINE" : "CALIPER";
        // ReadObjects restores IsRoi from DrawingStyle 2, and restores a rectangle or ellipse
        // marking from RECT or ELLIPSE with DrawingStyle 0.
        var drawingStyle = line.IsMarking ? 0 : line.IsRoi ? 2 : line.IsArea ? 1
            : line.IsPolyline ? 0 : 1;
        // Non-text objects still carry font attributes, fixed at size 24 and white.
        var a = new XElement("AO",
            new XAttribute("Type", type),
            new XAttribute("DrawingStyle", drawingStyle),
            new XAttribute("FontFace", font),
            new XAttribute("FontSize", line.IsText ? line.TextSize : 24),
            new XAttribute("FontColor", ColorRef(line.IsText ? line.TextColor : Colors.White)),
            new XAttribute("LineColor", ColorRef(line.Color)),
            new XAttribute("LineType", line.Style switch
            {
                AnnotationLineStyle.Dotted => 2,
                AnnotationLineStyle.Dashed => 1,
                _ => 0,
            }),
            new XAttribute("LineWidth", line.Thickness));
        if (line.IsText) a.Add(new XAttribute("Text", line.Text));
        // CE writes complementary flags; the reader sets IsCeBaseline only when Base is 1.
        if (line.IsCe)
        {
            a.Add(new XAttribute("Base", line.IsCeBaseline ? 1 : 0),
                new XAttribute("Ref", line.IsCeBaseline ? 0 : 1));
        }
        // Cobb writes flags plus a zero-based gauge index, e.g. baseline gauge 3 gives Base=1,
        // Ref=0, BaseNum=2, RefNum=0, and the reader turns BaseNum 2 back into GaugeNumber 3.
        if (line.IsCobb)
        {
            a.Add(new XAttribute("Base", line.IsBaseline ? 1 : 0),
                new XAttribute("Ref", line.IsBaseline ? 0 : 1),
                new XAttribute("BaseNum", line.IsBaseline ? line.GaugeNumber - 1 : 0),
                new XAttribute("RefNum", line.IsBaseline ? 0 : line.GaugeNumber - 1));
        }
        else if (line.GaugeNumber > 0)
        {
            // Other gauges store the zero-based index in Base or Ref and -1 in the other, e.g.
            // non-baseline gauge 2 gives Base=-1, Ref=1.
            a.Add(new XAttribute("Base", line.IsBaseline ? line.GaugeNumber - 1 : -1));
            a.Add(new XAttribute("Ref", line.IsBaseline ? -1 : line.GaugeNumber - 1));
        }
        // ReadObjects reverses each reordering; e.g. six CTR points p0..p5 are written
        // p2,p3,p4,p5,p0,p1 and read back as p0..p5, and a comment writes Start, End, then
        // intermediates.
        var points = line.IsText
            ? new[] { line.Start, line.End }.Concat(line.IntermediatePoints)
            : line.IsCenter
            ? new[] { line.IntermediatePoints[0], line.Start, line.End }
            : line.IsCtr ? line.Points.Skip(2).Concat(line.Points.Take(2))
            : line.IsAngle ? AreaMeasurement.Outline(line) : line.Points;
        foreach (var p in points) a.Add(PointNode(p));
        // Items are added only when the CTR calculation returns a result.
        if (line.IsCtr && CtrMeasurement.Calculate(line, spacing) is { } ctr)
        {
            // The ratio is always in percent; the widths are in mm only when spacing is usable.
            var unit = AreaMeasurement.HasSpacing(spacing) ? "mm" : "px";
            a.Add(new XElement("Items",
                Item("CTR", "%", ctr.Ratio), Item("HeartWidth", unit, ctr.Heart), Item("ChestWidth", unit, ctr.Chest)));
        }
        // With no saved offset the default zero vector is added, so the reader sees a zero offset
        // rather than none.
        if (line.IsSva) a.Add(PointNode(line.End + (line.LabelOffset ?? default)));
        // The reader recovers this offset by subtracting the second written point from this fourth
        // point.
        if (line.IsAngle) a.Add(PointNode(line.Start + (line.LabelOffset ?? new Vector(0, 28))));
        // Measurements outside these kinds get a trailing label point, and the reader recomputes
        // their offset as the third point minus the second.
        if (!line.IsText && !line.IsMarking && !line.IsProfile && !line.IsPolyline
            && !line.IsArea)
        {
            a.Add(PointNode(line.LabelAnchor + (line.LabelOffset ?? new Vector(6, -30))));
        }
        else if (line.LabelOffset is { } saved)
        {
            // Kinds without a label point keep their offset as attributes, read back only when
            // LabelOffsetX is present.
            a.SetAttributeValue("LabelOffsetX", saved.X);
            a.SetAttributeValue("LabelOffsetY", saved.Y);
        }
        return a;
    }
    /// <summary>Windows COLORREF, i.e. red in the lowest byte.</summary>
    private static int ColorRef(Color color) =>
        color.R | (color.G << 8) | (color.B << 16);
    /// <summary>
    /// XAttribute formats doubles through XmlConvert, so coordinates do not depend on the current
    /// culture.
    /// </summary>
    private static XElement PointNode(Point point) =>
        new("POINT", new XAttribute("x", point.X), new XAttribute("y", point.Y));
    public static XDocument Document(string studyUid, IEnumerable<XElement> images)
    {
        // A single clock read keeps the date and time attributes consistent.
        var now = DateTime.Now;
        return new(new XDeclaration("1.0", "utf-8", null),
            new XElement("Annotation",
                new XAttribute("date", now.ToString("yyyyMMdd", CultureInfo.InvariantCulture)),
                new XAttribute("time", now.ToString("HHmmss", CultureInfo.InvariantCulture)),
                new XAttribute("studyuid", studyUid), images));
    }

    public static IReadOnlyList<LoadedImage> Load(string path, string studyUid)
    {
        // With DTDs prohibited and no resolver, the reader loads no external definitions or
        // entities.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(path, settings);
        return Read(XDocument.Load(reader), studyUid);
    }

    /// <summary>Reads and validates an exact Study and image match.</summary>
    public static IReadOnlyList<LoadedImage> Read(XDocument document, string studyUid)
    {
        var root = document.Root;
        if (root?.Name != "Annotation") throw new InvalidDataException("Invalid annotation XML root.");
        // A missing or empty studyuid matches any study; only a non-empty mismatch throws.
        var xmlStudy = (string?)root.Attribute("studyuid") ?? "";
        if (xmlStudy.Length > 0 && xmlStudy != studyUid)
            throw new InvalidDataException("Annotation Study UID does not match.");
        // Each Image must have a uid, frame is null when absent, and ToArray forces parsing so
        // format errors surface here.
        return root.Elements("Image").Select(image => new LoadedImage(
            (string?)image.Attribute("uid") ?? throw new InvalidDataException("Missing image UID."),
            (int?)image.Attribute("frame"), ReadObjects(image.Element("AOL")))).ToArray();
    }

    /// <summary>
    /// Works in two passes: the first builds annotations and records baselines by (relative angle,
    /// Cobb, gauge number), and the second links comparison gauges to their baseline.
    /// </summary>
    private static IReadOnlyList<LineAnnotation> ReadObjects(XElement? aol)
    {
        var result = new List<LineAnnotation>();
        var baselines = new Dictionary<(bool, bool, int), Guid>();
        // A missing AOL yields an empty list.
        foreach (var element in aol?.Elements("AO") ?? [])
        {
            var type = (string?)element.Attribute("Type");
            if (type is not ("CALIPER" or "ELLIPSE" or "PROFILE" or "COMMENT" or "POLY_LINE"
                or "POLY_LINE_COMPARE" or "RECT" or "POLY" or "CTR2" or "COBB" or "LINE" or "TEXT" or "ANGLE"
                or "CROSS" or "ANGLE_COMPARE" or "SVA" or "CE" or "CENTER" or "LINE_ARROW"))
            {
                // Unknown types are skipped rather than rejected.
                continue;
            }
            // Missing coordinates read as 0; non-finite ones throw in ReadDouble.
            var points = element.Elements("POINT").Select(p => new Point(
                ReadDouble(p, "x"), ReadDouble(p, "y"))).ToArray();
            if (points.Length < 2) throw new InvalidDataException("Annotation requires two points.");
            if (type == "CTR2")
            {
                if (points.Length < 6) throw new InvalidDataException("CTR requires six points.");
                // Undoes the writer's rotation, moving the last two points to the front.
                points = [points[4], points[5], points[0], points[1], points[2], points[3]];
            }
            if (type == "CROSS" && points.Length != 4) throw new InvalidDataException("Cross requires four points.");
            if (type == "COMMENT")
            {
                if (points.Length != 4) throw new InvalidDataException("Comment requires four points.");
                // Turns Start, End, I0, I1 back into Start, I0, I1, End, so End is the last point.
                points = [points[0], points[2], points[3], points[1]];
            }
            if (type == "CENTER")
            {
                if (points.Length != 3) throw new InvalidDataException("Center requires three points.");
                // Turns I0, Start, End back into Start, I0, End.
                points = [points[1], points[0], points[2]];
            }
            // Holds the offset of an optional fourth SVA or angle point; it stays null when only
            // three points exist.
            Vector? sourceCompanionOffset = default;
            if (type == "SVA")
            {
                if (points.Length < 3) throw new InvalidDataException("SVA requires three points.");
                if (points.Length > 3) sourceCompanionOffset = points[3] - points[2];
                points = points.Take(3).ToArray();
            }
            if (type == "ANGLE")
            {
                if (points.Length < 3) throw new InvalidDataException("Angle requires three points.");
                if (points.Length > 3) sourceCompanionOffset = points[3] - points[1];
                // The second written point becomes the start, matching the writer's label point at
                // Start plus offset.
                points = [points[1], points[0], points[2]];
            }
            // For these kinds End is the last point and the interior points become
            // IntermediatePoints.
            var annotatedPolyline = type is "COMMENT" or "CROSS" or "ANGLE" or "CENTER" or "CE"
                or "SVA" or "COBB" or "CTR2" or "POLY" or "ANGLE_COMPARE" or "POLY_LINE" or "POLY_LINE_COMPARE";
            var polyline = annotatedPolyline;
            // A missing LineColor means white; the value is COLORREF, e.g. 0x0000FF is pure red.
            var color = (int?)element.Attribute("LineColor") ?? unchecked((int)0xFFFFFF);
            // -1 means no base or reference index.
            var baseNumber = (int?)element.Attribute("Base") ?? -1;
            var refNumber = (int?)element.Attribute("Ref") ?? -1;
            if (type == "COBB")
            {
                // Cobb Base and Ref are flags, so the index comes from BaseNum when Base is 1, and
                // from RefNum otherwise.
                baseNumber = baseNumber == 1 ? (int?)element.Attribute("BaseNum") ?? 0 : -1;
                refNumber = (int?)element.Attribute("RefNum") ?? 0;
            }
            // Text size is clamped to 7..200 (default 20) and width to 0.1..100. GaugeNumber is
            // the stored index plus one. A non-baseline comparison gets BaselineId Guid.Empty as a
            // marker to link later. For non-polyline objects with more than two points,
            // LabelOffset becomes the third point minus the second.
            var line = new LineAnnotation(points[0], annotatedPolyline ? points[^1] : points[1])
            {
                IsText = type is "TEXT" or "COMMENT",
                HasTextArrow = type == "COMMENT",
                Text = (string?)element.Attribute("Text") ?? "",
                TextSize = Math.Clamp(ReadDouble(element, "FontSize", 20), 7, 200),
                TextColor = Color.FromRgb(
                    (byte)((int?)element.Attribute("FontColor") ?? unchecked((int)0xFFFFFF)),
                    (byte)(((int?)element.Attribute("FontColor") ?? unchecked((int)0xFFFFFF)) >> 8),
                    (byte)(((int?)element.Attribute("FontColor") ?? unchecked((int)0xFFFFFF)) >> 16)),
                Marking = type switch { "LINE" => MarkingKind.Line, "LINE_ARROW" => MarkingKind.Arrow,
                    "CROSS" => MarkingKind.Cross, "RECT" when (int?)element.Attribute("DrawingStyle") == 0 => MarkingKind.Rectangle,
                    "ELLIPSE" when (int?)element.Attribute("DrawingStyle") == 0 => MarkingKind.Ellipse,
                    _ => MarkingKind.None },
                IsProfile = type == "PROFILE",
                IsCenter = type == "CENTER",
                IsCe = type == "CE",
                IsCeBaseline = type == "CE" && baseNumber == 1,
                IsSva = type == "SVA",
                IsCobb = type == "COBB",
                IsCtr = type == "CTR2",
                IsRoi = (int?)element.Attribute("DrawingStyle") == 2
                    && type is "ELLIPSE" or "RECT" or "POLY",
                IsRelativeAngle = type == "ANGLE_COMPARE",
                IsPolyline = polyline,
                IsAngle = type == "ANGLE",
                AreaShape = type switch { "ELLIPSE" => AreaShape.Ellipse, "RECT" => AreaShape.Rectangle,
                    "POLY" => AreaShape.Polygon, _ => AreaShape.None },
                IntermediatePoints = polyline ? points.Skip(1).Take(points.Length - 2).ToArray() : [],
                Color = Color.FromRgb((byte)(color & 255), (byte)((color >> 8) & 255), (byte)((color >> 16) & 255)),
                Thickness = Math.Clamp(ReadDouble(element, "LineWidth", 1), .1, 100),
                Style = (int?)element.Attribute("LineType") switch
                {
                    1 => AnnotationLineStyle.Dashed,
                    2 => AnnotationLineStyle.Dotted,
                    _ => AnnotationLineStyle.Solid,
                },
                LabelOffset = type is "ANGLE" or "SVA" ? sourceCompanionOffset
                    : polyline || points.Length <= 2
                    ? element.Attribute("LabelOffsetX") is null ? null
                    : new Vector(ReadDouble(element, "LabelOffsetX"), ReadDouble(element, "LabelOffsetY"))
                    : points[2] - points[1],
                GaugeNumber = type is "POLY_LINE_COMPARE" or "ANGLE_COMPARE" or "COBB"
                    ? (baseNumber >= 0 ? baseNumber : refNumber) + 1 : 0,
                BaselineId = type is "POLY_LINE_COMPARE" or "ANGLE_COMPARE" or "COBB"
                    && baseNumber < 0 ? Guid.Empty : null
            };
            result.Add(line);
            // A later baseline with the same key replaces the earlier one.
            if (line.IsBaseline) baselines[(line.IsRelativeAngle, line.IsCobb, line.GaugeNumber)] = line.Id;
        }
        // Lines with no matching baseline keep Guid.Empty.
        return result.Select(line => line.BaselineId is null ? line
            : baselines.TryGetValue((line.IsRelativeAngle, line.IsCobb, line.GaugeNumber), out var id)
            ? line with { BaselineId = id } : line).ToArray();
    }

    /// <summary>
    /// Writes to a uniquely named sibling temp file, then moves it over the target with overwrite,
    /// so a failed write leaves the existing file in place.
    /// </summary>
    public static void Save(string path, XDocument document)
    {
        path = Path.GetFullPath(path);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // UTF-8 is written without a byte-order mark, and the output is indented.
            using (var writer = XmlWriter.Create(temp, new XmlWriterSettings
                   { Encoding = new UTF8Encoding(false), Indent = true }))
                document.Save(writer);
            File.Move(temp, path, true);
        }
        finally
        {
            // The temp file still exists only if writing or moving failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    internal static double ReadDouble(XElement element, string name, double fallback = 0)
    {
        // A missing attribute gives the fallback, and an unparsable one throws from the cast.
        var value = (double?)element.Attribute(name) ?? fallback;
        // XmlConvert accepts INF and NaN, so these are rejected explicitly.
        if (!double.IsFinite(value)) throw new InvalidDataException("Non-finite annotation coordinate.");
        return value;
    }

    /// <summary>
    /// Frame is null when the Image has no frame attribute.
    /// </summary>
    public sealed record LoadedImage(string Uid, int? Frame, IReadOnlyList<LineAnnotation> Lines);
}
