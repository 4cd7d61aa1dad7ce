/*
 * Holds a DICOM dataset as a tree of elements, reads it from a file, a memory-mapped file, a byte
 * span or a seekable stream, and writes it back with an optional file meta header. Each load path
 * calls Reset, sets the source fields, then calls DecodeCommon. DecodeCommon looks for the
 * preamble and "DICM" marker, reads the group 0002 elements, settles the transfer syntax and
 * passes the rest to the recursive ReadDataset/ReadElement pair. Deferred pixel values stay in the
 * source and are fetched later through ReadDeferred or ReadValueRange, so that source must stay
 * open while they are needed. Saving encodes elements in tag order through EncodeElementCore into
 * a temporary file that then replaces the target, and the expected exception kinds become a false
 * return with LastError set.
 */
using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace PrineNia.KDicom;

public sealed partial class KDicomDS : IDisposable, IKDicomValueContext
{
    /// <summary>
    /// fileLength is the byte count of the whole source. streamStart is the offset just past the
    /// group 0002 elements, so GetStreamSize counts only the main dataset bytes.
    /// </summary>
    private long fileLength, streamStart;
    private bool disposed;
    private FileStream? sourceFile;
    /// <summary>
    /// Set only by the file loads, and only when mapping was requested and the file is non-empty;
    /// deferred reads try it before sourceFile.
    /// </summary>
    private MemoryMappedFile? sourceMap;
    /// <summary>
    /// The caller's stream, kept only when LoadDS(Stream) defers pixel data. Reset just drops the
    /// reference without disposing it, so the caller still owns it and must keep it open until
    /// deferred values are read.
    /// </summary>
    private Stream? borrowedStream;
    /// <summary>
    /// When true, ReadElement records the offset and length of pixel data values instead of copying
    /// their bytes.
    /// </summary>
    private bool deferPixels;
    /// <summary>
    /// Reset to zero by every DecodeCommon call. It counts every element and item at any depth,
    /// including the meta group, against the one-million cap in ReadElement.
    /// </summary>
    private int elementsRead;
    /// <summary>
    /// Top-level elements in read or insertion order; EncodeMain sorts by tag only when writing.
    /// </summary>
    public List<KDicomElement> Elements { get; } = [];
    /// <summary>
    /// Pixel Data (7FE0,0010). Items directly under it are treated as raw fragments rather than
    /// nested datasets.
    /// </summary>
    private static readonly KD_TAG PixelTag = new(0x7FE0, 0x0010);
    public List<string> CharacterSets { get; } = [];
    public KD_TRANSFER_SYNTAX TransferSyntax { get; set; }
    /// <summary>
    /// The syntax found at load time. TransferSyntax may be changed afterwards, but
    /// ValidateOutputSyntax refuses to write encapsulated pixels in any syntax other than this one.
    /// </summary>
    public KD_TRANSFER_SYNTAX OriginalTransferSyntax { get; private set; }
    public System.Text.Encoding TextEncoding { get; private set; }
    /// <summary>
    /// Consulted only by LoadDS(string). When it is false and no mapping is used, pixel values are
    /// still deferred and read through the open file handle.
    /// </summary>
    public bool ReadPixelData { get; set; } = true;
    public string LastError { get; private set; } = "";
    public bool HasMetaHeader { get; private set; }
    public bool IsFileMapped => sourceMap != null;
    private string filePath = "", cachePath = "", logPath = "";
    /// <summary>
    /// 1 unless (0028,0008) parses to a positive integer in CheckMultiFrame.
    /// </summary>
    private int frameCount = 1;
    /// <summary>
    /// The Implicit VR Little Endian transfer syntax UID; the other uncompressed UIDs and the
    /// numbered JPEG family are built by appending to it.
    /// </summary>
    private const string UidRoot = "1.2.840.10008.1.2";

    public KDicomDS()
    {
        // Makes code pages such as 932 and 50220 available to Encoding.GetEncoding, which
        // DefaultTextEncoding needs on the next line.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        TextEncoding = DefaultTextEncoding;
    }

    /// <summary>
    /// Called first by the public members that touch elements or the source, so they throw after
    /// Dispose instead of working on cleared state.
    /// </summary>
    private void EnsureAlive() => ObjectDisposedException.ThrowIf(disposed, this);

    public KDicomQuery GetQuery() => KDicomQuery.Default;
    public void SetFilePath(string path) => filePath = path;
    public string GetFilePath() => filePath;
    public long GetFileLength() => fileLength;
    public long GetStreamStartPos() => streamStart;
    public long GetStreamSize() => fileLength - streamStart;
    public int GetFrameCount() => frameCount;
    /// <summary>
    /// Parses the first IS value of (0028,0008) with the invariant culture and stores the result.
    /// "3" gives 3, while a missing element, non-numeric text or "0" gives 1.
    /// </summary>
    public int CheckMultiFrame() => int.TryParse(GetElement(0x0028, 0x0008)?.GetValueIS(0), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n) && n > 0 ? frameCount = n : frameCount = 1;
    public static int Compare(KD_TAG a, KD_TAG b) => a.Key.CompareTo(b.Key);
    /// <summary>
    /// Only Implicit Little is read and written with implicit VR; every other syntax, compressed
    /// ones included, is treated as explicit.
    /// </summary>
    public KD_TRANSFER_VR CheckTransferVR() => TransferSyntax == KD_TRANSFER_SYNTAX.IMPLICIT_LITTLE ? KD_TRANSFER_VR.IMPLICIT : KD_TRANSFER_VR.EXPLICIT;
    public void SetCachePath(string path) => cachePath = path;
    public string GetCachePath() => cachePath;

    /// <summary>
    /// With reset and a non-empty path, creates the directory if needed and truncates
    /// log_dataset.txt inside it; otherwise only the path is stored.
    /// </summary>
    public void SetLogPath(string path, bool reset)
    {
        logPath = path;
        if (reset && path.Length > 0)
        {
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, "log_dataset.txt"), "");
        }
    }

    /// <summary>
    /// Returns false so catch blocks can end with a single `return Failed(error)`.
    /// </summary>
    private bool Failed(Exception error)
    {
        LastError = error.Message;
        return false;
    }

    /// <summary>
    /// Only these kinds are turned into a false return. EndOfStreamException counts because it
    /// derives from IOException, and ArgumentOutOfRangeException because it derives from
    /// ArgumentException. Others, such as InvalidOperationException and ObjectDisposedException,
    /// propagate to the caller.
    /// </summary>
    private static bool Expected(Exception error) =>
        error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException or OverflowException or NotSupportedException;

    public KDicomElement AddElement(ushort group, ushort element, KDicomElement? parent = null) => AddElement(new KD_TAG(group, element), parent);
    /// <summary>
    /// Appends to the end of the top-level list or of the parent's children without keeping tag
    /// order; InsertElement is the sorted variant. The parent must belong to this dataset.
    /// </summary>
    public KDicomElement AddElement(KD_TAG tag, KDicomElement? parent = null)
    {
        EnsureAlive();
        if (parent != null && !ReferenceEquals(parent.Context, this)) throw new ArgumentException("Parent belongs to another dataset.");
        KDicomElement element = new(tag.group, tag.element, GetQuery(), this);
        if (parent is null) Elements.Add(element); else parent.AddChild(element);
        return element;
    }

    public KDicomElement? GetElement(ushort group, ushort element, KDicomElement? parent = null) => GetElement(new KD_TAG(group, element), parent);
    /// <summary>
    /// Searches one level only: the given parent's direct children, or the top-level list when
    /// parent is null. When a tag repeats, the first one in list order wins.
    /// </summary>
    public KDicomElement? GetElement(KD_TAG tag, KDicomElement? parent = null)
    {
        EnsureAlive();
        return (parent?.Children ?? Elements).FirstOrDefault(x => x.GetTag() == tag);
    }

    public KDicomElement? InsertElement(ushort group, ushort element) => InsertElement(new KD_TAG(group, element));
    /// <summary>
    /// Returns null when the tag already exists at top level. Otherwise the element goes just
    /// before the first element with a larger key. With [(0008,0016), (0010,0010)], inserting
    /// (0008,0018) lands at index 1.
    /// </summary>
    public KDicomElement? InsertElement(KD_TAG tag)
    {
        if (GetElement(tag) != null) return null;
        KDicomElement element = AddElement(tag);
        // AddElement appended it, so it is taken out again to be placed by key. FindIndex returns
        // -1 when no key is larger, and the element is then appended.
        Elements.Remove(element);
        int index = Elements.FindIndex(item => Compare(item.GetTag(), tag) > 0);
        Elements.Insert(index < 0 ? Elements.Count : index, element);
        return element;
    }

    public bool DeleteElement(ushort group, ushort element, KDicomElement? parent = null)
    {
        KDicomElement? found = GetElement(group, element, parent);
        return found != null && DeleteElement(found, parent);
    }
    /// <summary>
    /// Looks for the value in the given parent's children, else in its own parent's children, else
    /// in the top-level list. The value is disposed only when it was removed, so a value not found
    /// in that list is left untouched and false is returned.
    /// </summary>
    public bool DeleteElement(KDicomElement value, KDicomElement? parent = null)
    {
        EnsureAlive();
        List<KDicomElement>? owner = (parent ?? value.GetParent())?.Children;
        owner ??= Elements;
        if (!owner.Remove(value)) return false;
        value.Dispose();
        return true;
    }

    /// <summary>
    /// Moves child under parent. Walking up from parent and finding child means the move would make
    /// the child its own ancestor, so it is rejected before anything changes.
    /// </summary>
    public void SetFamily(KDicomElement child, KDicomElement parent)
    {
        EnsureAlive();
        if (!ReferenceEquals(child.Context, this) || !ReferenceEquals(parent.Context, this))
            throw new ArgumentException("Different dataset owner.");
        for (KDicomElement? current = parent; current != null; current = current.GetParent())
            if (ReferenceEquals(current, child)) throw new InvalidOperationException("Cyclic DICOM sequence.");
        (child.GetParent()?.Children ?? Elements).Remove(child);
        child.SetParent(null);
        parent.AddChild(child);
    }

    /// <summary>
    /// Disposes every element and closes the map, then the file. The map was created with leaveOpen
    /// set, so the file needs its own Dispose. The borrowed stream is only dropped, and both
    /// syntaxes return to Implicit Little.
    /// </summary>
    public void Reset()
    {
        EnsureAlive();
        foreach (KDicomElement element in Elements) element.Dispose();
        Elements.Clear();
        sourceMap?.Dispose(); sourceMap = null;
        sourceFile?.Dispose(); sourceFile = null;
        borrowedStream = null;
        filePath = ""; fileLength = streamStart = 0; frameCount = 1; HasMetaHeader = false;
        CharacterSets.Clear();
        TransferSyntax = OriginalTransferSyntax = KD_TRANSFER_SYNTAX.IMPLICIT_LITTLE;
        TextEncoding = DefaultTextEncoding;
        LastError = "";
    }

    public void CloseDS() => Reset();
    /// <summary>
    /// Safe to call twice; afterwards EnsureAlive throws for this dataset.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        Reset();
        disposed = true;
    }

    /// <summary>
    /// Replaces this dataset with a deep copy of source. With values false, plain elements get
    /// their tag and VR but no length or bytes. With images false, pixel data becomes empty. On an
    /// expected failure this dataset is reset and false is returned.
    /// </summary>
    public bool CopyDS(KDicomDS source, bool values = true, bool images = true)
    {
        EnsureAlive(); source.EnsureAlive();
        if (ReferenceEquals(source, this)) throw new ArgumentException("Cannot copy dataset into itself.");
        Reset();
        try
        {
            TransferSyntax = source.TransferSyntax; OriginalTransferSyntax = source.OriginalTransferSyntax;
            TextEncoding = source.TextEncoding; CharacterSets.AddRange(source.CharacterSets);
            HasMetaHeader = source.HasMetaHeader;
            foreach (KDicomElement value in source.Elements)
                CopyElement(source, value, AddElement(value.GetTag()), values, images);
            CheckMultiFrame();
            return true;
        }
        catch (Exception error) when (Expected(error))
        {
            Reset();
            return Failed(error);
        }
    }

    /// <summary>
    /// Copies header fields, then either recurses into children or copies the value, and returns
    /// the target's length. A deferred source value is read from the source's backing store through
    /// GetValue. The value's byte order is kept by passing the matching explicit syntax.
    /// </summary>
    public uint CopyElement(KDicomDS source, KDicomElement from, KDicomElement to, bool values, bool images)
    {
        to.SetTag(from.GetTag()); to.SetchVR(from.GetchVR()); to.SetMask(from.GetMask());
        to.SetMinVM(from.GetMinVM()); to.SetMaxVM(from.GetMaxVM());
        // Applies to a Pixel Data element at any depth: when images are excluded it keeps only its
        // tag and VR with length 0.
        if (from.GetTag() == new KD_TAG(0x7FE0, 0x0010) && !images)
        {
            to.SetLength(0);
            return 0;
        }
        if (IsContainer(from))
        {
            to.SetLength(from.GetLength());
            foreach (KDicomElement child in from.Children)
                CopyElement(source, child, AddElement(child.GetTag(), to), values, images);
        }
        else if (values)
        {
            to.SetLength(from.GetLength());
            to.SetValue(from.GetValue(), from.IsBigEndian ? KD_TRANSFER_SYNTAX.EXPLICIT_BIG : KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE);
        }
        return to.GetLength();
    }

    /// <summary>
    /// An element counts as a container when it is SQ, has children, has undefined length, or is an
    /// item whose parent is not Pixel Data. Encapsulated pixel data is therefore a container, while
    /// its fragment items are plain byte values.
    /// </summary>
    private static bool IsContainer(KDicomElement element) =>
        element.GetVR() == KD_VR_ENUM.SQ || element.Children.Count > 0 || element.GetLength() == uint.MaxValue ||
        (element.GetTag() == new KD_TAG(0xFFFE, 0xE000) && element.GetParent()?.GetTag() != new KD_TAG(0x7FE0, 0x0010));

    /// <summary>
    /// Takes ownership of input: on failure Reset disposes it, and on success it backs deferred
    /// pixel reads. It is always mapped and always defers pixel data.
    /// </summary>
    internal bool LoadReceivedDataset(FileStream input, KD_TRANSFER_SYNTAX syntax)
    {
        Reset(); sourceFile = input;
        try
        {
            filePath = input.Name; fileLength = input.Length; input.Position = 0; deferPixels = true;
            // leaveOpen is true, so the map does not close the FileStream; Reset closes the two
            // separately.
            sourceMap = MemoryMappedFile.CreateFromFile(input, null, 0, MemoryMappedFileAccess.Read, HandleInheritability.None, true);
            DecodeCommon(input, syntax);
            return true;
        }
        catch (Exception error) when (Expected(error)) { Reset(); return Failed(error); }
    }

    /// <summary>
    /// Opens the file with shared read and delete access and maps it when asked and non-empty.
    /// bFileMap false with ReadPixelData true reads every value, then closes the file. bFileMap
    /// false with ReadPixelData false keeps the file open for positional reads.
    /// </summary>
    public bool LoadDS(string filename, bool bFileMap = true, bool bReadOnly = true, KD_TRANSFER_SYNTAX ts = KD_TRANSFER_SYNTAX.TS_AUTO)
    {
        Reset();
        try
        {
            sourceFile = new(filename, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            filePath = Path.GetFullPath(filename); fileLength = sourceFile.Length;
            if (bFileMap && fileLength > 0)
                sourceMap = MemoryMappedFile.CreateFromFile(sourceFile, null, 0, MemoryMappedFileAccess.Read,
                                                            HandleInheritability.None, true);
            deferPixels = bFileMap || !ReadPixelData;
            DecodeCommon(sourceFile, ts);
            // Without deferral every value is already in memory, so the handle is no longer
            // needed.
            if (!deferPixels) { sourceFile.Dispose(); sourceFile = null; }
            return true;
        }
        catch (Exception error) when (Expected(error)) { Reset(); return Failed(error); }
    }

    public bool LoadDSBuff(ReadOnlySpan<byte> bytes, KD_TRANSFER_SYNTAX ts = KD_TRANSFER_SYNTAX.TS_AUTO) => LoadDSBuff(bytes, bytes.Length, ts);
    /// <summary>
    /// Pins the span and wraps its first count bytes in a stream. Deferral is off because the
    /// pointer is valid only inside the fixed block, so every value must be copied during decoding.
    /// </summary>
    public unsafe bool LoadDSBuff(ReadOnlySpan<byte> bytes, int count, KD_TRANSFER_SYNTAX ts = KD_TRANSFER_SYNTAX.TS_AUTO)
    {
        Reset();
        try
        {
            if (count < 0 || count > bytes.Length) throw new ArgumentOutOfRangeException(nameof(count));
            if (count == 0) throw new InvalidDataException("Empty DICOM dataset.");
            fixed (byte* pointer = bytes)
            using (UnmanagedMemoryStream input = new(pointer, count))
            {
                fileLength = count;
                deferPixels = false;
                DecodeCommon(input, ts);
            }
            return true;
        }
        catch (Exception error) when (Expected(error)) { Reset(); return Failed(error); }
    }

    /// <summary>
    /// The stream must be readable, seekable and at position 0. With deferPixelData it is kept as
    /// borrowedStream, and later reads move its Position under a lock on the stream.
    /// </summary>
    public bool LoadDS(Stream input, KD_TRANSFER_SYNTAX ts = KD_TRANSFER_SYNTAX.TS_AUTO, bool deferPixelData = false)
    {
        Reset();
        try
        {
            if (!input.CanRead || !input.CanSeek) throw new NotSupportedException("A readable seekable DICOM stream is required.");
            if (input.Position != 0) throw new ArgumentException("DICOM stream must start at position zero.");
            fileLength = input.Length;
            deferPixels = deferPixelData;
            borrowedStream = deferPixelData ? input : null;
            DecodeCommon(input, ts);
            return true;
        }
        catch (Exception error) when (Expected(error)) { Reset(); return Failed(error); }
    }

    /// <summary>
    /// Decodes meta group and dataset from the current source and leaves the stream just past the
    /// last element read.
    /// </summary>
    private void DecodeCommon(Stream input, KD_TRANSFER_SYNTAX requested)
    {
        // Eight bytes is the smallest element header: a 4-byte tag plus a 4-byte length, or tag,
        // VR and a 2-byte length.
        if (input.Length < 8) throw new InvalidDataException("Incomplete DICOM dataset.");
        elementsRead = 0;
        Span<byte> prefix = stackalloc byte[4];
        // The 128-byte preamble plus "DICM" needs 132 bytes; shorter input is treated as having no
        // meta header and is read from offset 0.
        if (input.Length >= 132)
        {
            input.Position = 128; input.ReadExactly(prefix);
            HasMetaHeader = prefix.SequenceEqual("DICM"u8);
        }
        input.Position = HasMetaHeader ? 132 : 0;
        // The meta group is explicit VR when "DICM" is present; otherwise the first element's
        // header decides.
        bool explicitMeta = HasMetaHeader || DetectSyntax(input) != KD_TRANSFER_SYNTAX.IMPLICIT_LITTLE;
        // Peeks each tag and rewinds so ReadElement reads the whole element. It stops at the first
        // tag outside group 0002, which may be at offset 0 when there is no meta group.
        while (input.Length - input.Position >= 8)
        {
            long mark = input.Position;
            KD_TAG tag = ReadTag(input, false);
            input.Position = mark;
            if (tag.group != 0x0002) break;
            ReadElement(input, null, false, explicitMeta, input.Length, 0);
        }
        streamStart = input.Position;
        if (requested == KD_TRANSFER_SYNTAX.TS_AUTO)
        {
            KDicomElement? syntax = GetElement(0x0002, 0x0010);
            // Without (0002,0010) the syntax is guessed from the first main-dataset element. An
            // unknown UID gives UNKNOWN_TRANSFER_SYNTAX, whose UID is empty, so the next check
            // rejects it.
            TransferSyntax = syntax is null ? DetectSyntax(input) : GetTransferSyntax(syntax.GetValueUI(0));
        }
        else TransferSyntax = requested;
        if (GetTransferSyntaxUID().Length == 0) throw new NotSupportedException("Unsupported DICOM transfer syntax.");
        OriginalTransferSyntax = TransferSyntax;
        // Only Explicit Big is read big-endian; the compressed syntaxes are read as explicit
        // little-endian.
        ReadDataset(input, null, TransferSyntax == KD_TRANSFER_SYNTAX.EXPLICIT_BIG, CheckTransferVR() == KD_TRANSFER_VR.EXPLICIT, input.Length, 0, null);
        CheckMultiFrame();
        setCharset();
        // When bits allocated (0028,0100) is 16 and Pixel Data is native (no fragments, defined
        // length), its VR is set to OW. WriteValue then swaps 2-byte words when the output byte
        // order differs.
        if (GetElement(0x0028, 0x0100)?.GetValueUS(0) == 16 && GetElement(0x7FE0, 0x0010) is { Children.Count: 0 } pixels && pixels.GetLength() != uint.MaxValue)
            pixels.SetVR(KD_VR_ENUM.OW);
    }

    /// <summary>
    /// Peeks 8 bytes and restores the position. If bytes 4–5 are not a known VR, the data is taken
    /// as implicit little. Otherwise a zero first byte with a non-zero second byte means
    /// big-endian: group 0008 stored as 00 08 gives Explicit Big, while 08 00 gives Explicit
    /// Little.
    /// </summary>
    private KD_TRANSFER_SYNTAX DetectSyntax(Stream input)
    {
        if (input.Length - input.Position < 8)
            throw new InvalidDataException("Missing DICOM dataset.");
        long start = input.Position;
        Span<byte> header = stackalloc byte[8];
        input.ReadExactly(header);
        input.Position = start;
        if (!KnownVR(Encoding.ASCII.GetString(header.Slice(4, 2)))) return KD_TRANSFER_SYNTAX.IMPLICIT_LITTLE;
        return header[0] == 0 && header[1] != 0 ? KD_TRANSFER_SYNTAX.EXPLICIT_BIG : KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE;
    }

    /// <summary>
    /// Accepts whatever ParseVR maps to something other than UN or NF, plus "UN" itself and the
    /// listed VRs, which are accepted by name.
    /// </summary>
    private static bool KnownVR(string vr) => KDicomQuery.ParseVR(vr) is not KD_VR_ENUM.UN and not KD_VR_ENUM.NF || vr == "UN" || vr is "OD" or "OF" or "OL" or "OV" or "SV" or "UV" or "UR";
    /// <summary>
    /// In explicit VR these use 2 reserved bytes and a 32-bit length, a 12-byte header; all other
    /// VRs use a 16-bit length, an 8-byte header.
    /// </summary>
    private static bool LongVR(string vr) => vr is "OB" or "OD" or "OF" or "OL" or "OV" or "SV" or "UV" or "OW" or "SQ" or "UC" or "UN" or "UR" or "UT";

    /// <summary>
    /// True when every byte from the current position to end is zero: such bytes after a top-level
    /// dataset are file padding, not elements. The position is left unchanged.
    /// </summary>
    private static bool HasZeroFilePadding(Stream input, long end)
    {
        long start = input.Position;
        try
        {
            Span<byte> bytes = stackalloc byte[4096];
            while (input.Position < end)
            {
                int read = input.Read(bytes[..(int)Math.Min(bytes.Length, end - input.Position)]);
                // A zero-byte read before end means the stream is shorter than expected, which
                // does not count as padding.
                if (read == 0 || bytes[..read].ContainsAnyExcept((byte)0)) return false;
            }
            return true;
        }
        finally { input.Position = start; }
    }

    private static KD_TAG ReadTag(Stream input, bool big) => new(ReadUS(input, big), ReadUS(input, big));
    /// <summary>
    /// ReadExactly throws EndOfStreamException on truncated input, which load methods catch as an
    /// IOException.
    /// </summary>
    public static ushort ReadUS(Stream input, bool bigEndian = false)
    { Span<byte> bytes = stackalloc byte[2]; input.ReadExactly(bytes); return bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(bytes) : BinaryPrimitives.ReadUInt16LittleEndian(bytes); }
    public static uint ReadUL(Stream input, bool bigEndian = false)
    { Span<byte> bytes = stackalloc byte[4]; input.ReadExactly(bytes); return bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(bytes) : BinaryPrimitives.ReadUInt32LittleEndian(bytes); }
    public static void ReadCS(Stream input, Span<byte> destination) => input.ReadExactly(destination);
    /// <summary>
    /// Both return false rather than move outside 0..Length.
    /// </summary>
    public static bool Forward(Stream input, long count)
    { if (count < 0 || count > input.Length - input.Position) return false; input.Position += count; return true; }
    public static bool Backward(Stream input, long count)
    { if (count < 0 || count > input.Position) return false; input.Position -= count; return true; }

    /// <summary>
    /// Reads elements until end, or until the delimiter named by terminator. terminator is null for
    /// defined-length content, E00D for an undefined-length item and E0DD for an undefined-length
    /// sequence.
    /// </summary>
    private void ReadDataset(Stream input, KDicomElement? parent, bool big, bool explicitVr, long end, int depth, ushort? terminator)
    {
        // Caps recursion so deeply nested input fails with InvalidDataException instead of
        // exhausting the stack.
        if (depth > 128) throw new InvalidDataException("DICOM nesting limit exceeded.");
        while (input.Position < end)
        {
            if (end - input.Position < 8)
            {
                // A short tail is accepted only at top level and only when it is all zero bytes.
                if (parent == null && terminator == null && HasZeroFilePadding(input, end)) break;
                throw new InvalidDataException("Incomplete element header.");
            }
            long tagStart = input.Position;
            KD_TAG tag = ReadTag(input, big);
            // A (0000,0000) tag at top level followed only by zeros ends the dataset. The check
            // runs after the 4 tag bytes, so it covers the rest.
            if (parent == null && terminator == null && tag.group == 0 && tag.element == 0 &&
                HasZeroFilePadding(input, end)) break;
            if (tag.group == 0xFFFE)
            {
                ushort delimiter = tag.element;
                // Only the item and sequence delimiters end a dataset here; an item tag (E000)
                // falls through to ReadElement.
                if (delimiter is 0xE00D or 0xE0DD)
                {
                    uint length = ReadUL(input, big);
                    // Tolerates pixel data fragments that end with a zero-length item delimiter
                    // instead of a sequence delimiter. This applies only at the very end of the
                    // stream and only after at least two fragments, all with defined lengths.
                    if (terminator == 0xE0DD && tag.element == 0xE00D && length == 0 &&
                        parent?.GetTag() == PixelTag && input.Position == end && end == input.Length &&
                        parent.Children.Count >= 2 && parent.Children.All(static child => child.GetLength() != uint.MaxValue))
                        return;
                    // The delimiter must be the expected one with zero length, so any delimiter
                    // inside defined-length content (terminator null) is an error.
                    if (terminator != tag.element || length != 0)
                        throw new InvalidDataException($"Unexpected DICOM delimiter at {tagStart}: {tag.element:X4}, expected {terminator:X4}, length {length}, parent {parent?.GetTag()}.");
                    return;
                }
            }
            input.Position = tagStart;
            ReadElement(input, parent, big, explicitVr, end, depth);
        }
        // Reaching end without the expected delimiter means the undefined-length element was cut
        // off.
        if (terminator != null) throw new InvalidDataException("Missing DICOM delimiter.");
    }

    private void ReadElement(Stream input, KDicomElement? parent, bool big, bool explicitVr, long end, int depth)
    {
        // Counts before any checks, so malformed elements also count toward the limit.
        if (++elementsRead > 1_000_000) throw new InvalidDataException("DICOM element limit exceeded.");
        KD_TAG tag = ReadTag(input, big);
        bool item = tag == new KD_TAG(0xFFFE, 0xE000);
        if (tag.group == 0xFFFE && !item) throw new InvalidDataException("Invalid item tag.");
        if (item && parent is null) throw new InvalidDataException("Item outside a sequence.");
        // Children of a sequence or of Pixel Data must be items.
        if (parent is not null && (parent.GetVR() == KD_VR_ENUM.SQ || parent.GetTag() == PixelTag) && !item)
            throw new InvalidDataException("Sequence contains a non-item element.");
        KDicomElement element = AddElement(tag, parent);
        uint length;
        // Items keep a tag plus 32-bit length header even in explicit VR.
        if (explicitVr && !item)
        {
            Span<byte> vrBytes = stackalloc byte[2]; input.ReadExactly(vrBytes);
            string vr = Encoding.ASCII.GetString(vrBytes);
            if (!KnownVR(vr))
                throw new InvalidDataException($"Invalid explicit VR at offset {input.Position - 6}: ({tag.group:X4},{tag.element:X4}), {Convert.ToHexString(vrBytes)}.");
            element.SetchVR(vr);
            // The 2 reserved bytes are read and discarded.
            if (LongVR(vr)) { ReadUS(input, big); length = ReadUL(input, big); }
            else length = ReadUS(input, big);
        }
        else length = ReadUL(input, big);
        element.SetLength(length);
        // Items under Pixel Data hold raw compressed fragments and are stored as values.
        bool nativePixelFragment = item && parent?.GetTag() == PixelTag;
        // Sequences are items, SQ elements, and any other element with undefined length such as
        // encapsulated pixel data.
        bool sequence = !nativePixelFragment && (item || element.GetVR() == KD_VR_ENUM.SQ || length == uint.MaxValue);
        // A defined length must fit inside the parent's remaining range; for top-level elements
        // that is the stream end.
        if (length != uint.MaxValue && length > end - input.Position)
            throw new InvalidDataException($"Element ({tag.group:X4},{tag.element:X4}) at {input.Position} length {length} exceeds parent end {end}.");
        if (sequence)
        {
            // Undefined length lets children run to the parent's end and stop at a delimiter;
            // defined length bounds them exactly. checked turns overflow into an exception.
            long childEnd = length == uint.MaxValue ? end : checked(input.Position + length);
            // A non-item UN with undefined length has its contents read as implicit VR.
            bool childExplicit = explicitVr && !(!item && length == uint.MaxValue && element.GetchVR() == "UN");
            // Inside implicit little data, each item's first nested header is probed; if it looks
            // like explicit VR and its length fits, the item is read as explicit.
            if (item && !explicitVr && !big && childEnd - input.Position >= 8)
            {
                long probe = input.Position;
                Span<byte> header = stackalloc byte[8];
                input.ReadExactly(header);
                input.Position = probe;
                string vr = Encoding.ASCII.GetString(header.Slice(4, 2));
                if (KnownVR(vr))
                {
                    // For a short VR such as "CS" with length 4, the 16-bit length is at bytes
                    // 6–7. For a long VR those bytes are reserved zeros and the real length is the
                    // 32-bit value at bytes 8–11, giving a 12-byte header.
                    uint definedLength = BinaryPrimitives.ReadUInt16LittleEndian(header.Slice(6));
                    int headerLength = 8;
                    if (LongVR(vr) && definedLength == 0 && childEnd - probe >= 12)
                    {
                        input.Position = probe + 8;
                        definedLength = ReadUL(input);
                        input.Position = probe;
                        headerLength = 12;
                    }
                    // A long VR counts as explicit only when its reserved bytes were zero and 12
                    // bytes were available. Its length must be undefined or fit after the header.
                    childExplicit = (!LongVR(vr) || headerLength == 12) &&
                        (definedLength == uint.MaxValue || definedLength <= childEnd - probe - headerLength);
                }
            }
            ReadDataset(input, element, big, childExplicit, childEnd,
                        depth + 1, length == uint.MaxValue ? (ushort)(item ? 0xE00D : 0xE0DD) : null);
            return;
        }
        // Reached only by a pixel fragment item, because every other undefined length was handled
        // as a sequence.
        if (length == uint.MaxValue) throw new InvalidDataException("Fragment must have a defined length.");
        KD_TRANSFER_SYNTAX syntax = big ? KD_TRANSFER_SYNTAX.EXPLICIT_BIG : KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE;
        // Only non-empty pixel values are deferred: the pixel data tags 7FE0 0008/0009/0010 and
        // fragments under Pixel Data. && binds tighter than ||, so the group test applies only to
        // the tag list.
        if (length > 0 && deferPixels && (nativePixelFragment || tag.group == 0x7FE0 &&
            tag.element is 0x0008 or 0x0009 or 0x0010))
        {
            long position = input.Position;
            // The offset is captured in a local for the loader, and the stream then skips the
            // value bytes without reading them.
            element.SetDeferredValue(length, position, syntax, () => ReadDeferred(position, length));
            input.Position += length;
            return;
        }
        element.SetValue(input, syntax);
    }

    /// <summary>
    /// Reads a deferred value into a new buffer, trying the map, then the file handle, then the
    /// borrowed stream. The buffer is disposed if any read fails. checked rejects lengths above
    /// int.MaxValue.
    /// </summary>
    private KDicomValueBuffer ReadDeferred(long position, uint count)
    {
        EnsureAlive();
        KDicomValueBuffer buffer = new(checked((int)count));
        try
        {
            if (sourceMap != null)
            {
                using MemoryMappedViewStream view = sourceMap.CreateViewStream(position, count,
                                                                              MemoryMappedFileAccess.Read);
                view.ReadExactly(buffer.Bytes);
            }
            else if (sourceFile != null)
            {
                int read = 0;
                while (read < buffer.Length)
                {
                    // RandomAccess.Read uses an absolute offset and leaves the FileStream position
                    // unchanged. It may return fewer bytes, hence the loop, and 0 means the file
                    // ended early.
                    int chunk = RandomAccess.Read(sourceFile.SafeFileHandle, buffer.Bytes.Slice(read), position + read);
                    if (chunk == 0) throw new EndOfStreamException();
                    read += chunk;
                }
            }
            else
            {
                if (borrowedStream == null) throw new InvalidOperationException("Deferred DICOM source is closed.");
                // Setting Position and reading must happen together; the lock serializes callers
                // that go through this dataset.
                lock (borrowedStream)
                {
                    borrowedStream.Position = position;
                    borrowedStream.ReadExactly(buffer.Bytes);
                }
            }
            return buffer;
        }
        catch { buffer.Dispose(); throw; }
    }

    /// <summary>
    /// Copies destination.Length bytes from offset within the element's value without loading all
    /// of it. With length 100, offset 90 accepts up to 10 bytes, and 11 throws.
    /// </summary>
    public void ReadValueRange(KDicomElement element, long offset, Span<byte> destination)
    {
        EnsureAlive();
        if (!ReferenceEquals(element.Context, this)) throw new ArgumentException("Element belongs to another dataset.");
        if (offset < 0 || offset > element.GetLength() || destination.Length > element.GetLength() - offset)
            throw new ArgumentOutOfRangeException(nameof(offset));
        if (destination.IsEmpty) return;
        if (!element.IsValueDeferred)
        {
            element.GetValue().Slice(checked((int)offset), destination.Length).CopyTo(destination);
            return;
        }
        // ImagePosition is the value's absolute offset in the source, recorded when it was
        // deferred.
        long absolute = checked(element.ImagePosition + offset);
        if (sourceMap != null)
        {
            using MemoryMappedViewStream view = sourceMap.CreateViewStream(absolute, destination.Length,
                                                                          MemoryMappedFileAccess.Read);
            view.ReadExactly(destination);
        }
        else if (sourceFile != null)
        {
            int read = 0;
            while (read < destination.Length)
            {
                int chunk = RandomAccess.Read(sourceFile.SafeFileHandle, destination.Slice(read), absolute + read);
                if (chunk == 0) throw new EndOfStreamException();
                read += chunk;
            }
        }
        else if (borrowedStream != null)
        {
            lock (borrowedStream)
            {
                borrowedStream.Position = absolute;
                borrowedStream.ReadExactly(destination);
            }
        }
        else throw new ObjectDisposedException(nameof(KDicomDS));
    }

    /// <summary>
    /// Any syntax other than Explicit Big writes little-endian.
    /// </summary>
    public static void WriteUS(Stream output, ushort value, KD_TRANSFER_SYNTAX syntax)
    {
        Span<byte> bytes = stackalloc byte[2];
        if (syntax == KD_TRANSFER_SYNTAX.EXPLICIT_BIG) BinaryPrimitives.WriteUInt16BigEndian(bytes, value); else BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
        output.Write(bytes);
    }
    public static void WriteUL(Stream output, uint value, KD_TRANSFER_SYNTAX syntax)
    {
        Span<byte> bytes = stackalloc byte[4];
        if (syntax == KD_TRANSFER_SYNTAX.EXPLICIT_BIG) BinaryPrimitives.WriteUInt32BigEndian(bytes, value); else BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        output.Write(bytes);
    }
    public static void WriteCS(Stream output, ReadOnlySpan<byte> value) => output.Write(value);
    public static void WriteBinary(Stream output, ReadOnlySpan<byte> value) => output.Write(value);

    /// <summary>
    /// The output syntax must have a UID, and encapsulated pixel data must match a compressed
    /// target. Encapsulated pixels cannot change syntax: native pixels to a JPEG syntax throws, and
    /// RLE pixels saved as RLE pass.
    /// </summary>
    private void ValidateOutputSyntax(KD_TRANSFER_SYNTAX syntax)
    {
        if (GetTransferSyntaxUID(syntax).Length == 0) throw new NotSupportedException("Unsupported output transfer syntax.");
        bool pixelsDefined = GetElement(0x7FE0, 0x0010) is { } pixels && (pixels.Children.Count > 0 || pixels.GetLength() == uint.MaxValue);
        if (GetElement(0x7FE0, 0x0010) is not null && (pixelsDefined != Compressed(syntax) ||
            pixelsDefined && syntax != OriginalTransferSyntax))
            throw new NotSupportedException("Pixel compression conversion requires an image codec.");
    }

    /// <summary>
    /// Writes into a hidden temporary file in the target directory, flushes it to disk, then moves
    /// it over the destination. The finally block deletes the temporary file when anything fails,
    /// including exceptions not caught here.
    /// </summary>
    public bool SaveDS(string filename, KD_TRANSFER_SYNTAX syntax, bool header)
    {
        EnsureAlive();
        string? temporary = null;
        try
        {
            ValidateOutputSyntax(syntax);
            string destination = Path.GetFullPath(filename);
            string? directory = Path.GetDirectoryName(destination);
            // The temporary file sits beside the destination, so the target is replaced by a
            // single move only after the full content is written.
            temporary = Path.Combine(directory!, ".prinenia-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                EncodeMain(output, header, syntax);
                output.Flush(true);
            }
            // Clearing temporary after the move stops the finally block from deleting the finished
            // file.
            File.Move(temporary, destination, true); temporary = null;
            LastError = "";
            return true;
        }
        catch (Exception error) when (Expected(error)) { return Failed(error); }
        finally { if (temporary != null) File.Delete(temporary); }
    }
    /// <summary>
    /// Writes with the current syntax and includes a meta header only when the loaded data had one.
    /// </summary>
    public bool SaveAsIs(string filename) => SaveDS(filename, TransferSyntax, HasMetaHeader);

    /// <summary>
    /// Writes the caller's bytes verbatim after an optional meta header. The elements are not
    /// written, but the header still takes its SOP UIDs from this dataset, so they must exist when
    /// header is true.
    /// </summary>
    public bool SaveStream(string filename, KD_TRANSFER_SYNTAX syntax, bool header, ReadOnlySpan<byte> stream, int length)
    {
        EnsureAlive();
        string? temporary = null;
        try
        {
            if (length < 0 || length > stream.Length) throw new ArgumentOutOfRangeException(nameof(length));
            if (GetTransferSyntaxUID(syntax).Length == 0) throw new NotSupportedException("Unsupported output transfer syntax.");
            string destination = Path.GetFullPath(filename);
            temporary = Path.Combine(Path.GetDirectoryName(destination)!, ".prinenia-" + Guid.NewGuid().ToString("N") + ".tmp");
            using (FileStream output = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                if (header) WriteHeader(output, syntax, "DTK");
                output.Write(stream.Slice(0, length));
                output.Flush(true);
            }
            File.Move(temporary, destination, true); temporary = null;
            LastError = "";
            return true;
        }
        catch (Exception error) when (Expected(error)) { return Failed(error); }
        finally { if (temporary != null) File.Delete(temporary); }
    }

    public void EncodeMain(Stream output, bool header) => EncodeMain(output, header, TransferSyntax);
    public void EncodeMain(Stream output, bool header, KD_TRANSFER_SYNTAX syntax)
    {
        EnsureAlive();
        ValidateOutputSyntax(syntax);
        if (header) WriteHeader(output, syntax, "DTK");
        // Sorted by tag key whatever the list order. Group 0002 is left out because WriteHeader
        // supplies it, and so is every (gggg,0000) group length except in group 0000.
        foreach (KDicomElement element in Elements.OrderBy(value => value.GetTag().Key))
        {
            KD_TAG tag = element.GetTag();
            if (tag.group != 0x0002 && (tag.group == 0 || tag.element != 0))
                EncodeElementCore(output, element, syntax, false);
        }
    }

    /// <summary>
    /// Builds a temporary dataset holding the meta elements. The SOP class and instance UIDs come
    /// from (0008,0016)/(0008,0018), falling back to existing meta elements, and both must be
    /// non-empty. It is disposed if building fails.
    /// </summary>
    private KDicomDS CreateHeader(KD_TRANSFER_SYNTAX syntax, string applicationEntity)
    {
        string sop = GetElement(0x0008, 0x0016)?.GetValueUI(0) ?? GetElement(0x0002, 0x0002)?.GetValueUI(0) ?? "";
        string instance = GetElement(0x0008, 0x0018)?.GetValueUI(0) ?? GetElement(0x0002, 0x0003)?.GetValueUI(0) ?? "";
        if (sop.Length == 0 || instance.Length == 0)
            throw new InvalidDataException("SOP class and instance UID are required for a DICOM file header.");

        KDicomDS header = new() { TransferSyntax = KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE };
        try
        {
            // File meta information version, the two bytes 00 01.
            header.AddElement(0x0002, 0x0001).AddValueOB(new byte[] { 0, 1 }, 2);
            header.AddElement(0x0002, 0x0002).AddValueUI(sop);
            header.AddElement(0x0002, 0x0003).AddValueUI(instance);
            header.AddElement(0x0002, 0x0010).AddValueUI(GetTransferSyntaxUID(syntax));
            header.AddElement(0x0002, 0x0012).AddValueUI("2.25.171366572244992224698996175958892041811");
            header.AddElement(0x0002, 0x0013).AddValueSH("PRINENIA_WPF");
            header.AddElement(0x0002, 0x0016).AddValueAE(applicationEntity);
            return header;
        }
        catch { header.Dispose(); throw; }
    }

    /// <summary>
    /// Replaces every group 0002 element with freshly built ones. Each insert is measured as
    /// explicit little and summed. (0002,0000) is inserted last but lands first because its key is
    /// the smallest; the temporary header is disposed on return.
    /// </summary>
    public void AddHeader(KD_TRANSFER_SYNTAX syntax, string applicationEntity)
    {
        using KDicomDS header = CreateHeader(syntax, applicationEntity);
        foreach (KDicomElement old in Elements.Where(e => e.GetTag().group == 0x0002).ToArray())
            DeleteElement(old);
        uint groupLength = 0;
        foreach (KDicomElement source in header.Elements)
        {
            KDicomElement inserted = InsertElement(source.GetTag())!;
            CopyElement(header, source, inserted, true, true);
            // Writing to Stream.Null with lengthOnly only measures the element.
            groupLength += EncodeElementCore(Stream.Null, inserted, KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE, true);
        }
        InsertElement(0x0002, 0x0000)!.AddValueUL(groupLength);
        HasMetaHeader = true;
    }

    /// <summary>
    /// Emits 128 zero bytes, "DICM", then (0002,0000) followed by the meta elements. The group
    /// length is measured first and does not count its own element.
    /// </summary>
    private void WriteHeader(Stream output, KD_TRANSFER_SYNTAX syntax, string applicationEntity)
    {
        using KDicomDS header = CreateHeader(syntax, applicationEntity);
        Span<byte> preamble = stackalloc byte[128];
        preamble.Clear();
        output.Write(preamble);
        output.Write("DICM"u8);
        uint groupLength = 0;
        foreach (KDicomElement element in header.Elements)
            groupLength += EncodeElementCore(Stream.Null, element, KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE, true);
        using KDicomElement group = new(0x0002, 0x0000, null, null);
        group.AddValueUL(groupLength);
        EncodeElementCore(output, group, KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE, false);
        foreach (KDicomElement element in header.Elements)
            EncodeElementCore(output, element, KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE, false);
    }

    /// <summary>
    /// Group 0002 is always encoded as explicit little; everything else uses the current
    /// TransferSyntax.
    /// </summary>
    public uint EncodeElement(Stream output, KDicomElement element, bool lengthOnly = false)
        => EncodeElementCore(output, element,
                             element.GetTag().group == 0x0002 ? KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE : TransferSyntax,
                             lengthOnly);

    /// <summary>
    /// Returns the element's full encoded size, computed before writing anything, so lengthOnly
    /// calls return early with the same number a real write would produce.
    /// </summary>
    private uint EncodeElementCore(Stream output, KDicomElement element, KD_TRANSFER_SYNTAX syntax, bool lengthOnly)
    {
        KD_TAG tag = element.GetTag();
        string vr = element.GetchVR();
        // Items and delimiters in group FFFE always use the tag plus 32-bit length header.
        bool implicitVr = syntax == KD_TRANSFER_SYNTAX.IMPLICIT_LITTLE || tag.group == 0xFFFE;
        bool container = IsContainer(element);
        bool undefined = element.GetLength() == uint.MaxValue;
        ulong valueLength = container ? 0 : element.GetLength();
        // A container's length is the sum of its children's totals, measured recursively. With
        // undefined length that sum counts toward total, while the written length is FFFFFFFF.
        if (container) foreach (KDicomElement child in element.Children) valueLength += EncodeElementCore(Stream.Null, child, syntax, true);
        if (valueLength > uint.MaxValue) throw new InvalidDataException("DICOM element is too large.");
        uint definedLength = undefined ? uint.MaxValue : (uint)valueLength;
        uint headerLength = (uint)(implicitVr ? 8 : LongVR(vr) ? 12 : 8);
        // Short-VR lengths are 16-bit, so anything over 65535 cannot be encoded.
        if (!implicitVr && !LongVR(vr) && definedLength > ushort.MaxValue)
            throw new InvalidDataException("Explicit VR value exceeds its 16-bit length.");
        // An explicit SQ with undefined length and one 20-byte item totals 12 + 20 + 8 = 40 bytes.
        // A US value of 2 bytes totals 8 + 2 = 10.
        uint total = checked(headerLength + (uint)valueLength + (uint)(undefined ? 8 : 0));
        if (lengthOnly) return total;
        WriteUS(output, tag.group, syntax);
        WriteUS(output, tag.element, syntax);
        if (!implicitVr)
        {
            if (!KnownVR(vr)) throw new InvalidDataException("Invalid output VR.");
            Span<byte> vrBytes = stackalloc byte[2];
            Encoding.ASCII.GetBytes(vr, vrBytes);
            output.Write(vrBytes);
            if (LongVR(vr)) { WriteUS(output, 0, syntax); WriteUL(output, definedLength, syntax); }
            else WriteUS(output, (ushort)definedLength, syntax);
        }
        else WriteUL(output, definedLength, syntax);
        if (container)
        {
            foreach (KDicomElement child in element.Children) EncodeElementCore(output, child, syntax, false);
            if (undefined)
            {
                // An undefined-length item ends with E00D, and any other undefined-length
                // container with E0DD, each with zero length.
                WriteUS(output, 0xFFFE, syntax); WriteUS(output, tag == new KD_TAG(0xFFFE, 0xE000) ? (ushort)0xE00D : (ushort)0xE0DD, syntax); WriteUL(output, 0, syntax);
            }
        }
        else WriteValue(output, element, element.IsBigEndian ? KD_TRANSFER_SYNTAX.EXPLICIT_BIG : KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE, syntax);
        return total;
    }

    /// <summary>
    /// Writes the raw value, reversing each multi-byte unit when the byte orders differ; the unit
    /// width comes from the VR. Returns the number of value bytes written.
    /// </summary>
    public int WriteValue(Stream output, KDicomElement element, KD_TRANSFER_SYNTAX original, KD_TRANSFER_SYNTAX destination)
    {
        ReadOnlySpan<byte> bytes = element.GetValue();
        int width = element.GetchVR() switch { "US" or "SS" or "AT" or "OW" => 2, "UL" or "SL" or "FL" or "OL" or "OF" => 4, "FD" or "OD" or "OV" or "SV" or "UV" => 8, _ => 1 };
        // Pixel fragments are written as opaque bytes.
        if (element.GetTag() == new KD_TAG(0xFFFE, 0xE000) && element.GetParent()?.GetTag() == PixelTag) width = 1;
        try
        {
            // == is left-associative, so this compares "original is big" with "destination is
            // big". Matching orders, or 1-byte units, are written unchanged.
            if (width == 1 || original == KD_TRANSFER_SYNTAX.EXPLICIT_BIG == (destination == KD_TRANSFER_SYNTAX.EXPLICIT_BIG)) output.Write(bytes);
            else
            {
                if (bytes.Length % width != 0) throw new InvalidDataException("Incomplete binary value.");
                Span<byte> buffer = stackalloc byte[8192];
                for (int offset = 0; offset < bytes.Length;)
                {
                    int chunk = Math.Min(buffer.Length, bytes.Length - offset);
                    bytes.Slice(offset, chunk).CopyTo(buffer);
                    // 8192 is a multiple of 2, 4 and 8, so no unit straddles two chunks.
                    for (int local = 0; local < chunk; local += width) buffer.Slice(local, width).Reverse();
                    output.Write(buffer[..chunk]); offset += chunk;
                }
            }
            return bytes.Length;
        }
        finally { GC.KeepAlive(element); }
    }

    public KD_TRANSFER_SYNTAX GetTransferSyntax() => TransferSyntax;
    /// <summary>
    /// Trims NUL and space padding, then searches the enum for a value whose UID matches; no match
    /// gives UNKNOWN_TRANSFER_SYNTAX.
    /// </summary>
    public KD_TRANSFER_SYNTAX GetTransferSyntax(string uid)
    {
        uid = uid.Trim('\0', ' ');
        foreach (KD_TRANSFER_SYNTAX syntax in Enum.GetValues<KD_TRANSFER_SYNTAX>())
            if (syntax != KD_TRANSFER_SYNTAX.UNKNOWN_TRANSFER_SYNTAX && syntax != KD_TRANSFER_SYNTAX.TS_AUTO && GetTransferSyntaxUID(syntax) == uid) return syntax;
        return KD_TRANSFER_SYNTAX.UNKNOWN_TRANSFER_SYNTAX;
    }
    public string GetTransferSyntaxUID() => GetTransferSyntaxUID(TransferSyntax);
    public string GetTransferSyntaxUID(KD_TRANSFER_SYNTAX syntax)
    {
        // Enum values 3 through 19 map to ".4.50" through ".4.66": 3 gives 1.2.840.10008.1.2.4.50,
        // and 4 gives .4.51.
        if ((int)syntax >= 3 && (int)syntax <= 19) return UidRoot + ".4." + (50 + (int)syntax - 3);
        return syntax switch
        {
            KD_TRANSFER_SYNTAX.IMPLICIT_LITTLE => UidRoot,
            KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE => UidRoot + ".1",
            KD_TRANSFER_SYNTAX.EXPLICIT_BIG => UidRoot + ".2",
            KD_TRANSFER_SYNTAX.JPEG_LOSSLESS_FIRST_14 => "1.2.840.10008.1.2.4.70",
            KD_TRANSFER_SYNTAX.RLE => "1.2.840.10008.1.2.5",
            KD_TRANSFER_SYNTAX.JPEG_2000_IMAGE_COMPRESSON_LOSSLESS_ONLY => "1.2.840.10008.1.2.4.90",
            KD_TRANSFER_SYNTAX.JPEG_2000_IMAGE_COMPRESSON => "1.2.840.10008.1.2.4.91",
            _ => "",
        };
    }
    /// <summary>
    /// Values 3 through 23 count as encapsulated-pixel syntaxes for ValidateOutputSyntax.
    /// </summary>
    private static bool Compressed(KD_TRANSFER_SYNTAX syntax) => (int)syntax >= 3 && (int)syntax <= 23;

    /// <summary>
    /// Lasts until the next setCharset call or load.
    /// </summary>
    public void setCodepage(int codepage) => TextEncoding = Encoding.GetEncoding(codepage);
    public int getCodepage() => TextEncoding.CodePage;

    /// <summary>
    /// Code page 932, fetched on every access; used when no character set is given.
    /// </summary>
    internal static Encoding DefaultTextEncoding => Encoding.GetEncoding(932);

    public void setDefaultCharset() => TextEncoding = DefaultTextEncoding;

    /// <summary>
    /// Reads (0008,0005) as ASCII, trims padding and splits on backslash. "\ISO 2022 IR 87" gives
    /// ["", "ISO 2022 IR 87"], and the joined list chooses the encoding.
    /// </summary>
    public void setCharset()
    {
        CharacterSets.Clear();
        if (GetElement(0x0008, 0x0005) is { } charset)
            CharacterSets.AddRange(Encoding.ASCII.GetString(charset.GetValue()).TrimEnd('\0', ' ').Split('\\'));
        TextEncoding = CharsetEncoding(string.Join('\\', CharacterSets));
    }

    /// <summary>
    /// Picks one code page for the whole value. A term ending in 87, 159 or 149 (ISO_IR 87, ISO_IR
    /// 159, or a 2022 form) is preferred anywhere in the list; otherwise the first term is used.
    /// "ISO 2022 IR 6\ISO 2022 IR 87" selects the IR 87 term and code page 50220. Unlisted terms,
    /// including an empty one, fall to 1252.
    /// </summary>
    internal static Encoding CharsetEncoding(string charset)
    {
        if (string.IsNullOrWhiteSpace(charset)) return DefaultTextEncoding;
        string[] values = charset.Split('\\').Select(s => s.Trim()).ToArray();
        string selected = (values.FirstOrDefault(s => s == "ISO_IR 87" || s == "ISO_IR 159" ||
            (s.Contains("2022") && (s.EndsWith("87") || s.EndsWith("159") || s.EndsWith("149")))) ??
            values.FirstOrDefault() ?? "").Trim();
        int codePage = selected switch
        {
            "ISO_IR 192" or "ISO 2022 IR 192" => 65001,
            "ISO_IR 159" or "ISO_IR 13" or "ISO_IR 87" or "ISO 2022 IR 159" or "ISO 2022 IR 13" or "ISO 2022 IR 87" => 50220,
            "ISO_IR 149" => 51949,
            "ISO 2022 IR 149" => 50225,
            "GB18030" => 54936,
            "GBK" => 936,
            "ISO_IR 100" or "ISO 2022 IR 100" => 28591,
            "ISO_IR 101" => 28592,
            "ISO_IR 109" => 28593,
            "ISO_IR 110" => 28594,
            "ISO_IR 144" => 28595,
            "ISO_IR 127" => 28596,
            "ISO_IR 126" => 28597,
            "ISO_IR 138" => 28598,
            "ISO_IR 148" => 28599,
            "ISO_IR 166" => 874,
            _ => 1252,
        };
        return Encoding.GetEncoding(codePage);
    }
    public string GetLocaleString(ReadOnlySpan<byte> bytes) => DecodeText(bytes, TextEncoding);
    internal static string DecodeText(ReadOnlySpan<byte> bytes, Encoding encoding)
    {
        int terminator = bytes.IndexOf((byte)0);
        if (terminator >= 0) bytes = bytes[..terminator];
        int codePage = encoding.CodePage;
        if (codePage is 932 or 50220)
        {
            if (bytes.IndexOf((byte)0x1B) < 0) return Encoding.GetEncoding(932).GetString(bytes);
            byte[] copy = bytes.ToArray();
            for (int i = 0; i + 2 < copy.Length; i++)
                if (copy[i] == 0x1B && copy[i + 1] == 0x29 && copy[i + 2] == 0x49) copy[i + 1] = 0x28;
            return Encoding.GetEncoding(50220).GetString(copy);
        }
        return encoding.GetString(bytes);
    }
}
