/*
 * Window/level display of float slices. WindowLevelFrame turns the samples into 16-bit codes once,
 * measured from a floored minimum and compressed only when the range exceeds 65535. Each Render
 * then builds a 65536-entry byte table for the requested center and width and maps every code
 * through it natively, so a new window needs no pass over the float data. WindowLevelValue turns
 * drag deltas into a new center and width.
 */
using System.Buffers;

namespace Peldevio.Imaging;

public readonly record struct WindowLevelValue(double Center, double Width)
{
    public static WindowLevelValue FromDrag(double center, double width, double dx, double dy)
    {
        // The step grows with width: width 1024 gives 4 per unit, so dx 10 widens it to 1064 and
        // dy −5 moves the center by −20.
        var amount = Math.Max(1.0, width / 256);
        return new(center + dy * amount, Math.Max(1.0, width + dx * amount));
    }
}

/// <summary>A reusable IPP 32f to 16u frame for interactive presentation.</summary>
public sealed class WindowLevelFrame
{
    readonly ushort[] pixels;
    readonly double offset;
    readonly float scale;
    readonly bool inverted;
    public double Center { get; }
    public double Width { get; }
    public int Length => pixels.Length;

    /// <summary>The unclamped source-domain value of a stored sample.</summary>
    public double ValueAt(int index)
    {
        return pixels[index] / (double)scale + offset;
    }

    public unsafe WindowLevelFrame(float[] samples, double center, double width, bool inverted)
    {
        Center = center;
        // Center and Width record the values given at construction; Render uses its own arguments.
        Width = Math.Max(1, width);
        this.inverted = inverted;
        pixels = new ushort[samples.Length];
        if (samples.Length == 0)
        {
            scale = 1.0f;
            return;
        }

        var min = float.PositiveInfinity;
        var max = float.NegativeInfinity;
        foreach (var value in samples)
        {
            if (!float.IsFinite(value))
                throw new ArgumentException("Slice values must be finite.", nameof(samples));
            min = Math.Min(min, value);
            max = Math.Max(max, value);
        }

        // The representable input range can be wide and can straddle zero.
        // A universal-domain offset preserves exact differences when possible;
        // if that offset cannot represent the high end in 16 bits, compress it.
        offset = Math.Floor(min);
        // Example: min −1024.3 and max 3071.5 give offset −1025 and a range of 4096.5, so scale
        // stays 1; a range of 131070 gives scale 0.5. Max(1, …) keeps a constant slice from
        // dividing by zero.
        scale = (float)Math.Min(1.0, 65535.0 / Math.Max(1.0, max - offset));

        var adjusted = ArrayPool<float>.Shared.Rent(samples.Length);
        try
        {
            fixed (float* source = samples)
            fixed (float* scratch = adjusted)
            fixed (ushort* output = pixels)
            {
                var size = new IplNative.Size(samples.Length, 1);
                var stride = checked(samples.Length * sizeof(float));
                IplNative.ThrowIfError(IplNative.AddFloat((IntPtr)source, stride, (float)-offset, (IntPtr)scratch,
                    stride, size));
                if (scale != 1.0f)
                    IplNative.ThrowIfError(IplNative.MultiplyFloat(scale, (IntPtr)scratch, stride, size));
                IplNative.ThrowIfError(IplNative.FloatToUnsigned16((IntPtr)scratch, stride, (IntPtr)output,
                    checked(samples.Length * sizeof(ushort)), size, 1));
            }
        }
        finally
        {
            ArrayPool<float>.Shared.Return(adjusted);
        }
    }

    public unsafe void Render(Span<byte> destination, double center, double width)
    {
        if (destination.Length < pixels.Length) throw new ArgumentException("Output buffer is too small.");
        if (pixels.Length == 0) return;
        width = Math.Max(1.0, width);
        var table = ArrayPool<byte>.Shared.Rent(65536);
        try
        {
            // v recovers the source value as ValueAt does; with center 40 and width 80, v 39.5
            // maps to 0.5·255 = 127.5, which the cast truncates to 127.
            for (var i = 0; i < 65536; i++)
            {
                var v = i / (double)scale + offset;
                double x;
                if (width <= 1) x = v > center - .5 ? 255 : 0;
                else
                {
                    x = (v - (center - .5)) / (width - 1) + .5;
                    x = Math.Clamp(x * 255, 0, 255);
                }

                table[i] = (byte)(inverted ? 255 - x : x);
            }

            fixed (ushort* source = pixels)
            fixed (byte* output = &destination.GetPinnableReference())
            fixed (byte* lut = table)
                IplNative.ThrowIfError(IplNative.Lut16To8((IntPtr)source, checked(pixels.Length * 2),
                    (IntPtr)output, pixels.Length, new IplNative.Size(pixels.Length, 1), (IntPtr)lut, 16));
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(table);
        }
    }
}
