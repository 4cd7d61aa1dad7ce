/*
 * Reads mammography rules from an XML file whose root must be "Mammo". A Dataset section maps ids
 * to hex tag numbers, and Manufacturer elements hold Rule elements. Identify reads the tags
 * through those ids and accepts only MG, or CR of the breast. It then picks a rule by
 * manufacturer, modality and model, and the rule's view and lat attributes choose which tags
 * decide the view and the side. BuildOverlay turns acquisition fields into multi-line text placed
 * in a corner that depends on the side.
 */
using PrineNia.KDicom;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace PrineNia.Imaging;

public sealed record MammographyInfo(string View, bool Left);

public sealed class Mammography
{
	private readonly XElement root;
	/// <summary>
	/// Stays null until Load succeeds.
	/// </summary>
	public static Mammography? Rules { get; private set; }

	public Mammography(string path)
	{
		// DTDs are prohibited and no resolver is set, so no external content is fetched while
		// parsing.
		using var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
		root = XDocument.Load(reader).Root ?? throw new InvalidDataException("Mammo root missing");
		if (root.Name != "Mammo") throw new InvalidDataException("Invalid Mammo root");
	}

	public static void Load(string path)
	{
		// Cleared first, so a failed load leaves no earlier rules behind.
		Rules = null;
		// A missing path falls back to the bundled default file. Only I/O, access, XML and
		// invalid-data errors are caught and traced.
		try { Rules = new Mammography(File.Exists(path) ? path : Path.Combine(AppContext.BaseDirectory, "DefaultSettings", "Mammo.xml")); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException or InvalidDataException) { System.Diagnostics.Trace.WriteLine(e.Message); }
	}

	public MammographyInfo? Identify(KDicomDataset ds)
	{
		string Value(string id)
		{
			// An id absent from the Dataset section reads as an empty string.
			var entry = root.Element("Dataset")?.Elements("Tag").FirstOrDefault(t => (string?)t.Attribute("id") == id);
			if (entry == null) return "";
			// Group and element attributes are parsed as hexadecimal.
			var tag = new KDicomTag(Convert.ToUInt16((string?)entry.Attribute("group"), 16), Convert.ToUInt16((string?)entry.Attribute("element"), 16));
			try { return ds.Contains(tag) ? ds.GetString(tag).Trim() : ""; } catch (KDicomDataException) { return ""; }
		}

		if (Value("SOPClassUID") == "1.2.840.10008.5.1.4.1.1.13.1.3") return null; // tomosynthesis
		string modality = Value("Modality").ToUpperInvariant(); string body = Value("BodyPart").ToUpperInvariant();
		if (!(modality == "MG" || (modality == "CR" && (body == "BREAST" || body == "MAMMO")))) return null;
		var manuF = root.Elements("Manufacturer");
		// Uses the exact manufacturer name, otherwise the entry named "Default".
		var manu = manuF.FirstOrDefault(m => (string?)m.Attribute("name") == Value("Manu")) ??
				   manuF.FirstOrDefault(m => (string?)m.Attribute("name") == "Default");
		// Takes the first rule whose modality matches and whose model is empty or equal to the
		// dataset's.
		var rule = manu?.Elements("Rule").FirstOrDefault(r => (string?)r.Attribute("modality") == modality &&
			(string.IsNullOrEmpty((string?)r.Attribute("model")) || (string?)r.Attribute("model") == Value("Model")));
		if (rule == null) return null;
		string viewPos = Value("ViewPos").ToUpperInvariant();
		string laterality = Value("Laterality").ToUpperInvariant();
		string[] orientation = Value("PatOrt").ToUpperInvariant().Split('\\');
		string[] acquisition = Value("AcqDesc").ToUpperInvariant().Split([',', '\\', ' '], StringSplitOptions.RemoveEmptyEntries);
		// For ViewPos, MG or any laterality maps ML to MLO and keeps other positions. Otherwise RL
		// and LL mean MLO and anything else means CC. For AcqDesc, "R CC" splits to R and CC, and
		// the last CC or ML token gives CC. With no such token the view is empty.
		string view = (string?)rule.Attribute("view") switch
		{
			"ViewPos" => modality == "MG" || laterality.Length > 0 ? (viewPos is "ML" or "MLO" ? "MLO" : viewPos) : viewPos is "RL" or "LL" ? "MLO" : "CC",
			"AcqDesc" => acquisition.LastOrDefault(v => v.StartsWith("CC") || v.StartsWith("ML")) is string last ? last.StartsWith("CC") ? "CC" : "MLO" : "",
			"PatOrt" => orientation.ElementAtOrDefault(1) is "FR" or "FL" ? "MLO" : "CC",
			"PatPos" => Value("PatPos").ToUpperInvariant() == "ERECT" ? "CC" : "MLO",
			_ => ""
		};
		// An unknown rule attribute falls through to false, which means right. For PatOrt, "A\FR"
		// starts with A, so the image is left.
		bool left = (string?)rule.Attribute("lat") switch
		{
			"ImageLat" => Value("ImageLat").StartsWith("L", StringComparison.OrdinalIgnoreCase),
			"ViewPos" => viewPos is "LL" or "LLD",
			"AcqDesc" => acquisition.LastOrDefault(v => v is "L" or "R") == "L",
			"Laterality" => laterality.StartsWith("L"),
			"PatOrt" => orientation.FirstOrDefault() == "A",
			_ => false
		};
		return new MammographyInfo(view, left);
	}

	public static OverlayText BuildOverlay(KDicomDataset ds, MammographyInfo info)
	{
		string Read(KDicomTag tag)
		{ try { return ds.Contains(tag) ? ds.GetString(tag) : ""; } catch (KDicomDataException) { return ""; } }
		// YYYYMMDD becomes YYYY/MM/DD, and HHMMSS with any fraction becomes HH:MM:SS with the
		// fraction dropped.
		string date = Read(KDicomTag.AcquisitionDate), time = Read(KDicomTag.AcquisitionTime);
		if (date.Length == 8) date = $"{date[..4]}/{date.Substring(4, 2)}/{date[6..]}";
		if (time.Length >= 6) time = $"{time[..2]}:{time.Substring(2, 2)}:{time.Substring(4, 2)}";
		string[] parts = [
			$"{date} {time}".Trim(),Read(KDicomTag.ImageType).Split('\\')[0],Read(KDicomTag.Modality),
			Read(KDicomTag.BodyPartExamined),"Se:"+Read(KDicomTag.SeriesNumber),"Ac:"+Read(KDicomTag.AcquisitionNumber),
			"Im:"+Read(KDicomTag.InstanceNumber),info.Left?"L":"R",info.View];
		// Leaves out empty entries and labels whose value is empty, such as "Se:".
		string text = string.Join("\n", parts.Where(x => x.Length > 0 && !x.EndsWith(':')));
		// Left images put the text in OverlayText's second slot, and right images in its first.
		return info.Left ? new("", text, "", "") : new(text, "", "", "");
	}
}
