/*
 * Holds the settings for one DICOM print destination as strings and flags, checks them, turns them
 * into a film box dataset and a physical film size in millimetres, and reads and writes a list of
 * them as XML. Load and Save share one static table that maps each string property to an XML group
 * and element, and get or set the properties by reflection, so an entry added to the table is
 * saved and loaded with no other code. The four Use flags are not in the table; they travel as a
 * "use" attribute of 1 or 0 on the matching FilmBox element. Film calls ushort.Parse on Min and
 * Max, which throws on values that Validate rejects.
 */
using PrineNia.KDicom;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Windows;
using System.Xml.Linq;

namespace PrineNia.Imaging
{
    internal sealed class DicomPrinter
    {
        public string Title { get; set; } = "";
        public string Host { get; set; } = "";
        public string Port { get; set; } = "104";
        public string Description { get; set; } = "";
        public string Priority { get; set; } = "MED";
        public string Destination { get; set; } = "PROCESSOR";
        public string Medium { get; set; } = "CLEAR FILM";
        public string Label { get; set; } = "";
        public string Orientation { get; set; } = "PORTRAIT";
        public string Trim { get; set; } = "NO";
        public string FilmSize { get; set; } = "14INX17IN";
        public string Polarity { get; set; } = "NORMAL";
        public string Magnification { get; set; } = "BILINEAR";
        public string Configuration { get; set; } = "";
        public string Min { get; set; } = "0";
        public string Max { get; set; } = "65535";
        public string Border { get; set; } = "BLACK";
        public string Empty { get; set; } = "BLACK";
        public bool UseMin { get; set; }
        public bool UseMax { get; set; }
        public bool UseBorder { get; set; }
        public bool UseEmpty { get; set; }
        public string Bits { get; set; } = "8";
        public string Manufacturer { get; set; } = "";
        public string Model { get; set; } = "";

        /// <summary>
        /// A shallow copy is enough here because every property is an immutable string or a bool,
        /// so editing the clone never changes the original.
        /// </summary>
        public DicomPrinter Clone() => (DicomPrinter)MemberwiseClone();

        /// <summary>
        /// Throws InvalidOperationException at the first broken rule, with a short message naming
        /// the field.
        /// </summary>
        public void Validate()
        {
            ValidateAE(Title);
            if (string.IsNullOrWhiteSpace(Host) || !int.TryParse(Port, out var port) || port is < 1 or > 65535) throw new InvalidOperationException("IP/Host, Port (1–65535)");
            if (Bits is not "8" and not "12") throw new InvalidOperationException("Bits: 8 / 12");
            // && binds tighter than ||, so each density is parsed only when its Use flag is set;
            // Min "abc" with UseMin false passes.
            if (UseMin && !ushort.TryParse(Min, out _) || UseMax && !ushort.TryParse(Max, out _)) throw new InvalidOperationException("Density: 0–65535");
            // Ordering is compared only when both densities are enabled; Min 100 with Max 50
            // fails.
            if (UseMin && UseMax && ushort.Parse(Min) > ushort.Parse(Max)) throw new InvalidOperationException("Min > Max");
            if (Label.Length > 64 || Configuration.Length > 1024) throw new InvalidOperationException("Film label/configuration too long.");
        }

        internal static void ValidateAE(string ae)
        {
            // One to sixteen printable ASCII characters (0x20–0x7E), whitespace-only rejected, and
            // no backslash, which DICOM uses to separate multiple values.
            if (string.IsNullOrWhiteSpace(ae) || ae.Length > 16 || ae.Any(c => c is < (char)0x20 or > (char)0x7e or '\\')) throw new InvalidOperationException("AE Title: ASCII, 1–16");
        }

        /// <summary>
        /// Returns millimetres; for example "14INX17IN" gives 14 × 25.4 = 355.6 by 17 × 25.4 =
        /// 431.8.
        /// </summary>
        public Size PhysicalSize(string settingDirectory)
        {
            var match = Regex.Match(FilmSize, @"^(\d+(?:\.\d+)?)(IN|CM)X(\d+(?:\.\d+)?)(IN|CM)$");
            if (!match.Success) throw new InvalidOperationException("Invalid film size: " + FilmSize);
            var width = double.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            var height = double.Parse(match.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
            // With a manufacturer or model set, the size comes from Printer.xml: the Film entry
            // whose col and row equal the parsed numbers (units ignored) supplies width and height
            // as written there, and no match throws.
            if (Manufacturer.Length > 0 || Model.Length > 0)
            {
                var film = XDocument.Load(Path.Combine(settingDirectory, "Printer.xml")).Root?.Elements("Manufacturer").FirstOrDefault(e => (string?)e.Attribute("name") == Manufacturer)?.Elements("Printer").FirstOrDefault(e => (string?)e.Attribute("name") == Model)?.Elements("Film").FirstOrDefault(e => (double?)e.Attribute("col") == width && (double?)e.Attribute("row") == height)
                    ?? throw new InvalidOperationException("Printer.xml: " + Manufacturer + " / " + Model + " / " + FilmSize);
                // A missing width or height attribute becomes 0, which the range check below
                // rejects.
                width = (double?)film.Attribute("width") ?? 0;
                height = (double?)film.Attribute("height") ?? 0;
            }
            else
            {
                width *= match.Groups[2].Value == "IN" ? 25.4 : 10;
                height *= match.Groups[4].Value == "IN" ? 25.4 : 10;
            }
            // Both sides must lie in (0, 2000]; LANDSCAPE then swaps them.
            if (width is <= 0 or > 2000 || height is <= 0 or > 2000) throw new InvalidOperationException("Invalid film dimensions.");
            return Orientation == "LANDSCAPE" ? new Size(height, width) : new Size(width, height);
        }

        public KDicomDS Film(int columns, int rows)
        {
            // On top of the base film box, these add the DICOM Trim, Configuration Information,
            // Min and Max Density, Border Density and Empty Image Density attributes, each
            // optional one only when its flag is set or its text is non-empty.
            var ds = KDicomPrint.CreateFilmBox(columns, rows, Orientation, FilmSize, Magnification);
            ds.AddElement(0x2010, 0x0140).AddValueCS(Trim);
            if (Configuration.Length > 0) ds.AddElement(0x2010, 0x0150).AddValueST(Configuration);
            if (UseMin) ds.AddElement(0x2010, 0x0120).AddValueUS(ushort.Parse(Min));
            if (UseMax) ds.AddElement(0x2010, 0x0130).AddValueUS(ushort.Parse(Max));
            if (UseBorder) ds.AddElement(0x2010, 0x0100).AddValueCS(Border);
            if (UseEmpty) ds.AddElement(0x2010, 0x0110).AddValueCS(Empty);
            return ds;
        }

        /// <summary>
        /// Each entry is property name, XML group element, child element name; the order sets
        /// element order in the saved file, and some names differ from the property (Host is "IP",
        /// FilmSize is "Size", Bits is "bits").
        /// </summary>
        private static readonly (string Property, string Group, string Name)[] fields =
        [
            (nameof(Host), "Network", "IP"), (nameof(Port), "Network", "Port"), (nameof(Description), "Network", "Desc"),
            (nameof(Priority), "FilmSession", nameof(Priority)), (nameof(Destination), "FilmSession", nameof(Destination)), (nameof(Medium), "FilmSession", nameof(Medium)), (nameof(Label), "FilmSession", nameof(Label)),
            (nameof(Orientation), "FilmBox", nameof(Orientation)), (nameof(Trim), "FilmBox", nameof(Trim)), (nameof(FilmSize), "FilmBox", "Size"), (nameof(Polarity), "FilmBox", nameof(Polarity)), (nameof(Magnification), "FilmBox", nameof(Magnification)), (nameof(Configuration), "FilmBox", nameof(Configuration)), (nameof(Min), "FilmBox", nameof(Min)), (nameof(Max), "FilmBox", nameof(Max)), (nameof(Border), "FilmBox", nameof(Border)), (nameof(Empty), "FilmBox", nameof(Empty)),
            (nameof(Bits), "ImageBox", "bits"), (nameof(Manufacturer), "Printer", nameof(Manufacturer)), (nameof(Model), "Printer", nameof(Model))
        ];

        internal static List<DicomPrinter> Load(string path)
        {
            // A missing file means no printers, but an existing file with another root element
            // throws.
            if (!File.Exists(path)) return [];
            var root = XDocument.Load(path).Root;
            if (root?.Name != "PrinterAEList") throw new InvalidDataException("PrinterAE.xml: PrinterAEList");
            return root.Elements("AE").Select(a =>
            {
                var printer = new DicomPrinter { Title = (string?)a.Attribute("title") ?? "" };
                foreach (var (property, group, name) in fields)
                {
                    var value = a.Element(group)?.Element(name);
                    // Elements that are absent keep the property defaults; an empty element sets
                    // the property to "".
                    if (value != null) typeof(DicomPrinter).GetProperty(property)!.SetValue(printer, value.Value);
                }
                foreach (var name in new[] { "Min", "Max", "Border", "Empty" })
                    typeof(DicomPrinter).GetProperty("Use" + name)!.SetValue(printer, (int?)a.Element("FilmBox")?.Element(name)?.Attribute("use") == 1);
                return printer;
            }).ToList();
        }

        internal static void Save(string path, IEnumerable<DicomPrinter> printers)
        {
            var root = new XElement("PrinterAEList");
            foreach (var printer in printers)
            {
                var ae = new XElement("AE", new XAttribute("title", printer.Title));
                root.Add(ae);
                foreach (var (property, group, name) in fields)
                {
                    // Group elements are created on first use, so each group appears once per AE
                    // in table order.
                    var parent = ae.Element(group);
                    if (parent == null)
                    {
                        parent = new XElement(group);
                        ae.Add(parent);
                    }
                    var element = new XElement(name, typeof(DicomPrinter).GetProperty(property)!.GetValue(printer));
                    parent.Add(element);
                    if (name is "Min" or "Max" or "Border" or "Empty")
                        element.SetAttributeValue("use", (bool)typeof(DicomPrinter).GetProperty("Use" + name)!.GetValue(printer)! ? 1 : 0);
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The temporary file sits beside the target so Replace or Move stays on one volume;
            // Replace keeps the previous file with a .bak extension.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                new XDocument(root).Save(temp);
                if (File.Exists(path))
                    File.Replace(temp, path, Path.ChangeExtension(path, "bak"));
                else
                    File.Move(temp, path);
            }
            finally
            {
                // Removes the temporary file if writing or replacing failed before it was moved.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}
