/*
 * Turns command-line arguments into a record of an XML file path, a resident name and optional
 * window bounds. Arguments turns the record back into arguments of the same form. Parse keeps the
 * first plain argument as the path and reads the /resident, /pos and /size options. It builds
 * bounds only when both position and size appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Peldevio.Startup;
using PrineNia.Settings;

namespace PrineNia;

public sealed record LaunchOptions(string? XmlPath, string? Resident, WindowBounds? Bounds)
{
    public static LaunchOptions Parse(IEnumerable<string> args)
    {
        string? filename = null;
        string? residentName = null;
        int[]? layoutXY = null;
        int[]? layoutWH = null;

        foreach (string arg in args)
        {
            if (arg is null)
                throw new ArgumentException("Invalid launch argument.");

            // Anything not starting with a slash or dash is a file path, made absolute against the
            // current directory. Any later plain arguments are skipped.
            if (!arg.StartsWith('/') && !arg.StartsWith('-'))
            {
                if (filename is null)
                    filename = Path.GetFullPath(arg);
                continue;
            }

            // All leading slashes and dashes are stripped, so -pos, --pos and /pos match alike. An
            // option without = gets an empty value.
            string option = arg.TrimStart('/', '-');
            int equalsIndex = option.IndexOf('=');
            string name = equalsIndex < 0 ? option : option[0..equalsIndex];
            string value = equalsIndex < 0 ? "" : option[(equalsIndex + 1)..];

            if (name.Equals("resident", StringComparison.OrdinalIgnoreCase))
            {
                // A bare /resident, or one longer than 128 characters, fails. A repeated option
                // replaces the earlier value.
                if (string.IsNullOrWhiteSpace(value) || value.Length > 128)
                    throw new ArgumentException(StartupText.Get("Message.ResidentNameInvalid"));
                residentName = value;
                continue;
            }

            if (!name.Equals("pos", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("size", StringComparison.OrdinalIgnoreCase))
                continue;

            // For example pos=10,20 gives x 10 and y 20, while 10 or 1,2,3 throws.
            string[] values = value.Split(',');
            if (values.Length != 2
                || !int.TryParse(values[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
                || !int.TryParse(values[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y))
                throw new ArgumentException($"{name}=x,y");

            if (name.Equals("size", StringComparison.OrdinalIgnoreCase))
            {
                if (x <= 0 || y <= 0)
                    throw new ArgumentException("size: width/height > 0");

                layoutWH = [x, y];
            }
            else
            {
                layoutXY = [x, y];
            }
        }

        // Position 10,20 with size 100,50 gives left 10, top 20, right 110 and bottom 70. A sum
        // past int.MaxValue throws OverflowException.
        WindowBounds? bounds = layoutXY is null || layoutWH is null
            ? null
            : checked(new WindowBounds(layoutXY[0], layoutXY[1], layoutXY[0] + layoutWH[0], layoutXY[1] + layoutWH[1]));

        return new(filename, residentName, bounds);
    }

    public string[] Arguments()
    {
        List<string> arguments = [];

        if (XmlPath is not null)
            arguments.Add(XmlPath);

        if (Resident is not null)
            arguments.Add("/resident=" + Resident);

        // Size is written back as right minus left and bottom minus top, so parsing the output
        // rebuilds the same bounds.
        if (Bounds is WindowBounds bounds)
        {
            arguments.Add($"/pos={bounds.Left},{bounds.Top}");
            arguments.Add($"/size={bounds.Right - bounds.Left},{bounds.Bottom - bounds.Top}");
        }

        return [.. arguments];
    }
}
