/*
 * Edits toolbar settings and keyboard shortcuts for the menu tree, and keeps key assignments
 * unique across the menus and the window presets file. The constructor builds the definitions,
 * overlays the saved menu file and loads the preset document if it exists. AssignKey takes a key
 * away from any other owner before giving it to the target. Save writes the changed documents as a
 * group: all temp files are written first, then moved into place, then the settings are saved, and
 * any failure rolls back the files already replaced.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;
using PrineNia.Settings;

namespace PrineNia.Menus;

public sealed class ToolbarEditor
{
    private readonly string menuPath;
    private readonly string presetPath;
    private readonly XDocument? presets;
    /// <summary>
    /// Set only when AssignKey clears a preset's key, so the presets file is rewritten only when it
    /// actually changed.
    /// </summary>
    private bool presetsChanged;

    public IReadOnlyList<MenuDefinition> Menus { get; }
    public bool IsDirty { get; private set; }

    public ToolbarEditor(PrineNiaSettings settings)
    {
        menuPath = Path.Combine(settings.GetPathUserSetting(), "ViewerMenu.xml");
        presetPath = Path.Combine(settings.GetPathUserSetting(), "WindowPreset.xml");
        Menus = PrineNiaMenuDefine.Create(settings);
        ToolbarConfiguration.Read(menuPath, Menus);

        if (File.Exists(presetPath))
        {
            using var reader = XmlReader.Create(presetPath, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            presets = XDocument.Load(reader);
            if (presets.Root?.Name != "WindowPreset")
            {
                throw new InvalidDataException("Invalid WindowPreset.xml");
            }
        }
    }

    /// <summary>
    /// Marks the editor dirty after changes made directly on a definition, so the next Save writes
    /// the menu file.
    /// </summary>
    public void Changed() => IsDirty = true;

    public string FindOwner(MenuShortcut key, MenuDefinition? excluding)
    {
        // An empty key has no owner, so no conflict is reported.
        if (key.Key == default)
        {
            return "";
        }

        // Menus are checked before presets. The definition being edited is excluded so that its
        // own key does not count as a conflict.
        var owner = ToolbarConfiguration.Flatten(Menus).FirstOrDefault(m => !ReferenceEquals(m, excluding) && m.Shortcut == key);
        if (owner is not null)
        {
            return owner.Header;
        }

        return (string?)presets?.Descendants("Preset").FirstOrDefault(p => MenuShortcut.Read(p) == key)?.Attribute("name") ?? "";
    }

    public void AssignKey(MenuDefinition target, MenuShortcut key)
    {
        if (key.Key != default)
        {
            foreach (var item in ToolbarConfiguration.Flatten(Menus).Where(m => !ReferenceEquals(m, target) && m.Shortcut == key))
            {
                item.Shortcut = default;
            }

            // The matches are copied to an array before their shortcuts are cleared, because
            // clearing them changes the tree the query walks.
            foreach (var preset in presets?.Descendants("Preset").Where(p => MenuShortcut.Read(p) == key).ToArray() ?? [])
            {
                default(MenuShortcut).Write(preset);
                presetsChanged = true;
            }
        }

        target.Shortcut = key;
        IsDirty = true;
    }

    public void Save(Func<bool> saveSettings)
    {
        // When nothing was edited, only the settings callback runs and a false result is raised as
        // an error.
        if (!IsDirty)
        {
            if (!saveSettings())
            {
                throw new IOException("Settings save failed.");
            }

            return;
        }

        var files = new List<(string Path, XDocument Document)> { (menuPath, ToolbarConfiguration.CreateDocument(menuPath, Menus)) };
        if (presetsChanged && presets is not null)
        {
            files.Add((presetPath, presets));
        }

        var backups = new List<(string Target, string Temp, byte[]? Original)>();
        var moved = 0;
        try
        {
            foreach (var (path, document) in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // Each original file is kept in memory before anything is replaced, or null when
                // it did not exist, so the catch block can restore it.
                backups.Add((path, temp, File.Exists(path) ? File.ReadAllBytes(path) : null));
                document.Save(temp);
            }

            foreach (var backup in backups)
            {
                // A move happens only after every temp file has been written, so a failed write
                // leaves all targets untouched.
                File.Move(backup.Temp, backup.Target, true);
                moved++;
            }

            if (!saveSettings())
            {
                throw new IOException("Settings save failed.");
            }
        }
        catch
        {
            // Only files that were actually replaced are restored, newest first. A target that did
            // not exist before is deleted instead.
            foreach (var (target, _, original) in backups.Take(moved).Reverse())
            {
                if (original is null) File.Delete(target); else File.WriteAllBytes(target, original);
            }
            throw;
        }
        finally
        {
            // Removes temp files that were never moved, whether the save succeeded or failed.
            foreach (var backup in backups.Where(b => File.Exists(b.Temp)))
            {
                File.Delete(backup.Temp);
            }
        }
    }
}
