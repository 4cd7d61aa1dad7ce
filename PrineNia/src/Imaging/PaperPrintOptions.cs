/*
 * Lays out printed pages as a grid of Columns by Rows cells inside margins; PageCount gives the
 * sheets needed and Cell gives one image's rectangle in device-independent units.
 */
using System.Windows;
using PrineNia.ApplicationServices;
namespace PrineNia.Imaging;
internal sealed record PaperPrintOptions(int Range, int Copies, int Columns, int Rows, double Left, double Top, double Right, double Bottom,
    double Gap, bool Info, bool Annotations, bool Ruler, double FontSize, double LineSize, int Zoom, double Ratio, int Align, string Header, string Footer)
{
    internal const double Millimeter = 96.0 / 25.4;
    /// <summary>
    /// Ceiling division: 7 images on a 2 by 2 grid need (7 + 3) / 4 = 2 pages.
    /// </summary>
    internal int PageCount(int images) { return (images + Columns * Rows - 1) / (Columns * Rows); }
    internal Rect Cell(Size paper, Rect printable, int index)
    {
        // Each margin is kept inside the printer's printable area.
        double left = Math.Max(Left * Millimeter, printable.Left), top = Math.Max(Top * Millimeter, printable.Top);
        double right = Math.Min(paper.Width - Right * Millimeter, printable.Right), bottom = Math.Min(paper.Height - Bottom * Millimeter, printable.Bottom);
        double gap = Gap * Millimeter;
        double width = (right - left - gap * (Columns - 1)) / Columns, height = (bottom - top - gap * (Rows - 1)) / Rows;
        if (width < 10 || height < 10) throw new InvalidOperationException(Localization.Text("Message.PrintLayoutTooLarge"));
        return new Rect(left + index % Columns * (width + gap), top + index / Columns * (height + gap), width, height);
    }
}
