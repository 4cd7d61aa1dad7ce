using System.Runtime.InteropServices;
using Peldevio.Imaging;
using PrineNia.Imaging;

namespace PrineNia.Tests;

/// <summary>Peldevio.Imaging's resampler and window/level through the ipl70 replacement (stubs/ipl70), and PrineNia.Imaging's measurement rules that run without WPF types.</summary>
public class ImagingLibrariesTests
{
    static byte[] Resample(byte[] source, int width, int height, int channels, int outputWidth, int outputHeight,
        double scale, double shiftX, IppResampler resampler)
    {
        var output = new byte[outputWidth * outputHeight * channels];
        Array.Fill(output, (byte)99);
        var src = GCHandle.Alloc(source, GCHandleType.Pinned);
        var dst = GCHandle.Alloc(output, GCHandleType.Pinned);
        try
        {
            resampler.Render(src.AddrOfPinnedObject(), width, height, width * channels, dst.AddrOfPinnedObject(),
                outputWidth, outputHeight, outputWidth * channels, channels, scale, scale, shiftX, 0);
        }
        finally { src.Free(); dst.Free(); }
        return output;
    }

    [Fact]
    public void ResamplerInterpolatesLinearlyAndClearsWhatTheImageDoesNotCover()
    {
        using var resampler = new IppResampler();
        // Output centres 0.25, 0.75, 1.25, 1.75 in source pixels: edges clamp, the middle blends.
        Assert.Equal(new byte[] { 0, 50, 150, 200, 0, 50, 150, 200 },
            Resample([0, 200], 2, 1, 1, 4, 2, 2, 0, resampler));
        // Shifted one output pixel right: the first column is left cleared; the scratch grows for the wider output.
        Assert.Equal(new byte[] { 0, 0, 50, 150, 200, 0 },
            Resample([0, 200], 2, 1, 1, 6, 1, 2, 1, resampler));
        // Three channels are resampled each on its own.
        Assert.Equal(new byte[] { 10, 20, 30, 10, 20, 30 },
            Resample([10, 20, 30], 1, 1, 3, 2, 1, 2, 0, resampler));
        // Wholly outside the output: cleared, no resize.
        Assert.Equal(new byte[] { 0, 0 }, Resample([255], 1, 1, 1, 2, 1, 1, 5, resampler));
        Assert.Throws<ArgumentOutOfRangeException>(() => Resample([1, 2], 1, 1, 2, 1, 1, 1, 0, resampler));
    }

    [Fact]
    public void WindowLevelFramePacksSamplesAndMapsTheWindowThroughTheLookup()
    {
        var frame = new WindowLevelFrame([-1024.3f, 0f, 3071f], 0, 2048, false);
        // Offset floor(min) = -1025, scale 1: values round to whole units.
        Assert.Equal(-1024, frame.ValueAt(0));
        Assert.Equal(3071, frame.ValueAt(2));
        var output = new byte[3];
        frame.Render(output, 0, 2048);
        Assert.Equal(new byte[] { 0, 127, 255 }, output);
        // Width 1 is a hard threshold at center - 0.5.
        frame.Render(output, 1, 1);
        Assert.Equal(new byte[] { 0, 0, 255 }, output);
        var inverted = new WindowLevelFrame([-1024.3f, 0f, 3071f], 0, 2048, true);
        inverted.Render(output, 0, 2048);
        Assert.Equal(new byte[] { 255, 127, 0 }, output);

        // A span wider than 16 bits is compressed (scale 0.5) and unpacked again by ValueAt.
        var wide = new WindowLevelFrame([0f, 131070f], 0, 1, false);
        Assert.Equal(131070, wide.ValueAt(1));
        Assert.Throws<ArgumentException>(() => new WindowLevelFrame([float.NaN], 0, 1, false));

        // Dragging steps by width / 256 (at least 1) and never lets the width fall below 1.
        Assert.Equal(new WindowLevelValue(32, 4112), WindowLevelValue.FromDrag(0, 4096, 1, 2));
        Assert.Equal(new WindowLevelValue(10, 1), WindowLevelValue.FromDrag(10, 10, -50, 0));
    }

    [Fact]
    public void MeasurementsUsePixelSpacingOnlyWhenItIsTwoPositiveFiniteValues()
    {
        // PrineNia.Imaging's geometry runs on WPF's Point and Vector, which do not load here; its spacing rule does.
        Assert.True(AreaMeasurement.HasSpacing([0.5, 0.25]));
        Assert.False(AreaMeasurement.HasSpacing(null));
        Assert.False(AreaMeasurement.HasSpacing([0.5]));
        Assert.False(AreaMeasurement.HasSpacing([0.5, 0]));
        Assert.False(AreaMeasurement.HasSpacing([double.NaN, 1]));
        Assert.False(AreaMeasurement.HasSpacing([1, 1, 1]));
    }
}
