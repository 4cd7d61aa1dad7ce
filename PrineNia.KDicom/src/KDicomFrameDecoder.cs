using System.Buffers.Binary;
using JpegLibrary;
using Sdcb.SimdCodecs.Jpeg2000;

namespace PrineNia.KDicom;

/// <summary>
/// Decodes one frame of a dataset's pixel data into caller-owned memory. The output is the native
/// little-endian layout: each sample takes BitsAllocated bits, samples are interleaved or planar as
/// PlanarConfiguration says, and 4:2:2 photometric data is packed as Y0 Y1 Cb Cr.
/// </summary>
public static class KDicomFrameDecoder
{
    /// <summary>
    /// JPEG lossless, process 14, selection value 1 (1.2.840.10008.1.2.4.70).
    /// </summary>
    public static bool UsesJpeg70(KDicomDataset ds) => ds.TransferSyntax == KD_TRANSFER_SYNTAX.JPEG_LOSSLESS_FIRST_14;

    /// <summary>
    /// Bytes of one decoded frame; 1-bit frames are rounded up to whole bytes.
    /// </summary>
    public static int FrameLength(KDicomDataset ds) =>
        checked((int)((FrameBits(ds) + 7) / 8));

    private static long FrameBits(KDicomDataset ds) =>
        (long)ds.GetSingleValue<ushort>(KDicomTag.Rows) * ds.GetSingleValue<ushort>(KDicomTag.Columns) *
        ds.GetSingleValueOrDefault(KDicomTag.SamplesPerPixel, (ushort)1) * ds.GetSingleValueOrDefault(KDicomTag.BitsAllocated, (ushort)8);

    /// <summary>
    /// Writes frame <paramref name="frame" /> decoded into <paramref name="destination" />, which must
    /// hold at least <see cref="FrameLength" /> bytes. A transfer syntax that no decoder here handles
    /// throws <see cref="NotSupportedException" />; damaged data throws <see cref="InvalidDataException" />.
    /// </summary>
    public static unsafe void DecodeTo(KDicomDataset ds, int frame, IntPtr destination, int length)
    {
        int frameLength = FrameLength(ds);
        if (length < frameLength) throw new ArgumentOutOfRangeException(nameof(length));
        int frames = Math.Max(1, ds.GetSingleValueOrDefault(KDicomTag.NumberOfFrames, 1));
        if (frame < 0 || frame >= frames) throw new ArgumentOutOfRangeException(nameof(frame));
        var pixels = ds.Find(KDicomTag.PixelData) ?? ds.Find(KDicomTag.FloatPixelData) ?? ds.Find(KDicomTag.DoubleFloatPixelData)
            ?? throw new KDicomDataException("Missing pixel data.");
        var target = new Span<byte>((void*)destination, frameLength);
        if (pixels.Children.Count == 0 && pixels.GetLength() != uint.MaxValue)
        {
            Native(ds, pixels, frame, target);
            return;
        }
        var syntax = ds.TransferSyntax;
        switch (syntax)
        {
            case KD_TRANSFER_SYNTAX.RLE:
                Rle(ds, FrameData(ds, pixels, frame, frames), target);
                break;
            case >= KD_TRANSFER_SYNTAX.JPEG_BASELINE and <= KD_TRANSFER_SYNTAX.JPEG_LOSSLESS_15:
            case KD_TRANSFER_SYNTAX.JPEG_LOSSLESS_FIRST_14:
                Jpeg(ds, FrameData(ds, pixels, frame, frames), target);
                break;
            case KD_TRANSFER_SYNTAX.JPEG_2000_IMAGE_COMPRESSON_LOSSLESS_ONLY:
            case KD_TRANSFER_SYNTAX.JPEG_2000_IMAGE_COMPRESSON:
                Jpeg2000(ds, FrameData(ds, pixels, frame, frames), target);
                break;
            default:
                // The hierarchical JPEG processes and anything unnamed have no decoder here.
                throw new NotSupportedException($"Pixel data in transfer syntax {ds.Source.GetTransferSyntaxUID(syntax)} ({syntax}) cannot be decoded.");
        }
    }

    /// <summary>
    /// Native frames follow each other without padding; big-endian values are swapped to little
    /// endian in units of the element's VR. A 4:2:2 frame stores two bytes per pixel.
    /// </summary>
    private static void Native(KDicomDataset ds, KDicomElement pixels, int frame, Span<byte> target)
    {
        long bits = FrameBits(ds);
        if (ds.GetSingleValueOrDefault(KDicomTag.PhotometricInterpretation, "") is "YBR_FULL_422" or "YBR_PARTIAL_422") bits = bits / 3 * 2;
        long start = bits * frame;
        target = target[..(int)((bits + 7) / 8)];
        if (start % 8 == 0)
        {
            if (start / 8 + target.Length > pixels.GetLength()) throw new InvalidDataException("Pixel data is shorter than its frames.");
            ds.Source.ReadValueRange(pixels, start / 8, target);
        }
        else
        {
            // Only 1-bit frames can start inside a byte; their pixels are taken from the lowest bit up.
            int shift = (int)(start % 8);
            var source = new byte[Math.Min(target.Length + 1, pixels.GetLength() - start / 8)];
            if (source.Length < target.Length) throw new InvalidDataException("Pixel data is shorter than its frames.");
            ds.Source.ReadValueRange(pixels, start / 8, source);
            for (var i = 0; i < target.Length; i++)
                target[i] = (byte)((source[i] >> shift) | (i + 1 < source.Length ? source[i + 1] << (8 - shift) : 0));
        }
        if (!pixels.IsBigEndian) return;
        int unit = pixels.GetchVR() switch { "OW" => 2, "OF" or "OL" => 4, "OD" => 8, _ => 1 };
        for (var i = 0; i + unit <= target.Length && unit > 1; i += unit) target.Slice(i, unit).Reverse();
    }

    /// <summary>
    /// Collects the fragments of one encapsulated frame. The Basic Offset Table is used first, then
    /// the Extended Offset Table, then one fragment per frame, and last the start-of-image markers.
    /// </summary>
    private static byte[] FrameData(KDicomDataset ds, KDicomElement pixels, int frame, int frames)
    {
        var items = pixels.Children.Skip(1).ToArray();
        if (items.Length == 0) throw new InvalidDataException("Encapsulated pixel data has no fragments.");
        IEnumerable<KDicomElement> selected;
        var table = pixels.Children[0];
        var extended = ds.Find(KDicomTag.ExtendedOffsetTable);
        if (frames == 1) selected = items;
        else if (table.GetLength() >= 4L * frames || extended?.GetLength() >= 8L * frames)
        {
            long Offset(int i) => table.GetLength() >= 4L * frames ? table.GetValueUL(i) : BinaryPrimitives.ReadInt64LittleEndian(extended!.GetValue().Slice(i * 8, 8));
            long begin = Offset(frame), end = frame + 1 < frames ? Offset(frame + 1) : long.MaxValue, position = 0;
            var list = new List<KDicomElement>();
            // Offsets count from the first byte of the first fragment's item tag; each item has an
            // 8-byte header.
            foreach (var item in items)
            {
                if (position >= begin && position < end) list.Add(item);
                position += 8 + item.GetLength();
            }
            selected = list;
        }
        else if (items.Length == frames) selected = [items[frame]];
        else
        {
            var starts = items.Select((item, i) => (item, i)).Where(x => StartsFrame(x.item.GetValue())).Select(x => x.i).ToArray();
            if (frame >= starts.Length) throw new InvalidDataException("Frame not found in encapsulated pixel data.");
            selected = items[starts[frame]..(frame + 1 < starts.Length ? starts[frame + 1] : items.Length)];
        }
        var parts = selected.ToArray();
        if (parts.Length == 0) throw new InvalidDataException("Frame not found in encapsulated pixel data.");
        var data = new byte[parts.Sum(p => (long)p.GetLength())];
        var offset = 0;
        foreach (var part in parts) { part.GetValue().CopyTo(data.AsSpan(offset)); offset += part.GetValue().Length; }
        return data;
    }

    /// <summary>
    /// A JPEG start of image, a JPEG 2000 codestream or a JP2 signature box.
    /// </summary>
    private static bool StartsFrame(ReadOnlySpan<byte> value) =>
        value.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8]) || value.StartsWith((ReadOnlySpan<byte>)[0xFF, 0x4F, 0xFF, 0x51]) ||
        value.StartsWith((ReadOnlySpan<byte>)[0, 0, 0, 0x0C, 0x6A, 0x50]);

    private static (int Rows, int Columns, int Samples, int Bytes, bool Planar) Layout(KDicomDataset ds) =>
        (ds.GetSingleValue<ushort>(KDicomTag.Rows), ds.GetSingleValue<ushort>(KDicomTag.Columns),
         ds.GetSingleValueOrDefault(KDicomTag.SamplesPerPixel, (ushort)1), (ds.GetSingleValueOrDefault(KDicomTag.BitsAllocated, (ushort)8) + 7) / 8,
         ds.GetSingleValueOrDefault(KDicomTag.PlanarConfiguration, (ushort)0) == 1);

    /// <summary>
    /// RLE Lossless (PS3.5 annex G): a 64-byte header of segment count and offsets, then one PackBits
    /// segment for each byte of each sample, most significant byte first.
    /// </summary>
    private static void Rle(KDicomDataset ds, byte[] data, Span<byte> target)
    {
        var (rows, columns, samples, bytes, planar) = Layout(ds);
        int pixelCount = rows * columns;
        if (data.Length < 64) throw new InvalidDataException("Incomplete RLE header.");
        int count = BinaryPrimitives.ReadInt32LittleEndian(data);
        if (count != samples * bytes || count > 15) throw new InvalidDataException("RLE segment count does not match the pixel layout.");
        var segment = new byte[pixelCount];
        for (var k = 0; k < count; k++)
        {
            int begin = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4 + k * 4));
            int end = k + 1 < count ? BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(8 + k * 4)) : data.Length;
            if (begin < 64 || end > data.Length || begin > end) throw new InvalidDataException("Invalid RLE segment offset.");
            int written = 0;
            for (int i = begin; i < end && written < pixelCount;)
            {
                int n = (sbyte)data[i++];
                if (n >= 0)
                {
                    int copy = Math.Min(n + 1, Math.Min(end - i, pixelCount - written));
                    data.AsSpan(i, copy).CopyTo(segment.AsSpan(written)); i += n + 1; written += copy;
                }
                else if (n != -128 && i < end)
                {
                    int repeat = Math.Min(1 - n, pixelCount - written);
                    segment.AsSpan(written, repeat).Fill(data[i++]); written += repeat;
                }
            }
            if (written < pixelCount) throw new InvalidDataException("Incomplete RLE segment.");
            // Segment k holds byte (k % bytes) of sample (k / bytes), counted from the most
            // significant byte; the output is little endian.
            int sample = k / bytes, significance = bytes - 1 - k % bytes;
            for (var p = 0; p < pixelCount; p++)
                target[((planar ? sample * pixelCount + p : p * samples + sample) * bytes) + significance] = segment[p];
        }
    }

    /// <summary>
    /// The JPEG processes: JpegLibrary decodes baseline, extended, progressive and arithmetic frames,
    /// KDicomLosslessJpeg the Huffman lossless ones. Colour 4:2:2 photometrics are packed back to
    /// Y0 Y1 Cb Cr as the native layout has them.
    /// </summary>
    private static void Jpeg(KDicomDataset ds, byte[] data, Span<byte> target)
    {
        var (rows, columns, samples, bytes, planar) = Layout(ds);
        var decoder = new JpegDecoder();
        decoder.SetInput(data);
        try
        {
            decoder.Identify();
            if (decoder.Width != columns || decoder.Height != rows || decoder.NumberOfComponents != samples)
                throw new InvalidDataException("JPEG frame does not match the image size.");
            var lossless = decoder.StartOfFrame is JpegMarker.StartOfFrame3 or JpegMarker.StartOfFrame11;
            ushort[] output;
            // Huffman lossless frames have their own decoder: JpegLibrary's predictors 2, 3, 6 and 7
            // give wrong samples.
            if (decoder.StartOfFrame == JpegMarker.StartOfFrame3) output = KDicomLosslessJpeg.Decode(data, columns, rows, samples);
            else
            {
                output = new ushort[checked(rows * columns * samples)];
                decoder.SetOutputWriter(new BlockWriter(output, columns, rows, samples, decoder.Precision, lossless));
                decoder.Decode();
            }
            var photometric = ds.GetSingleValueOrDefault(KDicomTag.PhotometricInterpretation, "");
            if (samples == 3 && !lossless && photometric is "YBR_FULL_422" or "YBR_PARTIAL_422")
            {
                // Two pixels share four bytes: both lumas, then the chroma of the pair.
                for (int p = 0, q = 0, pixels = output.Length / 3; p < pixels; p += 2, q += 4)
                {
                    int next = Math.Min(p + 1, pixels - 1) * 3;
                    target[q] = (byte)output[p * 3];
                    target[q + 1] = (byte)output[next];
                    target[q + 2] = (byte)((output[p * 3 + 1] + output[next + 1] + 1) / 2);
                    target[q + 3] = (byte)((output[p * 3 + 2] + output[next + 2] + 1) / 2);
                }
                return;
            }
            Store(output, samples, planar && !UsesJpeg70(ds), bytes, target);
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException or IndexOutOfRangeException)
        {
            throw new InvalidDataException("Invalid JPEG frame: " + error.Message, error);
        }
    }

    /// <summary>
    /// Writes interleaved decoded samples as little-endian values of the allocated size.
    /// </summary>
    private static void Store(ReadOnlySpan<ushort> samples, int count, bool planar, int bytes, Span<byte> target)
    {
        int pixels = samples.Length / count;
        for (var i = 0; i < samples.Length; i++)
        {
            int index = planar ? i % count * pixels + i / count : i;
            if (bytes == 1) target[index] = (byte)samples[i];
            else BinaryPrimitives.WriteUInt16LittleEndian(target.Slice(index * bytes, 2), samples[i]);
        }
    }

    /// <summary>
    /// Receives JpegLibrary's 8x8 blocks; lossy samples are clamped to the precision, lossless ones
    /// keep their bit pattern.
    /// </summary>
    private sealed class BlockWriter(ushort[] output, int width, int height, int components, int precision, bool lossless) : JpegBlockOutputWriter
    {
        public override void WriteBlock(ref short blockRef, int componentIndex, int x, int y)
        {
            int max = (1 << precision) - 1;
            int w = Math.Min(width - x, 8), h = Math.Min(height - y, 8);
            for (var row = 0; row < h; row++)
                for (var column = 0; column < w; column++)
                {
                    int value = System.Runtime.CompilerServices.Unsafe.Add(ref blockRef, row * 8 + column);
                    output[((y + row) * width + x + column) * components + componentIndex] =
                        (ushort)(lossless ? value & max : Math.Clamp(value, 0, max));
                }
        }
    }

    /// <summary>
    /// JPEG 2000 Part 1 through Sdcb.SimdCodecs.Jpeg2000, for J2K codestreams and JP2 files. The codec
    /// undoes the component transform, so YBR_RCT and YBR_ICT frames come out as RGB: those
    /// photometrics name the compressed components only (PS3.3 C.7.6.3.1.2).
    /// </summary>
    private static void Jpeg2000(KDicomDataset ds, byte[] data, Span<byte> target)
    {
        var (rows, columns, samples, bytes, planar) = Layout(ds);
        Jpeg2000Image image;
        try { image = Jpeg2000Decoder.Decode(data, CancellationToken.None); }
        catch (Exception error) when (error is ArgumentException or IndexOutOfRangeException)
        {
            throw new InvalidDataException("Invalid JPEG 2000 frame: " + error.Message, error);
        }
        if (image.Width != columns || image.Height != rows || image.Components != samples)
            throw new InvalidDataException("JPEG 2000 frame does not match the image size.");
        Store(image.Samples, samples, planar, bytes, target);
    }
}
