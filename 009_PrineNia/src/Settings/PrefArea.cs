namespace PrineNia.Settings;

/// <summary>
/// Area of the settings window shown first when it opens, in the order of its tabs; the
/// measurement settings sit on the image tab.
/// </summary>
public enum PrefArea
{
    General,

    Measurement,

    Toolbar,

    Overlay,

    Mouse
}
