/*
 * Projects the outline of a source CT or MR frame onto a target frame and returns the line where
 * the source plane crosses it, in target pixel coordinates. The result is null for frames from
 * different studies, conflicting frames of reference, the same frame, out-of-range indices,
 * incomplete geometry, or row and column cosines that are not orthogonal within 0.002.
 */
using System.Windows;
using System.Windows.Media.Media3D;
namespace PrineNia.Imaging;

public sealed record ScoutSegment(Point Start, Point End, bool Selected = false);

public sealed record ScoutFrame(DicomMetadata Metadata, int Frame);

public static class ScoutLine
{
    public static ScoutSegment? Calculate(ScoutFrame source, ScoutFrame target, bool selected = false)
    {
        var a = source.Metadata; var b = target.Metadata;
        if (a.Modality is not "CT" and not "MR" || b.Modality is not "CT" and not "MR" ||
            a.StudyUid.Length == 0 || a.StudyUid != b.StudyUid ||
            (a.FrameOfReferenceUid.Length > 0 && b.FrameOfReferenceUid.Length > 0 && a.FrameOfReferenceUid != b.FrameOfReferenceUid) ||
            source == target || source.Frame < 0 || source.Frame >= a.FrameCount || target.Frame < 0 || target.Frame >= b.FrameCount)
            return null;

        var c = a.Frames[source.Frame]; var d = b.Frames[target.Frame];
        if (!Valid(a, c) || !Valid(b, d)) return null;
        Vector3D original = ToVector(c.Orientation), originalColumn = ToVector(c.Orientation, 3),
            scout = ToVector(d.Orientation), scoutColumn = ToVector(d.Orientation, 3);
        if (Math.Abs(Vector3D.DotProduct(original, originalColumn)) >= 0.002 ||
            Math.Abs(Vector3D.DotProduct(scout, scoutColumn)) >= 0.002)
            return null;
        var scoutNormal = Vector3D.CrossProduct(scout, scoutColumn);

        // Corners are taken relative to the target's position; PixelSpacing[1] scales along rows
        // and PixelSpacing[0] along columns.
        var difference = ToVector(c.Position) - ToVector(d.Position);
        var corners = new Vector3D[4];
        var pixels = new[] { (0, 0), (a.Columns, 0), (a.Columns, a.Rows), (0, a.Rows) };
        for (var i = 0; i < 4; i++)
        {
            var world = difference + original * (pixels[i].Item1 * c.PixelSpacing[1]) +
                originalColumn * (pixels[i].Item2 * c.PixelSpacing[0]);
            // X and Y are rounded target pixel positions; Z is the truncated signed distance from
            // the target plane along its normal.
            corners[i] = new Vector3D((int)(Vector3D.DotProduct(world, scout) / d.PixelSpacing[1] + 0.5),
                (int)(Vector3D.DotProduct(world, scoutColumn) / d.PixelSpacing[0] + 0.5),
                (int)Vector3D.DotProduct(world, scoutNormal));
        }
        var start = corners[0]; Vector3D end, end2, start2;
        // The pair of opposite source edges that projects shorter in the target is used, and the
        // line joins the points where each of the two edges crosses the plane.
        if (Length(corners[0], corners[1]) < Length(corners[1], corners[2])) { end = corners[1]; start2 = corners[2]; end2 = corners[3]; }
        else { end = corners[3]; start2 = corners[1]; end2 = corners[2]; }
        // An edge whose ends differ by less than 20 in Z lies nearly parallel to the target, so no
        // line is returned.
        if (Math.Abs(end.Z - start.Z) < 20 || Math.Abs(end2.Z - start2.Z) < 20) return null;
        return new(Interpolate(start, end), Interpolate(start2, end2), selected);
    }

    static double Length(Vector3D v, Vector3D w) => (new Point(v.X, v.Y) - new Point(w.X, w.Y)).Length;
    /// <summary>
    /// Moves |v.Z/(w.Z-v.Z)| of the way along the edge: with Z values -10 and 30 that is 0.25, so X
    /// going from 0 to 100 gives 25.
    /// </summary>
    static Point Interpolate(Vector3D v, Vector3D w) => new(v.X + (int)((w.X - v.X) * Math.Abs(v.Z / (w.Z - v.Z))),
        v.Y + (int)((w.Y - v.Y) * Math.Abs(v.Z / (w.Z - v.Z))));

    static bool Valid(DicomMetadata data, DicomFrameMetadata frame) => data.Rows > 0 && data.Columns > 0 &&
        frame.Position?.Count == 3 && frame.Orientation?.Count == 6 && frame.PixelSpacing?.Count == 2 &&
        frame.PixelSpacing.All(v => v >= .000001) && frame.Position.All(double.IsFinite) &&
        frame.Orientation.All(double.IsFinite);

    internal static Vector3D ToVector(IReadOnlyList<double> values, int start = 0) => new(values[start], values[start + 1], values[start + 2]);
}
