using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace PrineNia.Imaging;
internal static partial class PixelProcessing
{
    /// <summary>
    /// The last step of every displayed image: the filter chain (oldest step first), inversion,
    /// gamma, then the colour table. The pixels (Gray8, or Bgra32/Bgr32 with four bytes per pixel)
    /// are changed in place; the returned bitmap is a frozen copy. A colour table turns the image
    /// into Bgr32, indexed by the grey level.
    /// </summary>
    internal static unsafe BitmapSource Finish(IntPtr pixels, int width, int height, double dpiX, double dpiY, PixelFormat format,
        ImageFilterStep? filter, bool inverted, double gamma, ColorLookupTable? lut)
    {
        int channels = format == PixelFormats.Gray8 ? 1 : 4;
        var bytes = new Span<byte>(pixels.ToPointer(), checked(width * height * channels));
        var steps = new Stack<ImageFilterKind>();
        for (var step = filter; step != null; step = step.Previous) steps.Push(step.Kind);
        foreach (var kind in steps) Filter(bytes, width, height, channels, kind);
        if (inverted || gamma != 1)
        {
            // Inversion first, then GammaCorrection's curve.
            var curve = gamma == 1 ? null : GammaCorrection.Table(gamma);
            var table = new byte[256];
            for (var i = 0; i < 256; i++)
            {
                var value = inverted ? 255 - i : i;
                table[i] = curve?[value] ?? (byte)value;
            }
            // The alpha byte of four-byte pixels is left as it is.
            for (var i = 0; i < bytes.Length; i++)
                if (channels == 1 || i % 4 != 3) bytes[i] = table[bytes[i]];
        }
        if (lut != null)
        {
            var colors = lut.Colors;
            var output = new byte[checked(width * height * 4)];
            for (var i = 0; i < width * height; i++)
            {
                int grey = channels == 1 ? bytes[i] : (bytes[i * 4] + bytes[i * 4 + 1] + bytes[i * 4 + 2]) / 3;
                // The table holds red, green, blue per index; Bgr32 stores blue first.
                output[i * 4] = colors[grey * 3 + 2];
                output[i * 4 + 1] = colors[grey * 3 + 1];
                output[i * 4 + 2] = colors[grey * 3];
                output[i * 4 + 3] = 255;
            }
            var colored = BitmapSource.Create(width, height, dpiX, dpiY, PixelFormats.Bgr32, null, output, width * 4);
            colored.Freeze();
            return colored;
        }
        var bitmap = BitmapSource.Create(width, height, dpiX, dpiY, format, null, pixels, bytes.Length, width * channels);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// 3x3 neighbourhood filters on every colour channel; pixels beyond the edge repeat the edge
    /// pixel.
    /// </summary>
    static void Filter(Span<byte> bytes, int width, int height, int channels, ImageFilterKind kind)
    {
        // Kernel rows top to bottom and the divisor: Blur averages the neighbourhood, the sharpen
        // kinds weigh the centre against its eight neighbours, EdgeEnhance adds half the edge.
        (int[] Kernel, int Divisor)? convolution = kind switch
        {
            ImageFilterKind.Blur => ([1, 1, 1, 1, 1, 1, 1, 1, 1], 9),
            ImageFilterKind.Sharpen => ([-1, -1, -1, -1, 16, -1, -1, -1, -1], 8),
            ImageFilterKind.SharpenMore => ([-1, -1, -1, -1, 9, -1, -1, -1, -1], 1),
            ImageFilterKind.EdgeEnhance => ([-1, -1, -1, -1, 10, -1, -1, -1, -1], 2),
            _ => null,
        };
        var source = bytes.ToArray();
        Span<int> window = stackalloc int[9];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                for (var c = 0; c < Math.Min(channels, 3); c++)
                {
                    for (var k = 0; k < 9; k++)
                    {
                        var sx = Math.Clamp(x + k % 3 - 1, 0, width - 1);
                        var sy = Math.Clamp(y + k / 3 - 1, 0, height - 1);
                        window[k] = source[(sy * width + sx) * channels + c];
                    }
                    int value;
                    if (convolution is { } filter)
                    {
                        var sum = 0;
                        for (var k = 0; k < 9; k++) sum += filter.Kernel[k] * window[k];
                        value = (int)Math.Round((double)sum / filter.Divisor);
                    }
                    else
                    {
                        // Median of the nine neighbourhood values.
                        window.Sort();
                        value = window[4];
                    }
                    bytes[(y * width + x) * channels + c] = (byte)Math.Clamp(value, 0, 255);
                }
    }
}
