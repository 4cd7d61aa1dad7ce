/*
 * Sort order for series and panes; only "Asc" gives Ascending.
 */
namespace PrineNia
{
    public enum SortDirection
    {
        Ascending,
        Descending
    }
}
