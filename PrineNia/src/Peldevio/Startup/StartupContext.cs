/*
 * Parses the arguments into LaunchOptions and, when an XML path was given, fills a new
 * StartParameter from that file.
 */
using System.Collections.Generic;
using PrineNia;
using PrineNia.Settings;

namespace Peldevio.Startup;

public sealed record StartupContext(LaunchOptions Options, StartParameter Parameter)
{
    public static StartupContext Read(IEnumerable<string> arguments)
    {
        LaunchOptions launchOptions = LaunchOptions.Parse(arguments);
        StartParameter parameter = new();
        ReadParameter(launchOptions, parameter);
        return new(launchOptions, parameter);
    }

    public static bool ReadParameter(LaunchOptions options, StartParameter parameter)
    {
        // True when no path was given; otherwise the result of StartParameter.Read.
        return options.XmlPath is null || parameter.Read(options.XmlPath);
    }
}
