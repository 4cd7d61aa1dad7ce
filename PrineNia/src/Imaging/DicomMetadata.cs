/*
 * Builds an immutable summary of one DICOM instance from a KDicomDataset, covering image size,
 * identifying UIDs, per-frame geometry, lookup tables, shutters and acquisition values. Read asks
 * DicomImageParameters and VoiLookupTable to parse their parts, then resolves each frame's
 * geometry through the Item and Doubles helpers. Missing or unreadable values become empty
 * strings, zeros or nulls rather than errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrineNia.KDicom;

namespace PrineNia.Imaging;

public sealed record DicomMetadata(
    int Rows,
    int Columns,
    string StudyUid,
    string SeriesUid,
    string SopInstanceUid,
    string FrameOfReferenceUid,
    string Modality,
    string ImageType,
    IReadOnlyList<DicomFrameMetadata> Frames)
{
    public IReadOnlyList<VoiLookupTable> VoiLuts { get; init; } = Array.Empty<VoiLookupTable>();
    public string[] ShutterShapes { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Read fills this in x, width, y, height order, or leaves it null unless all four rectangle
    /// values were read. ShutterCircle holds center[0], center[1] and the radius, or null.
    /// </summary>
    public IReadOnlyList<double> ShutterRectangle { get; init; }
    public IReadOnlyList<double> ShutterCircle { get; init; }
    public string AccessionNumber { get; init; } = "";
    public int SeriesNumber { get; init; }
    public int InstanceNumber { get; init; }
    public int AcquisitionNumber { get; init; }
    public string InstanceCreationTime { get; init; } = "";
    public double EchoTime { get; init; }
    public MammographyInfo Mammography { get; init; }
    public string StationName { get; init; } = "";
    /// <summary>
    /// Both come from ImagerPixelSpacing. Its first value feeds Y and its second feeds X, and both
    /// stay null unless exactly two finite values are present.
    /// </summary>
    public double? ImagerPixelSpacingX { get; init; }
    public double? ImagerPixelSpacingY { get; init; }
    public double? SliceLocation { get; init; }
    /// <summary>
    /// The 20 applies when there is no positive frame time. Otherwise Read derives the rate from
    /// the frame time in milliseconds.
    /// </summary>
    public double FramesPerSecond { get; init; } = 20.0;
    public DicomImageParameters Parameters { get; init; } = new DicomImageParameters();
    public int FrameCount => Frames.Count;
    /// <summary>
    /// ImageType holds its values joined by backslashes, so each piece is compared
    /// case-insensitively. An empty string splits into one empty value and gives false.
    /// </summary>
    public bool IsLocalizer => ImageType.Split('\\').Any(value =>
        value.Equals("LOCALIZER", StringComparison.OrdinalIgnoreCase) ||
        value.Equals("SCOUT", StringComparison.OrdinalIgnoreCase));

    public static DicomMetadata Read(KDicomDataset dataset)
    {
        string Text(KDicomDataset ds, KDicomTag tag) => ds.GetSingleValueOrDefault(tag, "");
        var parameters = DicomImageParameters.Read(dataset);
        var shared = Item(dataset, KDicomTag.SharedFunctionalGroupsSequence);
        // A zero or negative frame count still produces one frame, so Frames is never empty after
        // Read.
        var frameCount = Math.Max(1, dataset.GetSingleValueOrDefault(KDicomTag.NumberOfFrames, 1));
        var frames = new DicomFrameMetadata[frameCount];
        for (var frame = 0; frame < frameCount; frame++)
        {
            var perFrame = Item(dataset, KDicomTag.PerFrameFunctionalGroupsSequence, frame);
            // Each value is looked up first in this frame's functional group, then in the shared
            // group, then in the top-level dataset. An absent or malformed level falls through to
            // the next because Item and Doubles return null instead of throwing.
            IReadOnlyList<double> Values(KDicomTag group, KDicomTag tag, int length) =>
                Doubles(Item(perFrame, group, 0), tag, length) ??
                Doubles(Item(shared, group, 0), tag, length) ??
                Doubles(dataset, tag, length);
            // Pixel spacing falls back to parameters.FallbackPixelSpacing when no level yields
            // exactly two values. Slice thickness and spacing between slices stay null when they
            // are absent.
            frames[frame] = new DicomFrameMetadata(
                Values(KDicomTag.PlanePositionSequence, KDicomTag.ImagePositionPatient, 3),
                Values(KDicomTag.PlaneOrientationSequence, KDicomTag.ImageOrientationPatient, 6),
                Values(KDicomTag.PixelMeasuresSequence, KDicomTag.PixelSpacing, 2) ?? parameters.FallbackPixelSpacing,
                Values(KDicomTag.PixelMeasuresSequence, KDicomTag.SliceThickness, 1)?[0],
                Values(KDicomTag.PixelMeasuresSequence, KDicomTag.SpacingBetweenSlices, 1)?[0]);
        }

        var imageType = dataset.TryGetValues(KDicomTag.ImageType, out string[] imageTypeValues)
            ? string.Join("\\", imageTypeValues) : "";
        // Each rectangle and circle part is read separately. The shutter properties are only built
        // when every part they need is present.
        var rectX = Doubles(dataset, new KDicomTag(0x0018, 0x1602), 1);
        var rectY = Doubles(dataset, new KDicomTag(0x0018, 0x1604), 1);
        var rectWidth = Doubles(dataset, new KDicomTag(0x0018, 0x1606), 1);
        var rectHeight = Doubles(dataset, new KDicomTag(0x0018, 0x1608), 1);
        var center = Doubles(dataset, new KDicomTag(0x0018, 0x1610), 2);
        var radius = Doubles(dataset, new KDicomTag(0x0018, 0x1612), 1);
        // The frame time is in milliseconds. A value of 40 gives 1000/40 = 25 frames per second,
        // and 5 gives 200, which is clamped to 120.
        var frameTime = Doubles(dataset, KDicomTag.FrameTime, 1)?[0];
        var metadata = new DicomMetadata(
            dataset.GetSingleValueOrDefault(KDicomTag.Rows, 0),
            dataset.GetSingleValueOrDefault(KDicomTag.Columns, 0),
            Text(dataset, KDicomTag.StudyInstanceUID),
            Text(dataset, KDicomTag.SeriesInstanceUID),
            Text(dataset, KDicomTag.SOPInstanceUID),
            Text(dataset, KDicomTag.FrameOfReferenceUID),
            Text(dataset, KDicomTag.Modality),
            imageType,
            System.Array.AsReadOnly(frames))
        {
            Parameters = parameters,
            AccessionNumber = Text(dataset, new KDicomTag(0x0008, 0x0050)),
            VoiLuts = VoiLookupTable.Read(dataset),
            ShutterShapes = dataset.TryGetValues(new KDicomTag(0x0018, 0x1600), out string[] shutter) ? shutter : Array.Empty<string>(),
            ShutterRectangle = rectX is null || rectY is null || rectWidth is null || rectHeight is null
                ? null
                : new[] { rectX[0], rectWidth[0], rectY[0], rectHeight[0] },
            ShutterCircle = center is null || radius is null
                ? null : new[] { center[0], center[1], radius[0] },
            SeriesNumber = dataset.GetSingleValueOrDefault(KDicomTag.SeriesNumber, 0),
            InstanceNumber = dataset.GetSingleValueOrDefault(KDicomTag.InstanceNumber, 0),
            AcquisitionNumber = dataset.GetSingleValueOrDefault(KDicomTag.AcquisitionNumber, 0),
            InstanceCreationTime = Text(dataset, new KDicomTag(0x0008, 0x0013)),
            EchoTime = Doubles(dataset, new KDicomTag(0x0018, 0x0081), 1)?[0] ?? 0,
            Mammography = PrineNia.Imaging.Mammography.Rules?.Identify(dataset),
            StationName = Text(dataset, KDicomTag.StationName),
            ImagerPixelSpacingX = Doubles(dataset, KDicomTag.ImagerPixelSpacing, 2)?[1],
            ImagerPixelSpacingY = Doubles(dataset, KDicomTag.ImagerPixelSpacing, 2)?[0],
            SliceLocation = Doubles(dataset, KDicomTag.SliceLocation, 1)?[0],
            FramesPerSecond = frameTime is > 0 ? Math.Clamp(1000 / frameTime.Value, 1, 120) : 20,
        };
        return metadata;
    }

    /// <summary>
    /// Returns null when the dataset is null, the sequence is absent or the index is past its end,
    /// so callers can chain lookups without checks.
    /// </summary>
    internal static KDicomDataset Item(KDicomDataset ds, KDicomTag tag, int index = 0) =>
        ds is not null && ds.TryGetSequence(tag, out var seq) && index < seq.Items.Count ? seq.Items[index] : null;

    /// <summary>
    /// Returns the values only when there are exactly count of them and all are finite, so callers
    /// can safely index up to count-1. Anything else, including a parse exception, yields null,
    /// which lets callers chain fallbacks with ??.
    /// </summary>
    internal static IReadOnlyList<double> Doubles(KDicomDataset ds, KDicomTag tag, int count)
    {
        if (ds is null) return null;
        try
        {
            return ds.TryGetValues(tag, out double[] all) && all.Length == count && all.All(double.IsFinite)
                ? System.Array.AsReadOnly(all) : null;
        }
        catch (KDicomDataException) { return null; }
        catch (FormatException) { return null; }
    }
}
