/*
 * Implements the print side of a DICOM server: it answers printer, film session, film box and
 * image box requests and turns received film boxes into preview pages. HandleAsync keeps
 * per-connection state in a Connection. A client first creates a session, then film boxes that
 * reference it, then fills each image box through N_SET, and finally triggers an action that
 * copies the finished pages into the shared list. Each image box's pixels are downscaled into an
 * 8-bit grayscale PNG in a temporary folder. Snapshot reads the page list, and Dispose clears it
 * and deletes the folder.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using PrineNia.KDicom;

namespace Bunny;

public sealed class PrintServer : IDisposable
{
    /// <summary>
    /// Holds one Connection per socket without keeping the socket alive, so film sessions and boxes
    /// never leak between associations.
    /// </summary>
    private readonly ConditionalWeakTable<KDicomSocket, Connection> connections = new();
    /// <summary>
    /// Guards only the pages list, which can be read by Snapshot while requests from several
    /// connections append to it.
    /// </summary>
    private readonly object gate = new();
    private readonly List<PrintPage> pages = [];
    /// <summary>
    /// A fresh GUID makes the preview folder unique to this server instance, so Dispose can delete
    /// it recursively without touching other instances.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "BunnyPrint-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Counts PNG files written so far; SavePreview caps it at 256 and gives the slot back when a
    /// write fails.
    /// </summary>
    private int imageFiles;

    /// <summary>
    /// Copies the list under the lock, so callers can enumerate the result while new pages arrive.
    /// </summary>
    public PrintPage[] Snapshot()
    {
        lock (gate)
            return pages.ToArray();
    }

    /// <summary>
    /// Matches the four class UIDs that HandleAsync dispatches on: film session, film box, image
    /// box and printer.
    /// </summary>
    public static bool IsPrintClass(string uid) => uid is "1.2.840.10008.5.1.1.1" or "1.2.840.10008.5.1.1.2" or "1.2.840.10008.5.1.1.4" or "1.2.840.10008.5.1.1.16";

    public async Task HandleAsync(KDicomSocket socket, KDicomSOP request, CancellationToken token)
    {
        // Starts as a success response; the catch blocks overwrite Status, so exactly one response
        // is sent whatever the outcome.
        using var response = KDicomSOP.Response(request, 0x0000);
        // Prefers the affected class UID and falls back to the requested one, because requests
        // carry the class in different fields.
        var clientUid = request.AffectedClassUid.Length > 0 ? request.AffectedClassUid : request.RequestedClassUid;
        // N_CREATE names its new instance in the affected field, while every other command
        // addresses an existing one through the requested field.
        var uid = request.Command == KD_DIMSE.N_CREATE_RQ ? request.AffectedInstanceUid : request.RequestedInstanceUid;
        var session = connections.GetValue(socket, s =>
        {
            var c = new Connection();
            // The factory runs only when the socket has no entry yet, so the close handler is
            // attached once per socket and drops that connection's state.
            s.Activity += activity => { if (activity == "Connection closed") connections.Remove(s); };
            return c;
        });
        try
        {
            token.ThrowIfCancellationRequested();
            switch (request.Command)
            {
                case KD_DIMSE.N_GET_RQ:
                    if (clientUid == "1.2.840.10008.5.1.1.16")
                    {
                        // Only the single fixed printer instance UID is answered; any other
                        // instance gets an error status.
                        if (uid != "1.2.840.10008.5.1.1.17") throw new PrintError(0x0112, "Unknown printer instance.");
                        var info = response.NewDataset();
                        // Replies with constant status values and the printer name, so the printer
                        // always reports itself as normal.
                        info.AddElement(0x2110, 0x0010, null!).AddValueCS("NORMAL");
                        info.AddElement(0x2110, 0x0020, null!).AddValueCS("NORMAL");
                        info.AddElement(0x2110, 0x0030, null!).AddValueLO("Bunny");
                    }
                    else throw new PrintError(0x0211, "Unsupported print operation.");
                    break;
                case KD_DIMSE.N_CREATE_RQ:
                    if (clientUid == "1.2.840.10008.5.1.1.1")
                    {
                        // Caps each connection at 8 open sessions; an empty requested UID gets a
                        // generated one before the duplicate check.
                        if (session.Sessions.Count >= 8) throw new PrintError(0x0213, "Too many film sessions.");
                        uid = uid.Length == 0 ? WorklistItem.NewUid() : uid;
                        if (!session.Sessions.Add(uid)) throw new PrintError(0x0111, "Film session already exists.");
                        response.AffectedInstanceUid = uid;
                    }
                    else if (clientUid == "1.2.840.10008.5.1.1.2")
                    {
                        if (session.Films.Count >= 32) throw new PrintError(0x0213, "Too many film boxes.");
                        var ds = request.Dataset ?? throw new PrintError(0x0120, "Film box attributes are required.");
                        // Takes the referenced session from the sole item of the sequence. No item
                        // leaves the reference empty, which fails the lookup below, and more than
                        // one item throws inside SingleOrDefault, which ends in the generic 0x0110
                        // status.
                        var item = ds.GetElement(0x2010, 0x0500, null!)?.Children.SingleOrDefault();
                        var referenced = item is null ? "" : ds.GetElement(0x0008, 0x1155, item)?.GetValueUI(0) ?? "";
                        if (!session.Sessions.Contains(referenced)) throw new PrintError(0x0112, "Unknown referenced film session.");
                        uid = uid.Length == 0 ? WorklistItem.NewUid() : uid;
                        if (session.Films.ContainsKey(uid)) throw new PrintError(0x0111, "Film box already exists.");
                        // Layout errors surface as PrintError, so nothing is added to Films when
                        // the display format is rejected.
                        var page = CreateLayout(ds, uid);
                        // Generates one image box UID per layout slot, in slot order, so an index
                        // in Images is the same index in Page.Slots.
                        var film = new Film { Id = uid, Session = referenced, Page = page, Images = page.Slots.Select(_ => WorklistItem.NewUid()).ToArray() };
                        session.Films.Add(uid, film);
                        response.AffectedInstanceUid = uid;
                        // Returns the generated image box UIDs in slot order, so the client knows
                        // which instances to fill with N_SET.
                        var section = response.NewDataset().AddElement(0x2010, 0x0510, null!);
                        foreach (var instance in film.Images)
                        {
                            var refItem = response.Dataset.AddElement(0xFFFE, 0xE000, section);
                            response.Dataset.AddElement(0x0008, 0x1150, refItem).AddValueUI("1.2.840.10008.5.1.1.4");
                            response.Dataset.AddElement(0x0008, 0x1155, refItem).AddValueUI(instance);
                        }
                    }
                    else throw new PrintError(0x0211, "Unsupported print operation.");
                    break;
                case KD_DIMSE.N_SET_RQ:
                    if (clientUid == "1.2.840.10008.5.1.1.4")
                    {
                        // Searches every film box on this connection, since an image box UID alone
                        // does not say which film it belongs to.
                        var film = session.Films.Values.FirstOrDefault(f => f.Images.Contains(uid)) ?? throw new PrintError(0x0112, "Unknown image box.");
                        var slot = Array.IndexOf(film.Images, uid);
                        var ds = request.Dataset ?? throw new PrintError(0x0120, "Image attributes are required.");
                        // Image Box Position is 1-based, so slot 0 must carry position 1; a
                        // missing value is rejected like a mismatch.
                        if (ds.GetElement(0x2020, 0x0010, null!)?.GetValueUS(0) is not { } position || position != slot + 1)
                            throw new PrintError(0x0106, "Invalid Image Box Position.");
                        var path = SavePreview(ds);
                        // Replaces the slot record instead of mutating it, keeping its geometry
                        // and only attaching the new preview path.
                        film.Page.Slots[slot] = film.Page.Slots[slot] with { Path = path };
                    }
                    else throw new PrintError(0x0211, "Unsupported print operation.");
                    break;
                case KD_DIMSE.N_ACTION_RQ:
                    if (clientUid is "1.2.840.10008.5.1.1.2" or "1.2.840.10008.5.1.1.1")
                    {
                        // Only action type 1 is accepted, for both film boxes and film sessions.
                        if (request.ActionType != 1) throw new PrintError(0x0123, "Unsupported print action.");
                        Film[] films = clientUid == "1.2.840.10008.5.1.1.2"
                            ? [session.Films.GetValueOrDefault(uid) ?? throw new PrintError(0x0112, "Unknown film box.")]
                            : session.Sessions.Contains(uid) ? [.. session.Films.Values.Where(f => f.Session == uid)] : throw new PrintError(0x0112, "Unknown film session.");
                        // Rejects the whole action if there are no films or if any single film has
                        // no image set in any slot, so partial sessions print nothing.
                        if (films.Length == 0 || films.Any(f => f.Page.Slots.All(s => s.Path is null))) throw new PrintError(0xC600, "Film has no images.");
                        lock (gate)
                            foreach (var film in films)
                            {
                                // Copies the slots array and assigns a new page Id, so later N_SET
                                // calls on the same film box cannot alter a page already queued.
                                pages.Add(film.Page with { Id = WorklistItem.NewUid(), Slots = [.. film.Page.Slots] });
                                // Keeps at most 100 pages by dropping the oldest; for example,
                                // adding a 101st page removes the one at index 0.
                                if (pages.Count > 100) pages.RemoveAt(0);
                            }
                        Log.Info("Print pages received; pages {0}.", films.Length);
                    }
                    else throw new PrintError(0x0211, "Unsupported print operation.");
                    break;
                case KD_DIMSE.N_DELETE_RQ:
                    if (clientUid == "1.2.840.10008.5.1.1.2")
                    {
                        if (!session.Films.Remove(uid)) throw new PrintError(0x0112, "Unknown film box.");
                    }
                    else if (clientUid == "1.2.840.10008.5.1.1.1")
                    {
                        if (!session.Sessions.Remove(uid)) throw new PrintError(0x0112, "Unknown film session.");
                        // Collects the keys with ToArray first, because removing entries from a
                        // Dictionary while enumerating it would throw.
                        foreach (var id in session.Films.Where(p => p.Value.Session == uid).Select(p => p.Key).ToArray())
                            session.Films.Remove(id);
                    }
                    else throw new PrintError(0x0211, "Unsupported print operation.");
                    break;
                default:
                    throw new PrintError(0x0211, "Unsupported print operation.");
            }
        }
        catch (PrintError e)
        {
            // Known rejections send their own status code and are logged only as warnings.
            response.Status = e.Status;
            Log.Warn("Print request rejected: {0}", e.Message);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Any other failure sends 0x0110, but cancellation is allowed to propagate, and then
            // no response is sent.
            response.Status = 0x0110;
            Log.Error(e, "Print request failed.");
        }
        Log.Info("Print {0}; status {1:X4}.", request.Command, response.Status);
        await socket.SendAsync(response, token).ConfigureAwait(false);
    }

    /// <summary>
    /// One film box on a connection; Images holds the image box UIDs that index into Page.Slots.
    /// </summary>
    private sealed class Film
    {
        public required string Id;
        public required string Session;
        public required string[] Images;
        public required PrintPage Page;
    }

    /// <summary>
    /// Per-socket state: open session UIDs and the film boxes keyed by their instance UID.
    /// </summary>
    private sealed class Connection
    {
        public HashSet<string> Sessions { get; } = [];
        public Dictionary<string, Film> Films { get; } = [];
    }

    /// <summary>
    /// Carries the status code that HandleAsync writes into the response when the request is
    /// rejected.
    /// </summary>
    private sealed class PrintError(ushort status, string message) : Exception(message)
    {
        public ushort Status { get => status; }
    }
    private static readonly NLog.Logger Log = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Builds slot rectangles from the Image Display Format, film size and orientation. For
    /// example, STANDARD\2,3 on the default 14INX17IN portrait gives a 1000 by 1214 page with 3
    /// rows of 2 cells of 500 by about 404.7. After the 6-unit inset each slot is 488 by about
    /// 392.7, and the first one starts at (6, 6).
    /// </summary>
    private static PrintPage CreateLayout(KDicomDS ds, string uid)
    {
        var layout = (ds.GetElement(0x2010, 0x0010, null!)?.GetValueST(0) ?? "STANDARD\\1,1").Split('\\');
        if (layout.Length != 2) throw new PrintError(0x0106, "Invalid Image Display Format.");
        // Non-numeric counts become 0 and are then rejected by the 1 to 16 range check.
        var counts = layout[1].Split(',').Select(v => int.TryParse(v, out var n) ? n : 0).ToArray();
        if (counts.Length == 0 || counts.Any(n => n is < 1 or > 16)) throw new PrintError(0x0106, "Unsupported film layout.");
        var slots = new List<PrintSlot>();
        var width = 1000.0;
        var height = 1200.0;
        var size = ds.GetElement(0x2010, 0x0050, null!)?.GetValueCS(0) ?? "14INX17IN";
        // Width stays 1000 and only height varies with film size; for example, A4 gives 1414 and
        // unknown sizes give 1200.
        height = size switch
        {
            "8INX10IN" => 1250,
            "10INX12IN" or "14INX14IN" => size is "10INX12IN" ? 1200 : 1000,
            "10INX14IN" => 1400,
            "11INX14IN" => 1273,
            "14INX17IN" => 1214,
            "A4" or "A3" => 1414,
            _ => 1200
        };
        var orientation = ds.GetElement(0x2010, 0x0040, null!)?.GetValueCS(0) ?? "PORTRAIT";
        (width, height) = orientation switch
        {
            "PORTRAIT" => (width, height),
            "LANDSCAPE" => (height, width),
            _ => throw new PrintError(0x0106, "Unsupported film orientation.")
        };
        // STANDARD needs exactly two counts (columns, rows); with any other count it falls through
        // to the final throw.
        if (layout[0] == "STANDARD" && counts.Length == 2)
            for (var r = 0; r < counts[1]; r++)
                for (var c = 0; c < counts[0]; c++) Add(c * width / counts[0], r * height / counts[1], width / counts[0], height / counts[1]);
        else if (layout[0] == "ROW")
            for (var r = 0; r < counts.Length; r++)
                for (var c = 0; c < counts[r]; c++) Add(c * width / counts[r], r * height / counts.Length, width / counts[r], height / counts.Length);
        else if (layout[0] == "COL")
            for (var c = 0; c < counts.Length; c++)
                for (var r = 0; r < counts[c]; r++) Add(c * width / counts.Length, r * height / counts[c], width / counts.Length, height / counts[c]);
        else throw new PrintError(0x0106, "Unsupported Image Display Format.");
        // The checks above still allow up to 16 counts of 16 each, so this caps the total at 64
        // slots.
        if (slots.Count > 64) throw new PrintError(0x0213, "Film layout exceeds 64 images.");
        return new PrintPage(uid, width, height, slots.ToArray());

        // Insets every cell by 6 on each side, leaving a 12-unit gap between neighbours; the path
        // starts null until N_SET fills it.
        void Add(double x, double y, double w, double h) => slots.Add(new PrintSlot(x + 6, y + 6, w - 12, h - 12, null));
    }

    /// <summary>
    /// Converts one grayscale image item into a PNG of at most 1024 pixels on the longer side and
    /// returns its path.
    /// </summary>
    private string SavePreview(KDicomDS ds)
    {
        var items = ds.GetElement(0x2020, 0x0110, null!);
        if (items?.Children.Count != 1) throw new PrintError(0x0120, "One Basic Grayscale Image Sequence item is required.");
        var item = items.Children[0];
        int Us(ushort tag) => ds.GetElement(0x0028, tag, item)?.GetValueUS(0) ?? 0;
        var rows = Us(0x0010);
        var columns = Us(0x0011);
        var bits = Us(0x0100);
        var stored = Us(0x0101);
        var high = Us(0x0102);
        var photometric = ds.GetElement(0x0028, 0x0004, item)?.GetValueCS(0);
        // Accepts only unsigned, single-sample 8- or 16-bit monochrome data whose high bit is
        // stored minus 1; missing values read as 0 and therefore fail.
        if (rows == 0 || columns == 0 || bits is not (8 or 16) || stored < 1 || stored > bits || high != stored - 1 || Us(0x0002) != 1 || Us(0x0103) != 0 || photometric is not ("MONOCHROME1" or "MONOCHROME2"))
            throw new PrintError(0x0106, "Unsupported grayscale pixel format.");
        var pixels = ds.GetElement(0x7FE0, 0x0010, item) ?? throw new PrintError(0x0120, "Pixel Data is required.");
        if (pixels.GetLength() < (long)rows * columns * (bits / 8)) throw new PrintError(0x0106, "Pixel Data is incomplete.");
        var polarity = ds.GetElement(0x2020, 0x0020, null!)?.GetValueCS(0) ?? "NORMAL";
        if (polarity is not ("NORMAL" or "REVERSE")) throw new PrintError(0x0106, "Unsupported polarity.");
        // Only downscales: for example, 2048 rows by 1536 columns gives scale 0.5 and a 768 by
        // 1024 output, while small images keep their size.
        var scale = Math.Min(1.0, 1024.0 / Math.Max(rows, columns));
        var h = Math.Max(1, (int)(rows * scale));
        var w = Math.Max(1, (int)(columns * scale));
        var output = new byte[w * h];
        var data = pixels.GetValue();
        var mask = (1 << stored) - 1;
        // MONOCHROME1 and REVERSE polarity each flip the gray scale, so both together cancel out
        // and leave the values unchanged.
        var invert = photometric == "MONOCHROME1" ^ polarity == "REVERSE";
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                // Nearest-neighbour sampling maps each output pixel back to a source row and
                // column, then multiplies by the bytes per sample.
                var offset = ((int)((long)y * rows / h) * columns + (int)((long)x * columns / w)) * (bits / 8);
                // Masks to the stored bits and stretches to 0 to 255; with 12 stored bits, mask
                // 4095 turns 4095 into 255 and 2048 into 127. Sixteen-bit samples are read
                // little-endian.
                var v = ((bits == 8 ? data[offset] : BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset, 2))) & mask) * 255 / mask;
                output[y * w + x] = (byte)(invert ? 255 - v : v);
            }
        // Reserves a file slot before writing and gives it back right away when the cap is
        // exceeded.
        if (Interlocked.Increment(ref imageFiles) > 256)
        {
            Interlocked.Decrement(ref imageFiles);
            throw new PrintError(0x0213, "Print preview storage is full. Restart Bunny to clear previews.");
        }
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".png");
        try
        {
            // The stride equals the width because Gray8 uses one byte per pixel.
            var bitmap = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Gray8, null, output, w);
            bitmap.Freeze();
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using var stream = File.Create(path);
            encoder.Save(stream);
            return path;
        }
        catch
        {
            // Undoes the reservation and removes any partly written file, then rethrows so the
            // caller reports the failure.
            Interlocked.Decrement(ref imageFiles);
            if (File.Exists(path)) File.Delete(path);
            throw;
        }
    }

    /// <summary>
    /// Clears the queued pages and deletes the preview folder. A deletion failure is only logged,
    /// so Dispose does not throw for locked files.
    /// </summary>
    public void Dispose()
    {
        lock (gate) pages.Clear();
        try { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
        catch (Exception e) { Log.Warn(e, "Could not remove print preview files."); }
    }
}
