/*
 * Names three toolbar placements; Right is zero and therefore default.
 */
namespace PrineNia.Settings;

public enum ToolbarPosition
{
    Right,

    Bottom,

    Hide,
}
