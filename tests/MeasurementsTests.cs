using Xunit;
using Peldevio.Measurements;

namespace PrineNia.Tests;

public class MeasurementsTests
{
    static Measurement M(MeasurementKind kind, params (double X, double Y)[] p) =>
        new(kind, p.Select(q => new ImagePoint(q.X, q.Y)).ToArray());

    [Fact]
    public void AngleAreaAndLengthFollowPixelSpacing()
    {
        // Length and path length scale each axis by its own spacing.
        Assert.Equal(5.0, M(MeasurementKind.Length, (0, 0), (3, 2)).Value(1, 2)!.Value, 9);
        Assert.Equal(7.0, M(MeasurementKind.Distance, (0, 0), (3, 0), (3, 4)).Value(1, 1)!.Value, 9);

        // Angle: vertex first; anisotropic spacing changes it; a zero-length arm gives no angle.
        Assert.Equal(90.0, M(MeasurementKind.Angle, (0, 0), (1, 0), (0, 1)).Value(1, 1)!.Value, 9);
        Assert.Equal(45.0, M(MeasurementKind.Angle, (0, 0), (2, 0), (1, 1)).Value(1, 1)!.Value, 9);
        Assert.Equal(60.0, M(MeasurementKind.Angle, (0, 0), (1, 0), (1, 1)).Value(1, Math.Sqrt(3))!.Value, 9);
        Assert.Null(M(MeasurementKind.Angle, (0, 0), (0, 0), (1, 1)).Value(1, 1));

        // Area: box, inscribed ellipse, polygon in either order; lines have none.
        Assert.Equal(10.0, M(MeasurementKind.Rectangle, (10, 4), (0, 0)).Value(0.5, 0.5)!.Value, 9);
        Assert.Equal(10.0 * Math.PI / 4, M(MeasurementKind.Ellipse, (0, 0), (10, 4)).Value(0.5, 0.5)!.Value, 9);
        Assert.Equal(12.0, M(MeasurementKind.Polygon, (0, 0), (4, 0), (4, 3), (0, 3)).Value(1, 1)!.Value, 9);
        Assert.Equal(12.0, M(MeasurementKind.Polygon, (0, 3), (4, 3), (4, 0), (0, 0)).Value(1, 1)!.Value, 9);
        Assert.Equal(0.0, MeasurementMath.Area(MeasurementKind.Polygon, [new(0, 0), new(1, 1)], 1, 1));
        Assert.True(MeasurementMath.IsArea(MeasurementKind.Polygon));
        Assert.False(MeasurementMath.IsArea(MeasurementKind.Angle));
    }
}
