/*
 * Builds 256-entry gamma lookup tables and applies one to every byte of an 8-bit bitmap; Apply
 * instead hands the gamma to PixelProcessing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PrineNia.Imaging
{
    internal static class GammaCorrection
    {
        /// <summary>
        /// Gamma is clamped to 0.3–5.0 and results truncate: with gamma 2, 128 maps to (128/255)² ×
        /// 255 = 64.25, stored as 64; 0 and 255 map to themselves.
        /// </summary>
        internal static byte[] Table(double gamma) => Enumerable.Range(0, 256).Select(i => (byte)(Math.Pow(i / 255.0, Math.Clamp(gamma, 0.3, 5.0)) * 255)).ToArray();

        internal static BitmapSource MapGray(BitmapSource source, byte[] table)
        {
            // Buffer size and stride assume one byte per pixel, so the source is expected in an
            // 8-bit format such as Gray8; the result keeps its format and DPI.
            using var buffer = new NativePixelBuffer(checked(source.PixelWidth * source.PixelHeight));
            source.CopyPixels(Int32Rect.Empty, buffer.Pointer, buffer.Length, source.PixelWidth);
            var data = buffer.Bytes;
            for (int i = 0; i < data.Length; i++) data[i] = table[data[i]];
            return buffer.ToBitmap(source.PixelWidth, source.PixelHeight, source.DpiX, source.DpiY, source.Format);
        }

        internal static BitmapSource Apply(BitmapSource source, double gamma) => PixelProcessing.Apply(source, null, false, gamma, null);
    }
}
