namespace PrineNia.Settings;

/// <summary>
/// Area of the settings window shown first when it opens; the measurement settings sit on the
/// image tab.
/// </summary>
public enum PrefArea
{
    Measurement
}
