using System.Buffers;

namespace Peldevio.Imaging;

/// <summary>A finite-resolution grayscale pixel buffer with an explicit WPF ownership boundary.</summary>
public sealed class GrayPixelFrame : IDisposable
{
    byte[]? buffer;

    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// Checked so that oversized dimensions throw instead of wrapping.
    /// </summary>
    public int Length => checked(Width * Height);
    internal byte[] Buffer => buffer ?? throw new ObjectDisposedException(nameof(GrayPixelFrame));
    /// <summary>
    /// Pooled arrays can be longer than requested, so the span is cut to Width * Height.
    /// </summary>
    public Span<byte> Pixels => Buffer.AsSpan(0, Length);

    public GrayPixelFrame(int width, int height)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        Width = width;
        Height = height;
        // Contents are uninitialized; a rented array may hold old data.
        buffer = ArrayPool<byte>.Shared.Rent(Length);
    }

    /// <summary>Returns the memory to the pool. Use only where such a lifecycle is intended.</summary>
    public void Dispose()
    {
        // The exchange ensures the array is returned to the pool at most once, even with repeated
        // or concurrent Dispose calls.
        var returned = Interlocked.Exchange(ref buffer, null);
        if (returned is not null) ArrayPool<byte>.Shared.Return(returned);
    }
}
