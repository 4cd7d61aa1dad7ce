/*
 * Computes the acute angle in degrees between two annotation lines, and where two lines given by
 * point and direction meet.
 */
using System;
using System.Windows;

namespace PrineNia.Imaging;

public static class CobbMeasurement
{
    public static double? Degrees(LineAnnotation baseline, LineAnnotation line)
    {
        var u = baseline.End - baseline.Start; var v = line.End - line.Start;
        if (u.LengthSquared < 1e-12 || v.LengthSquared < 1e-12) return null;
        u.Normalize(); v.Normalize();
        // The absolute dot product folds obtuse angles to acute, giving 0 to 90; clamping absorbs
        // rounding above 1.
        return Math.Acos(Math.Clamp(Math.Abs(Vector.Multiply(u, v)), 0, 1)) * 180 / Math.PI;
    }

    public static Point? Cross(Point a, Vector u, Point b, Vector v)
    {
        var denominator = Vector.CrossProduct(u, v);
        return Math.Abs(denominator) < 1e-10 ? null :
            a + u * (Vector.CrossProduct(b - a, v) / denominator);
    }
}
