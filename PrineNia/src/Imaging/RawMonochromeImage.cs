/*
 * Decodes one frame of a 16-bit single-sample monochrome dataset into a native buffer and
 * right-aligns its stored bits. It also keeps the rescale slope and intercept and a starting
 * window. WithReader returns per-pixel values, and Render turns the frame into an 8-bit bitmap
 * through a 65536-entry lookup table. Reads, rendering and disposal share one lock, and each use
 * of the buffer ends with Unmap. After Dispose, reads and renders throw ObjectDisposedException.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Peldevio.Imaging;
using PrineNia.KDicom;
using PrineNia.Menus;
using static Peldevio.Imaging.IplNative;
namespace PrineNia.Imaging;

internal sealed class RawMonochromeImage : IDisposable
{
    KDicomRawBuffer? rawPixels;
    readonly object gate = new();
    /// <summary>
    /// rawProbe is true only for signed data with fewer than 16 stored bits; in that case Probe
    /// returns the stored integer without slope and intercept.
    /// </summary>
    readonly bool signed, reverse, rawProbe;
    readonly double slope, intercept;
    readonly VoiLookupTable? modalityLut;

    public void Dispose()
    {
        lock (gate) { rawPixels?.Dispose(); rawPixels = null; }
        GC.SuppressFinalize(this);
    }
    ~RawMonochromeImage()
    {
        Dispose();
    }

    public int Width { get; }
    public int Height { get; }
    public double Center { get; }
    public double WindowWidth { get; }

    /// <summary>
    /// Accepts only 16 allocated bits, one sample per pixel (assumed when the tag is absent), and
    /// MONOCHROME1 or MONOCHROME2; the two-byte sample layout used below depends on this.
    /// </summary>
    public static bool Supports(KDicomDataset ds)
    {
        return ds.GetSingleValueOrDefault(KDicomTag.BitsAllocated, (ushort)0) == 16 &&
            ds.GetSingleValueOrDefault(KDicomTag.SamplesPerPixel, (ushort)1) == 1 &&
            ds.GetSingleValueOrDefault(KDicomTag.PhotometricInterpretation, "") is "MONOCHROME1" or "MONOCHROME2";
    }

    public RawMonochromeImage(KDicomDataset ds, int frame, IReadOnlyList<WindowPreset> windows)
    {
        modalityLut = VoiLookupTable.ReadModality(ds);
        Width = ds.GetSingleValue<ushort>(KDicomTag.Columns);
        Height = ds.GetSingleValue<ushort>(KDicomTag.Rows);
        signed = ds.GetSingleValueOrDefault(KDicomTag.PixelRepresentation, (ushort)0) == 1;
        reverse = ds.GetSingleValueOrDefault(KDicomTag.PhotometricInterpretation, "") == "MONOCHROME1";
        rawProbe = signed && ds.GetSingleValueOrDefault(KDicomTag.BitsStored, (ushort)16) < 16;

        // Slope and intercept come from the frame's per-frame pixel value transformation, else the
        // shared group's, else the top-level dataset, defaulting to 1 and 0. A frame index past
        // the per-frame items falls through to the shared group.
        var function = ds.TryGetSequence(KDicomTag.PerFrameFunctionalGroupsSequence, out var perFrame) && frame < perFrame!.Items.Count ?
            PixelTransformation(perFrame.Items[frame]) : null;
        var shared = ds.TryGetSequence(KDicomTag.SharedFunctionalGroupsSequence, out var sharedSequence) ?
            PixelTransformation(sharedSequence!.Items.FirstOrDefault()) : null;
        function ??= shared ?? ds;
        slope = function.GetSingleValueOrDefault(KDicomTag.RescaleSlope, 1.0);
        intercept = function.GetSingleValueOrDefault(KDicomTag.RescaleIntercept, 0.0);
        try
        {
            // checked makes an oversized Width*Height throw OverflowException instead of
            // allocating a wrapped size.
            rawPixels = new KDicomRawBuffer(checked(Width * Height * 2));
            KDicomFrameDecoder.DecodeTo(ds, frame, rawPixels.Pointer, rawPixels.Length);
            // Runs before the window scan, so min and max are taken over aligned, sign-extended
            // samples.
            Normalize(ds.GetSingleValueOrDefault(KDicomTag.BitsStored, (ushort)16), ds.GetSingleValueOrDefault(KDicomTag.HighBit, (ushort)15));
            if (windows.Count > 0)
            {
                Center = windows[0].Center; WindowWidth = windows[0].Width;
            }
            else
            {
                // Without presets the window covers the rescaled range: values -1000 to 3000 give
                // center 1000 and width 4000, and a flat image gets width 1.
                var limits = WithReader(read =>
                {
                    double min = double.PositiveInfinity, max = double.NegativeInfinity;
                    for (var y = 0; y < Height; y++)
                        for (var x = 0; x < Width; x++)
                        { var v = read(x, y); min = Math.Min(min, v); max = Math.Max(max, v); }
                    return (min, max);
                });
                Center = (limits.min + limits.max) / 2; WindowWidth = Math.Max(1, limits.max - limits.min);
            }
        }
        catch { Dispose(); throw; }
        finally { rawPixels?.Unmap(); }
    }

    void Normalize(int bitsStored, int highBit)
    {
        // Sixteen stored bits need no shift, and HighBit is not checked in that case.
        if (bitsStored == 16) return;
        if (bitsStored is < 1 or > 16 || highBit < bitsStored - 1 || highBit > 15)
            throw new InvalidDataException("Invalid DICOM bit depth.");
        var values = MemoryMarshal.Cast<byte, ushort>(rawPixels!.Bytes).Slice(0, checked(Width * Height));
        // The left shift by 15-highBit drops bits above the high bit, and the right shift by
        // 16-bitsStored drops bits below the stored range. With 12 bits and high bit 11 both
        // shifts are 4: stored 0x0FFF becomes 0xFFF0, then 0xFFFF (-1) if signed, since the short
        // cast makes the shift arithmetic, or 0x0FFF if unsigned.
        var image = 15 - highBit; var stored = 16 - bitsStored;
        for (var i = 0; i < values.Length; i++)
        {
            var shifted = (ushort)(values[i] << image);
            values[i] = signed ? (ushort)((short)shifted >> stored) : (ushort)(shifted >> stored);
        }
        // Keeps the buffer object reachable until the span writes are done.
        GC.KeepAlive(rawPixels);
    }

    /// <summary>
    /// The lock is held for as long as action runs, so Dispose blocks until the reader is no longer
    /// in use.
    /// </summary>
    internal T WithReader<T>(Func<Func<int, int, double>, T> action, bool probe = false)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(rawPixels == null, this);
            try
            {
                return action((x, y) =>
                {
                    var i = ((long)y * Width + x) * 2L;
                    // Only the flat offset into the whole frame is range-checked, not x and y
                    // separately.
                    if (i < 0 || i >= (long)Width * Height * 2L) throw new ArgumentOutOfRangeException(nameof(x));
                    var raw = Marshal.ReadInt16(rawPixels!.Pointer, checked((int)i));
                    var sample = signed ? (int)raw : unchecked((ushort)raw);
                    // A stored 1024 with slope 1 and intercept -1024 reads as 0.
                    return probe && rawProbe ? sample : sample * slope + intercept;
                });
            }
            finally { rawPixels?.Unmap(); GC.KeepAlive(rawPixels); }
        }
    }
    public double Value(int x, int y) => WithReader(read => read(x, y));
    public double Probe(int x, int y) => WithReader(read => read(x, y), true);

    public BitmapSource Render(double center, double width, bool inverted, double gamma, int targetWidth,
        int targetHeight, ImageFilterStep? filter = null, ColorLookupTable? lut = null, VoiLookupTable? voi = null, KDicomCurve? curve = null)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(rawPixels == null, this);
            // A VOI table passed by the caller takes precedence over the modality LUT read at
            // construction.
            voi ??= modalityLut;
            width = Math.Max(1, width);
            using var table = new NativePixelBuffer(65536);
            var bytes = table.Bytes;
            curve ??= gamma == 1 ? null : new KDicomCurve(KDicomCurveKind.Gamma, gamma);
            // Entry i is the display byte for raw 16-bit word i; for signed data i is read as a
            // short, so entry 65535 stands for -1. A VOI table replaces the generator's value, and
            // MONOCHROME1 inverts either result.
            for (var i = 0; i < bytes.Length; i++)
            {
                var value = KDicomLutGenerator.Map(signed ? (short)i : i, center, width,
                    slope, intercept, signed, reverse, curve);
                if (voi != null) value = voi.Map(signed ? (short)i : i, center, width);
                if (reverse) value = (byte)(byte.MaxValue - value);
                bytes[i] = value;
            }
            var intermediate = IntPtr.Zero; var resized = IntPtr.Zero;
            try
            {
                intermediate = Marshal.AllocHGlobal(checked(Width * Height));
                // Writes a tightly packed Width-by-Height 8-bit frame; source rows are Width*2
                // bytes.
                ThrowIfError(Lut16To8(rawPixels!.Pointer, checked(Width * 2), intermediate, Width, new Size(Width, Height), table.Pointer, 16));
                var outputWidth = Math.Max(1, targetWidth); var outputHeight = Math.Max(1, targetHeight);
                var length = checked(outputWidth * outputHeight);
                var pixelData = intermediate;
                if (outputWidth != Width || outputHeight != Height)
                {
                    resized = Marshal.AllocHGlobal(length);
                    using var resampler = new IppResampler();
                    resampler.Render(intermediate, Width, Height, Width, resized, outputWidth, outputHeight,
                        outputWidth, 1, (double)outputWidth / Width, (double)outputHeight / Height, 0, 0);
                    pixelData = resized;
                }
                // DPI scales with the output so the bitmap keeps the frame's size in
                // device-independent units: 512 columns rendered at 1024 give 192 DPI, still 512
                // units wide.
                return PixelProcessing.Finish(pixelData, outputWidth, outputHeight, 96.0 * outputWidth / Width,
                    96.0 * outputHeight / Height, PixelFormats.Gray8, filter, inverted, 1, lut);
            }
            finally
            {
                if (resized != IntPtr.Zero) Marshal.FreeHGlobal(resized);
                if (intermediate != IntPtr.Zero) Marshal.FreeHGlobal(intermediate);
                rawPixels?.Unmap();
                GC.KeepAlive(rawPixels);
            }
        }
    }

    /// <summary>
    /// Returns the first item of the group's pixel value transformation sequence, or null when the
    /// group is null or has no such sequence.
    /// </summary>
    internal static KDicomDataset? PixelTransformation(KDicomDataset? group) =>
        group?.TryGetSequence(KDicomTag.PixelValueTransformationSequence, out var sequence) == true ? sequence!.Items.FirstOrDefault() : null;
}
