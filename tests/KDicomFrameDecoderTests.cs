/*
 * Builds a two-frame 12x10 image with dump2dcm, re-encodes it with dcmtk's converters, and checks
 * that KDicomFrameDecoder returns each frame's samples, within a tolerance for lossy JPEG.
 * Expected values come from Sample, not from stored copies. Decode sizes a raw buffer by
 * FrameLength before DecodeTo fills it. Other tests build encapsulated pixel data by hand and read
 * LUT tables through KDicomLUT.
 */
using PrineNia.KDicom;
using Xunit;

namespace PrineNia.Tests;

/// <summary>
/// Frames decoded through KDicomFrameDecoder as the viewer reads them (KDicomFile, a raw buffer of
/// FrameLength bytes, DecodeTo), against the pixels of the uncompressed source that dcmtk encoded.
/// </summary>
public class KDicomFrameDecoderTests : IDisposable
{
    const int Rows = 10, Columns = 12, Frames = 2;
    readonly string dir = Dcmtk.TempDir();
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>A 12x10 JPEG 2000 lossless codestream of frame 0 of the 16-bit source, made by opj_compress.</summary>
    const string Jpeg2000Frame0 = "/0//UQApAAAAAAAMAAAACgAAAAAAAAAAAAAADAAAAAoAAAAAAAAAAAABCwEB/1IADAAAAAEAAQQEAAH/XAAHQGBoaHD/ZAAlAAFDcmVhdGVkIGJ5IE9wZW5KUEVHIHZlcnNpb24gMi41LjD/kAAKAAAAAAB/AAH/k9/grBIegm0+6A5OJmIqdKnWfxWu1XXnapWhqFTWT6ar9pKSEZFmMOJbRNMomBHB+YnAPqE4AfOTLF+JgMEMHz1xzfMgbaQL6q8xCzCP3LPxtuJGww5sOAohlAPI0o8pWG4McaegZg/hGwApyuZXSF2//9k=";

    /// <summary>
    /// Column times 300, plus row times 37, plus 1000 per frame, plus column times row mod 17, all
    /// mod 4096 so the value fits 12 stored bits. For frame 0, i 13 (column 1, row 1): 300 + 37 + 1
    /// = 338; frame 1 gives 1338.
    /// </summary>
    static int Sample(int frame, int i) => (i % Columns * 300 + i / Columns * 37 + frame * 1000 + i % Columns * (i / Columns) % 17) % 4096;

    /// <summary>
    /// Writes the source: two frames of 12 stored bits in 16 (or the same values shifted to 8 bits).
    /// </summary>
    string Source(int bits, string transferSyntax = "=LittleEndianExplicit", string pixels = "")
    {
        var raw = Path.Combine(dir, "pixels" + bits + ".raw");
        var values = Enumerable.Range(0, Frames).SelectMany(f => Enumerable.Range(0, Rows * Columns).Select(i => Sample(f, i)));
        // 16-bit samples take two bytes each; the 8-bit source keeps the top 8 of the 12 bits, so
        // 338 becomes 21.
        File.WriteAllBytes(raw, bits == 16 ? values.SelectMany(v => BitConverter.GetBytes((ushort)v)).ToArray() : values.Select(v => (byte)(v >> 4)).ToArray());
        // The transfer syntax sits in (0002,0010) of the dump. When pixels is given, it replaces
        // the element that loads the raw file. Stored and high bits are 12 and 11 for 16
        // allocated, and 8 and 7 for 8.
        return Dcmtk.Make(dir, "source" + bits, $"""
            (0002,0010) UI {transferSyntax}
            (0008,0016) UI =SecondaryCaptureImageStorage
            (0008,0018) UI [1.2.826.0.1.3680043.2.1125.7.{bits}]
            (0028,0002) US 1
            (0028,0004) CS [MONOCHROME2]
            (0028,0008) IS [{Frames}]
            (0028,0010) US {Rows}
            (0028,0011) US {Columns}
            (0028,0100) US {bits}
            (0028,0101) US {(bits == 16 ? 12 : 8)}
            (0028,0102) US {(bits == 16 ? 11 : 7)}
            (0028,0103) US 0
            {(pixels.Length > 0 ? pixels : $"(7fe0,0010) {(bits == 16 ? "OW" : "OB")} ={raw}")}
            """);
    }

    static byte[] Decode(KDicomDataset ds, int frame)
    {
        // The buffer holds exactly one frame, and its bytes are copied out before it is disposed.
        using var buffer = new KDicomRawBuffer(KDicomFrameDecoder.FrameLength(ds));
        KDicomFrameDecoder.DecodeTo(ds, frame, buffer.Pointer, buffer.Length);
        return buffer.Bytes.ToArray();
    }

    /// <summary>
    /// Tolerance is 0 for the uncompressed and lossless encodings, 24 for lossy 12-bit extended
    /// JPEG and 12 for 8-bit baseline, in stored units.
    /// </summary>
    [Theory]
    [InlineData("dcmconv", "+te", 16, KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE, 0)]
    [InlineData("dcmconv", "+tb", 16, KD_TRANSFER_SYNTAX.EXPLICIT_BIG, 0)]
    [InlineData("dcmcrle", "-ot", 16, KD_TRANSFER_SYNTAX.RLE, 0)]
    [InlineData("dcmcjpeg", "+e1", 16, KD_TRANSFER_SYNTAX.JPEG_LOSSLESS_FIRST_14, 0)]
    [InlineData("dcmcjpeg", "+el", 16, KD_TRANSFER_SYNTAX.JPEG_LOSSLESS_14, 0)]
    [InlineData("dcmcjpeg", "+ee", 16, KD_TRANSFER_SYNTAX.JPEG_EXTENDED_2_4, 24)]
    [InlineData("dcmcjpeg", "+eb", 8, KD_TRANSFER_SYNTAX.JPEG_BASELINE, 12)]
    public void EachFrameDecodesToTheSourcePixels(string tool, string option, int bits, KD_TRANSFER_SYNTAX syntax, int tolerance)
    {
        var encoded = Path.Combine(dir, "encoded.dcm");
        var r = Dcmtk.Run(tool, option, Source(bits), encoded);
        Assert.True(r.Exit == 0, r.Output);
        using var file = KDicomFile.OpenMapped(encoded);
        Assert.Equal(syntax, file.Dataset.TransferSyntax);
        // One frame is 10 x 12 x 2 = 240 bytes at 16 bits, and 120 at 8.
        Assert.Equal(Rows * Columns * bits / 8, KDicomFrameDecoder.FrameLength(file.Dataset));
        // Of these cases, only the first-order lossless process 14 syntax reports UsesJpeg70.
        Assert.Equal(syntax == KD_TRANSFER_SYNTAX.JPEG_LOSSLESS_FIRST_14, KDicomFrameDecoder.UsesJpeg70(file.Dataset));
        for (var frame = 0; frame < Frames; frame++)
        {
            var pixels = Decode(file.Dataset, frame);
            for (var i = 0; i < Rows * Columns; i++)
            {
                int expected = bits == 16 ? Sample(frame, i) : Sample(frame, i) >> 4, actual = bits == 16 ? BitConverter.ToUInt16(pixels, i * 2) : pixels[i];
                Assert.True(Math.Abs(expected - actual) <= tolerance, $"frame {frame} pixel {i}: {actual}, expected {expected}");
            }
        }
        // Index 2 equals Frames, one past the last frame.
        Assert.Throws<ArgumentOutOfRangeException>(() => Decode(file.Dataset, Frames));
    }

    [Fact]
    public void Jpeg2000FrameDecodesExactly()
    {
        var codestream = Path.Combine(dir, "frame0.j2k");
        File.WriteAllBytes(codestream, Convert.FromBase64String(Jpeg2000Frame0));
        // The first item is an empty offset table, followed by the same frame-0 codestream once
        // for each frame.
        var path = Source(16, "=JPEG2000LosslessOnly", $"""
            (7fe0,0010) OB (PixelSequence #=3)
              (fffe,e000) pi (no value available)
              (fffe,e000) pi ={codestream}
              (fffe,e000) pi ={codestream}
            (fffe,e0dd) na (SequenceDelimitationItem)
            """);
        using var file = KDicomFile.OpenMapped(path);
        // Frame 1 must equal frame 0's samples, because its fragment holds the frame-0 codestream.
        var pixels = Decode(file.Dataset, 1);
        Assert.Equal(Enumerable.Range(0, Rows * Columns).Select(i => Sample(0, i)), Enumerable.Range(0, Rows * Columns).Select(i => (int)BitConverter.ToUInt16(pixels, i * 2)));
    }

    [Fact]
    public void HierarchicalJpegIsRefusedAsUnsupported()
    {
        var fragment = Path.Combine(dir, "fragment.bin");
        File.WriteAllBytes(fragment, [0xFF, 0xD8, 0xFF, 0xD9]);
        // The UID is given literally, and the refusal's message must name it.
        var path = Source(8, "[1.2.840.10008.1.2.4.59]", $"""
            (7fe0,0010) OB (PixelSequence #=2)
              (fffe,e000) pi (no value available)
              (fffe,e000) pi ={fragment}
            (fffe,e0dd) na (SequenceDelimitationItem)
            """);
        using var file = KDicomFile.OpenMapped(path);
        var error = Assert.Throws<NotSupportedException>(() => Decode(file.Dataset, 0));
        Assert.Contains("1.2.840.10008.1.2.4.59", error.Message);
    }

    /// <summary>
    /// PS3.3 C.11: a VOI LUT looks up the modality output (rescaled), a Modality LUT the stored value;
    /// inputs outside the table take its first or last entry; the LUT output is shown by the table's
    /// own window.
    /// </summary>
    [Fact]
    public void LutTablesMapAsTheStandardSays()
    {
        // Slope 2 and intercept -10 turn stored s into 2s - 10. Descriptor 2\5\16 gives two 16-bit
        // entries starting at stored 5; descriptor 4\10\8 gives four 8-bit entries starting at 10.
        var path = Source(8, pixels: """
            (0028,1052) DS [-10]
            (0028,1053) DS [2]
            (0028,3000) SQ (Sequence with explicit length #=1)
              (fffe,e000) na (Item with explicit length #=2)
                (0028,3002) US 2\5\16
                (0028,3006) US 1000\2000
              (fffe,e00d) na (ItemDelimitationItem for re-encoding)
            (fffe,e0dd) na (SequenceDelimitationItem for re-encoding)
            (0028,3010) SQ (Sequence with explicit length #=1)
              (fffe,e000) na (Item with explicit length #=3)
                (0028,3002) US 4\10\8
                (0028,3003) LO [SOFT]
                (0028,3006) US 0\100\200\255
              (fffe,e00d) na (ItemDelimitationItem for re-encoding)
            (fffe,e0dd) na (SequenceDelimitationItem for re-encoding)
            """);
        using var file = KDicomFile.OpenMapped(path);
        var voi = Assert.Single(KDicomLUT.ReadTables(file.Dataset, new KDicomTag(0x0028, 0x3010)));
        // The width of 256 and center of 128 cover the 8-bit table's output range, 0 to 255.
        Assert.Equal(("SOFT", 10, 128.0, 256.0), (voi.Explanation, voi.Start, voi.Center, voi.Width));
        // Stored 0 rescales to -10, below the first mapped value; 10 gives 10 (entry 0), 11 gives 12
        // (entry 2), 100 gives 190, past the end.
        Assert.Equal(new byte[] { 0, 0, 199, 255 }, new[] { 0, 10, 11, 100 }.Select(raw => voi.Map(raw, voi.Center, voi.Width)).ToArray());
        var modality = Assert.Single(KDicomLUT.ReadTables(file.Dataset, new KDicomTag(0x0028, 0x3000)));
        // Stored 6 is entry 1 (2000) without rescale; the window 1000..1999 shows it white.
        Assert.Equal(new byte[] { 0, 255 }, new[] { 5, 6 }.Select(raw => modality.Map(raw, 1500, 1000)).ToArray());
        // An absent sequence gives no tables rather than an error.
        Assert.Empty(KDicomLUT.ReadTables(file.Dataset, new KDicomTag(0x0028, 0x3110)));
    }
}
