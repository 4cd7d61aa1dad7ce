/*
 * Tests the viewer's UI-free rules on small inputs made here. It covers comparing images for each
 * sort order, reading colour tables, running work on the queue, the tag listing of a made file,
 * and reading user settings with fallbacks.
 */
using System.IO;
using PrineNia.Imaging;
using PrineNia.Settings;

namespace PrineNia.Tests;

/// <summary>The UI-free imaging rules of the viewer: image sorting, colour tables, the work
/// queue, the tag listing and the settings readers.</summary>
public class PrineNiaImagingTests
{
    /// <summary>
    /// A one-frame CT record; only the series, instance and acquisition numbers and the z position
    /// vary, and the SOP UID ends in the instance number.
    /// </summary>
    static DicomMetadata Image(int series, int instance, int acquisition, double z = 0) =>
        new(1, 1, "1.2", "1.2.3", "1.2.3." + instance, "", "CT", "ORIGINAL", [new DicomFrameMetadata([0, 0, z], null, null, null, null)])
        { SeriesNumber = series, InstanceNumber = instance, AcquisitionNumber = acquisition };

    [Fact]
    public void SortingGroupsBySeriesThenByTheChosenNumbers()
    {
        // a is series 1, image 2, acquisition 1; b is 1, 1, 2; c is 2, 0, 0. Series decides a
        // before c. Image number puts a after b, and acquisition number puts a before b.
        DicomMetadata a = Image(1, 2, 1), b = Image(1, 1, 2), c = Image(2, 0, 0);
        Assert.True(ImageSorting.Compare(a, 0, c, 0, ImageSortOrder.SeriesImageAcquisition) < 0);
        Assert.True(ImageSorting.Compare(a, 0, b, 0, ImageSortOrder.SeriesImageAcquisition) > 0);
        Assert.True(ImageSorting.Compare(a, 0, b, 0, ImageSortOrder.SeriesAcquisitionImage) < 0);
        // Slice position compares only z, whatever the series.
        Assert.True(ImageSorting.Compare(Image(2, 0, 0, -5), 0, Image(1, 0, 0, 5), 0, ImageSortOrder.SlicePosition) < 0);
    }

    [Fact]
    public void ColorTableReadsShortAndLongEntriesAndRejectsEmptyFiles()
    {
        var dir = Dcmtk.TempDir();
        var path = Path.Combine(dir, "Test.lut");
        // S entries give 8-bit colours; L entries give 16-bit ones scaled down, so index 255 gets
        // 65535→255, 256→1, 0→0. The last three bytes are entry 255, and the name comes from the
        // file name.
        File.WriteAllLines(path, ["# comment", "S 0 10 20 30", "L 255 65535 256 0"]);
        var lut = ColorLookupTable.Read(path);
        Assert.Equal("Test", lut.Name);
        Assert.Equal(new byte[] { 10, 20, 30 }, lut.Colors[..3].ToArray());
        Assert.Equal(new byte[] { 255, 1, 0 }, lut.Colors[^3..].ToArray());
        // Index 256 is past the last entry; a file with nothing but comments has no entries.
        File.WriteAllLines(path, ["S 256 1 2 3"]);
        Assert.Throws<InvalidDataException>(() => ColorLookupTable.Read(path));
        File.WriteAllLines(path, ["# nothing"]);
        Assert.Throws<InvalidDataException>(() => ColorLookupTable.Read(path));
    }

    [Fact]
    public async Task WorkQueueRunsWorkAndRefusesCancelledWork()
    {
        // WaitAsync keeps a stuck queue from hanging the test beyond 30 seconds.
        Assert.Equal(42, await DicomWorkQueue.RunAsync(() => 42).WaitAsync(TimeSpan.FromSeconds(30)));
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => DicomWorkQueue.RunAsync(() => 1, cancelled.Token));
    }

    [Fact]
    public void TagListingShowsEveryElementWithItsValue()
    {
        // The listing writes tags as (gggg:eeee), then a tab and the VR; it indents sequence items
        // and shows binary values by a placeholder.
        var file = Dcmtk.Make(Dcmtk.TempDir(), "tags", Dcmtk.Dump);
        var text = DicomTagText.Read(file);
        Assert.Contains("(0010:0010)\tPN", text);
        Assert.Contains("[Doe^John]", text);
        Assert.Contains("    Item 1", text);
        Assert.Contains("[Binary data]", text);
    }

    [Fact]
    public void SettingsReadersUseStoredValuesAndDefaults()
    {
        var dir = Dcmtk.TempDir();
        var path = Path.Combine(dir, "UserSetting.xml");
        File.WriteAllText(path, """
            <Setting>
              <Preference><MonitorPixelX value="0.25"/><MonitorPixelY value="x"/></Preference>
              <PaperPrint><MediaName value="ISOA4"/></PaperPrint>
            </Setting>
            """);
        // MonitorPixelX is valid, MonitorPixelY is not a number, and MediaName is read back as
        // text.
        var settings = new PrineNiaSettings(dir);
        Assert.True(settings.ReadUserSettings(path));
        Assert.Equal(0.25, settings.GetPrefMonitorPixelX());
        // Text that is no number reads as the default.
        Assert.Equal(0.0, settings.GetPrefMonitorPixelY());
        Assert.Equal("ISOA4", settings.GetValueString("PaperPrint", "MediaName"));
        // A file with another root is refused and the values read before stay.
        File.WriteAllText(path, "<Other/>");
        Assert.False(settings.ReadUserSettings(path));
        Assert.Equal(0.25, settings.GetPrefMonitorPixelX());
    }
}
