using PrineNia.KDicom;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows;

namespace PrineNia.Imaging
{
    internal static class DicomPrintPixels
    {
        /// <summary>
        /// Builds an image box from the bitmap reduced to 8-bit gray. For 12 bits each sample is
        /// scaled to 0..4095 and stored in 16-bit little-endian words.
        /// </summary>
        internal static KDicomDS Create(BitmapSource source, ushort position, int bits, string polarity, string magnification)
        {
            if (bits is not 8 and not 12) throw new ArgumentOutOfRangeException(nameof(bits));
            var gray = new FormatConvertedBitmap(source, PixelFormats.Gray8, null, 0);
            int width = gray.PixelWidth, height = gray.PixelHeight;
            // Width and height are passed on as ushort, so larger sizes would wrap.
            if (width > 65535 || height > 65535) throw new ArgumentOutOfRangeException(nameof(source));
            var bytes = new byte[checked(width * height * (bits == 8 ? 1 : 2))];
            if (bits == 8) gray.CopyPixels(bytes, width, 0);
            else
            {
                var row = new byte[width];
                for (int y = 0; y < height; y++)
                {
                    gray.CopyPixels(new Int32Rect(0, y, width, 1), row, width, 0);
                    // Rounded scaling: 255 maps to (255*4095+127)/255 = 4095, 128 maps to 2056,
                    // and 0 maps to 0.
                    for (int x = 0; x < width; x++) BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan((y * width + x) * 2, 2), (ushort)((row[x] * 4095 + 127) / 255));
                }
            }
            // The box is created with 16 allocated bits. Bits Stored and High Bit are then
            // rewritten to 12 and 11 where they stand inside the first item of the pixel matrix
            // sequence, so the item keeps its tag order and the printer reads only the low 12 bits.
            var ds = KDicomPrint.CreateImageBox(position, (ushort)width, (ushort)height, bytes, bits == 8 ? 8 : 16, polarity);
            if (bits == 12)
            {
            var matrix = ds.GetElement(0x2020, 0x0110).Children[0];
            ds.GetElement(0x0028, 0x0101, matrix).FreeMem();
            ds.GetElement(0x0028, 0x0101, matrix).AddValueUS(12);
            ds.GetElement(0x0028, 0x0102, matrix).FreeMem();
            ds.GetElement(0x0028, 0x0102, matrix).AddValueUS(11);
            }
            ds.AddElement(0x2010, 0x0060).AddValueCS(magnification);
            return ds;
        }
    }
}
