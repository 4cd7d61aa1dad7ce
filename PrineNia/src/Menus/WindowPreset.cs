/*
 * Reads window presets (a name, a center, a width and an optional shortcut) grouped by modality
 * and station, and looks them up with a fallback to the modality's Default station. A missing file
 * gives an empty set.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;
using PrineNia.ApplicationServices;

namespace PrineNia.Menus;

public sealed record WindowPreset(string Name, double Center, double Width)
{
    public MenuShortcut Shortcut { get; init; }
}

public sealed class WindowPresets
{
    /// <summary>
    /// Keyed by the modality and station name attributes, where a missing name becomes an empty
    /// string. A later duplicate pair replaces an earlier one.
    /// </summary>
    private readonly Dictionary<(string Modality, string Station), WindowPreset[]> presets = new();

    public static WindowPresets Read(string path)
    {
        var result = new WindowPresets();
        if (!File.Exists(path))
        {
            return result;
        }

        using var reader = XmlReader.Create(path, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        var root = XDocument.Load(reader).Root;
        if (root?.Name != "WindowPreset")
        {
            throw new InvalidDataException(Localization.Text("Message.PresetRootInvalid"));
        }

        foreach (var modality in root.Elements("Modality"))
        {
            foreach (var station in modality.Elements("Station"))
            {
                // Missing values default to center 0 and width 1. Text that does not parse as a
                // double makes the XAttribute conversion throw.
                result.presets[((string?)modality.Attribute("name") ?? "", (string?)station.Attribute("name") ?? "")] =
                    station.Elements("Preset").Select(p => new WindowPreset((string?)p.Attribute("name") ?? "", (double?)p.Attribute("center") ?? 0, (double?)p.Attribute("width") ?? 1) { Shortcut = MenuShortcut.Read(p) })
                        .Where(p => double.IsFinite(p.Center) && double.IsFinite(p.Width) && p.Width > 0).ToArray();
            }
        }
        return result;
    }

    /// <summary>
    /// A station with no entry or an empty list falls back to the modality's Default station; for
    /// example ("CT", "Room2") with no presets uses ("CT", "Default"). With neither, the result is
    /// an empty list.
    /// </summary>
    public IReadOnlyList<WindowPreset> Find(string modality, string station) =>
        presets.TryGetValue((modality, station), out var found) && found.Length > 0 ? found : presets.TryGetValue((modality, "Default"), out found) ? found : [];
}
