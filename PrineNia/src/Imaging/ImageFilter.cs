using System.Windows.Media.Imaging;

namespace PrineNia.Imaging;

#if false // Left out of the build: ImageFilterKind.cs is the copy the Filter menu (ImageFilters) and PixelProcessing.Finish use.
public enum ImageFilterKind
{
	Normal,
	EdgeDetection,
	HighPass,
	LowPass,
	Crisping,
	Smoothing,
	Embossing,
	Greyscale,
	Phosphor,
	Sepia,
	Noise,
	Reverse,
	Zebra,
	Sketch,
	Hyper,
}
#endif

public sealed record ImageFilterStep(ImageFilterKind Kind, ImageFilterStep? Previous);

internal static class ImageFilter
{
	/// <summary>
	/// Passes the step chain through with the trailing arguments fixed at false, 1 and null.
	/// </summary>
	internal static BitmapSource Apply(BitmapSource source, ImageFilterStep filter) => PixelProcessing.Apply(source, filter, false, 1, null);
}
