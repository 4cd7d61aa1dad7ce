/*
 * Copies a bitmap's pixels into a native buffer and hands them to Finish with the filter,
 * inversion, gamma and lookup table to build the result.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace PrineNia.Imaging;
internal static partial class PixelProcessing
{
    internal static BitmapSource Apply(BitmapSource source, ImageFilterStep? filter = null, bool inverted = false, double gamma = 1, ColorLookupTable? lut = null)
    {
        // With nothing to apply, the same source object is returned without copying.
        if (filter is null && !inverted && gamma == 1 && lut is null) return source;
        BitmapSource input = source.Format == PixelFormats.Gray8 || source.Format == PixelFormats.Bgra32 || source.Format == PixelFormats.Bgr32 ?
            source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int channels = input.Format == PixelFormats.Gray8 ? 1 : 4;
        using NativePixelBuffer buffer = new(checked(input.PixelWidth * input.PixelHeight * channels));
        input.CopyPixels(Int32Rect.Empty, buffer.Pointer, buffer.Length, input.PixelWidth * channels);
        return Finish(buffer.Pointer, input.PixelWidth, input.PixelHeight, input.DpiX, input.DpiY, input.Format, filter, inverted, gamma, lut);
    }
}
