namespace PrineNia.KDicom;

/// <summary>
/// A loaded DICOM file: the group 0002 meta elements and the main dataset, over one KDicomDS that
/// stays open until Dispose so deferred pixel values can still be read.
/// </summary>
public sealed class KDicomFile : IDisposable
{
    private readonly KDicomDS source;
    private readonly Stream? stream;

    public KDicomDataset FileMetaInfo { get; }
    public KDicomDataset Dataset { get; }

    private KDicomFile(KDicomDS source, Stream? stream)
    {
        this.source = source; this.stream = stream;
        FileMetaInfo = new KDicomDataset(source, source.Elements.Where(e => e.GetTag().group == 0x0002).ToArray());
        Dataset = new KDicomDataset(source, source.Elements.Where(e => e.GetTag().group != 0x0002).ToArray());
    }

    /// <summary>
    /// Maps the file; pixel values are read from the map when first used.
    /// </summary>
    public static KDicomFile OpenMapped(string path)
    {
        KDicomDS ds = new();
        if (!ds.LoadDS(path, true)) { string error = ds.LastError; ds.Dispose(); throw new InvalidDataException(error); }
        return new KDicomFile(ds, null);
    }

    /// <summary>
    /// Reads from a seekable stream, which the file takes over and disposes with itself.
    /// </summary>
    public static KDicomFile OpenMemory(Stream input)
    {
        KDicomDS ds = new();
        try
        {
            if (!ds.LoadDS(input, KD_TRANSFER_SYNTAX.TS_AUTO, true)) throw new InvalidDataException(ds.LastError);
            return new KDicomFile(ds, input);
        }
        catch { ds.Dispose(); input.Dispose(); throw; }
    }

    public void Dispose()
    {
        source.Dispose();
        stream?.Dispose();
    }
}
