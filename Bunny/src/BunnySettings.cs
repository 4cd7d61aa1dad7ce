/*
 * Persists the listener port and worklist code page as JSON under local application data. Defaults
 * are returned when no file exists, and the values are validated on both load and save.
 */
using System.IO;
using System.Text.Json;

namespace Bunny;

public sealed record BunnySettings(
    int LocalPort = 3000,
    int WorklistCodePage = 0)
{
    static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Syterel", "Bunny", "settings.json");

    /// <summary>Loads user settings, falling back to defaults when none are saved.</summary>
    public static BunnySettings Load()
    {
        if (!File.Exists(SettingsPath)) return new BunnySettings();
        var loaded = JsonSerializer.Deserialize<BunnySettings>(File.ReadAllText(SettingsPath));
        // Only code pages 0, 874, 949 and 65001 are accepted. Null or out-of-range data throws
        // instead of falling back to defaults.
        if (loaded is null or { LocalPort: < 1 or > 65535 } or
            { WorklistCodePage: not (0 or 874 or 949 or 65001) })
            throw new InvalidDataException("Local Port must be a whole number from 1 to 65535.");
        return loaded;
    }

    /// <summary>Persists settings atomically after validating the endpoint.</summary>
    public void Save()
    {
        if (WorklistCodePage is not (0 or 874 or 949 or 65001))
            throw new InvalidDataException("Invalid worklist character encoding.");
        if (LocalPort is < 1 or > 65535)
            throw new InvalidDataException("Local Port must be a whole number from 1 to 65535.");
        _ = Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var temp = SettingsPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this));
        // Writing a .tmp file first and then moving it over the target keeps the old settings if
        // serialization or writing fails.
        File.Move(temp, SettingsPath, true);
    }
}
