/*
 * Moves a position by one item, one grid row or one page in the direction's sign, and stops
 * forward moves once the last item is visible.
 */
namespace PrineNia.Imaging;

internal static class StackNavigation
{
    public static int Next(bool stack, bool pageMode, int current, int direction, int count, int columns, int pageSize)
    {
        if (count <= 0 || direction > 0 && current + pageSize >= count) return current;
        var paged = pageMode && !stack;
        var unit = paged ? pageSize : Unit(stack, columns);
        // In the grid the limit is in whole rows: 10 items in 3 columns with 6 visible give 4
        // rows, 2 of them visible, so the limit is 6.
        var maximum = paged ? count - 1 : Maximum(stack, count, columns, pageSize) * Unit(stack, columns);
        return Math.Clamp(current + Math.Sign(direction) * unit, 0, maximum);
    }

    public static int Unit(bool stack, int columns) => stack ? 1 : Math.Max(1, columns);
    public static int Maximum(bool stack, int count, int columns, int pageSize)
        => stack ? Math.Max(0, count - pageSize) : Math.Max(0, (count + columns - 1) / columns - pageSize / columns);
}
