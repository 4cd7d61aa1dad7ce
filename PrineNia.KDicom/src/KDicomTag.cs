/*
 * An immutable group/element pair with value equality from the record struct, so a constant
 * compares equal with == to any tag built from the same numbers. Sequential layout keeps Group
 * before Element in memory. The static fields name the attributes the library refers to, listed
 * alphabetically by name rather than by tag value. Native converts a tag to the KD_TAG form used
 * by the dataset API.
 */
using System.Runtime.InteropServices;

namespace PrineNia.KDicom;

/// <summary>
/// A managed DICOM tag.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct KDicomTag(ushort Group, ushort Element) {
    /// <summary>
    /// Each constant is created once when the type is first used, and its fields are readonly, so
    /// shared use cannot alter it.
    /// </summary>
    public static readonly KDicomTag AcquisitionDate = new(0x0008, 0x0022);
    public static readonly KDicomTag AcquisitionNumber = new(0x0020, 0x0012);
    public static readonly KDicomTag AcquisitionTime = new(0x0008, 0x0032);

    /// <summary>
    /// These group 0028 pixel-module tags describe sample storage: bits allocated per sample, bits
    /// actually stored, and the top bit used.
    /// </summary>
    public static readonly KDicomTag BitsAllocated = new(0x0028, 0x0100);
    public static readonly KDicomTag BitsStored = new(0x0028, 0x0101);
    /// <summary>
    /// Each color channel has a descriptor/data pair, where the descriptor element number is the
    /// data element number minus 0x100 (0x1103 and 0x1203 for blue).
    /// </summary>
    public static readonly KDicomTag BluePaletteColorLookupTableData = new(0x0028, 0x1203);
    public static readonly KDicomTag BluePaletteColorLookupTableDescriptor = new(0x0028, 0x1103);
    public static readonly KDicomTag BodyPartExamined = new(0x0018, 0x0015);

    public static readonly KDicomTag CineRate = new(0x0018, 0x0040);
    public static readonly KDicomTag Columns = new(0x0028, 0x0011);

    /// <summary>
    /// The group 7FE0 tags cover the pixel data variants: integer (0x0010), float (0x0008) and
    /// double float (0x0009).
    /// </summary>
    public static readonly KDicomTag DoubleFloatPixelData = new(0x7FE0, 0x0009);

    /// <summary>
    /// The extended offset table and its lengths share group 7FE0 with the pixel data they index.
    /// </summary>
    public static readonly KDicomTag ExtendedOffsetTable = new(0x7FE0, 0x0001);
    public static readonly KDicomTag ExtendedOffsetTableLengths = new(0x7FE0, 0x0002);

    public static readonly KDicomTag FloatPixelData = new(0x7FE0, 0x0008);
    public static readonly KDicomTag FrameOfReferenceUID = new(0x0020, 0x0052);
    public static readonly KDicomTag FrameTime = new(0x0018, 0x1063);
    public static readonly KDicomTag FrameVOILUTSequence = new(0x0028, 0x9132);

    public static readonly KDicomTag GreenPaletteColorLookupTableData = new(0x0028, 0x1202);
    public static readonly KDicomTag GreenPaletteColorLookupTableDescriptor = new(0x0028, 0x1102);

    public static readonly KDicomTag HighBit = new(0x0028, 0x0102);

    public static readonly KDicomTag ImageOrientationPatient = new(0x0020, 0x0037);
    public static readonly KDicomTag ImagePositionPatient = new(0x0020, 0x0032);
    public static readonly KDicomTag ImagerPixelSpacing = new(0x0018, 0x1164);
    public static readonly KDicomTag ImageType = new(0x0008, 0x0008);
    public static readonly KDicomTag InstanceNumber = new(0x0020, 0x0013);

    public static readonly KDicomTag Modality = new(0x0008, 0x0060);

    public static readonly KDicomTag NumberOfFrames = new(0x0028, 0x0008);

    public static readonly KDicomTag PatientAge = new(0x0010, 0x1010);
    public static readonly KDicomTag PatientBirthDate = new(0x0010, 0x0030);
    public static readonly KDicomTag PatientID = new(0x0010, 0x0020);
    public static readonly KDicomTag PatientName = new(0x0010, 0x0010);
    public static readonly KDicomTag PatientSex = new(0x0010, 0x0040);
    /// <summary>
    /// Both functional groups sequences are in group 5200; the shared one is 0x9229 and the
    /// per-frame one is 0x9230.
    /// </summary>
    public static readonly KDicomTag PerFrameFunctionalGroupsSequence = new(0x5200, 0x9230);
    public static readonly KDicomTag PhotometricInterpretation = new(0x0028, 0x0004);
    public static readonly KDicomTag PixelData = new(0x7FE0, 0x0010);
    public static readonly KDicomTag PixelMeasuresSequence = new(0x0028, 0x9110);
    public static readonly KDicomTag PixelRepresentation = new(0x0028, 0x0103);
    public static readonly KDicomTag PixelSpacing = new(0x0028, 0x0030);
    public static readonly KDicomTag PixelValueTransformationSequence = new(0x0028, 0x9145);
    public static readonly KDicomTag PlanarConfiguration = new(0x0028, 0x0006);
    public static readonly KDicomTag PlaneOrientationSequence = new(0x0020, 0x9116);
    public static readonly KDicomTag PlanePositionSequence = new(0x0020, 0x9113);

    public static readonly KDicomTag RedPaletteColorLookupTableData = new(0x0028, 0x1201);
    public static readonly KDicomTag RedPaletteColorLookupTableDescriptor = new(0x0028, 0x1101);
    public static readonly KDicomTag RescaleIntercept = new(0x0028, 0x1052);
    public static readonly KDicomTag RescaleSlope = new(0x0028, 0x1053);
    public static readonly KDicomTag Rows = new(0x0028, 0x0010);

    public static readonly KDicomTag SamplesPerPixel = new(0x0028, 0x0002);
    /// <summary>
    /// Segmented palette data uses element numbers 0x20 above the plain data tags, e.g. red 0x1221
    /// against 0x1201.
    /// </summary>
    public static readonly KDicomTag SegmentedBluePaletteColorLookupTableData = new(0x0028, 0x1223);
    public static readonly KDicomTag SegmentedGreenPaletteColorLookupTableData = new(0x0028, 0x1222);
    public static readonly KDicomTag SegmentedRedPaletteColorLookupTableData = new(0x0028, 0x1221);
    public static readonly KDicomTag SeriesDescription = new(0x0008, 0x103E);
    public static readonly KDicomTag SeriesInstanceUID = new(0x0020, 0x000E);
    public static readonly KDicomTag SeriesNumber = new(0x0020, 0x0011);
    public static readonly KDicomTag SharedFunctionalGroupsSequence = new(0x5200, 0x9229);
    public static readonly KDicomTag SliceLocation = new(0x0020, 0x1041);
    public static readonly KDicomTag SliceThickness = new(0x0018, 0x0050);
    public static readonly KDicomTag SOPClassUID = new(0x0008, 0x0016);
    public static readonly KDicomTag SOPInstanceUID = new(0x0008, 0x0018);
    public static readonly KDicomTag SpacingBetweenSlices = new(0x0018, 0x0088);
    public static readonly KDicomTag StationName = new(0x0008, 0x1010);
    public static readonly KDicomTag StudyDate = new(0x0008, 0x0020);
    public static readonly KDicomTag StudyDescription = new(0x0008, 0x1030);
    public static readonly KDicomTag StudyInstanceUID = new(0x0020, 0x000D);

    /// <summary>
    /// The window center, width and explanation elements are consecutive apart from 0x1052 to
    /// 0x1054, which hold the rescale attributes.
    /// </summary>
    public static readonly KDicomTag WindowCenter = new(0x0028, 0x1050);
    public static readonly KDicomTag WindowCenterWidthExplanation = new(0x0028, 0x1055);
    public static readonly KDicomTag WindowWidth = new(0x0028, 0x1051);

    /// <summary>
    /// Builds a fresh KD_TAG from the same group and element on each access.
    /// </summary>
    internal KD_TAG Native => new(Group, Element);
}
