/*
 * Places patient-direction letters at the right and bottom edges of an image view. Update derives
 * them from the displayed frame's orientation and the view's rotation and flips.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PrineNia.Imaging;

namespace PrineNia.Controls;

public partial class PositionLabels : UserControl
{
    public double LabelScale
    {
        get => (double)GetValue(LabelScaleProperty);
        set => SetValue(LabelScaleProperty, value);
    }

    public PositionLabels() => InitializeComponent();

    public void Update(DicomDisplayImage image)
    {
        DicomMetadata metadata = image?.Metadata;
        // Orientation is used only for an in-range frame of a non-mammography image; otherwise
        // null is passed on.
        IReadOnlyList<double> orientation = metadata is not null
            && image.FrameNumber >= 0 && image.FrameNumber < metadata.Frames.Count && metadata.Mammography is null
            ? metadata.Frames[image.FrameNumber].Orientation
            : null;
        var transform = image?.TransformState;
        var value = PatientDirection.Calculate(
            orientation,
            transform?.Rotation ?? 0,
            transform?.FlipScaleX ?? 1,
            transform?.FlipScaleY ?? 1);
        // Puts one character on each line so the right label reads vertically.
        RightLabel.Text = string.Join("\n", value.Item1.ToCharArray());
        BottomLabel.Text = value.Item2;
    }

    public static readonly DependencyProperty LabelScaleProperty =
        DependencyProperty.Register("LabelScale", typeof(double), typeof(PositionLabels), new PropertyMetadata(1.4));
}
