/*
 * Loads a 256-entry RGB color table from a text file and applies it to bitmaps through
 * PixelProcessing. Only lines starting with S or L count, each giving an index from 0 to 255 and
 * three channel values; all other lines are skipped.
 */
namespace PrineNia.Imaging;

using PrineNia.KDicom;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

public sealed class ColorLookupTable
{
    public string Name { get; }
    /// <summary>
    /// 256 entries of 3 bytes at index * 3 + channel. Indices not listed stay 0.
    /// </summary>
    private readonly byte[] rgb = new byte[768];

    private ColorLookupTable(string name)
    {
        Name = name;
    }

    public static ColorLookupTable Read(string path)
    {
        var lut = new ColorLookupTable(System.IO.Path.GetFileNameWithoutExtension(path));
        int count = 0;
        foreach (string line in File.ReadLines(path))
        {
            string[] parts = line.Split([' ', '\t', '\r', '\n', '\\'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !parts[0].Equals("S", StringComparison.OrdinalIgnoreCase)
                && !parts[0].Equals("L", StringComparison.OrdinalIgnoreCase))
                continue;
            if (parts.Length < 5 || !int.TryParse(parts[1], out int index) || index is < 0 or > 255)
                throw new InvalidDataException("Invalid LUT index: " + path);
            // L values are 16-bit and divided by 256, so 65535 becomes 255. S values are used as
            // they are, and both kinds are clamped to 0–255.
            int scale = parts[0].Equals("L", StringComparison.OrdinalIgnoreCase) ? 256 : 1;
            for (int i = 0; i < 3; i++)
            {
                if (!int.TryParse(parts[i + 2], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int value))
                    throw new InvalidDataException("Invalid LUT value: " + path);
                lut.rgb[index * 3 + i] = (byte)Math.Clamp(value / scale, 0, 255);
            }
            count++;
        }
        // A file with no S or L lines is rejected.
        return count == 0
            ? throw new InvalidDataException("Empty LUT: " + path) : lut;
    }

    internal ReadOnlySpan<byte> Colors => rgb;

    internal BitmapSource Apply(BitmapSource source)
    {
        return PixelProcessing.Apply(source, null, false, 1, this);
    }
}
