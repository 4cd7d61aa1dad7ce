using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Peldevio.Imaging;

public sealed partial class IppImage
{
    /// <summary>
    /// Resamples the part of the pixels visible in the viewport at device resolution (times
    /// RasterScale) into the output bitmap and draws it. The last result is reused while size,
    /// format, visible part, zoom and RasterScale stay the same.
    /// </summary>
    unsafe void RenderImage(DrawingContext dc)
    {
        var size = RenderSize;
        if (size.Width <= 0 || size.Height <= 0) return;

        int width, height, stride, channels;
        System.Windows.Media.PixelFormat format;
        if (directFrame is { } frame)
        {
            (width, height, stride, channels, format) = (frame.Width, frame.Height, frame.Width, 1, PixelFormats.Gray8);
        }
        else if (Source is BitmapSource source)
        {
            (format, channels) = Layout(source);
            if (dirty || !ReferenceEquals(source, cachedSource)) CopySource(source);
            (width, height) = (source.PixelWidth, source.PixelHeight);
            stride = (width * channels + 3) & ~3;
        }
        else
        {
            // Sources without pixels (a DrawingImage) are drawn as Image draws them.
            if (Source is { } drawing) dc.DrawImage(drawing, new Rect(size));
            return;
        }

        // Device pixels per local unit: the transform to the root visual, and to the device when
        // the control is shown (a print view that is never shown renders at RasterScale alone).
        Visual root = this;
        while (VisualTreeHelper.GetParent(root) is Visual parent) root = parent;
        var matrix = ReferenceEquals(root, this) ? Matrix.Identity
            : (TransformToAncestor(root) as Transform)?.Value ?? Matrix.Identity;
        if (PresentationSource.FromVisual(this)?.CompositionTarget is { } target)
            matrix *= target.TransformToDevice;
        var zoom = Math.Sqrt(Math.Abs(matrix.Determinant));
        if (!double.IsFinite(zoom) || zoom <= 0) return;

        // The visible part in local coordinates: the image bounds cut to the viewport.
        var visible = new Rect(size);
        if (viewport is not null)
        {
            GeneralTransform toLocal;
            try { toLocal = viewport.TransformToVisual(this); }
            catch (InvalidOperationException)
            {
                // Not yet in one tree with the viewport (or not invertible): try again next frame.
                QueueRetry();
                return;
            }
            visible.Intersect(toLocal.TransformBounds(new Rect(viewport.RenderSize)));
            if (visible.IsEmpty || visible.Width <= 0 || visible.Height <= 0) return;
        }

        var scale = zoom * RasterScale;
        var outputWidth = Math.Max(1, (int)Math.Ceiling(visible.Width * scale));
        var outputHeight = Math.Max(1, (int)Math.Ceiling(visible.Height * scale));
        var key = (width, height, format, visible, zoom, RasterScale);
        if (rendered != key || output is null)
        {
            var bitmap = spare is { } s && s.PixelWidth == outputWidth && s.PixelHeight == outputHeight && s.Format == format
                ? s
                : new WriteableBitmap(outputWidth, outputHeight, 96, 96, format, null);
            bitmap.Lock();
            try
            {
                // Source pixel u lands on local u * size / width, and local x on (x - visible.X) * scale.
                fixed (byte* direct = directFrame?.Buffer)
                    resampler.Render(directFrame is null ? pixels : (IntPtr)direct, width, height, stride,
                        bitmap.BackBuffer, outputWidth, outputHeight, bitmap.BackBufferStride, channels,
                        size.Width / width * scale, size.Height / height * scale,
                        -visible.X * scale, -visible.Y * scale);
                bitmap.AddDirtyRect(new Int32Rect(0, 0, outputWidth, outputHeight));
            }
            finally { bitmap.Unlock(); }
            // The bitmap last drawn is kept as the spare, so the next frame of the same size
            // reuses it instead of allocating.
            spare = output;
            output = bitmap;
            outputBounds = new Rect(visible.X, visible.Y, outputWidth / scale, outputHeight / scale);
            rendered = key;
            MeasuredResampleCount++;
        }

        dc.DrawImage(output, outputBounds);
    }

    /// <summary>Gray sources are resampled as Gray8 (one channel), all others as Bgr24.</summary>
    static (System.Windows.Media.PixelFormat Format, int Channels) Layout(BitmapSource source)
    {
        var f = source.Format;
        return f == PixelFormats.Gray8 || f == PixelFormats.Gray16 || f == PixelFormats.Gray4 ||
               f == PixelFormats.Gray2 || f == PixelFormats.Gray32Float || f == PixelFormats.BlackWhite
            ? (PixelFormats.Gray8, 1)
            : (PixelFormats.Bgr24, 3);
    }

    /// <summary>Copies Source into the native pixel buffer in the layout RenderImage resamples.</summary>
    void CopySource(BitmapSource source)
    {
        var (wanted, channels) = Layout(source);
        BitmapSource converted = source.Format == wanted ? source : new FormatConvertedBitmap(source, wanted, null, 0);
        var stride = (converted.PixelWidth * channels + 3) & ~3;
        var required = checked(stride * converted.PixelHeight);
        if (capacity < required)
        {
            // Allocates before freeing, so pixels stays valid if the allocation throws.
            var bigger = Marshal.AllocHGlobal(required);
            if (pixels != IntPtr.Zero) Marshal.FreeHGlobal(pixels);
            pixels = bigger;
            capacity = required;
        }
        converted.CopyPixels(Int32Rect.Empty, pixels, capacity, stride);
        cachedSource = source;
        rendered = null;
        dirty = false;
    }
}
