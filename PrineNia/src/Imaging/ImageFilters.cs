namespace PrineNia.Imaging;

/// <summary>
/// The filters of the Filter menu (ID_FILTER_*).
/// </summary>
public static class ImageFilters
{
    public const ImageFilterKind Blur = ImageFilterKind.Blur;
    public const ImageFilterKind Sharpen = ImageFilterKind.Sharpen;
    public const ImageFilterKind SharpenMore = ImageFilterKind.SharpenMore;
    public const ImageFilterKind EdgeEnhance = ImageFilterKind.EdgeEnhance;
    public const ImageFilterKind MedianFilter3 = ImageFilterKind.Median;
}
