namespace PrineNia.Imaging;

/// <summary>
/// Explicit values are stored settings, so keep them when adding members.
/// </summary>
public enum ImageSortOrder
{
    // Order: series > image > acquisition
    SeriesImageAcquisition = 1,
    
    // Order: series > acquisition > image
    SeriesAcquisitionImage = 2,
    
    // Time based order
    InstanceTime = 3,
    
    // Slice position order
    SlicePosition = 4,
    
    // Echo time order
    EchoTime = 5,
    
    // SOP Instance UID order
    SopInstanceUid = 10
}
