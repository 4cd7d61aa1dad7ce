/*
 * Shows one print page at a time from an array of pages, using a current index that Refresh, the
 * two page buttons and ShowPage all share. Refresh replaces the array only when the page count or
 * the last page's Id changes, then moves to the last page. The buttons step the index within
 * range, and ShowPage redraws the label, the button states and the image slots from that index.
 */
using Bunny;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Bunny;

public partial class PrintServerView : UserControl
{
    private PrintPage[] pages = [];
    /// <summary>
    /// -1 means no page is selected, which is the case whenever the array is empty.
    /// </summary>
    private int index = -1;

    public PrintServerView()
    {
        InitializeComponent();
    }

    public void Refresh(PrintPage[] updated)
    {
        if (pages.Length == updated.Length)
        {
            // Same gallery that's being viewed; don't reset the page number.
            if (pages.LastOrDefault()?.Id == updated.LastOrDefault()?.Id)
            {
                return;
            }
        }

        pages = updated;
        // For an empty array this gives -1, so ShowPage shows "0 / 0" with both buttons disabled.
        index = pages.Length - 1;       // a new print job pops the latest page
        ShowPage();
    }

    private void PageDown_Click(object sender, RoutedEventArgs e)
    {
        if (index + 1 < pages.Length)
        {
            index++;
            ShowPage();
        }
    }

    private void PageUp_Click(object sender, RoutedEventArgs e)
    {
        if (index > 0)
        {
            index--;
            ShowPage();
        }
    }

    private void ShowPage()
    {
        PageLabel.Text = $"{index + 1} / {pages.Length}";
        PageDownButton.IsEnabled = index + 1 < pages.Length;
        PageUpButton.IsEnabled = index > 0;

        // Cleared before loading, so a failed load leaves no images from the previous page on
        // screen.
        PageImages.ItemsSource = null;
        if (index < 0)
        {
            return;
        }

        PrintPage page = pages[index];
        PageImages.Width = page.Width;
        PageImages.Height = page.Height;

        try
        {
            // Load each image into memory (OnLoad + Freeze) so the file lock is released
            // immediately.
            var slots = page.Slots.Select(slot =>
            {
                BitmapImage? image = null;
                if (slot.Path != null)
                {
                    using var stream = File.OpenRead(slot.Path);
                    image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();     // immutable
                }

                // A slot with no Path still yields a DisplaySlot with a null image, which keeps
                // its position and size.
                return new DisplaySlot(slot.X, slot.Y, slot.Width, slot.Height, image)!;
            }).ToArray();

            // ToArray has already loaded every slot, so one unreadable file drops the whole page
            // rather than only its slot.
            PageImages.ItemsSource = slots;
        }
        catch (Exception exc)
        {
            LogManager.GetCurrentClassLogger().Error(exc, "Could not display print page.");
            PageLabel.Text = "Could not display page";
        }
    }

    private sealed record DisplaySlot(
        double X,
        double Y,
        double Width,
        double Height,
        BitmapSource? Source);
}
