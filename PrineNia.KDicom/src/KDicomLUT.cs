namespace PrineNia.KDicom;

/// <summary>
/// Reads the lookup tables of a Modality LUT Sequence (0028,3000) or a VOI LUT Sequence (0028,3010).
/// </summary>
public static class KDicomLUT
{
    private static readonly KDicomTag Descriptor = new(0x0028, 0x3002), Explanation = new(0x0028, 0x3003), Data = new(0x0028, 0x3006);
    private static readonly KDicomTag ModalityLutSequence = new(0x0028, 0x3000);

    /// <summary>
    /// One table per sequence item that has a descriptor and data; a missing sequence gives none.
    /// </summary>
    public static IEnumerable<KDicomLutTable> ReadTables(KDicomDataset dataset, KDicomTag sequence)
    {
        if (!dataset.TryGetSequence(sequence, out var items)) return [];
        // A VOI LUT takes the modality output, so its input is the rescaled value; a Modality LUT
        // takes the stored value itself.
        var type = sequence == ModalityLutSequence ? KDicomLutType.Modality : KDicomLutType.Voi;
        double slope = type == KDicomLutType.Voi ? dataset.GetSingleValueOrDefault(KDicomTag.RescaleSlope, 1.0) : 1;
        double intercept = type == KDicomLutType.Voi ? dataset.GetSingleValueOrDefault(KDicomTag.RescaleIntercept, 0.0) : 0;
        bool signedInput = dataset.GetSingleValueOrDefault(KDicomTag.PixelRepresentation, (ushort)0) == 1;
        var tables = new List<KDicomLutTable>();
        foreach (var item in items.Items)
        {
            if (item.Find(Descriptor) is not { } descriptor || item.Find(Data) is not { } data || descriptor.GetLength() < 6) continue;
            // Descriptor: entry count (0 means 65536), first input value mapped, bits per entry. The
            // first value is signed when its VR is SS or the pixels are signed.
            int count = descriptor.GetValueUS(0) == 0 ? 65536 : descriptor.GetValueUS(0);
            int first = descriptor.GetVR() == KD_VR_ENUM.SS || signedInput ? descriptor.GetValueSS(1) : descriptor.GetValueUS(1);
            int bits = descriptor.GetValueUS(2);
            var entries = new ushort[count];
            // Entries are 16-bit words; some 8-bit tables pack one entry per byte.
            if (bits == 8 && data.GetLength() >= count && data.GetLength() < count * 2L)
                for (var i = 0; i < count; i++) entries[i] = data.GetValue()[i];
            else if (data.GetLength() >= count * 2L)
                for (var i = 0; i < count; i++) entries[i] = data.GetValueUS(i);
            else throw new KDicomDataException("LUT data is shorter than its descriptor.");
            var explanation = item.Contains(Explanation) ? item.GetString(Explanation).Trim() : "";
            tables.Add(new KDicomLutTable(explanation, first, bits, entries, type, slope, intercept));
        }
        return tables;
    }
}

/// <summary>
/// One lookup table. Center and Width span its output range, 0 to 2^bits - 1, so that a linear
/// window of them shows the whole output.
/// </summary>
public sealed class KDicomLutTable
{
    private readonly ushort[] entries;
    private readonly KDicomLutType type;
    private readonly double slope, intercept;

    internal KDicomLutTable(string explanation, int start, int bits, ushort[] entries, KDicomLutType type, double slope, double intercept)
    {
        Explanation = explanation; Start = start; this.entries = entries; this.type = type; this.slope = slope; this.intercept = intercept;
        double range = Math.Pow(2, Math.Clamp(bits, 1, 16));
        Center = range / 2; Width = range;
    }

    public string Explanation { get; }
    /// <summary>
    /// The first input value mapped.
    /// </summary>
    public int Start { get; }
    public double Center { get; }
    public double Width { get; }

    /// <summary>
    /// Looks up a stored pixel value (rescaled first for a VOI table). Inputs below the first mapped
    /// value take the first entry and inputs above the last take the last, as PS3.3 C.11 says. The
    /// entry is then windowed linearly by center and width to a display byte, the same rule as the
    /// viewer's linear window.
    /// </summary>
    public byte Map(double raw, double center, double width)
    {
        double input = type == KDicomLutType.Voi ? raw * slope + intercept : raw;
        long index = Math.Clamp((long)Math.Floor(input) - Start, 0, entries.Length - 1);
        double value = entries[index];
        width = Math.Max(1, width);
        double min = center - width / 2, max = center + width / 2 - 1;
        return value <= min ? (byte)0 : value >= max ? (byte)255 : (byte)Math.Clamp((value - min) / width * 255, 0, 255);
    }
}
