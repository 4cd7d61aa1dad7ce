/*
 * Holds the font settings as an immutable record and keeps a shared Current instance. Load
 * replaces Current from the XML file only if the file parses and IsValid holds. Save validates the
 * values, writes them and sets Current. Apply then copies the values into application resources.
 */
using System;
using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace DCMViewer;

public sealed record ViewerSettings(string FontFace = "Segoe UI", double FontSize = 13, double OverlayFontSize = 12)
{
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SYTEREL", "DCMViewer", "Settings.xml");

    public static ViewerSettings Current { get; private set; } = new();

    public static void Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return;
            // DTD processing is prohibited and no resolver is set, so the file cannot pull in
            // external entities.
            using var reader = XmlReader.Create(SettingsPath, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            var root = XElement.Load(reader);
            // A missing attribute falls back to its default. A non-numeric size throws
            // FormatException, which is swallowed below and leaves Current unchanged.
            var settings = new ViewerSettings(
                (string?)root.Attribute("FontFace") ?? "Segoe UI",
                (double?)root.Attribute("FontSize") ?? 13,
                (double?)root.Attribute("OverlayFontSize") ?? 12);
            if (settings.IsValid) Current = settings;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or FormatException or OverflowException) { }
    }

    public bool IsValid => !string.IsNullOrWhiteSpace(FontFace) &&
        double.IsFinite(FontSize) && FontSize is >= 10 and <= 24 &&
        double.IsFinite(OverlayFontSize) && OverlayFontSize is >= 10 and <= 32;

    public void Save()
    {
        if (!IsValid)
            throw new InvalidDataException("Choose a font, a UI size from 10 to 24, and an overlay size from 10 to 32.");
        var path = SettingsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The settings are written to a temporary file and then moved over the target, so a failed
        // write leaves the previous file intact.
        var temp = path + ".tmp";
        new XElement("Settings",
            new XAttribute("FontFace", FontFace),
            new XAttribute("FontSize", FontSize),
            new XAttribute("OverlayFontSize", OverlayFontSize)).Save(temp);
        File.Move(temp, path, true);
        Current = this;
    }

    public void Apply()
    {
        var resources = System.Windows.Application.Current.Resources;
        resources["ViewerFontFamily"] = new FontFamily(FontFace);
        resources["ViewerFontSize"] = FontSize;
        // The toolbar sizes grow with the font size but have floors. At size 13, the width is
        // max(64, 65) = 65 and the height is max(66, 52) = 66.
        resources["ViewerToolbarWidth"] = Math.Max(64, FontSize * 5);
        resources["ViewerToolbarHeight"] = Math.Max(66, FontSize * 4);
    }
}
