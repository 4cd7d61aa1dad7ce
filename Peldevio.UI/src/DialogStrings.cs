using System.Globalization;
using System.Resources;

namespace Peldevio.UI;

/// <summary>
/// Texts of this assembly's string resource (Resources/Strings.resx) in the dialog language.
/// </summary>
public static class DialogStrings
{
	private static readonly ResourceManager Resources = new("Peldevio.UI.Resources.Strings", typeof(DialogStrings).Assembly);

	/// <summary>Language of the texts; the application sets it when its language changes.</summary>
	public static CultureInfo UICulture { get; set; } = CultureInfo.CurrentUICulture;

	/// <summary>A key with no text is returned as-is, so a missing text still shows something.</summary>
	internal static string Get(string key) => Resources.GetString(key, UICulture) ?? key;
}
