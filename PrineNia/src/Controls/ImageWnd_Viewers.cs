/*
 * Copies the selected image to the clipboard, copies the target pane's series into the first empty
 * pane, lets the user drag to scroll through images in the expanded host, and collects images for
 * printing. The drag state lives in local variables captured by the mouse handlers, not in fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PrineNia.ApplicationServices;
using PrineNia.Imaging;
using PrineNia.Settings;
namespace PrineNia.Controls;

public partial class ImageWnd
{
    /// <summary>
    /// Mode 0 starts a selection on the image view and mode 2 copies its viewport. Any other mode
    /// renders the first print image at its native pixel size and 96 DPI, with the view's overlay,
    /// annotation and ruler visibility. The scale value grows with rows above 1080: 2160 rows give
    /// 2.0, and 512 give 1.
    /// </summary>
    internal void CopyImageToClipboard(int mode)
    {
        ImageView? view = expandedView is null
            ? AllViews.SelectMany(v => v.ImageViews).FirstOrDefault(v => v.Display is not null && v.Display == ActiveImage)
            : ExpandedImage;
        if (view?.Display is null) return;
        try
        {
            if (mode == 0) view.BeginClipboardSelection();
            else if (mode == 2) view.CopyViewport();
            else
            {
                var image = GetPrintImages(0).FirstOrDefault();
                if (image is null) return;
                var options = new PaperPrintOptions(0, 1, 1, 1, 0, 0, 0, 0, 0,
                    (bool)view.GetValue(ImageView.IsTextOverlayVisibleProperty),
                    (bool)view.GetValue(ImageView.IsAnnotationVisibleProperty),
                    (bool)view.GetValue(ImageView.IsRulerVisibleProperty),
                    Localization.ImageFontSize, Math.Max(1, image.Metadata.Rows / 1080.0), 0, 100, 0, "", "");
                Clipboard.SetImage(ImageView.PrintBitmap(image, options,
                    new Size(image.Metadata.Columns, image.Metadata.Rows), null, 96));
            }
        }
        catch (Exception exception)
        {
            Trace.TraceError("Clipboard copy: {0}", exception);
            MessageBox.Show(Window.GetWindow(this), exception.Message, "PrineNia",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// The first pane in the layout that has nothing open, or null if all are in use.
    /// </summary>
    private ViewWnd? EmptyCopyTarget
        => views.Take(LayoutRows * LayoutColumns).FirstOrDefault(v => !v.IsOpen);
    public bool CanCopySeries => !copyingSeries && !lifetimeToken.IsCancellationRequested
        && GetLayoutTarget() is { } source && source.CanCopySeries && EmptyCopyTarget is not null;
    public async Task CopySeriesAsync()
    {
        // The source pane must have a study in viewStudies, since the destination is mapped and
        // given a mark for that same study.
        if (!CanCopySeries || GetLayoutTarget() is not { } source || EmptyCopyTarget is not { } destination) return;
        var (images, rows, columns) = source.CopySource;
        if (!viewStudies.TryGetValue(source, out var study)) return;
        copyingSeries = true;
        try
        {
            RestoreImages();
            viewStudies.TryGetValue(destination, out var previous);
            viewStudies[destination] = study;
            if (previous is not null && !PeerWindows.Any(window => window.viewStudies.Values.Contains(previous))) studyMarks.Close(previous);
            activeView = destination;
            int mark = studyMarks.Open(study);
            await destination.OpenAsync(images, rows, columns, lifetimeToken, mark);
            RefreshScoutLines();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            if (!lifetimeToken.IsCancellationRequested) MessageBox.Show(Window.GetWindow(this), exception.Message, "PrineNia", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { copyingSeries = false; }
    }
    /// <summary>
    /// A FastScroll, FastScrollMenu or SyncScroll action captures the mouse and records where the
    /// drag started. Each 10 units of X plus Y movement then steps one image. Example: starting at
    /// index 5 and moving 25 right and 12 down gives 37 / 10 = 3, so index 8, clamped to the
    /// visible images.
    /// </summary>
    private void InitializeExpandedMouseBindings()
    {
        var origin = new Point();
        bool scrolling = false;
        bool menuFastScrolling = false;
        int start = 0;
        ExpandedImageHost.AddHandler(ImageView.MouseActionRequestedEvent, new RoutedEventHandler((_, e) =>
        {
            if (e is not ImageView.MouseActionEventArgs action
                || action.Command is not ("FastScroll" or "FastScrollMenu" or "SyncScroll")) return;
            e.Handled = true;
            if (expandedView is null) return;
            menuFastScrolling = action.Command == "FastScrollMenu";
            origin = Mouse.GetPosition(ExpandedImageHost);
            start = expandedIndex;
            scrolling = ExpandedImageHost.CaptureMouse();
            if (scrolling) ExpandedImageHost.Cursor = Cursors.SizeNS;
        }));
        ExpandedImageHost.PreviewMouseMove += async (_, e) =>
        {
            if (!scrolling || expandedView is not { } view) return;
            e.Handled = true;
            // A drag started from the menu ends as soon as the left button is up or fast paging is
            // off.
            if (menuFastScrolling && (e.LeftButton != MouseButtonState.Pressed
                || (bool)ExpandedImage.GetValue(ImageView.IsFastPagingEnabledProperty) is false))
            {
                ExpandedImageHost.ReleaseMouseCapture();
                return;
            }
            var delta = e.GetPosition(ExpandedImageHost) - origin;
            if (view.VisibleImageCount == 0) return;
            int next = Math.Clamp(start + (int)((delta.X + delta.Y) / 10.0), 0, view.VisibleImageCount - 1);
            await ShowExpandedFrameAsync(view, next, false);
        };
        ExpandedImageHost.PreviewMouseUp += (_, e) =>
        {
            if (!scrolling) return;
            e.Handled = true;
            ExpandedImageHost.ReleaseMouseCapture();
        };
        // Resets the drag only once capture is really gone, whether it was released or taken away.
        ExpandedImageHost.LostMouseCapture += (_, _) =>
        {
            if (ExpandedImageHost.IsMouseCaptured) return;
            scrolling = false;
            ExpandedImageHost.Cursor = null;
        };
        ExpandedImageHost.IsVisibleChanged += (_, _) =>
        {
            if (scrolling && !ExpandedImageHost.IsVisible) ExpandedImageHost.ReleaseMouseCapture();
        };
    }
    /// <summary>
    /// Ranges 0, 5 and 6 use only the layout target. Other ranges use every visible pane in every
    /// peer window. With no active image the list is empty.
    /// </summary>
    internal IReadOnlyList<PrintImage> GetPrintImages(int range)
    {
        var source = ActiveImage;
        if (source is null) return Array.Empty<PrintImage>();
        var target = GetLayoutTarget();
        return (range == 0 || range == 5 || range == 6
            ? AllViews.Where(v => v == target)
            : AllViews.Where(v => v.Visibility == Visibility.Visible))
            .SelectMany(v => v.PrintImages(source, range)).ToArray();
    }
}
