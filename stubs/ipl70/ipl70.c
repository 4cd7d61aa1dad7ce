/*
 * ipl70 replacement: a small native stand-in for the imaging library "ipl70.dll" that
 * Peldevio.Imaging binds in Peldevio.Imaging/src/IplNative.cs. No registry serves that library,
 * so this file does the real arithmetic of exactly the 11 entry points IplNative declares
 * (resize with its scratch-buffer size, set, add/multiply by a constant, 32f to 16u convert,
 * 8u and 16u to 8u palette lookup), with the same argument lists and status convention
 * (0 success, negative error). The Peldevio.Imaging project builds it with gcc on Linux into
 * libipl70.dll.so, a name .NET probes for DllImport("ipl70.dll"), and copies it beside the binaries.
 */
#include <math.h>
#include <stdint.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { int width, height; } IppiSize;
typedef struct { int x, y, width, height; } IppiRect;

enum
{
    StsNoErr = 0,
    StsSizeErr = -6,
    StsNullPtrErr = -8,
    StsOutOfRangeErr = -11,
    StsStepErr = -14,
    StsInterpolationErr = -22,
    StsResizeFactorErr = -23,
    StsNumChannelsErr = -53,
    /* The mapped source covers no destination pixel (IppResampler treats this as "no rows"). */
    StsNoRows = -201,
};

enum { Nearest = 1, Linear = 2 };

static int check_plane(const void *p, int step, IppiSize size, int rowBytes)
{
    if (!p) return StsNullPtrErr;
    if (size.width <= 0 || size.height <= 0) return StsSizeErr;
    if (step < rowBytes) return StsStepErr;
    return StsNoErr;
}

#define ROW(type, base, step, y) ((type *)((uint8_t *)(base) + (size_t)(y) * (size_t)(step)))

/* ---- set, arithmetic, conversion, lookup ---- */

EXPORT int ippiSet_8u_C1R(uint8_t value, uint8_t *dst, int dstStep, IppiSize size)
{
    int s = check_plane(dst, dstStep, size, size.width);
    if (s) return s;
    for (int y = 0; y < size.height; y++) memset(ROW(uint8_t, dst, dstStep, y), value, (size_t)size.width);
    return StsNoErr;
}

EXPORT int ippiAddC_32f_C1R(const float *src, int srcStep, float value, float *dst, int dstStep, IppiSize size)
{
    int s = check_plane(src, srcStep, size, size.width * 4);
    if (!s) s = check_plane(dst, dstStep, size, size.width * 4);
    if (s) return s;
    for (int y = 0; y < size.height; y++)
    {
        const float *a = ROW(const float, src, srcStep, y);
        float *b = ROW(float, dst, dstStep, y);
        for (int x = 0; x < size.width; x++) b[x] = a[x] + value;
    }
    return StsNoErr;
}

EXPORT int ippiMulC_32f_C1IR(float value, float *pixels, int step, IppiSize size)
{
    int s = check_plane(pixels, step, size, size.width * 4);
    if (s) return s;
    for (int y = 0; y < size.height; y++)
    {
        float *p = ROW(float, pixels, step, y);
        for (int x = 0; x < size.width; x++) p[x] *= value;
    }
    return StsNoErr;
}

/* rounding: 0 toward zero, 1 to nearest (ties to even), 2 to nearest (ties away from zero). */
EXPORT int ippiConvert_32f16u_C1R(const float *src, int srcStep, uint16_t *dst, int dstStep, IppiSize size, int rounding)
{
    int s = check_plane(src, srcStep, size, size.width * 4);
    if (!s) s = check_plane(dst, dstStep, size, size.width * 2);
    if (s) return s;
    for (int y = 0; y < size.height; y++)
    {
        const float *a = ROW(const float, src, srcStep, y);
        uint16_t *b = ROW(uint16_t, dst, dstStep, y);
        for (int x = 0; x < size.width; x++)
        {
            double v = a[x];
            v = rounding == 0 ? trunc(v) : rounding == 2 ? round(v) : nearbyint(v);
            b[x] = isnan(v) || v <= 0 ? 0 : v >= 65535 ? 65535 : (uint16_t)v;
        }
    }
    return StsNoErr;
}

/* Each sample, cut to its low `bits` bits, indexes a table of 2^bits output bytes. */
#define LUT(name, type, maxBits)                                                                          \
EXPORT int name(const type *src, int srcStep, uint8_t *dst, int dstStep, IppiSize size,                   \
    const uint8_t *table, int bits)                                                                       \
{                                                                                                         \
    int s = check_plane(src, srcStep, size, size.width * (int)sizeof(type));                              \
    if (!s) s = check_plane(dst, dstStep, size, size.width);                                              \
    if (s) return s;                                                                                      \
    if (!table) return StsNullPtrErr;                                                                     \
    if (bits < 1 || bits > (maxBits)) return StsOutOfRangeErr;                                            \
    unsigned mask = (1u << bits) - 1;                                                                     \
    for (int y = 0; y < size.height; y++)                                                                 \
    {                                                                                                     \
        const type *a = ROW(const type, src, srcStep, y);                                                 \
        uint8_t *b = ROW(uint8_t, dst, dstStep, y);                                                       \
        for (int x = 0; x < size.width; x++) b[x] = table[a[x] & mask];                                   \
    }                                                                                                     \
    return StsNoErr;                                                                                      \
}

LUT(ippiLUTPalette_16u8u_C1R, uint16_t, 16)
LUT(ippiLUTPalette_8u_C1R, uint8_t, 8)

/* ---- resize ----
 * Square-pixel model: source pixel i covers [i, i+1) and lands on [i*factor+shift, (i+1)*factor+shift)
 * of the destination. A destination pixel whose centre maps inside the source region is sampled
 * there (linear: between the nearest source centres, clamped at the region's edges); the others are
 * left untouched. The scratch buffer holds one (index, weight) pair per destination column and row.
 */

typedef struct { int index; float weight; } Tap;

EXPORT int ippiResizeGetBufSize(IppiRect source, IppiRect destination, int channels, int interpolation, int *bytes)
{
    if (!bytes) return StsNullPtrErr;
    if (source.width <= 0 || source.height <= 0 || destination.width <= 0 || destination.height <= 0) return StsSizeErr;
    if (channels != 1 && channels != 3) return StsNumChannelsErr;
    if (interpolation != Nearest && interpolation != Linear) return StsInterpolationErr;
    *bytes = (int)(((size_t)destination.width + (size_t)destination.height) * sizeof(Tap));
    return StsNoErr;
}

/* Fills one axis' taps; returns how many destination positions map inside the source. */
static int make_taps(Tap *taps, int first, int count, int lo, int hi, double factor, double shift, int interpolation)
{
    int used = 0;
    for (int i = 0; i < count; i++)
    {
        double u = (first + i + 0.5 - shift) / factor;
        if (!(u >= lo && u < hi)) { taps[i].index = -1; continue; }
        used++;
        if (interpolation == Nearest) { taps[i].index = (int)floor(u); taps[i].weight = 0; continue; }
        double c = u - 0.5;
        if (c <= lo) { taps[i].index = lo; taps[i].weight = 0; }
        else if (c >= hi - 1) { taps[i].index = hi - 1; taps[i].weight = 0; }
        else { int k = (int)floor(c); taps[i].index = k; taps[i].weight = (float)(c - k); }
    }
    return used;
}

#define RESIZE(name, type, channels, minv, maxv)                                                         \
EXPORT int name(const type *src, IppiSize srcSize, int srcStep, IppiRect srcRoi, type *dst, int dstStep,    \
    IppiRect dstRoi, double xFactor, double yFactor, double xShift, double yShift, int interpolation,      \
    uint8_t *scratch)                                                                                      \
{                                                                                                          \
    if (!src || !dst || !scratch) return StsNullPtrErr;                                                    \
    if (srcSize.width <= 0 || srcSize.height <= 0 || srcRoi.width <= 0 || srcRoi.height <= 0 ||            \
        dstRoi.width <= 0 || dstRoi.height <= 0) return StsSizeErr;                                        \
    if (srcStep < srcSize.width * (int)sizeof(type) * channels ||                                          \
        dstStep < (dstRoi.x + dstRoi.width) * (int)sizeof(type) * channels) return StsStepErr;             \
    if (!(xFactor > 0) || !(yFactor > 0) || !isfinite(xFactor) || !isfinite(yFactor)) return StsResizeFactorErr; \
    if (interpolation != Nearest && interpolation != Linear) return StsInterpolationErr;                   \
    int x0 = srcRoi.x > 0 ? srcRoi.x : 0, y0 = srcRoi.y > 0 ? srcRoi.y : 0;                                \
    int x1 = srcRoi.x + srcRoi.width, y1 = srcRoi.y + srcRoi.height;                                       \
    if (x1 > srcSize.width) x1 = srcSize.width;                                                            \
    if (y1 > srcSize.height) y1 = srcSize.height;                                                          \
    if (x1 <= x0 || y1 <= y0) return StsSizeErr;                                                           \
    Tap *cols = (Tap *)scratch, *rows = cols + dstRoi.width;                                               \
    if (!make_taps(cols, dstRoi.x, dstRoi.width, x0, x1, xFactor, xShift, interpolation) ||                \
        !make_taps(rows, dstRoi.y, dstRoi.height, y0, y1, yFactor, yShift, interpolation))                 \
        return StsNoRows;                                                                                  \
    for (int j = 0; j < dstRoi.height; j++)                                                                \
    {                                                                                                      \
        Tap r = rows[j];                                                                                   \
        if (r.index < 0) continue;                                                                         \
        const type *a = ROW(const type, src, srcStep, r.index);                                            \
        const type *b = r.weight > 0 ? ROW(const type, src, srcStep, r.index + 1) : a;                    \
        type *out = ROW(type, dst, dstStep, dstRoi.y + j) + (size_t)dstRoi.x * channels;                   \
        for (int i = 0; i < dstRoi.width; i++)                                                             \
        {                                                                                                  \
            Tap c = cols[i];                                                                               \
            if (c.index < 0) continue;                                                                     \
            int n = c.weight > 0 ? channels : 0;                                                           \
            for (int k = 0; k < channels; k++)                                                             \
            {                                                                                              \
                const type *pa = a + (size_t)c.index * channels + k, *pb = b + (size_t)c.index * channels + k; \
                double top = pa[0] + (pa[n] - (double)pa[0]) * c.weight;                                   \
                double bottom = pb[0] + (pb[n] - (double)pb[0]) * c.weight;                                \
                double v = floor(top + (bottom - top) * r.weight + 0.5);                                   \
                out[(size_t)i * channels + k] = (type)(v < (minv) ? (minv) : v > (maxv) ? (maxv) : v);     \
            }                                                                                              \
        }                                                                                                  \
    }                                                                                                      \
    return StsNoErr;                                                                                       \
}

RESIZE(ippiResizeSqrPixel_8u_C1R, uint8_t, 1, 0, 255)
RESIZE(ippiResizeSqrPixel_8u_C3R, uint8_t, 3, 0, 255)
RESIZE(ippiResizeSqrPixel_16u_C1R, uint16_t, 1, 0, 65535)
RESIZE(ippiResizeSqrPixel_16s_C1R, int16_t, 1, -32768, 32767)
