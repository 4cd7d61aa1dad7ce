using System.IO;

namespace PrineNia.Settings;

/// <summary>
/// Applies the start parameter to the settings and reads the user and client settings files.
/// </summary>
public static class StartupSettings
{
    /// <summary>
    /// The folders, font and icon size given in the start parameter take effect first, so the
    /// files are read from the folders it names. A missing file leaves the built-in defaults; a
    /// file that cannot be read, and every warning of the start parameter, is returned as one line
    /// for the caller to show.
    /// </summary>
    public static List<string> Load(PrineNiaSettings settings, StartParameter parameter)
    {
        var warnings = new List<string>(parameter.Warnings);
        settings.UserSettingsPath = parameter.UserSettingsPath;
        settings.ClientSettingsPath = parameter.ClientSettingsPath;
        settings.StartFontFace = parameter.FontName;
        settings.StartFontSize = parameter.FontSize;
        settings.StartIconSize = parameter.IconSize;

        string user = Path.Combine(settings.GetPathUserSetting(), "UserSetting.xml");
        if (File.Exists(user) && !settings.ReadUserSettings(user))
            warnings.Add(user + ": " + settings.LastError);
        string client = Path.Combine(settings.GetPathClientSetting(), "ClientSetting.xml");
        if (File.Exists(client) && !settings.ReadClientSettings(client))
            warnings.Add(client + ": " + settings.LastError);
        return warnings;
    }
}
