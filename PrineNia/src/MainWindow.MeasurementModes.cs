/*
 * Switches the image view between mutually exclusive measurement tools by writing a fixed set of
 * ImageView dependency properties on ImageWndControl. Each of the ten Apply methods writes the
 * same eighteen properties, so every flag from the previously active tool is overwritten, and
 * callers need no reset step before switching. In every mode zoom, pan, ROI drawing, angle drawing
 * and relative distance are written false, and the text kind is set to plain text. The modes
 * differ only in which input flag is on (straight line, polyline or probe), which dedicated
 * drawing flag goes with it, and the AreaShape and MarkingKind values.
 */
using PrineNia.Controls;
using PrineNia.Imaging;

namespace PrineNia
{
    partial class MainWindow
    {
        private sealed partial class ImageWndScope
        {
            /// <summary>
            /// Straight-line input marked as a horizontal ruler with a Rectangle area shape. This
            /// body differs from ApplyVerticalRulerMode in only two values, AreaShape and
            /// MarkingKind, so a flag added to one ruler mode has to be added to the other as well.
            /// </summary>
            internal void ApplyHorizontalRulerMode()
            {
                // Zoom, pan and probe are written false at the start of every mode here, and no
                // method in this set ever writes zoom or pan as true.
                ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);

                // Straight-line input is shared by both rulers and the profile mode. Polyline is
                // written false below, so only one input tool is on at a time.
                ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, true);
                ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
                // AreaShape is written in every mode rather than left over from an earlier one.
                // Rectangle appears only here, Ellipse only in the vertical ruler, and every other
                // mode uses None.
                ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.Rectangle);
                ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.Text);
                // MarkingKind carries the ruler orientation. Only the two ruler methods set it to
                // a value other than None, so switching to any other mode clears the ruler
                // marking.
                ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.OneImageRulerH);
                ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
            }

            /// <summary>
            /// Mirror of ApplyHorizontalRulerMode with the same eighteen writes. It selects the
            /// vertical ruler marking and an Ellipse area shape instead.
            /// </summary>
            internal void ApplyVerticalRulerMode()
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
                // Ellipse here contrasts with Rectangle in the horizontal ruler. This is the only
                // value, apart from MarkingKind, that separates the two ruler setups.
                ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.Ellipse);
                ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.Text);
                // OneImageRulerV is set here, and MarkingKind returns to None as soon as any
                // non-ruler mode is applied.
                ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.OneImageRulerV);
                ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
            }

            /// <summary>
            /// This is the only mode in which both straight-line input and the profile flag are
            /// true. AreaShape and MarkingKind are reset to None, so no ruler shape or marking
            /// carries over from a ruler mode applied just before.
            /// </summary>
            internal void ApplyProfileMode()
            {
                ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);

                // Line input stays on as in the rulers. What turns it into a profile rather than a
                // ruler is the profile flag together with MarkingKind None.
                ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, true);
                ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
                ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.Text);
                ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);
                // IsProfileDrawingEnabled is true only in this method. Every other mode writes it
                // false, so leaving profile mode always turns it off.
                ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, true);
                ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
            }

            /// <summary>
            /// This is one of six polyline modes: center, Ce, Sva, Cobb, Ctr and relative angle.
            /// The first five have identical bodies apart from which single dedicated flag is true,
            /// so a change to the shared flags must be repeated in each of them.
            /// </summary>
            internal void ApplyCenterMode()
            {
                ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);

                // Line input is off and polyline input is on, which is the reverse of the ruler
                // and profile modes.
                ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
                ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, true);
                ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.Text);
                ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);
                ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
                // IsCenterDrawingEnabled is the dedicated flag here. Every other mode writes it
                // false, so applying any other mode turns center drawing off.
                ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, true);
                ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
            }

            /// <summary>
            /// Same pattern as ApplyCenterMode, with IsCeDrawingEnabled as the dedicated flag.
            /// Center drawing is written false here, so switching from center to this mode leaves
            /// only the Ce flag on.
            /// </summary>
            internal void ApplyCeMode()
            {
                ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);

                ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
                ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, true);
                ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.Text);
                ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);
                ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
                // Only this method sets IsCeDrawingEnabled to true.
                ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, true);
                ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
            }

            /// <summary>
            /// Same polyline pattern, with IsSvaDrawingEnabled as the dedicated flag. Center and Ce
            /// are written false just before it, so no other dedicated flag stays on.
            /// </summary>
            internal void ApplySvaMode()
            {
                ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);

                ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
                ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, true);
                ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.Text);
                ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);
                ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
                // Only this method sets IsSvaDrawingEnabled to true.
                ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, true);
                ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
            }

            /// <summary>
            /// Same polyline pattern, with IsCobbDrawingEnabled as the dedicated flag. Its body
            /// matches ApplySvaMode except that the Sva and Cobb values are swapped.
            /// </summary>
            internal void ApplyCobbMode()
            {
                ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);

                ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
                ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, true);
                ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.Text);
                ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);
                ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
                // Only this method sets IsCobbDrawingEnabled to true.
                ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, true);
            }

            /// <summary>
            /// Polyline mode whose dedicated flag is IsCtrDrawingEnabled. Unlike the other polyline
            /// modes, that flag is not written among the other drawing flags near the start; it is
            /// written once, last, as true, after every other property has been set.
            /// </summary>
            internal void ApplyCtrMode()
            {
                // The shared reset runs as in the other modes but skips the Ctr flag here. Writing
                // it false and then true would just repeat a write to the same property.
                ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);

                ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
                ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, true);
                ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.Text);
                ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);
                ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
                // Only this method sets IsCtrDrawingEnabled to true, and it does so after all the
                // other dedicated flags have been cleared.
                ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, true);
            }

            /// <summary>
            /// This is the only mode that turns on neither line nor polyline input. Every drawing
            /// flag, including polyline, is cleared, and the probe flag is written last, after the
            /// rest of the view state has been reset.
            /// </summary>
            internal void ApplyProbeMode()
            {
                ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
                // In this method probe is not cleared at the start with zoom and pan. It is
                // written once, true, as the final step.
                ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
                ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.Text);
                ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);
                ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
                // Only this method sets IsProbeEnabled to true, so any other mode applied
                // afterwards turns probing off.
                ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, true);
            }

            /// <summary>
            /// This method writes the same eighteen properties as the other modes but in a
            /// different order. It starts with the text, marking and dedicated-flag resets, then
            /// clears the navigation and tool flags, and ends with polyline input and the
            /// relative-angle flag switched on. A flag added to the other modes has to be added
            /// here too, even though the lines do not match up with theirs.
            /// </summary>
            internal void ApplyRelativeAngleMode()
            {
                // TextKind and MarkingKind come first here, whereas the other modes reach them
                // only after the tool flags. The end state is the same: plain text and no ruler
                // marking.
                ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.Text);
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
                ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
                // IsAngleDrawingEnabled is written false here, as it is in every mode. Only the
                // relative-angle flag below is turned on.
                ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
                ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
                // Polyline input is on, as in the center, Ce, Sva, Cobb and Ctr modes, while
                // straight-line input just above is off.
                ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, true);
                ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
                // Only this method sets IsRelativeAngleEnabled to true, and it is the final write,
                // after polyline input has been enabled.
                ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, true);
            }
        }
    }
}
