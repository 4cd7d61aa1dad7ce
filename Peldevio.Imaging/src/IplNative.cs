/*
 * Declares the native imaging entry points that the resampler and window-level code call. Each
 * import returns an int status for ThrowIfError, which throws only on negative values, so zero and
 * positive statuses count as success. Size and Rect are passed by value and rely on the default
 * sequential layout of C# structs, so their int fields must stay in the declared order. Strides
 * are byte counts, as the callers compute them.
 */
using System.Runtime.InteropServices;

namespace Peldevio.Imaging;

public static class IplNative
{
    /// <summary>
    /// Each import below binds to this library by its exact entry point, so renaming a C# method
    /// here doesn't change which native function is called.
    /// </summary>
    private const string Library = "ipl70.dll";
    /// <summary>
    /// Interpolation modes for the resize and buffer-size calls; IppResampler passes Linear to
    /// both.
    /// </summary>
    public const int Nearest = 1, Linear = 2, Cubic = 4, Super = 8;

    /// <summary>
    /// IppResampler passes Set8 a width of output pixels times channels, so a three-channel row is
    /// filled as plain bytes.
    /// </summary>
    public struct Size
    {
        public int Width, Height;

        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    /// <summary>
    /// IppResampler always passes regions at origin zero that cover the whole source or
    /// destination.
    /// </summary>
    public struct Rect
    {
        public int X, Y, Width, Height;

        public Rect(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    /// <summary>
    /// Reports in bytes how much scratch memory a resize between these regions needs; IppResampler
    /// queries it only when sizes or channels change.
    /// </summary>
    [DllImport(Library, EntryPoint = "ippiResizeGetBufSize", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(
        DllImportSearchPath.AssemblyDirectory |
        DllImportSearchPath.SafeDirectories)]
    public static extern int GetResizeBufferSize(
        Rect source,
        Rect destination,
        int channels,
        int interpolation,
        out int bytes);

    /// <summary>
    /// Maps each 16-bit sample through a byte table; WindowLevelFrame pairs bits 16 with a
    /// 65536-entry table and strides of two bytes and one byte per pixel.
    /// </summary>
    [DllImport(Library, EntryPoint = "ippiLUTPalette_16u8u_C1R", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(
        DllImportSearchPath.AssemblyDirectory |
        DllImportSearchPath.SafeDirectories)]
    public static extern int Lut16To8(
        IntPtr source,
        int sourceStride,
        IntPtr destination,
        int destinationStride,
        Size size,
        IntPtr table,
        int bits);

    [DllImport(Library, EntryPoint = "ippiLUTPalette_8u_C1R", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(
        DllImportSearchPath.AssemblyDirectory |
        DllImportSearchPath.SafeDirectories)]
    public static extern int Lut8To8(
        IntPtr source,
        int sourceStride,
        IntPtr destination,
        int destinationStride,
        Size size,
        IntPtr table,
        int bits);

    /// <summary>
    /// Scales by xFactor and yFactor, then offsets by xShift and yShift, from the source region
    /// into the destination region; IppResampler supplies scratch sized by GetResizeBufferSize for
    /// the same regions and channel count.
    /// </summary>
    [DllImport(Library, EntryPoint = "ippiResizeSqrPixel_8u_C1R", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(
        DllImportSearchPath.AssemblyDirectory |
        DllImportSearchPath.SafeDirectories)]
    public static extern int Resize8(
        IntPtr source,
        Size sourceSize,
        int sourceStride,
        Rect sourceRegion,
        IntPtr destination,
        int destinationStride,
        Rect destinationRegion,
        double xFactor,
        double yFactor,
        double xShift,
        double yShift,
        int interpolation,
        IntPtr scratch);

    [DllImport(Library, EntryPoint = "ippiResizeSqrPixel_16u_C1R", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(
        DllImportSearchPath.AssemblyDirectory |
        DllImportSearchPath.SafeDirectories)]
    public static extern int Resize16Unsigned(
        IntPtr source,
        Size sourceSize,
        int sourceStride,
        Rect sourceRegion,
        IntPtr destination,
        int destinationStride,
        Rect destinationRegion,
        double xFactor,
        double yFactor,
        double xShift,
        double yShift,
        int interpolation,
        IntPtr scratch);

    [DllImport(Library, EntryPoint = "ippiResizeSqrPixel_16s_C1R", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(
        DllImportSearchPath.AssemblyDirectory |
        DllImportSearchPath.SafeDirectories)]
    public static extern int Resize16Signed(
        IntPtr source,
        Size sourceSize,
        int sourceStride,
        Rect sourceRegion,
        IntPtr destination,
        int destinationStride,
        Rect destinationRegion,
        double xFactor,
        double yFactor,
        double xShift,
        double yShift,
        int interpolation,
        IntPtr scratch);

    [DllImport(Library, EntryPoint = "ippiResizeSqrPixel_8u_C3R", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(
        DllImportSearchPath.AssemblyDirectory |
        DllImportSearchPath.SafeDirectories)]
    public static extern int ResizeRgb(
        IntPtr source,
        Size sourceSize,
        int sourceStride,
        Rect sourceRegion,
        IntPtr destination,
        int destinationStride,
        Rect destinationRegion,
        double xFactor,
        double yFactor,
        double xShift,
        double yShift,
        int interpolation,
        IntPtr scratch);

    /// <summary>
    /// Fills an area with one byte value; IppResampler zeroes each destination with it before
    /// resizing.
    /// </summary>
    [DllImport(Library, EntryPoint = "ippiSet_8u_C1R", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(
        DllImportSearchPath.AssemblyDirectory |
        DllImportSearchPath.SafeDirectories)]
    public static extern int Set8(byte value, IntPtr destination, int destinationStride, Size size);

    /// <summary>
    /// Writes source plus a constant into a separate destination, whereas MultiplyFloat below
    /// changes one buffer in place.
    /// </summary>
    [DllImport(Library, EntryPoint = "ippiAddC_32f_C1R", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(
        DllImportSearchPath.AssemblyDirectory |
        DllImportSearchPath.SafeDirectories)]
    public static extern int AddFloat(IntPtr source, int sourceStride, float value, IntPtr destination,
        int destinationStride, Size size);

    [DllImport(Library, EntryPoint = "ippiMulC_32f_C1IR", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(
        DllImportSearchPath.AssemblyDirectory |
        DllImportSearchPath.SafeDirectories)]
    public static extern int MultiplyFloat(float value, IntPtr pixels, int stride, Size size);

    /// <summary>
    /// WindowLevelFrame runs this on the offset and scaled samples to produce its 16-bit codes.
    /// </summary>
    [DllImport(Library, EntryPoint = "ippiConvert_32f16u_C1R", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(
        DllImportSearchPath.AssemblyDirectory |
        DllImportSearchPath.SafeDirectories)]
    public static extern int FloatToUnsigned16(IntPtr source, int sourceStride, IntPtr destination,
        int destinationStride, Size size, int rounding);

    public static void ThrowIfError(int status)
    {
        if (status < 0) throw new InvalidOperationException($"ipl70 failed (IPP status {status}).");
    }
}
