/*
 * Looks up localized startup strings for the current UI culture and returns the key itself when no
 * string is found.
 */
using System.Globalization;
using System.Resources;
using Peldevio.UI;

namespace Peldevio.Startup;

internal static class StartupText
{
    internal static string Get(string key)
    {
        return Resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;
    }

    private static readonly ResourceManager Resources = new("Peldevio.UI.Resources.Strings", typeof(DialogStrings).Assembly);
}
