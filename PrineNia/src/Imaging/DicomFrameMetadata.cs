/*
 * Carries one frame's optional DICOM geometry: position, orientation, pixel spacing and slice
 * spacing.
 */
namespace PrineNia.Imaging;

public sealed record DicomFrameMetadata(
    IReadOnlyList<double>? Position,
    IReadOnlyList<double>? Orientation,
    IReadOnlyList<double>? PixelSpacing,
    double? SliceThickness,
    double? SpacingBetweenSlices
);
