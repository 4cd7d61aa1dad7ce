/*
 * Two tests on files made in a temporary folder. One reads display metadata from the shared dump
 * with series, acquisition, instance numbers and image position appended. The other round-trips
 * workspace and annotation XML and checks that bad input is refused.
 */
using System.Xml.Linq;
using PrineNia.Imaging;
using Xunit;

namespace PrineNia.Tests;

/// <summary>
/// Reading DICOM for display, and the workspace and annotation files, on files made here (only the
/// parts that run without WPF types; sorting and the tag listing are in PrineNiaImagingTests).
/// </summary>
public sealed class PrineNiaDicomReadTests : IDisposable
{
    readonly string dir = Dcmtk.TempDir();
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void ReadsMetadataForDisplay()
    {
        // (0020,0012) is the acquisition number and (0020,0013) the instance number, so the
        // numbers read as (3, 4, 5) below.
        var metadata = DicomImageLoader.ReadMetadata(Dcmtk.Make(dir, "ct", Dcmtk.Dump + """

            (0020,0011) IS [3]
            (0020,0012) IS [5]
            (0020,0013) IS [4]
            (0020,0032) DS [0\0\-7.5]
            """, "+te"));
        Assert.Equal((2, 2, "CT"), (metadata.Rows, metadata.Columns, metadata.Modality));
        Assert.Equal(("1.2.826.0.1.3680043.2.1125.1.2", "1.2.826.0.1.3680043.2.1125.1.3", "1.2.826.0.1.3680043.2.1125.1.1"),
            (metadata.StudyUid, metadata.SeriesUid, metadata.SopInstanceUid));
        Assert.Equal((3, 4, 5), (metadata.SeriesNumber, metadata.InstanceNumber, metadata.AcquisitionNumber));
        var frame = Assert.Single(metadata.Frames);
        Assert.Equal([0.5, 0.25], frame.PixelSpacing!);
        // The backslash-separated position becomes three doubles for the single frame.
        Assert.Equal([0, 0, -7.5], frame.Position!);
    }

    [Fact]
    public void SavesAndLoadsWorkspaceAndAnnotationFiles()
    {
        string workspace = Path.Combine(dir, "user", "Workspace.xml");
        var palette = XElement.Parse("""
            <Palette row="1" col="2">
              <Pane x="0" y="0" row="1" col="1" seed="3"><Image uid="1.2.3" frame="0" width="400" center="40" zoom="1.5" wpf_rotation="90" /></Pane>
              <Pane x="1" y="0" link="0" />
            </Palette>
            """);
        // Saved, read back and reparsed; DeepEquals passes only if every element and attribute is
        // unchanged.
        WorkspaceXml.Save(workspace, WorkspaceXml.Document([palette]));
        var loaded = WorkspaceXml.Read(workspace);
        Assert.True(XNode.DeepEquals(palette, XElement.Parse(Assert.Single(loaded.Root!.Elements("Palette")).ToString())));
        // A pane linked to a pane right of it is refused before anything is written.
        palette.Elements("Pane").First().SetAttributeValue("link", "1");
        string refused = Path.Combine(dir, "other", "Workspace.xml");
        Assert.Throws<InvalidDataException>(() => WorkspaceXml.Save(refused, WorkspaceXml.Document([palette])));
        // The folder is checked to show that validation fails before any directory is created.
        Assert.False(Directory.Exists(Path.GetDirectoryName(refused)));

        string annotation = Path.Combine(dir, "annotation.xml");
        // The file is tied to UID 1.2.3; loading it for another UID throws.
        AnnotationXml.Save(annotation, AnnotationXml.Document("1.2.3", []));
        Assert.Empty(AnnotationXml.Load(annotation, "1.2.3"));
        Assert.Throws<InvalidDataException>(() => AnnotationXml.Load(annotation, "1.2.4"));
        // No other files starting with annotation.xml are left behind by the save.
        Assert.Single(Directory.GetFiles(dir, "annotation.xml*"));
    }
}
