/*
 * Names five image filter choices, numbered zero to four.
 */
namespace PrineNia.Imaging;

public enum ImageFilterKind
{
    Blur,
    Sharpen,
    SharpenMore,
    EdgeEnhance,
    Median
}
