/*
 * Produces a tab-separated text dump of a DICOM file: one line per element with tag, VR, length
 * and dictionary name, then an indented value line. Both Read overloads open the file through
 * DicomImageLoader, dispose it after formatting and share Format, which walks the meta information
 * first and then the dataset. Sequence items are nested four spaces per level, and cancellation is
 * checked before each element.
 */
using PrineNia.KDicom;
using PrineNia;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using System.Windows;

namespace PrineNia.Imaging
{
    public static class DicomTagText
    {
        public static string Read(EnImage image, CancellationToken token)
        {
            using var file = DicomImageLoader.ReadFile(image, token);
            return Format(file, token);
        }

        public static string Read(string path, CancellationToken token = default)
        {
            using var file = DicomImageLoader.ReadFile(path);
            return Format(file, token);
        }

        internal static string Format(KDicomFile file, CancellationToken token = default)
        {
            var text = new StringBuilder("Tag\t\tVR\tLength\t\tName\r\n");
            void Write(KDicomDataset ds, int depth)
            {
                foreach (var element in ds.Elements)
                {
                    token.ThrowIfCancellationRequested();
                    var key = element.GetTag();
                    var tag = new KDicomTag(key.group, key.element);
                    var indent = new string(' ', depth * 4);
                    var vr = element.GetchVR();
                    text.Append(indent).Append($"({key.group:X4}:{key.element:X4})\t{vr}\t0x{element.GetLength():X8}\t")
                        .Append(KDicomQuery.Default.GetName(key.group, key.element, "Unknown")).AppendLine();
                    // Items are numbered from 1; below depth 32 only the Item lines are written,
                    // so a deeply nested file cannot recurse without bound.
                    if (ds.TryGetSequence(tag, out var seq))
                    {
                        for (var i = 0; i < seq.Items.Count; i++)
                        {
                            text.Append(indent).Append("    Item ").Append(i + 1).AppendLine();
                            if (depth < 32) Write(seq.Items[i], depth + 1);
                        }
                    }
                    else if (tag == KDicomTag.PixelData || vr is "OB" or "OW" or "OF" or "OD" or "OL" or "OV" or "UN")
                        text.Append(indent).AppendLine("    [Binary data]");
                    else if (element.GetLength() > 65536) text.Append(indent).AppendLine("    [Value exceeds 64 KiB]");
                    else text.Append(indent).Append("    ").AppendJoin(' ', ds.Values(element).Select(v => "[" + v + "]")).AppendLine();
                }
            }
            Write(file.FileMetaInfo, 0);
            Write(file.Dataset, 0);
            return text.ToString();
        }
    }
}
