/*
 * Names three sizing choices, numbered zero to two.
 */
namespace PrineNia.Imaging;

public enum ImageSizingMode
{
    Fit,
    Pixel,
    Physical
}
