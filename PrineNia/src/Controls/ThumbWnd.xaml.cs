/*
 * Shows a study's series as a paged grid of thumbnail tiles. LoadStudyAsync builds one tile per
 * series, then loads their images one at a time through DicomWorkQueue, cancelling any load still
 * running from an earlier call. Clicking a tile selects it with an outline, and a caption on
 * SelectionOverlay is kept lined up with that tile whenever layout or scrolling changes. Dragging
 * a tile starts a copy drag that carries its EnSeries. The viewport's size sets the tile size, and
 * its scroll position enables or disables the page buttons.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics.CodeAnalysis;
using PrineNia.ApplicationServices;
using PrineNia.Imaging;

namespace PrineNia.Controls;

public partial class ThumbWnd : UserControl
{
    /// <summary>
    /// Read only while tiles are built in LoadStudyAsync, so changing it affects only the next
    /// load.
    /// </summary>
    public bool ShowStudyMark { get; set; } = true;

    /// <summary>
    /// Source for the load in progress. A new LoadStudyAsync cancels it, and a load clears it on
    /// exit only if it is still its own.
    /// </summary>
    private CancellationTokenSource? loading;
    /// <summary>
    /// These three selection fields are set together by SelectThumbnail and cleared together by
    /// ClearSelection, so they are all null or all set.
    /// </summary>
    private Grid? selectedTile;
    private Border? selectedOutline;
    private ThumbnailText? selectedDescription;

    public ThumbWnd()
    {
        InitializeComponent();

        // Tile positions shift after resizing and re-wrapping, so the caption is placed again
        // after every layout pass.
        LayoutUpdated += delegate (object? _, EventArgs _) { PositionSelectedCaption(); };
    }

    private void SelectThumbnail(Grid tile, Border outline, ThumbnailText description)
    {
        // Restores the previous tile's outline and description before the new tile is taken.
        ClearSelection();
        selectedTile = tile;
        selectedOutline = outline;
        selectedDescription = description;
        outline.Visibility = Visibility.Visible;
        // Hidden rather than Collapsed, so the tile's layout does not move while the overlay
        // caption shows the same text.
        description.Visibility = Visibility.Hidden;
        SelectedCaptionText.Text = description.Text;
        PositionSelectedCaption();
    }

    private void ClearSelection()
    {
        if (selectedOutline != null)
        {
            selectedOutline.Visibility = Visibility.Collapsed;
        }

        if (selectedDescription != null)
        {
            selectedDescription.Visibility = Visibility.Visible;
        }

        selectedTile = null;
        selectedOutline = null;
        selectedDescription = null;
        SelectedCaption.Visibility = Visibility.Collapsed;
    }

    private void PositionSelectedCaption()
    {
        // No caption when nothing is selected, the tile is not shown, or the text is blank.
        if (selectedTile == null || !selectedTile.IsVisible || string.IsNullOrWhiteSpace(SelectedCaptionText.Text))
        {
            SelectedCaption.Visibility = Visibility.Collapsed;
            return;
        }

        // Tile's top-left in overlay coordinates. Y goes negative when the tile is scrolled above
        // the top.
        var tilePosition = selectedTile.TranslatePoint(new Point(), SelectionOverlay);
        SelectedCaption.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var captionSize = SelectedCaption.DesiredSize;
        var captionBottom = tilePosition.Y + selectedTile.ActualHeight;

        // Hidden once the tile lies wholly above the overlay (bottom at or above 0) or wholly
        // below it.
        SelectedCaption.Visibility = captionBottom <= 0 || tilePosition.Y >= SelectionOverlay.ActualHeight ? Visibility.Hidden : Visibility.Visible;

        // Centres the caption on the tile. Example: X 100, tile width 120, caption width 200 gives
        // left 60.
        var captionLeft = tilePosition.X + (selectedTile.ActualWidth - captionSize.Width) / 2;
        // Clamped to 0 through overlay width minus caption width. Max is applied last, so a
        // caption wider than the overlay starts at 0.
        Canvas.SetLeft(SelectedCaption, Math.Max(0, Math.Min(captionLeft, SelectionOverlay.ActualWidth - captionSize.Width)));
        // The caption's bottom edge sits on the tile's bottom edge, covering the hidden in-tile
        // description.
        Canvas.SetTop(SelectedCaption, captionBottom - captionSize.Height);
    }

    private void PreviousPage_Click(object sender, RoutedEventArgs e)
    {
        ThumbnailViewport.PageUp();
    }

    private void NextPage_Click(object sender, RoutedEventArgs e)
    {
        ThumbnailViewport.PageDown();
    }

    private void ThumbnailViewport_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // The 0.5 margin absorbs fractional scroll offsets at either end.
        PreviousPage.IsEnabled = ThumbnailViewport.VerticalOffset > 0.5;
        NextPage.IsEnabled = ThumbnailViewport.VerticalOffset < ThumbnailViewport.ScrollableHeight - 0.5;
        PositionSelectedCaption();
    }

    private void ThumbnailViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Two rows fill the viewport height. Example: 400 high and 650 wide gives height 200,
        // floor(3.25) = 3 columns, and width about 216.7.
        var itemHeight = ThumbnailViewport.ActualHeight / 2;
        var viewportWidth = ThumbnailViewport.ActualWidth;

        // Before layout the sizes are 0, and dividing by them would give invalid tile sizes.
        if (itemHeight <= 0 || viewportWidth <= 0)
        {
            return;
        }

        var columns = Math.Max(1, (int)Math.Floor(viewportWidth / itemHeight));
        Thumbnails.ItemHeight = itemHeight;
        Thumbnails.ItemWidth = viewportWidth / columns;
    }

    public async Task LoadStudyAsync([AllowNull] EnStudy study, CancellationToken cancellationToken)
    {
        loading?.Cancel();
        // Linked so that either the caller's token or a later call cancels this load.
        using var current = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        loading = current;

        // PreviousPage and NextPage are enabled from ThumbnailViewport.ScrollChanged
        using var completion = study == null ? null : StudyLoadCompletion.Shared.Begin([study]);
        ClearSelection();
        Thumbnails.Children.Clear();
        ThumbnailViewport.ScrollToTop();
        try
        {
            // Populate with item objects, give them placeholder images, then create and delegate the actual requests.

            var loaders = new List<(EnSeries Series, Image ImageTarget, TextBlock LoadingText)>();
            // A null study leaves an empty grid.
            foreach (var series in study?.Series ?? [])
            {
                // Captured by the event handlers and the loader below.
                var seriesCopy = series;
                var tile = new Grid { Margin = new Thickness(2) };
                tile.ClipToBounds = true;
                tile.Background = Brushes.Black;
                tile.ToolTip = seriesCopy.SeriesDescription;

                var imageTarget = new Image { Style = (Style)FindResource("ThumbnailImageStyle") };
                var loadingText = new TextBlock { Text = Localization.Text("Message.LoadingFile"), FontSize = 12, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

                tile.Children.Add(imageTarget);
                if (ShowStudyMark)
                {
                    tile.Children.Add(new ContentControl { Content = seriesCopy, ContentTemplate = (DataTemplate)FindResource("ThumbnailMarkTemplate"), Width = 16, Margin = new Thickness(2, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false });
                }
                tile.Children.Add(loadingText);

                // Align top-left: series number
                // Align bottom, centered: series description
                // Make sure the contrast is still insured if the image is white (Thumbnailtextstyle).
                tile.Children.Add(new ThumbnailText { Style = (Style)FindResource("ThumbnailTextStyle"), Text = $"{seriesCopy.ImageCount}", FontSize = 15, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top });
                var description = new ThumbnailText { Style = (Style)FindResource("ThumbnailTextStyle"), Text = seriesCopy.SeriesDescription, FontSize = 15, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(3, 0, 3, 0), VerticalAlignment = VerticalAlignment.Bottom };
                tile.Children.Add(description);

                // Added last so it draws above the image and text, and IsHitTestVisible is false
                // so clicks still reach the tile.
                var outline = new Border { BorderBrush = Foreground, BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed, IsHitTestVisible = false };
                tile.Children.Add(outline);
                tile.MouseLeftButtonDown += (object _, MouseButtonEventArgs e) =>
                {
                    SelectThumbnail(tile, outline, description);
                    // Marks the click as handled so it does not bubble further.
                    e.Handled = true;
                };
                // Drag state is kept separately for each tile in these captured locals.
                Point dragStart = default;
                var dragPending = false;
                tile.PreviewMouseLeftButtonDown += (object _, MouseButtonEventArgs e) =>
                {
                    dragStart = e.GetPosition(tile);
                    dragPending = true;
                };
                tile.MouseLeftButtonUp += (object _, MouseButtonEventArgs _) => { dragPending = false; };
                tile.MouseLeave += (object _, MouseEventArgs _) => { dragPending = false; };
                tile.MouseMove += (object _, MouseEventArgs e) =>
                {
                    if (!dragPending || e.LeftButton != MouseButtonState.Pressed)
                    {
                        return;
                    }

                    var position = e.GetPosition(tile);
                    // A drag begins only once the pointer moves past the system threshold on
                    // either axis.
                    if (Math.Abs(position.X - dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                        && Math.Abs(position.Y - dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                    {
                        return;
                    }

                    dragPending = false;
                    // The data is keyed by the EnSeries type, which is what a drop target must ask
                    // for.
                    DragDrop.DoDragDrop(tile, new DataObject(typeof(EnSeries), seriesCopy), DragDropEffects.Copy);
                };
                Thumbnails.Children.Add(tile);

                loaders.Add((Series: seriesCopy, ImageTarget: imageTarget, LoadingText: loadingText));
            }

            // Images load one after another in series order, each awaited before the next starts.
            foreach (var (Series, ImageTarget, LoadingText) in loaders)
            {
                var tile = (Series, ImageTarget, LoadingText);
                current.Token.ThrowIfCancellationRequested();

                // Running directly would block, the Task here makes it not block the UI while the work gets done.
                var description = await DicomWorkQueue.RunAsync(() => ThumbnailLoader.Load(tile.Series, current.Token), current.Token).ConfigureAwait(true);
                // Checked again after the await so a superseded or cancelled load stops before it
                // writes to a tile.
                current.Token.ThrowIfCancellationRequested();

                tile.ImageTarget.Source = description;
                // A null result shows the no-image text. Otherwise the loading text is cleared.
                tile.LoadingText.Text = description == null ? Localization.Text("Wpf.NoImage") : "";
            }
            // Assume everything is OK
            completion?.Complete();
        }
        catch (OperationCanceledException) { /* Normal flow control */ }
        finally
        {
            // A newer call may already have replaced the field, and clearing it then would lose
            // that call's source.
            if (ReferenceEquals(loading, current))
            {
                loading = null;
            }
        }
    }
}
