using System.Xml.Linq;
using DCMViewer;
using PrineNia.Imaging;
using PrineNia.KDicom;
using Xunit;

namespace PrineNia.Tests;

/// <summary>
/// DCMViewer's settings file under LocalApplicationData, which BunnyHome points at a temporary
/// folder, and the overlay definition its start loads from beside the program. Apply needs WPF and
/// is left out.
/// </summary>
public sealed class DCMViewerTests
{
    static readonly string File = Path.Combine(BunnyHome.Path, "SYTEREL", "DCMViewer", "Settings.xml");

    // Reading File sets XDG_DATA_HOME through BunnyHome before any test runs.
    public DCMViewerTests() => Directory.CreateDirectory(Path.GetDirectoryName(File)!);

    static void Write(string text) => System.IO.File.WriteAllText(File, text);

    [Fact]
    public void SettingsSaveAndLoadTheFile()
    {
        new ViewerSettings("Arial", 14, 20).Save();
        Assert.Equal(new ViewerSettings("Arial", 14, 20), ViewerSettings.Current);
        Assert.Equal("14", XElement.Load(File).Attribute("FontSize")!.Value);

        // Load reads what the file holds; missing attributes take the defaults.
        Write("""<Settings FontFace="Courier New" OverlayFontSize="32" />""");
        ViewerSettings.Load();
        Assert.Equal(new ViewerSettings("Courier New", 13, 32), ViewerSettings.Current);
    }

    [Fact]
    public void InvalidSettingsAreNeitherSavedNorLoaded()
    {
        new ViewerSettings("Arial", 10, 10).Save();
        var saved = System.IO.File.ReadAllText(File);
        foreach (var bad in new[] { new ViewerSettings(" ", 13, 12), new ViewerSettings("Arial", 25, 12),
            new ViewerSettings("Arial", 13, 9), new ViewerSettings("Arial", double.NaN, 12) })
        {
            Assert.False(bad.IsValid);
            Assert.Throws<InvalidDataException>(bad.Save);
        }
        Assert.Equal(saved, System.IO.File.ReadAllText(File));

        // An out-of-range, non-numeric or malformed file leaves the current settings as they were.
        foreach (var text in new[] { """<Settings FontSize="30" />""", """<Settings FontSize="big" />""", "<Settings" })
        {
            Write(text);
            ViewerSettings.Load();
            Assert.Equal(new ViewerSettings("Arial", 10, 10), ViewerSettings.Current);
        }
    }

    [Fact]
    public void StartOverlayDefinitionGivesPatientCornerText()
    {
        // As App.OnStartup reads it; the build copies DefaultSettings beside DCMViewer and the tests.
        TextOverlay overlay = new();
        Assert.True(overlay.Read(Path.Combine(AppContext.BaseDirectory, "DefaultSettings", "Overlay.xml")), overlay.LastError);
        string dir = Dcmtk.TempDir();
        try
        {
            using var file = KDicomFile.OpenMapped(Dcmtk.Make(dir, "ct", Dcmtk.Dump, "+te"));
            var text = overlay.Build(TextOverlay.Snapshot(file.Dataset), true);
            Assert.Contains("ID: ID42", text.LeftTop);
            Assert.Contains("Doe", text.LeftTop);
        }
        finally { Directory.Delete(dir, true); }
    }
}
