/*
 * Extracts image-level extras from a KDicomDataset in one call to Read: a fallback pixel spacing,
 * up to sixteen overlay bit planes, a run of 16-bit curve values, the first icon's dimensions and
 * three optional pixel values. Read works through four numbered stages, each filling a local, then
 * builds the immutable record at the end. The local helpers This and ReadPixelValue read integers
 * from the same dataset and are shared across the stages. Overlays, curve values and pixel values
 * that are missing or too short are skipped, or left empty or null.
 */
using PrineNia.KDicom;

namespace PrineNia.Imaging;

/// <summary>
/// One overlay bit plane: its size, a zero-based origin, its type text, and its bits packed eight
/// per byte, exactly (rows*columns+7)/8 bytes long.
/// </summary>
public sealed record DicomOverlayPlane(
    int Rows,
    int Columns,
    int X,
    int Y,
    string Type,
    byte[] PackedBits
);

/// <summary>
/// Dimensions of the first icon item; missing values become 0, except samples per pixel, which
/// defaults to 1.
/// </summary>
public sealed record DicomIconParameters(
    int Rows,
    int Columns,
    int SamplesPerPixel,
    int BitsAllocated
);

public sealed record DicomImageParameters
{
    public int? SmallestPixelValue { get; init; }
    public int? LargestPixelValue { get; init; }
    public int? PixelPaddingValue { get; init; }
    public IReadOnlyList<double>? FallbackPixelSpacing { get; init; }
    /// <summary>
    /// Both collections default to empty so instances built without them need no null checks.
    /// </summary>
    public IReadOnlyList<DicomOverlayPlane> Overlays { get; init; } = Array.Empty<DicomOverlayPlane>();
    public ushort[] Curve { get; init; } = Array.Empty<ushort>();
    public int CurveStep { get; init; }
    public DicomIconParameters? Icon { get; init; }

    public static DicomImageParameters Read(KDicomDataset ds)
    {
        // 1. Fallback pixel spacing
        IReadOnlyList<double>? fallbackPixelSpacing = null;

        // Accepted only as exactly two finite positive values; otherwise the region search below
        // may supply one.
        if (ds.TryGetValues<double>(KDicomTag.ImagerPixelSpacing, out var imager) &&
            imager.Length == 2 &&
            imager.All(v => double.IsFinite(v) && v > 0.0))
        {
            fallbackPixelSpacing = Array.AsReadOnly(imager);
        }

        var sopClass = ds.GetSingleValueOrDefault(
            new KDicomTag(0x0008, 0x0016),
            string.Empty);

        // Tried only for the two listed SOP Class UIDs and only when no spacing was found above.
        if (fallbackPixelSpacing == null &&
            (sopClass == "1.2.840.10008.5.1.4.1.1.6.1" ||
             sopClass == "1.2.840.10008.5.1.4.1.1.3.1") &&
            ds.TryGetSequence(new KDicomTag(0x0018, 0x6011), out var regions))
        {
            // Every region is checked and a later match overwrites an earlier one, so the last
            // qualifying region wins.
            foreach (var region in regions.Items)
            {
                int R(ushort tag) => region.GetSingleValueOrDefault(new KDicomTag(0x0018, tag), 0);

                var x = region.GetSingleValueOrDefault(new KDicomTag(0x0018, 0x602C), 0.0);
                var y = region.GetSingleValueOrDefault(new KDicomTag(0x0018, 0x602E), 0.0);

                if (R(0x6012) == 1 &&
                    R(0x6024) == 3 &&
                    R(0x6026) == 3 &&
                    double.IsFinite(x) &&
                    double.IsFinite(y) &&
                    x != 0 &&
                    y != 0)
                {
                    // Y comes first, and both are made positive and scaled by 10: x = -0.02, y =
                    // 0.03 gives [0.3, 0.2].
                    fallbackPixelSpacing =
                        Array.AsReadOnly(new[] { Math.Abs(y) * 10.0, Math.Abs(x) * 10.0 });
                }
            }
        }

        // 2. Overlays
        var overlays = new List<DicomOverlayPlane>();

        // Scans the sixteen even groups from 6000 through 601E.
        for (ushort i = 0x6000; i <= 0x601E; i += 2)
        {
            var rows = This(i, 0x0010);
            var columns = This(i, 0x0011);

            var dataElement = ds.Find(new KDicomTag(i, 0x3000));

            // Bytes needed at one bit per pixel, rounded up; the long keeps the product from
            // overflowing int. 3 by 3 needs (9+7)/8 = 2 bytes; 512 by 512 needs 32768.
            var expectedLength =
                ((long)rows * columns + 7) / 8;

            // A plane is kept only if it fits within the values at (0028,0010) and (0028,0011),
            // its (i,0100) value is 1, and its data holds at least the packed length.
            if (rows > 0 &&
                columns > 0 &&
                rows <= This(0x0028, 0x0010) &&
                columns <= This(0x0028, 0x0011) &&
                This(i, 0x0100) == 1 &&
                dataElement != null &&
                expectedLength <= dataElement.GetLength())
            {
                ds.TryGetValues<int>(new KDicomTag(i, 0x0050), out var origin);

                // Stored origin values are one-based; subtracting 1 makes them zero-based, and
                // absent values give 0.
                var xOrigin = origin.Length > 1 ? origin[1] - 1 : 0;
                var yOrigin = origin.Length != 0 ? origin[0] - 1 : 0;

                // Only the first expectedLength bytes are copied, dropping any trailing bytes; the
                // checked cast throws rather than wrapping.
                overlays.Add(
                    new DicomOverlayPlane(
                        rows,
                        columns,
                        xOrigin,
                        yOrigin,
                        ds.GetSingleValueOrDefault(new KDicomTag(i, 0x0040), ""),
                        dataElement.GetValue()
                            .Slice(0, checked((int)expectedLength))
                            .ToArray()));
            }
        }

        // 3. Curve data
        var curveElement = ds.Find(new KDicomTag(0x5000, 0x3000));

        // The declared count has negatives clamped to 0, then is capped at the number of 16-bit
        // values the element holds: a declared 100 with 120 bytes gives 60.
        var curveCount =
            Math.Max(0, This(0x5000, 0x0010));

        curveCount =
            Math.Min(
                curveCount,
                curveElement == null
                    ? 0
                    : checked((int)(curveElement.GetLength() / 2u)));

        var curve = new ushort[curveCount];

        for (var i = 0; i < curveCount; i++)
        {
            // This is reached only when curveCount is positive, which requires curveElement to
            // exist.
            curve[i] = curveElement!.GetValueUS(i);
        }

        // 4. Icon
        DicomIconParameters? icon = null;

        if (ds.TryGetSequence(new KDicomTag(0x0088, 0x0200), out var icons))
        {
            // Only the first icon item is read; an empty sequence leaves icon null.
            var item = icons.Items.FirstOrDefault();

            if (item != null)
            {
                icon = new DicomIconParameters(
                    item.GetSingleValueOrDefault(KDicomTag.Rows, 0),
                    item.GetSingleValueOrDefault(KDicomTag.Columns, 0),
                    item.GetSingleValueOrDefault(KDicomTag.SamplesPerPixel, 1),
                    item.GetSingleValueOrDefault(KDicomTag.BitsAllocated, 0));
            }
        }

        // CurveStep divides the curve count by the (0028,0008) value, which defaults to 1 and is
        // floored at 1, using integer division: 60 values over 3 gives 20, over 7 gives 8.
        return new DicomImageParameters
        {
            SmallestPixelValue =
                ReadPixelValue(0x0106),

            LargestPixelValue =
                ReadPixelValue(0x0107),

            PixelPaddingValue =
                ReadPixelValue(0x0120),

            FallbackPixelSpacing = fallbackPixelSpacing,

            Overlays = overlays.AsReadOnly(),

            Curve = curve,

            CurveStep =
                curveCount /
                Math.Max(
                    1,
                    This(0x0028, 0x0008, 1)),

            Icon = icon
        };

        // Reads one integer by group and element, returning fallback when the element is absent.
        int This(ushort group, ushort element, int fallback = 0)
        {
            return
                ds.GetSingleValueOrDefault(
                    new KDicomTag(group, element),
                    fallback);
        }

        int? ReadPixelValue(ushort tag)
        {
            var element =
                ds.Find(
                    new KDicomTag(0x0028, tag));

            // Fewer than 2 bytes cannot hold a 16-bit value, so the result is null.
            if (element == null || element.GetLength() < 2)
            {
                return null;
            }

            // The (0028,0103) value decides the reading: 1 means signed 16-bit, anything else
            // unsigned; only the first value is returned.
            var signed =
                This(0x0028, 0x0103, 0) == 1;

            return
                signed
                    ? element.GetValueSS(0)
                    : element.GetValueUS(0);
        }
    }
}
