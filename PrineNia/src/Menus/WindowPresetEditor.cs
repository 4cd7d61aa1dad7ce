/*
 * Edits the station list of one modality in the window preset file. The constructor loads the file
 * or starts a new document, and finds or adds the modality element. It then makes sure both the
 * Default station and the requested station exist, so even a new file has them. Save writes
 * through a temp file and keeps the previous file as a .bak copy.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace PrineNia.Menus;

public sealed class WindowPresetEditor
{
    private readonly string path;
    private readonly XDocument document;
    private readonly XElement modality;

    public WindowPresetEditor(string path, string modalityName, string station)
    {
        this.path = path;
        if (File.Exists(path))
        {
            using var reader = XmlReader.Create(path, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            document = XDocument.Load(reader);
            if (document.Root?.Name != "WindowPreset")
            {
                throw new InvalidDataException("Invalid WindowPreset.xml");
            }
        }
        else
        {
            document = new(new XElement("WindowPreset"));
        }

        modality = document.Root!.Elements("Modality").FirstOrDefault(e => (string?)e.Attribute("name") == modalityName)
            ?? new("Modality", new XAttribute("name", modalityName));
        // A newly created modality has no parent yet and must be attached to the root. An existing
        // one is already attached.
        if (modality.Parent is null)
        {
            document.Root.Add(modality);
        }

        EnsureStation("Default");
        EnsureStation(station);
    }

    /// <summary>
    /// A station without a name attribute is reported as Default.
    /// </summary>
    public IEnumerable<string> Stations => modality.Elements("Station").Select(e => (string?)e.Attribute("name") ?? "Default");

    public XElement EnsureStation(string name)
    {
        // A blank or whitespace name means the Default station, so callers cannot create an
        // unnamed station.
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "Default";
        }

        var station = modality.Elements("Station").FirstOrDefault(e => (string?)e.Attribute("name") == name);
        if (station is null)
        {
            // New stations get an empty default attribute next to their name.
            station = new("Station", new XAttribute("name", name), new XAttribute("default", ""));
            modality.Add(station);
        }

        return station;
    }

    public void DeleteStation(string name)
    {
        if (!string.IsNullOrWhiteSpace(name) && name != "Default")
        {
            // Default and blank names are never removed. For a name that does not exist,
            // EnsureStation adds a station and it is removed right away, so the document ends up
            // unchanged.
            EnsureStation(name).Remove();
        }
    }

    public void Save()
    {
        // The directory is taken from the full path, because a bare file name has an empty
        // directory part, which CreateDirectory rejects.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            document.Save(temp);
            if (File.Exists(path))
            {
                // ChangeExtension swaps the extension rather than appending to it, so
                // WindowPreset.xml is backed up as WindowPreset.bak, overwriting any earlier
                // backup.
                File.Copy(path, Path.ChangeExtension(path, ".bak"), true);
            }
            File.Move(temp, path, true);
        }
        finally
        {
            // The temp file remains only if saving or moving failed, and it is deleted either way.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
