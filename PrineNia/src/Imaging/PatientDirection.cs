/*
 * Gives the patient-direction letters for an image's right and bottom edges from its six
 * orientation values, after view rotation in degrees and flips.
 */
namespace PrineNia.Imaging;
internal static class PatientDirection
{
    internal static (string Right, string Bottom) Calculate(IReadOnlyList<double>? orientation, double rotation, double flipX, double flipY)
    {
        if (orientation is null || orientation.Count != 6 || orientation.Any(x => !double.IsFinite(x))) return ("", "");
        double angle = rotation * Math.PI / 180, cos = Math.Cos(angle), sin = Math.Sin(angle);
        return (Convert(cos * flipX, -sin * flipY), Convert(sin * flipX, cos * flipY));
        string Convert(double x, double y)
        {
            string value = "";
            for (int axis = 0; axis < 3; axis++)
            {
                double projection = orientation[axis] * x + orientation[axis + 3] * y;
                // Only axes with a projection beyond 0.7 contribute a letter, so an oblique edge
                // can get several letters or none.
                if (projection > .7) value += "LPH"[axis];
                else if (projection < -.7) value += "RAF"[axis];
            }
            return value;
        }
    }
}
