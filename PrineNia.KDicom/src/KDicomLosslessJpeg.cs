/*
 * Decodes a Huffman lossless JPEG stream into a ushort array of width*height*components samples by
 * walking its markers in order. The SOF3 frame header sets the precision and component ids and
 * allocates the output; DHT segments fill the Huffman tables; DRI sets the restart interval. Each
 * SOS hands the position to Scan, which decodes the differences, adds the predictions and returns
 * the position of the next marker. Tables and the restart interval are shared state that must come
 * before the scan that uses them, and a scan before the frame header throws.
 */
using System.Buffers.Binary;

namespace PrineNia.KDicom;

/// <summary>
/// Huffman lossless JPEG (ITU T.81 annex H, SOF3), the processes 14 and 15 of DICOM. The served
/// managed decoders give wrong samples for some predictors, so this one follows the standard:
/// predictor 1 on the first line of the image and of each restart interval, 2^(P-Pt-1) for its
/// first sample, Rb at the start of every other line, and modulo 2^16 differences.
/// </summary>
internal static class KDicomLosslessJpeg
{
    /// <summary>
    /// Decodes the frame to interleaved samples, component after component for each pixel.
    /// </summary>
    internal static ushort[] Decode(byte[] data, int width, int height, int components)
    {
        // Slots are indexed by the table id in the low two bits; the class nibble is ignored, so a
        // later table with the same id replaces an earlier one.
        var tables = new (int[] MaxCode, int[] ValuePointer, int[] MinCode, byte[] Values)?[4];
        // Position starts at 2, just past the SOI marker checked on the next line.
        int precision = 0, restart = 0, position = 2;
        int[]? ids = null;
        ushort[]? output = null;
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) throw new InvalidDataException("Missing JPEG start of image.");
        while (position + 4 <= data.Length)
        {
            if (data[position] != 0xFF) { position++; continue; }
            int marker = data[position + 1];
            // Fill bytes, stuffed zeros and RSTn markers have no length field, so the walk moves
            // on one byte.
            if (marker is 0xFF or 0x00 or (>= 0xD0 and <= 0xD7)) { position++; continue; }
            if (marker == 0xD9) break;
            // The length counts its own two bytes but not the marker: a length of 8 gives a 6-byte
            // payload at position+4, and the next marker is at position+10.
            int length = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(position + 2));
            if (position + 2 + length > data.Length || length < 2) throw new InvalidDataException("Truncated JPEG segment.");
            var segment = data.AsSpan(position + 4, length - 2);
            position += 2 + length;
            switch (marker)
            {
                case 0xC3:
                    // Payload layout: precision, height, width, component count, then three bytes
                    // per component (id, sampling factors, quantisation table).
                    precision = segment[0];
                    if (BinaryPrimitives.ReadUInt16BigEndian(segment[1..]) != height || BinaryPrimitives.ReadUInt16BigEndian(segment[3..]) != width || segment[5] != components)
                        throw new InvalidDataException("JPEG frame does not match the image size.");
                    ids = new int[components];
                    for (var c = 0; c < components; c++)
                    {
                        ids[c] = segment[6 + c * 3];
                        // 0x11 means horizontal and vertical sampling factors of 1.
                        if (segment[7 + c * 3] != 0x11) throw new NotSupportedException("Subsampled lossless JPEG is not supported.");
                    }
                    // Checked, so a product that overflows throws instead of allocating a short
                    // array.
                    output = new ushort[checked(width * height * components)];
                    break;
                case 0xC4:
                    for (var i = 0; i + 17 <= segment.Length;)
                    {
                        // One DHT segment may hold several tables, each made of one class/id byte,
                        // sixteen length counts and then its values.
                        int table = segment[i] & 3, total = 0;
                        var counts = segment.Slice(i + 1, 16);
                        foreach (var number in counts) total += number;
                        var values = segment.Slice(i + 17, total).ToArray();
                        // Canonical codes: for each length, the smallest and largest code and the
                        // index of its first value.
                        int[] max = new int[17], min = new int[17], pointer = new int[17];
                        // Example with counts 0,2,1 for lengths 1 to 3: length 1 has max -1;
                        // length 2 spans codes 0 to 1 at pointer 0; length 3 starts at code 4 with
                        // pointer 2, so 00, 01 and 100 map to values 0, 1 and 2.
                        for (int bits = 1, code = 0, k = 0; bits <= 16; bits++, code <<= 1)
                        {
                            pointer[bits] = k; min[bits] = code; code += counts[bits - 1]; k += counts[bits - 1];
                            max[bits] = counts[bits - 1] == 0 ? -1 : code - 1;
                        }
                        tables[table] = (max, pointer, min, values);
                        i += 17 + total;
                    }
                    break;
                case 0xDD:
                    // The interval is counted in pixels here; zero turns restarts off.
                    restart = BinaryPrimitives.ReadUInt16BigEndian(segment);
                    break;
                case 0xDA:
                    if (output == null || ids == null) throw new InvalidDataException("JPEG scan before its frame header.");
                    int count = segment[0];
                    var scan = new (int Component, int Table)[count];
                    for (var s = 0; s < count; s++)
                    {
                        // The table id is the high nibble; the component index follows the frame
                        // header's order.
                        scan[s] = (Array.IndexOf(ids, segment[1 + s * 2]), segment[2 + s * 2] >> 4);
                        if (scan[s].Component < 0 || tables[scan[s].Table & 3] == null) throw new InvalidDataException("JPEG scan names an unknown component or table.");
                    }
                    // After the component list come Ss (the predictor), Se, and Ah/Al; the low
                    // nibble of Al is the point transform.
                    int predictor = segment[1 + count * 2], transform = segment[3 + count * 2] & 15;
                    position = Scan(data, position, output, width, height, components, precision, transform, predictor, restart, scan, tables!);
                    break;
                // Other SOF kinds throw; C4 (DHT), C8 and CC are not frame headers.
                case >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC:
                    throw new NotSupportedException("Only Huffman lossless JPEG frames are decoded here.");
            }
        }
        return output ?? throw new InvalidDataException("JPEG frame has no image.");
    }

    private static int Scan(byte[] data, int position, ushort[] output, int width, int height, int components, int precision, int transform,
        int predictor, int restart, (int Component, int Table)[] scan, (int[] MaxCode, int[] ValuePointer, int[] MinCode, byte[] Values)?[] tables)
    {
        uint bitBuffer = 0; int bitCount = 0;
        // For precision 12 and transform 0 the mask is 0xFFF.
        int mask = (1 << (precision - transform)) - 1, firstRow = 0, units = 0;
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // Each pixel is one unit; after every restart units the bit buffer is emptied and
                // the next RSTn marker is skipped.
                if (restart > 0 && units > 0 && units % restart == 0)
                {
                    // A restart marker begins a new interval whose first line is predicted like the
                    // image's first line.
                    bitBuffer = 0; bitCount = 0;
                    while (position + 1 < data.Length && !(data[position] == 0xFF && data[position + 1] is >= 0xD0 and <= 0xD7)) position++;
                    position += 2; firstRow = y;
                }
                units++;
                foreach (var (component, table) in scan)
                {
                    int size = Decode(tables[table & 3]!.Value);
                    // Size 16 carries no extra bits and stands for 32768.
                    int difference = size switch { 0 => 0, 16 => 32768, _ => Extend(Bits(size), size) };
                    // Reads already decoded samples, shifted back down by the point transform.
                    int Sample(int dx, int dy) => output[((y + dy) * width + x + dx) * components + component] >> transform;
                    int prediction;
                    // Precision 16 and transform 0 give 32768 for the first sample.
                    if (y == firstRow) prediction = x == 0 ? 1 << (precision - transform - 1) : Sample(-1, 0);
                    else if (x == 0) prediction = Sample(0, -1);
                    else
                    {
                        int a = Sample(-1, 0), b = Sample(0, -1), c = Sample(-1, -1);
                        prediction = predictor switch { 1 => a, 2 => b, 3 => c, 4 => a + b - c, 5 => a + ((b - c) >> 1), 6 => b + ((a - c) >> 1), 7 => (a + b) >> 1, _ => throw new InvalidDataException("Invalid lossless JPEG predictor.") };
                    }
                    // The result is shifted back up to the stored scale.
                    output[(y * width + x) * components + component] = (ushort)(((prediction + difference) & mask & 0xFFFF) << transform);
                }
            }
        // The scan's entropy-coded data ends at the next marker.
        while (position + 1 < data.Length && !(data[position] == 0xFF && data[position + 1] is not 0x00 and not (>= 0xD0 and <= 0xD7))) position++;
        return position;

        int Bits(int count)
        {
            while (bitCount < count)
            {
                int next = 0;
                // A stuffed FF00 is one FF byte; a marker ends the data and reads as zero bits.
                if (position < data.Length && !(data[position] == 0xFF && position + 1 < data.Length && data[position + 1] != 0))
                {
                    next = data[position++];
                    // Skips the zero that follows a stuffed FF.
                    if (next == 0xFF) position++;
                }
                bitBuffer = (bitBuffer << 8) | (uint)next; bitCount += 8;
            }
            bitCount -= count;
            // With bitCount 10 and count 3, bits 9 to 7 of the buffer are returned.
            return (int)((bitBuffer >> bitCount) & ((1u << count) - 1));
        }
        int Decode((int[] MaxCode, int[] ValuePointer, int[] MinCode, byte[] Values) table)
        {
            int code = 0;
            for (var length = 1; length <= 16; length++)
            {
                code = (code << 1) | Bits(1);
                // A code of this length is valid once it is at most MaxCode; its distance from
                // MinCode indexes the values from ValuePointer.
                if (code <= table.MaxCode[length]) return table.Values[table.ValuePointer[length] + code - table.MinCode[length]];
            }
            throw new InvalidDataException("Invalid JPEG Huffman code.");
        }
        // A value whose top bit is clear is negative: size 3 and value 2 give 2 - 8 + 1 = -5,
        // while value 5 stays 5.
        static int Extend(int value, int size) => value < 1 << (size - 1) ? value - (1 << size) + 1 : value;
    }
}
