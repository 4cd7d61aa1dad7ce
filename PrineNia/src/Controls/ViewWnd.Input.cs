/*
 * Routes pointer and drag-and-drop input on the view. A mouse press moves this view's queued work
 * forward. Drops are sorted into view moves, file lists and series. The layout popup previews the
 * current grid, and double-clicking an image asks for it to be expanded.
 */
using System.Windows;
using System.Windows.Input;
using PrineNia.Imaging;

namespace PrineNia.Controls;

public partial class ViewWnd
{
    private void ViewWnd_PreviewMouseDown(object sender, MouseButtonEventArgs e) => PrioritizeDownloads();

    private void ViewWnd_DragOver(object sender, DragEventArgs e)
    {
        // A view-move drag is accepted only when Move is allowed and the payload names a sibling
        // view other than this one; otherwise no drop is shown.
        if (e.Data.GetDataPresent(ViewDragFormat))
        {
            e.Effects = GetDraggedView(e) != null ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
            return;
        }
        // Series objects and file lists are accepted only as copies.
        e.Effects = (e.Data.GetDataPresent(typeof(EnSeries)) || e.Data.GetDataPresent(DataFormats.FileDrop)) &&
            (e.AllowedEffects & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void ViewWnd_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        e.Effects = DragDropEffects.None;
        if (e.Data.GetDataPresent(ViewDragFormat))
        {
            var source = GetDraggedView(e);
            if (source != null)
            {
                ViewDropRequested?.Invoke(this, source);
                e.Effects = DragDropEffects.Move;
            }
            return;
        }
        // File lists are checked before series, so a payload carrying both is treated as files.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] fileDrop)
        {
            if ((e.AllowedEffects & DragDropEffects.Copy) == 0) return;
            e.Effects = DragDropEffects.Copy;
            FilesDropRequested?.Invoke(this, fileDrop);
            return;
        }
        if (e.Data.GetData(typeof(EnSeries)) is not EnSeries series) return;
        e.Effects = DragDropEffects.Copy;
        SeriesDropRequested?.Invoke(this, series);
    }

    private void OnLayoutButtonPreview(object? sender, EventArgs e)
    {
        EnsureLayoutChoices();
        // Highlights the picker cells for the current grid; rows are pageSize divided by
        // imageColumns, at least 1.
        PreviewLayout(Math.Max(1, pageSize / imageColumns), imageColumns);
    }

    private void LayoutPopup_MouseLeave(object sender, MouseEventArgs e) =>
        PreviewLayout(Math.Max(1, pageSize / imageColumns), imageColumns);

    private void ImageGrid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a double click directly on an Image whose Tag holds a display triggers expansion.
        if (e.ClickCount != 2 ||
            e.OriginalSource is not System.Windows.Controls.Image { Tag: DicomDisplayImage display })
            return;
        ExpandRequested?.Invoke(display);
        e.Handled = true;
    }
}
