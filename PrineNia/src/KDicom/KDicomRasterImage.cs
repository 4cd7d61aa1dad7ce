/*
 * Decodes one frame of a DICOM dataset into an unmanaged buffer and renders it as a WPF bitmap.
 * The constructor reads and validates the pixel layout, resolves rescale and window values from
 * per-frame, shared or top-level attributes, decodes the frame, loads any palette and derives a
 * default window when none is given. Value, WithReader and Render each take the gate lock and call
 * pixels.Unmap when done. Monochrome frames go through KDicomLutGenerator.Map or a VOI LUT into
 * Gray8 at the requested size. Colour frames are first converted to 8-bit RGB at native size, then
 * RenderColor applies a 256-entry window LUT and resamples.
 */
using System.Buffers.Binary; using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Peldevio.Imaging;
using PrineNia.Imaging;
namespace PrineNia.KDicom;
/// <summary>
///     Represents a class that extracts raw pixel data from DICOM image and performs transformation on them.
/// </summary>
internal sealed class KDicomRasterImage : IDisposable
{
    /// <summary>
    /// Unmanaged buffer holding the decoded frame; it is filled once in the constructor and read
    /// only under the gate lock.
    /// </summary>
    private readonly KDicomRawBuffer pixels;
    /// <summary>
    /// Bits allocated, bits stored, high bit, samples per pixel and planar configuration, with
    /// defaults applied when tags are absent.
    /// </summary>
    private readonly int bits, stored, high, channels, planar;
    private readonly bool signed, reverse, isFloat, isDouble;
    private readonly string photo;
    private readonly double slope, intercept;
    /// <summary>
    /// Modality LUT used by rendering when the caller passes no VOI table.
    /// </summary>
    private readonly VoiLookupTable modalityLut;
    private readonly byte[][] palette;
    /// <summary>
    /// The first mapped value and entry bit depth come from the red descriptor only and are applied
    /// to all three channels.
    /// </summary>
    private readonly int paletteFirst, paletteBits;
    /// <summary>
    ///     Gets the width of the image.
    /// </summary>
    public int Width { get; }
    /// <summary>
    ///     Gets the height of the image.
    /// </summary>
    public int Height { get; }
    /// <summary>
    ///     Gets the default window center of the image.
    /// </summary>
    public double WindowCenter { get; }
    /// <summary>
    ///     Gets the default window width of the image.
    /// </summary>
    public double WindowWidth { get; }
    /// <summary>
    ///     Gets a value indicates whether the image is monochrome.
    /// </summary>
    public bool IsMonochrome => channels == 1 && palette == null;
    /// <summary>
    /// Serializes access to the pixel buffer, its mapping and its disposal.
    /// </summary>
    private readonly object gate = new();
    internal KDicomRasterImage(KDicomDataset ds, int frame)
    {
        modalityLut = VoiLookupTable.ReadModality(ds);
        Width = ds.GetSingleValue<ushort>(KDicomTag.Columns);
        Height = ds.GetSingleValue<ushort>(KDicomTag.Rows);
        bits = ds.GetSingleValueOrDefault(KDicomTag.BitsAllocated, (ushort)8);
        stored = ds.GetSingleValueOrDefault(KDicomTag.BitsStored, (ushort)bits);
        high = ds.GetSingleValueOrDefault(KDicomTag.HighBit, (ushort)(stored - 1));
        channels = ds.GetSingleValueOrDefault(KDicomTag.SamplesPerPixel, (ushort)1);
        signed = ds.GetSingleValueOrDefault(KDicomTag.PixelRepresentation, (ushort)0) == 1;
        isFloat = ds.Contains(KDicomTag.FloatPixelData);
        isDouble = ds.Contains(KDicomTag.DoubleFloatPixelData);
        photo = ds.GetSingleValueOrDefault(KDicomTag.PhotometricInterpretation, "MONOCHROME2");
        reverse = photo == "MONOCHROME1";
        planar = ds.GetSingleValueOrDefault(KDicomTag.PlanarConfiguration, (ushort)0);
        // When KDicomFrameDecoder.UsesJpeg70 reports true for a three-sample image, the frame is
        // treated as interleaved RGB whatever the photometric tag says.
        if (KDicomFrameDecoder.UsesJpeg70(ds) && channels == 3) { photo = "RGB"; planar = 0; }
        // The JPEG 2000 decoder undoes the component transform, so these frames arrive as RGB.
        if (photo is "YBR_RCT" or "YBR_ICT") photo = "RGB";
        // Bit widths other than 1, 8, 16, 32 or 64, or a high bit that cannot hold the stored
        // bits, are rejected here so Sample never meets an unhandled width.
        if (bits is not (1 or 8 or 16 or 32 or 64) || channels is not (1 or 3) || stored < 1 || stored > bits || high < stored - 1 || high >= bits)
            throw new InvalidDataException("Unsupported pixel layout.");
        // The per-frame item is used only when the frame index is within the sequence; otherwise
        // it is null and the lookups fall back.
        var perFrame = ds.TryGetSequence(KDicomTag.PerFrameFunctionalGroupsSequence, out var groups) && frame < groups.Items.Count ? groups.Items[frame] : null;
        // Precedence is per-frame group, then the first shared group item, then the dataset
        // itself; Shared tolerates a null dataset, so each missing level simply yields null.
        var pixelTransform = Shared(perFrame, KDicomTag.PixelValueTransformationSequence) ?? Shared(Shared(ds, KDicomTag.SharedFunctionalGroupsSequence), KDicomTag.PixelValueTransformationSequence) ?? ds;
        slope = pixelTransform.GetSingleValueOrDefault(KDicomTag.RescaleSlope, 1.0);
        intercept = pixelTransform.GetSingleValueOrDefault(KDicomTag.RescaleIntercept, 0.0);
        // The buffer is sized by FrameLength before decoding; a failure after this point must
        // dispose it, which the catch block does.
        pixels = new KDicomRawBuffer(KDicomFrameDecoder.FrameLength(ds));
        try
        {
            KDicomFrameDecoder.DecodeTo(ds, frame, pixels.Pointer, pixels.Length);
            if (photo.StartsWith("PALETTE", StringComparison.Ordinal))
            {
                (_, paletteFirst, paletteBits) = PaletteDescriptor(ds, KDicomTag.RedPaletteColorLookupTableDescriptor);
                palette = [ReadPalette(ds, KDicomTag.RedPaletteColorLookupTableDescriptor, KDicomTag.RedPaletteColorLookupTableData, KDicomTag.SegmentedRedPaletteColorLookupTableData), ReadPalette(ds, KDicomTag.GreenPaletteColorLookupTableDescriptor, KDicomTag.GreenPaletteColorLookupTableData, KDicomTag.SegmentedGreenPaletteColorLookupTableData), ReadPalette(ds, KDicomTag.BluePaletteColorLookupTableDescriptor, KDicomTag.BluePaletteColorLookupTableData, KDicomTag.SegmentedBluePaletteColorLookupTableData)];
            }
            // Window values follow the same precedence as the rescale values above.
            var frameVoi = Shared(perFrame, KDicomTag.FrameVOILUTSequence) ?? Shared(Shared(ds, KDicomTag.SharedFunctionalGroupsSequence), KDicomTag.FrameVOILUTSequence) ?? ds;
            WindowWidth = frameVoi.GetSingleValueOrDefault(KDicomTag.WindowWidth, 0.0);
            WindowCenter = frameVoi.GetSingleValueOrDefault(KDicomTag.WindowCenter, 0.0);
            // A missing or non-positive width means no usable stored window, so a default is
            // derived.
            if (WindowWidth <= 0)
            {
                if (!IsMonochrome)
                {
                    // Centre 128 and width 256 give min 0 and max 255 in the LUT generator, so
                    // 8-bit colour passes close to unchanged.
                    WindowWidth = 256;
                    WindowCenter = 128;
                }
                else
                {
                    var minimum = double.PositiveInfinity;
                    var maximum = double.NegativeInfinity;
                    if (IsMonochrome)
                    {
                        // Scans every rescaled sample for its range. Example: values from -1000 to
                        // 3000 give width 4000 and centre 1000.
                        for (var i = 0; i < Width * Height; i++)
                        {
                            var value = Sample(i) * slope + intercept;
                            if (double.IsFinite(value)) { minimum = Math.Min(minimum, value); maximum = Math.Max(maximum, value); }
                        }
                    }
                    // If no finite sample was seen, as with an all-NaN float frame, the range
                    // falls back to 0..255.
                    if (!double.IsFinite(minimum)) { minimum = 0; maximum = 255; }
                    WindowWidth = Math.Max(1, maximum - minimum); WindowCenter = (minimum + maximum) / 2;
                }
            }
        }
        catch
        {
            pixels.Dispose();
            throw;
        }
        finally
        {
            // Unmap runs on success and failure alike, so the buffer stays unmapped until the next
            // locked read.
            pixels.Unmap();
        }
    }
    /// <summary>
    /// Taking the lock keeps disposal from running while a render or read holds the buffer.
    /// </summary>
    public void Dispose() { lock (gate) pixels.Dispose(); }
    /// <summary>
    /// Returns the stored sample at a linear sample index; float and double data are read as is,
    /// without masking or rescale.
    /// </summary>
    private double Sample(int index)
    {
        var data = pixels.Bytes;
        if (isFloat) return BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(data.Slice(index * 4, 4)));
        if (isDouble) return BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(data.Slice(index * 8, 8)));
        // For 1-bit data, sample i is bit i % 8 of byte i / 8, least significant bit first.
        ulong raw = bits switch { 1 => (ulong)((data[index / 8] >> (index % 8)) & 1), 8 => data[index], 16 => BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(index * 2, 2)), 32 => BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(index * 4, 4)), _ => BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(index * 8, 8)) };
        // Drops the bits below the stored field and masks to its width. Example: high 11, stored
        // 12 gives shift 0 and mask 0xFFF.
        raw >>= (high + 1 - stored); if (stored < 64) raw &= (1UL << stored) - 1;
        // Signed values are sign-extended from the stored width: stored 12 and raw 0xFFF shift
        // left 52 then arithmetically right 52, giving -1.
        return signed ? (long)(raw << (64 - stored)) >> (64 - stored) : raw;
    }
    /// <summary>
    /// Returns the rescaled value at a pixel, or 0 for non-monochrome images.
    /// </summary>
    internal double Value(int x, int y, bool overlays = false) { lock (gate) try { return ReadValue(x, y, overlays); } finally { pixels.Unmap(); } }
    /// <summary>
    /// The reader handed to action is valid only during the call, since Unmap runs as soon as
    /// action returns; throwIfNative is forwarded as the probe flag of ReadValue.
    /// </summary>
    internal T WithReader<T>(Func<Func<int, int, double>, T> action, bool throwIfNative = false) { lock (gate) try { return action((x, y) => ReadValue(x, y, throwIfNative)); } finally { pixels.Unmap(); } }
    private double ReadValue(int x, int y, bool probe)
    {
        // The unsigned cast also rejects negative coordinates in the same comparison.
        if ((uint)x >= Width || (uint)y >= Height) throw new ArgumentOutOfRangeException();
        if (!IsMonochrome) return 0;
        // With probe set, signed 16-bit data with fewer than 16 stored bits returns the
        // sign-extended stored value without rescale.
        var sample = Sample(y * Width + x); return probe && bits == 16 && signed && stored < 16 ? sample : sample * slope + intercept;
    }
    public BitmapSource Render(double center, double width, int targetWidth, int targetHeight, VoiLookupTable voi = null, KDicomCurve curve = null)
    {
        lock (gate) try { return RenderCore(center, width, targetWidth, targetHeight, voi, curve); } finally { pixels.Unmap(); }
    }
    private BitmapSource RenderCore(double center, double width, int targetWidth, int targetHeight, VoiLookupTable voi, KDicomCurve curve)
    {
        // A caller-supplied VOI table takes precedence; otherwise the modality LUT, if any, is
        // used.
        voi ??= modalityLut;
        // Interleaved 8-bit RGB skips per-pixel conversion and feeds the decoded buffer straight
        // to RenderColor.
        if (!IsMonochrome && photo == "RGB" && bits == 8 && stored == 8 && high == 7 && planar == 0) return RenderColor((IntPtr)pixels.Pointer, center, width, targetWidth, targetHeight);
        var requestedWidth = targetWidth; var requestedHeight = targetHeight;
        // Colour is converted at native size; scaling to the requested size happens later in
        // RenderColor.
        if (!IsMonochrome) { targetWidth = Width; targetHeight = Height; }
        var width2 = Math.Max(1, targetWidth); var height2 = Math.Max(1, targetHeight); var bytes = IsMonochrome ? 1 : 3;
        using var image = new NativePixelBuffer(checked(width2 * height2 * bytes));
        var output = image.Bytes; width = Math.Max(1, width);
        for (var y = 0; y < height2; y++) for (var x = 0; x < width2; x++)
        {
            // Nearest-neighbour sampling, computed in long to avoid overflow. Example: Height 512
            // and height2 256 map output row 10 to source row 20.
            var source = Math.Min(Height - 1, (int)((long)y * Height / height2)) * Width + Math.Min(Width - 1, (int)((long)x * Width / width2));
            var d = (y * width2 + x) * bytes;
            if (IsMonochrome)
            {
                byte display = KDicomLutGenerator.Map(Sample(source), center, width, slope, intercept, signed, reverse, curve);
                // A VOI table replaces the Map result for this pixel.
                if (voi != null) display = voi.Map(Sample(source), center, width);
                // MONOCHROME1 is inverted after mapping, which is why Map mirrors spline curves
                // for it.
                output[d] = reverse ? (byte)(255 - display) : display;
                continue;
            }
            if (palette != null)
            {
                // Palette indices are offset by the first mapped value and clamped to each table,
                // so out-of-range samples take the end entries.
                var index = (int)Sample(source) - paletteFirst;
                for (var channel = 0; channel < 3; channel++) output[d + channel] = palette[channel][Math.Clamp(index, 0, palette[channel].Length - 1)];
                continue;
            }
            double a, b, c;
            switch (photo)
            {
                case "YBR_FULL_422": case "YBR_PARTIAL_422":
                    // In 4:2:2 data each pixel pair shares four bytes Y0 Y1 Cb Cr. Example: source
                    // 5 gives q = 8, luma at byte 9, Cb at 10, Cr at 11.
                    var q = source / 2 * 4;
                    a = pixels.Bytes[q + source % 2];
                    b = pixels.Bytes[q + 2];
                    c = pixels.Bytes[q + 3];
                    break;
                default:
                    a = Sample(planar == 1 ? source : source * 3);
                    b = Sample(planar == 1 ? Width * Height + source : source * 3 + 1);
                    c = Sample(planar == 1 ? 2 * Width * Height + source : source * 3 + 2);
                    break;
            }
            if (photo.StartsWith("YBR", StringComparison.Ordinal))
            {
                // Chroma is centred on zero and converted with the BT.601 coefficients;
                // partial-range data is first expanded by 255/219 for luma after removing the 16
                // offset and by 255/224 for chroma.
                b -= 128; c -= 128;
                if (photo.StartsWith("YBR_PARTIAL", StringComparison.Ordinal)) { a = 1.164383 * (a - 16); b *= 1.138393; c *= 1.138393; }
                output[d] = Clamp(a + 1.402 * c); output[d + 1] = Clamp(a - .344136 * b - .714136 * c); output[d + 2] = Clamp(a + 1.772 * b);
            }
            else
            {
                // Samples wider than 8 bits are scaled to 0..255: stored 12 gives a factor of
                // 255/4095. The shift is capped at 32 bits.
                var span = stored > 8 ? 255 / ((1L << Math.Min(stored, 32)) - 1d) : 1;
                output[d] = Clamp(a * span); output[d + 1] = Clamp(b * span); output[d + 2] = Clamp(c * span);
            }
        }
        // Output DPI is scaled by the resize ratio so the bitmap keeps the physical size of the
        // native image.
        return IsMonochrome ? image.ToBitmap(width2, height2, 96d * width2 / Width, 96d * height2 / Height, PixelFormats.Gray8) : RenderColor((IntPtr)image.Pointer, center, width, requestedWidth, requestedHeight);
    }
    private unsafe BitmapSource RenderColor(IntPtr rgb, double center, double width, int targetWidth, int targetHeight)
    {
        var width2 = Math.Max(1, targetWidth); var height2 = Math.Max(1, targetHeight);
        width = Math.Max(1, width);
        Span<byte> lut = stackalloc byte[256];
        // The window becomes a 256-entry table over 8-bit channel values; palette images whose
        // entries are not 16 bits use the Palette formula, all others Linear.
        for (var i = 0; i < lut.Length; i++) lut[i] = palette != null && paletteBits != 16 ? KDicomLutGenerator.Palette(i, center, width) : KDicomLutGenerator.Linear(i, center, width);
        using var fullBuffer = new NativePixelBuffer(checked(Width * Height * 3));
        var full = fullBuffer.Pointer;
        // Applies the table to every byte of the Width*3 by Height interleaved image in one native
        // call.
        fixed (byte* p = &lut.GetPinnableReference()) IplNative.ThrowIfError(IplNative.Lut8To8(rgb, Width * 3, full, Width * 3, new IplNative.Size(Width * 3, Height), (IntPtr)p, 8));
        // Returns the full-size result when no resize is requested, skipping the resampler.
        if (width2 == Width && height2 == Height) return fullBuffer.ToBitmap(width2, height2, 96, 96, PixelFormats.Rgb24);
        using var scaledBuffer = new NativePixelBuffer(checked(width2 * height2 * 3));
        using var resampler = new IppResampler();
        resampler.Render(full, Width, Height, Width * 3, scaledBuffer.Pointer, width2, height2, width2 * 3, 3, (double)width2 / Width, (double)height2 / Height, 0, 0);
        return scaledBuffer.ToBitmap(width2, height2, 96d * width2 / Width, 96d * height2 / Height, PixelFormats.Rgb24);
    }
    /// <summary>
    /// Rounds to the nearest integer before clamping.
    /// </summary>
    private static byte Clamp(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);
    private static (int Entries, int First, int Bits) PaletteDescriptor(KDicomDataset ds, KDicomTag tag)
    {
        // A descriptor holds three 16-bit values: entry count, first mapped value and bits per
        // entry.
        var descriptor = ds.Find(tag) ?? throw new InvalidDataException("Missing palette descriptor."); if (descriptor.GetLength() != 6) throw new InvalidDataException("Invalid palette descriptor.");
        // An entry count of 0 means 65536 entries; the first mapped value is read as signed when
        // the element's VR is SS.
        var entries = descriptor.GetValueUS(0); var entryCount = entries == 0 ? 65536 : entries; var first = descriptor.GetVR() == KD_VR_ENUM.SS ? (int)descriptor.GetValueSS(1) : descriptor.GetValueUS(1); var bits = descriptor.GetValueUS(2);
        return (entryCount, first, bits);
    }
    private static byte[] ReadPalette(KDicomDataset ds, KDicomTag descriptor, KDicomTag data, KDicomTag segmented)
    {
        var info = PaletteDescriptor(ds, descriptor); var element = ds.Find(data); var values = new List<ushort>(info.Entries);
        if (element != null)
        {
            // Data shorter than two bytes per entry but at least one per entry, with 8-bit
            // entries, is read one value per element of GetValue().
            if (info.Bits == 8 && element.GetLength() >= info.Entries && element.GetLength() < info.Entries * 2) foreach (var item in element.GetValue()[..info.Entries]) values.Add(item);
            else
            {
                if (element.GetLength() < info.Entries * 2) throw new InvalidDataException("Truncated palette.");
                for (var i = 0; i < info.Entries; i++) values.Add(element.GetValueUS(i));
            }
        }
        else
        {
            element = ds.Find(segmented) ?? throw new InvalidDataException("Missing palette data.");
            // Segmented data is a series of opcode and length word pairs, decoded recursively into
            // values until the entry count is reached.
            Read(0, int.MaxValue, 0);
            if (values.Count != info.Entries) throw new InvalidDataException("Incomplete palette.");
            void Read(int start, int limit, int depth)
            {
                // Caps nesting of indirect segments, so self-referencing offsets cannot recurse
                // without end.
                if (depth > 16) throw new InvalidDataException("Palette recursion limit.");
                for (int i = start, segment = 0; segment < limit && i < element.GetLength() / 2 && values.Count < info.Entries; segment++)
                {
                    var opcode = element.GetValueUS(i++); var length = element.GetValueUS(i++);
                    // Opcode 1 ramps from the last value to the end value over length entries.
                    // Example: last 0, end 100, length 4 adds 25, 50, 75, 100.
                    if (opcode == 0) for (var j = 0; j < length; j++) values.Add(element.GetValueUS(i++));
                    else if (opcode == 1) { if (!values.Any()) throw new InvalidDataException("Invalid linear palette."); var last = values[^1]; var end = element.GetValueUS(i++); for (var j = 1; j <= length; j++) values.Add((ushort)Math.Round((long)last + (double)(end - last) * j / length)); }
                    else if (opcode == 2) { var offset = element.GetValueUS(i++) | ((uint)element.GetValueUS(i++) << 16); if (offset % 2 != 0) throw new InvalidDataException("Invalid palette offset."); Read(checked((int)offset) / 2, length, depth + 1); }
                    else throw new InvalidDataException("Invalid palette opcode.");
                    // Output beyond the descriptor's count is rejected after each segment.
                    if (values.Count > info.Entries) throw new InvalidDataException("Palette exceeds descriptor.");
                }
            }
        }
        // Entries wider than 8 bits keep their high byte; others keep their low byte.
        return values.Select(v => info.Bits > 8 ? (byte)(v >> 8) : (byte)v).ToArray();
    }
    /// <summary>
    /// Returns the first item of the sequence with tag t, or null when d is null or lacks that
    /// sequence.
    /// </summary>
    internal static KDicomDataset Shared(KDicomDataset d, KDicomTag t) => d != null && d.TryGetSequence(t, out var s) ? s.Items.FirstOrDefault() : null;
}
