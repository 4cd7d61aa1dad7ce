/*
 * Resamples a one- or three-channel byte image into a caller's destination using linear
 * interpolation with given scale factors and shifts. The destination is zeroed first, so areas the
 * scaled source doesn't reach stay 0, and the native resize is skipped when the scaled image falls
 * wholly outside the output. A native scratch buffer persists across calls and only grows; its
 * size is queried again only when the dimensions or the channel count change.
 */
using System.Runtime.InteropServices;

namespace Peldevio.Imaging;

/// <summary>Reusable native scaled subimages. Create on the thread used for calls; it is not thread-safe.</summary>
public sealed class IppResampler : IDisposable
{
    IntPtr scratch;
    int capacity;
    (int Width, int Height, int OutputWidth, int OutputHeight, int Channels) configuration;

    public void Render(
        IntPtr source,
        int width,
        int height,
        int sourceStride,
        IntPtr destination,
        int outputWidth,
        int outputHeight,
        int destinationStride,
        int channels,
        double scaleX,
        double scaleY,
        double shiftX,
        double shiftY)
    {
        if (width <= 0 || height <= 0 || outputWidth <= 0 || outputHeight <= 0 ||
            (channels != 1 && channels != 3) || !double.IsFinite(scaleX) || !double.IsFinite(scaleY) ||
            scaleX <= 0 || scaleY <= 0 || !double.IsFinite(shiftX) || !double.IsFinite(shiftY))
            throw new ArgumentOutOfRangeException(nameof(width));
        // Strides are in bytes, so a 640-pixel RGB row needs at least 1920.
        if (source == IntPtr.Zero || destination == IntPtr.Zero || sourceStride < checked(width * channels) ||
            destinationStride < checked(outputWidth * channels))
            throw new ArgumentException("Invalid pixel buffer.");

        var sourceRegion = new IplNative.Rect(0, 0, width, height);
        var destinationRegion = new IplNative.Rect(0, 0, outputWidth, outputHeight);
        var next = (width, height, outputWidth, outputHeight, channels);
        // Scale and shift don't affect the buffer size, so changing only them reuses the current
        // scratch.
        if (configuration != next)
        {
            IplNative.ThrowIfError(IplNative.GetResizeBufferSize(sourceRegion, destinationRegion, channels,
                IplNative.Linear, out var required));
            if (capacity < Math.Max(1, required))
            {
                // The new block is allocated before the old one is freed, so a failed allocation
                // leaves scratch and capacity still consistent with each other.
                var bigger = Marshal.AllocHGlobal(Math.Max(1, required));
                if (scratch != IntPtr.Zero) Marshal.FreeHGlobal(scratch);
                scratch = bigger;
                capacity = Math.Max(1, required);
            }
            configuration = next;
        }

        IplNative.ThrowIfError(IplNative.Set8(0, destination, destinationStride,
            new IplNative.Size(outputWidth * channels, outputHeight)));
        // Example: shiftX −500, width 200 and scaleX 2 give −500 + 400 = −100 ≤ 0, so nothing
        // would reach the output and it stays zeroed.
        if (shiftX >= outputWidth || shiftY >= outputHeight || shiftX + width * scaleX <= 0 ||
            shiftY + height * scaleY <= 0)
            return;
        var status = channels == 1
            ? IplNative.Resize8(source, new(width, height), sourceStride, sourceRegion, destination, destinationStride,
                destinationRegion, scaleX, scaleY, shiftX, shiftY, IplNative.Linear, scratch)
            : IplNative.ResizeRgb(source, new(width, height), sourceStride, sourceRegion, destination,
                destinationStride, destinationRegion, scaleX, scaleY, shiftX, shiftY, IplNative.Linear, scratch);
        if (status != -201) IplNative.ThrowIfError(status); // a degenerate off-image subimage produced no rows
    }

    public void Dispose()
    {
        if (scratch != IntPtr.Zero) Marshal.FreeHGlobal(scratch);
        scratch = IntPtr.Zero;
        capacity = 0;
        // Validated sizes are always positive and never equal the default tuple, so the next
        // Render queries and allocates again.
        configuration = default;
    }

    ~IppResampler() => Dispose();
}
