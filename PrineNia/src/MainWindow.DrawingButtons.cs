/*
 * Switches an image control between mutually exclusive interaction tools by writing a fixed set of
 * ImageView dependency properties on the ImageWnd passed in. Every method writes the same eighteen
 * properties: fifteen boolean flags plus AreaShape, TextKind and MarkingKind. Each one turns off
 * every flag its tool does not use and leaves the enums at None unless the tool needs a kind.
 * Because each call overwrites the whole set, the resulting state depends only on which method ran
 * last, not on the tool active before. A new mode property must therefore be written in every
 * method, or the previous tool's value would carry over into the next one.
 */
using System.Windows;
using PrineNia.Controls;
using PrineNia.Imaging;

namespace PrineNia;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Resets the control to panning. Pan is the only flag left true, and all three enum properties
    /// are None. The method takes the control as a parameter instead of sender and event arguments,
    /// so the caller chooses which ImageWnd is reset.
    /// </summary>
    private void ButtonOpen_Click(ImageWnd ImageWndControl)
    {
        ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
        ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
        // This is the only one of the ten methods that sets pan to true. Every other method writes
        // false here, so picking any drawing or annotation tool ends panning.
        ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, true);
        ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.None);
        ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);
        ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);
        // Zoom stays off even in the pan state, and no method here turns it on. Zoom can only be
        // enabled from somewhere else.
        ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
    }

    /// <summary>
    /// Selects the plain line tool. Every other flag is written false and every enum None first,
    /// and line drawing is turned on as the final write. SetValue on a dependency property reports
    /// its change at once, so anything listening sees the intermediate state with every tool off
    /// before this last write.
    /// </summary>
    private void ButtonLine_Click(ImageWnd ImageWndControl)
    {
        ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.None);
        ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);
        ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
        ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
        // The text, arrow, cross and marking tools also set this flag to true. With TextKind and
        // MarkingKind both None, this flag alone is what marks the plain line tool.
        ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, true);
    }

    /// <summary>
    /// Selects the relative distance tool. Unlike the single-flag tools, it ends with two flags
    /// true: polyline drawing and relative distance. All three enums are None.
    /// </summary>
    private void ButtonRelativeDistance_Click(ImageWnd ImageWndControl)
    {
        ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.None);
        ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);
        ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
        // Line drawing is written false explicitly. Switching here from a text, arrow, cross or
        // marking tool therefore clears the flag those tools share.
        ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, true);
        ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
        // Relative distance is written last, after polyline has already been set true. By the time
        // this change is reported, polyline is already enabled.
        ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, true);
    }

    /// <summary>
    /// Selects the text annotation tool by setting line drawing to true and TextKind to Text. The
    /// pair together, not either value alone, marks this tool, because the arrow, cross and marking
    /// tools also set line drawing to true. The writes start with zoom, pan and probe, an order
    /// unlike ButtonLine_Click's, but the eighteen properties are the same.
    /// </summary>
    private void ButtonText_Click(ImageWnd ImageWndControl)
    {
        ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, true);
        ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
        ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
        // TextKind is the only write that differs between this method, ButtonArrow_Click and
        // ButtonCross_Click. The other seventeen writes match value for value and in the same
        // order.
        ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.Text);
        ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);
        ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
    }

    /// <summary>
    /// Selects the arrow annotation tool. It repeats ButtonText_Click with TextKind set to Arrow.
    /// </summary>
    private void ButtonArrow_Click(ImageWnd ImageWndControl)
    {
        ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);
        // Line drawing stays true for this tool too, so the arrow shares the line flag with text,
        // cross and the marking tools.
        ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, true);
        ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
        ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
        // Arrow is the only value that separates this state from the text tool's.
        ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.Arrow);
        ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);
        ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
    }

    /// <summary>
    /// Selects the cross annotation tool. It repeats ButtonText_Click with TextKind set to Cross.
    /// </summary>
    private void ButtonCross_Click(ImageWnd ImageWndControl)
    {
        ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, true);
        ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
        ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
        // Here Cross goes into TextKind and MarkingKind stays None. ButtonMarkingCross_Click does
        // the reverse, so the two cross tools are told apart only by which enum carries Cross.
        ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.Cross);
        ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);
        ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
    }

    /// <summary>
    /// Selects the curve polyline annotation tool. It is the only TextKind tool that turns on the
    /// polyline flag instead of line drawing.
    /// </summary>
    private void ButtonCurvePolyline_Click(ImageWnd ImageWndControl)
    {
        ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);
        // Line drawing is cleared here, unlike in the other TextKind tools. Switching from text,
        // arrow or cross therefore leaves only polyline on.
        ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
        ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, true);
        // This state differs from ButtonRelativeDistance_Click's, which also has polyline true.
        // There, relative distance is true and TextKind is None; here, relative distance is false
        // and TextKind is CurvePolyline.
        ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.CurvePolyline);
        ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);
        ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
    }

    /// <summary>
    /// Selects the marking line tool: line drawing true, MarkingKind Line and TextKind None. It
    /// mirrors the text tools, with the kind moved from TextKind to MarkingKind.
    /// </summary>
    private void ButtonMarkingLine_Click(ImageWnd ImageWndControl)
    {
        ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, true);
        ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
        ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.None);
        // Line is the only value that separates this state from the other two marking tools. Their
        // remaining seventeen writes match this method value for value and in the same order.
        ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.Line);
        ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
    }

    /// <summary>
    /// Selects the marking ROI tool. Line drawing is turned on, as for the other marking tools, and
    /// AreaShape stays None.
    /// </summary>
    private void ButtonMarkingRoi_Click(ImageWnd ImageWndControl)
    {
        ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, true);
        // The ROI drawing flag is written false even though this tool is an ROI marking. The ROI
        // choice is carried only by MarkingKind.Roi below.
        ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
        ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.None);
        // Roi here, Line in ButtonMarkingLine_Click and Cross in ButtonMarkingCross_Click are the
        // only differences between the three marking methods.
        ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.Roi);
        ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
    }

    /// <summary>
    /// Selects the marking cross tool. It repeats ButtonMarkingLine_Click with MarkingKind set to
    /// Cross.
    /// </summary>
    private void ButtonMarkingCross_Click(ImageWnd ImageWndControl)
    {
        ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, true);
        ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
        ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.None);
        // Cross is placed in MarkingKind while TextKind is None. This combination is what
        // separates the marking cross from ButtonCross_Click's annotation cross.
        ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.Cross);
        ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
    }
}
