/*
 * Switches a pane's image control between tool modes and forwards preset and sort requests to it.
 * Each action holds the fields it needs, which must be set before its method runs. LineToolAction
 * and RoiToolAction reset the same set of annotation, drawing and navigation properties on the
 * pane's ImageView, then turn on only the modes their shape calls for. The two differ in one way:
 * ROI drawing ends off for the line tool and on for the ROI tool.
 */
using System.Threading.Tasks;
using System.Windows;

namespace PrineNia;

public partial class MainWindow : Window
{
    private sealed partial class ImagePresetAction
    {
        /// <summary>
        /// Passes the center and width straight to the monitor's image control, together with the
        /// image this action holds, and returns that call's task.
        /// </summary>
        public Task ApplyPresetWindowAsync(double center, double width)
        {
            return monitor.ImageWndControl.ApplyPresetWindowAsync(image, center, width);
        }
    }

    private sealed class SortImagesAction
    {
        /// <summary>
        /// Only the Value of this pair, the sort order, reaches the image control.
        /// </summary>
        public global::System.Collections.Generic.KeyValuePair<string, global::PrineNia.Imaging.ImageSortOrder> pair = default!;
        /// <summary>
        /// Must be assigned before Run; the default! initializer only silences the null warning.
        /// </summary>
        public global::PrineNia.MainWindow.PaneContext view = default!;


        /// <summary>
        /// Being async void, Run returns to its caller once the sort yields, and the caller gets no
        /// task to wait on.
        /// </summary>
        public async void Run()
        {
            await view.ImageWndControl.SortImagesAsync(pair.Value);
        }
    }

    private sealed class LineToolAction
    {
        /// <summary>
        /// Chooses between line and polyline drawing in Run, and is stored on the control as its
        /// area shape.
        /// </summary>
        public global::PrineNia.Imaging.AreaShape shape;
        public global::PrineNia.MainWindow.PaneContext view = default!;


        public void Run()
        {
            // Every other annotation, drawing and navigation mode is switched off first, so after
            // Run the line or polyline tool is the only one armed on this pane.
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.TextKindProperty, global::PrineNia.Imaging.TextAnnotationKind.None);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.MarkingKindProperty, global::PrineNia.Imaging.MarkingKind.None);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsProfileDrawingEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsCenterDrawingEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsCeDrawingEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsSvaDrawingEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsCobbDrawingEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsCtrDrawingEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsProbeEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsZoomEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsPanEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsRelativeDistanceEnabledProperty, false);
            // The two flags always take opposite values. For example, Polyline gives line false
            // and polyline true, and any other shape gives line true and polyline false.
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsLineDrawingEnabledProperty, shape != global::PrineNia.Imaging.AreaShape.Polyline);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsPolylineDrawingEnabledProperty, shape == global::PrineNia.Imaging.AreaShape.Polyline);
            // ROI drawing stays off here even though the same shape flags are set, which is what
            // tells this tool apart from RoiToolAction.
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsRoiDrawingEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsRelativeAngleEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsAngleDrawingEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.AreaShapeProperty, shape);
        }
    }

    private sealed class RoiToolAction
    {
        public global::PrineNia.Imaging.AreaShape shape;
        public global::PrineNia.MainWindow.PaneContext view = default!;


        public void Run()
        {
            // Applies the same reset as the line tool, so switching between the two tools leaves
            // no mode from the previous one on.
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.TextKindProperty, global::PrineNia.Imaging.TextAnnotationKind.None);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.MarkingKindProperty, global::PrineNia.Imaging.MarkingKind.None);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsProfileDrawingEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsCenterDrawingEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsCeDrawingEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsSvaDrawingEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsCobbDrawingEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsCtrDrawingEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsProbeEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsZoomEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsPanEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsRelativeDistanceEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsRelativeAngleEnabledProperty, false);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsAngleDrawingEnabledProperty, false);
            // Follows the same line-or-polyline split as the line tool: exactly one of the two
            // flags is true.
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsLineDrawingEnabledProperty, shape != global::PrineNia.Imaging.AreaShape.Polyline);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsPolylineDrawingEnabledProperty, shape == global::PrineNia.Imaging.AreaShape.Polyline);
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.AreaShapeProperty, shape);
            // ROI drawing is switched on last, after the shape and the line or polyline flags are
            // already in place.
            view.ImageWndControl.SetValue(global::PrineNia.Controls.ImageView.IsRoiDrawingEnabledProperty, true);
        }
    }
}
