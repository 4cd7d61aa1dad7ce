/*
 * Holds the ToolbarButton code-behind and a helper that dims the drop-down arrow image of split
 * toolbar buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrineNia.ApplicationServices;

namespace PrineNia.Controls;

public partial class ToolbarButton {
    public ToolbarButton() => InitializeComponent();
}

public class ToolbarButtonBase : Peldevio.UI.Controls.ToolbarButtonBase;

internal static class ToolbarComboButtonAppearance {
    /// <summary>
    /// The work waits for Loaded so that the named DropDownButton exists. Calling ApplyTemplate
    /// ensures its visual children exist before they are walked.
    /// </summary>
    internal static void Apply(Peldevio.UI.Controls.ToolbarComboButton combo) => combo.Loaded += (_, _) => {
        if (combo.FindName("DropDownButton") is Button dropDown) {
            dropDown.ApplyTemplate();
            DimArrow(dropDown);
        }
    };

    /// <summary>
    /// Walks the visual tree depth-first and dims each Image it reaches, without descending further
    /// into that Image.
    /// </summary>
    static void DimArrow(DependencyObject parent) {
        if (parent is Image image) {
            TextBrightness.SetDimImage(image, true);
            return;
        }
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            DimArrow(VisualTreeHelper.GetChild(parent, i));
    }
}
