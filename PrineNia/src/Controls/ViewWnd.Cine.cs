/*
 * Drag-scroll state shared by the configured fast and synchronised scroll handlers.
 */
using System.Windows;

namespace PrineNia.Controls;

public partial class ViewWnd
{
    private bool configuredScrolling;
    private bool menuFastScrolling;
    private Point configuredScrollOrigin;
    private int configuredScrollStart;
}
