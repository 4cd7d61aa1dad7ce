/*
 * Off is zero; the other members carry fixed, non-consecutive values.
 */
namespace PrineNia.Imaging;

public enum SyncScrollMode
{
    Off,

    RowNumber = 33099,

    SlicePosition = 33100,

    ScrollNumber = 33183
}
