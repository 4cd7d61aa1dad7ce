/*
 * Lists five monitor sizes, numbered zero to four, Default first.
 */
namespace PrineNia.Settings;


public enum MonitorResourceSize
{
    Default,

    Large,

    ThreeMegapixel,

    FiveMegapixel,

    FourKDisplay,
}
