/*
 * Moves through series and reorders panes. If the target pane holds several series, next and
 * previous switch series inside it. Otherwise they rotate the views list so an open pane hidden
 * beyond the layout moves into the target's slot, and SetViewLayout places the panes by their new
 * order. After each move the first displayed image becomes the selected image, and the scout
 * lines, active image and cine state are refreshed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PrineNia.Imaging;
namespace PrineNia.Controls;

public partial class ImageWnd
{
    /// <summary>
    /// Returns the index of the first open but hidden pane after source. Returns -1 if source is
    /// not in the list or no such pane exists.
    /// </summary>
    private int HiddenSeriesAfter(ViewWnd source)
    {
        int index = views.IndexOf(source);
        return index < 0 ? -1
            : views.FindIndex(index + 1, view => view.IsOpen && view.Visibility != Visibility.Visible);
    }
    public bool CanPreviousSeries => CanMoveSeries(-1);
    public bool CanNextSeries => CanMoveSeries(1);
    private bool CanMoveSeries(int direction)
    {
        var target = GetLayoutTarget();
        return target is not null && target.CanCopySeries
            && (target.ContainsMultipleSeries
                ? target.AdjacentSeriesIndex(ActiveImage, direction) >= 0
                : HiddenSeriesAfter(target) >= 0);
    }
    public Task PreviousSeriesAsync() => MoveSeriesAsync(-1);
    public Task NextSeriesAsync() => MoveSeriesAsync(1);
    private async Task MoveSeriesAsync(int direction)
    {
        // Both branches set activeView, so it is not null after the if-else.
        if (!CanMoveSeries(direction) || GetLayoutTarget() is not { } source) return;
        if (source.ContainsMultipleSeries)
        {
            var index = source.AdjacentSeriesIndex(ActiveImage, direction);
            RestoreImages();
            await source.ShowSeriesIndexAsync(index);
            activeView = source;
        }
        else
        {
            int start = views.IndexOf(source), next = HiddenSeriesAfter(source);
            int last = views.FindLastIndex(view => view.IsOpen);
            if (start < 0 || next < 0 || last < next) return;
            // Example with start 0, next 4, last 6: forward turns [S,a,b,c,H4,H5,H6] into
            // [H4,a,b,c,H5,H6,S]; backward turns it into [H6,a,b,c,S,H4,H5].
            if (direction > 0)
            {
                views[start] = views[next];
                for (int i = next; i < last; i++) views[i] = views[i + 1];
                views[last] = source;
            }
            else
            {
                views[start] = views[last];
                for (int i = last; i > next; i--) views[i] = views[i - 1];
                views[next] = source;
            }
            activeView = views[start];
            SetViewLayout(LayoutRows, LayoutColumns);
            await activeView.RefreshAfterExpansionAsync();
        }
        scoutSource = activeView.ImageViews.Select(view => view.Display).FirstOrDefault(image => image is not null);
        activeView.PrioritizeDownloads();
        RefreshScoutLines();
        ActiveImageChanged?.Invoke();
        CineStateChanged?.Invoke();
    }
    public bool CanShiftViews => GetLayoutTarget() is { } target && target.CanCopySeries
        && views.Take(LayoutRows * LayoutColumns).Any(view => view.IsOpen);
    public void ShiftLeft() => ShiftViews(false);
    public void ShiftRight() => ShiftViews(true);
    /// <summary>
    /// Rotates the list from index 0 to the last open pane by one place, closed panes in between
    /// included. Right turns [A,B,C] into [C,A,B]; left turns it into [B,C,A]. The pane that lands
    /// at index 0 becomes active.
    /// </summary>
    private void ShiftViews(bool right)
    {
        if (!CanShiftViews) return;
        int last = views.FindLastIndex(view => view.IsOpen);
        if (last <= 0) return;
        if (right)
        {
            var moved = views[last];
            for (int i = last; i > 0; i--) views[i] = views[i - 1];
            views[0] = moved;
        }
        else
        {
            var moved = views[0];
            for (int i = 0; i < last; i++) views[i] = views[i + 1];
            views[last] = moved;
        }
        activeView = views[0];
        SetViewLayout(LayoutRows, LayoutColumns);
        scoutSource = activeView.ImageViews.Select(view => view.Display).FirstOrDefault(image => image is not null);
        activeView.PrioritizeDownloads();
        RefreshScoutLines();
        ActiveImageChanged?.Invoke();
        CineStateChanged?.Invoke();
    }
    public bool CanSortImages => GetLayoutTarget() is { } target && target.CanSort;
    public ImageSortOrder CurrentSortOrder => GetLayoutTarget()?.SortOrder ?? ImageSortOrder.SeriesImageAcquisition;
    public bool SortDescending => GetLayoutTarget()?.SortDescending ?? false;
    /// <summary>
    /// Leaves expanded mode first, then sorts the target pane. Its first displayed image becomes
    /// the selected image.
    /// </summary>
    public async Task SortImagesAsync(ImageSortOrder? order = null, bool? descending = null)
    {
        if (GetLayoutTarget() is not { } view || !view.CanSort) return;
        RestoreImages();
        await view.SortImagesAsync(order, descending);
        activeView = view;
        scoutSource = view.ImageViews.Select(image => image.Display).FirstOrDefault(image => image is not null);
        RefreshScoutLines();
        ActiveImageChanged?.Invoke();
        CineStateChanged?.Invoke();
    }
}
