/*
 * Turns a DICOM dataset into four corner texts using an XML overlay definition, builds small
 * frozen thumbnails for a series, and wraps VOI and modality lookup tables. TextOverlay.Read
 * parses the XML into per-SOP-class element lists and replaces its stored definitions only after
 * the whole parse succeeds. Build then picks the list for the dataset's SOP Class UID, falling
 * back to "default", and formats each corner by reading tag values through a delegate. That
 * delegate reads either live from a dataset or from a dictionary captured by Snapshot.
 * ThumbnailLoader tries a stored thumbnail file, local or downloaded, and otherwise renders the
 * series' first image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using PrineNia.ApplicationServices;
using PrineNia.KDicom;

namespace PrineNia.Imaging
{
    /// <summary>
    /// The four strings are filled from the LT, RT, LB and RB positions of the definition, in that
    /// order.
    /// </summary>
    public sealed record OverlayText(string LeftTop, string RightTop, string LeftBottom, string RightBottom)
    {
        public static OverlayText Empty { get; } = new("", "", "", "");
    }

    public sealed class TextOverlay
    {
        /// <summary>
        /// Keys are SOP Class UIDs or "default", compared ordinally; each list keeps all four
        /// positions' elements in document order, and Build filters them by position.
        /// </summary>
        private readonly Dictionary<string, List<OverlayElement>> definitions = new(StringComparer.Ordinal);

        /// <summary>
        /// Holds the message of the last failed Read and is reset to null by a successful one.
        /// </summary>
        public string? LastError { get; private set; }

        public bool Read(string path)
        {
            // DTD processing is prohibited and no resolver is set, so a document with a DOCTYPE
            // raises XmlException, which is reported through LastError.
            try
            {
                using XmlReader reader = XmlReader.Create(path, new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                });
                var root = XDocument.Load(reader).Root;
                // A missing or differently named root throws here, so Read returns false and the
                // previous definitions stay in use.
                if (root?.Name != "Overlay")
                {
                    throw new InvalidDataException(Localization.Text("Message.OverlayRootMissing", null));
                }

                // Parsing goes into a local dictionary so a failure partway leaves the stored
                // definitions untouched.
                var parsed = new Dictionary<string, List<OverlayElement>>(StringComparer.Ordinal);
                foreach (var sop in root.Elements("SOP"))
                {
                    string uid = (string?)sop.Attribute("uid") ?? "";
                    if (uid.Length == 0)
                    {
                        continue;
                    }

                    var elements = new List<OverlayElement>();
                    foreach (var position in sop.Elements("Position"))
                    {
                        string id = (string?)position.Attribute("id") ?? "";
                        // Position elements with any other id are ignored along with their
                        // elements.
                        if (id is not ("LT" or "RT" or "LB" or "RB"))
                        {
                            continue;
                        }

                        foreach (var element in position.Elements("Element"))
                        {
                            // The tag is read as hex, e.g. "00100020" gives 0x00100020; missing,
                            // non-hex or zero tags are skipped.
                            if (!uint.TryParse(
                                    (string?)element.Attribute("tag"),
                                    NumberStyles.HexNumber,
                                    CultureInfo.InvariantCulture,
                                    out uint tag)
                                || tag == 0)
                            {
                                continue;
                            }

                            elements.Add(
                                new OverlayElement(
                                    id,
                                    tag,
                                    (string?)element.Attribute("cr") != "0",
                                    (string?)element.Attribute("prefix") ?? "",
                                    (string?)element.Attribute("suffix") ?? ""));
                        }
                    }

                    // For a duplicate uid the first SOP wins; a SOP with no valid elements still
                    // stores an empty list, which blocks the "default" fallback for that class.
                    parsed.TryAdd(uid, elements);
                }

                definitions.Clear();
                foreach (var pair in parsed)
                {
                    definitions.Add(pair.Key, pair.Value);
                }

                LastError = null;
                return true;
            }
            catch (Exception ex)
                when (ex is IOException or UnauthorizedAccessException or XmlException or InvalidDataException)
            {
                LastError = ex.Message;
                return false;
            }
        }

        public OverlayText Build(KDicomDataset dataset, bool showPatientIdentity)
        {
            // A missing SOP Class UID yields "", which is never stored as a key because empty uids
            // are skipped, so "default" is used.
            string uid = dataset.GetSingleValueOrDefault(KDicomTag.SOPClassUID, "");
            return Build(uid, value => Value(dataset, value, showPatientIdentity));
        }

        internal OverlayText Build(IReadOnlyDictionary<uint, string> values, bool showPatientIdentity)
        {
            // 0x00080016 is the SOP Class UID tag, the same key Build uses for live datasets.
            string uid = values.GetValueOrDefault(0x00080016u, "");
            return Build(
                uid,
                tag =>
                {
                    if (!values.TryGetValue(tag, out string? value))
                    {
                        return "";
                    }

                    // Snapshot stores patient name, ID and birth date unmasked, so masking for
                    // this path happens here at build time.
                    return showPatientIdentity
                        || tag is not (0x00100010u or 0x00100020u or 0x00100030u)
                        ? value
                        : "******";
                });
        }

        private OverlayText Build(string uid, Func<uint, string> read)
        {
            // The exact SOP class is tried first, then "default"; with neither, all four corners
            // are empty.
            if (!definitions.TryGetValue(uid, out var elements)
                && !definitions.TryGetValue(
                    "default",
                    out elements!))
            {
                return OverlayText.Empty;
            }

            string At(string position)
            {
                var builder = new StringBuilder();
                foreach (var element in elements.Where(e => e.Position == position))
                {
                    string value = read(element.Tag);
                    // An empty value drops its prefix and suffix but its line break still applies,
                    // e.g. an empty element then "X", both with breaks, gives a newline then "X"
                    // after trimming.
                    if (value.Length > 0)
                    {
                        builder.Append(element.Prefix).Append(value).Append(element.Suffix);
                    }

                    if (element.NewLine)
                    {
                        builder.AppendLine();
                    }
                }

                // TrimEnd removes trailing line breaks and any trailing whitespace left by the
                // last suffix, not leading blank lines.
                return builder.ToString().TrimEnd();
            }

            return new OverlayText(At("LT"), At("RT"), At("LB"), At("RB"));
        }

        /// <summary>
        /// Captures every non-binary element as formatted text without masking, so the overlay can
        /// be rebuilt later without the dataset.
        /// </summary>
        internal static IReadOnlyDictionary<uint, string> Snapshot(KDicomDataset dataset)
        {
            var values = new Dictionary<uint, string>();
            foreach (var element in dataset.Elements)
            {
                // Pixel data and binary or unknown VRs are skipped because they have no useful
                // text form.
                if (element.GetTag() == KDicomTag.PixelData.Native
                    || element.GetchVR() is "OB" or "OW" or "OF" or "OD" or "OL" or "OV" or "UN")
                {
                    continue;
                }

                // Group goes in the high 16 bits and element in the low, e.g. group 0x0010,
                // element 0x0020 gives 0x00100020.
                uint tag = (uint)(element.GetTag().group << 16 | element.GetTag().element);
                values[tag] = Value(dataset, tag, true);
            }

            return values;
        }

        private static string Value(KDicomDataset dataset, uint value, bool showPatientIdentity)
        {
            // Reverses the packing used by Snapshot to get group and element back.
            var tag = new KDicomTag((ushort)(value >> 16), (ushort)value);
            if (!dataset.Contains(tag))
            {
                return "";
            }

            if (!showPatientIdentity && value is 0x00100010 or 0x00100020 or 0x00100030)
            {
                return "******";
            }

            try
            {
                string parsed = dataset.GetString(tag).Trim();
                if (value == 0x00100010)
                {
                    // Keeps the part before the first '=' and turns carets into spaces, so "A^B=C"
                    // becomes "A B".
                    parsed = parsed.Split('=')[0].Replace('^', ' ');
                }

                // A DA value of eight digits is rewritten as year/month/day separated by slashes;
                // values that do not parse are returned as trimmed.
                if (dataset.Find(tag)?.GetchVR() == "DA"
                    && DateTime.TryParseExact(
                        parsed,
                        "yyyyMMdd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var date))
                {
                    return date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
                }

                return parsed;
            }
            catch (KDicomDataException)
            {
                // A value that cannot be read is treated the same as an absent element.
                return "";
            }
        }
    }

    public sealed record OverlayOptions(
        TextOverlay Definition,
        bool Enabled = true,
        bool ShowPatientIdentity = true,
        bool ShowDimensions = true,
        bool ShowWindow = true,
        bool ShowZoom = true,
        bool ShowIndex = true,
        string FontFamily = "Segoe UI",
        double FontSize = 12);

    public static class ThumbnailLoader
    {
        /// <summary>
        /// Checks cancellation first, returns null when rendering is disabled, then tries the
        /// stored thumbnail before falling back to the first image.
        /// </summary>
        public static BitmapSource? Load(EnSeries series, CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            if (DicomImageLoader.RenderingDisabled)
            {
                return null;
            }

            // Azure paths are remote, so the local File.Exists check is skipped for them.
            if (!string.IsNullOrWhiteSpace(series.ThumbnailPath)
                && (series.Study.IsAzure || File.Exists(series.ThumbnailPath)))
            {
                try
                {
                    // For local studies source is null and the file is opened directly; both the
                    // stream and any downloaded source are disposed on leaving the block.
                    using var source = series.Study.IsAzure
                        ? AzureImageSource.Download(series.Study, series.ThumbnailPath, token)
                        : null;
                    using Stream stream = source != null ? source.Open() : File.OpenRead(series.ThumbnailPath);
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes fully during EndInit so the stream can be closed afterwards,
                    // and Freeze lets the bitmap cross threads.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.DecodePixelWidth = 200;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    return CreateSmallBitmap(image);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or NotSupportedException or ArgumentException)
                {
                    // Fall through to the first image below.
                }
            }

            var enImage = series.Images.FirstOrDefault();
            if (enImage is null)
            {
                return null;
            }

            try
            {
                // Any exception except out-of-memory and cancellation gives a null thumbnail.
                return DicomImageLoader.OpenThumbnail(enImage, token);
            }
            catch (Exception ex) when (ex
                is not OutOfMemoryException and not OperationCanceledException)
            {
                return null;
            }
        }

        internal static BitmapSource CreateSmallBitmap(BitmapSource source)
        {
            // Only shrinks, never enlarges: 800×400 gives 200/800 = 0.25, so 200×100, while a
            // 150×100 image keeps scale 1.
            double scale = Math.Min(1d, 200d / Math.Max(source.PixelWidth, source.PixelHeight));
            BitmapSource sized = scale < 1d
                ? new TransformedBitmap(source, new ScaleTransform(scale, scale))
                : source;
            // Row bytes are rounded up to whole bytes, e.g. 200 pixels at 24 bits gives (4800 + 7)
            // / 8 = 600.
            int bytesPerRow = checked(sized.PixelWidth * sized.Format.BitsPerPixel + 7) / 8;
            // The buffer is owned here and released when the method returns, after the new bitmap
            // has been created from it.
            using var pixels = new NativePixelBuffer(checked(bytesPerRow * sized.PixelHeight));
            sized.CopyPixels(Int32Rect.Empty, pixels.Pointer, pixels.Length, bytesPerRow);
            // The copy is fixed at 96 DPI and reuses the sized image's format and palette.
            var copy = BitmapSource.Create(
                sized.PixelWidth,
                sized.PixelHeight,
                96,
                96,
                sized.Format,
                sized.Palette,
                pixels.Pointer,
                pixels.Length,
                bytesPerRow);
            copy.Freeze();
            return copy;
        }
    }

    public sealed class VoiLookupTable
    {
        private readonly KDicomLutTable table;

        private VoiLookupTable(KDicomLutTable table) => this.table = table;
        public string Title => table.Explanation;
        public int First => table.Start;
        public double Center => table.Center;
        public double Width => table.Width;

        /// <summary>
        /// Mapping is delegated to the wrapped table with the caller's center and width, not the
        /// stored ones.
        /// </summary>
        public byte Map(double raw, double center, double width)
            => table.Map(raw, center, width);

        /// <summary>
        /// (0028,3010) is the VOI LUT Sequence; every table in it is returned, possibly none.
        /// </summary>
        internal static IReadOnlyList<VoiLookupTable> Read(KDicomDataset dataset)
            => KDicomLUT.ReadTables(dataset, new KDicomTag(0x0028, 0x3010))
                .Select(t => new VoiLookupTable(t)).ToArray();

        /// <summary>
        /// (0028,3000) is the Modality LUT Sequence; only its first table is used, or null when
        /// there is none.
        /// </summary>
        internal static VoiLookupTable? ReadModality(KDicomDataset dataset)
            => KDicomLUT.ReadTables(dataset, new KDicomTag(0x0028, 0x3000))
                .Select(t => new VoiLookupTable(t)).FirstOrDefault();
    }
}
