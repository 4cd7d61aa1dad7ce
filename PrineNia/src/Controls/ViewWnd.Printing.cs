/*
 * Records whether every visible frame shares one orientation; it is recomputed whenever the frame
 * index is rebuilt.
 */
namespace PrineNia.Controls;

public partial class ViewWnd
{
    private bool singlePlane;
}
