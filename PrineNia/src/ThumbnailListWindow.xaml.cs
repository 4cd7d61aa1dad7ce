/*
 * Shows a paged list of study thumbnails that can be filtered by modality, in a dialog whose
 * height is fixed to the page size. `RefreshPage` filters the study list, clamps the page and
 * binds one slice to `Studies`. Each thumbnail control then starts its own load when it is loaded,
 * and its token source is kept in `readers` so that a later refresh, unload or close can cancel
 * it. Closing saves the position and width, then hides the window instead of closing it, unless
 * `Shutdown` was called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Peldevio.UI;
using PrineNia.ApplicationServices;
using PrineNia.Controls;
using PrineNia.Settings;

namespace PrineNia;

public partial class ThumbnailListWindow : DialogWindow
{
  private readonly PrineNiaSettings settings;
  private readonly List<EnStudy> studies;
  private readonly HashSet<string> filters = new(); // empty = all
  /// <summary>
  /// Entries are added in Thumb_Loaded and removed by Thumb_Unloaded, RefreshPage or OnClosing,
  /// whichever comes first; whoever removes an entry also cancels and disposes its source.
  /// </summary>
  private readonly Dictionary<ThumbWnd, CancellationTokenSource> readers = new();
  private int page;
  private int pageCount;
  private bool shutdown;

  public void SetOpenModalities(IEnumerable<string> values)
  {
    // Choices whose name is in values are marked open and all others are cleared; duplicate values
    // do no harm.
    var open = values.ToHashSet();
    foreach (var m in Modalities.Items.OfType<ModalityChoice>())
      m.IsOpen = open.Contains(m.Name);
  }

  private sealed class ModalityChoice : System.ComponentModel.INotifyPropertyChanged
  {
#pragma warning disable CS0067
    private bool open;
    public ModalityChoice(string name) => Name = name;
    public string Name { get; }
    public bool IsOpen { get => open; set { if (open != value) { open = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsOpen))); } } }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
#pragma warning restore CS0067
  }
  /// <summary>
  /// A preference of 3 gives 7 rows, 8 gives 12 clamped to 10, and -5 gives -1 raised to 4.
  /// </summary>
  private int PageSize => Math.Clamp(settings.GetPrefThumbListPages() + 4, 4, 10);

  public int StudyRowsPerPage => PageSize;

  public ThumbnailListWindow(IEnumerable<EnStudy> source, PrineNiaSettings settings)
  {
    this.settings = settings;
    studies = source.ToList();

    InitializeComponent();
    Localization.BindFont(this);
    Localization.SetUseUiFontSize(this, true);

    var position = settings.GetPrefThumbListPos();
    Left = position.X;
    Top = position.Y;

    if (settings.GetPrefThumbListWidth() >= MinWidth)
      Width = settings.GetPrefThumbListWidth();

    // With 7 rows this is 7*156+76 = 1168, which is capped at the work area height and is never
    // less than 400; because MinHeight equals MaxHeight, only the width can be resized.
    Height = Math.Min(SystemParameters.WorkArea.Height, Math.Max(400, PageSize * 156 + 76));
    MinHeight = MaxHeight = Height;
    // The Math.Max keeps the upper bound from falling below the lower one when the window is
    // larger than the virtual screen, because Math.Clamp throws when max is less than min.
    Left = Math.Clamp(Left, SystemParameters.VirtualScreenLeft,
      Math.Max(SystemParameters.VirtualScreenLeft,
        SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - Width));
    Top = Math.Clamp(Top, SystemParameters.VirtualScreenTop,
      Math.Max(SystemParameters.VirtualScreenTop,
        SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - Height));

    // Empty modality names get no filter choice.
    Modalities.ItemsSource = studies.Select(s => s.Modality).Where(m => m.Length > 0)
      .Distinct().Select(m => new ModalityChoice(m)).ToArray();
    RefreshPage();
    MouseWheel += (_, e) =>
    {
      if (System.Windows.Input.Mouse.LeftButton == MouseButtonState.Pressed
        || System.Windows.Input.Mouse.RightButton == MouseButtonState.Pressed)
        return;
      // A negative delta, from turning the wheel toward the user, moves to the next page.
      MovePage(e.Delta < 0 ? 1 : -1);
      e.Handled = true;
    };
  }

  private void RefreshPage()
  {
    // Pending loads are cancelled before the rebind, and clearing the dictionary makes the later
    // Thumb_Unloaded calls return early.
    foreach (var reader in readers.Values)
    {
      reader.Cancel();
      reader.Dispose();
    }
    readers.Clear();
    var filtered = studies.Where(s => filters.Count == 0 || filters.Contains(s.Modality)).ToArray();
    // This is a ceiling division: 23 studies at 10 per page give 3 pages, and 0 studies still give
    // 1 page, so page clamps to 0.
    pageCount = Math.Max(1, (filtered.Length + PageSize - 1) / PageSize);
    page = Math.Clamp(page, 0, pageCount - 1);
    Studies.ItemsSource = filtered.Skip(page * PageSize).Take(PageSize).ToArray();
    PageText.Text = $"{page + 1}/{pageCount}";
    Previous.IsEnabled = page > 0;
    Next.IsEnabled = page + 1 < pageCount;
  }

  private async void Thumb_Loaded(object sender, RoutedEventArgs e)
  {
    var thumb = (ThumbWnd)sender;
    // Loaded can fire more than once for the same control, so a control that already has an entry
    // does not start a second load.
    if (readers.ContainsKey(thumb) || thumb.DataContext is not EnStudy study)
      return;

    var source = new CancellationTokenSource();
    readers.Add(thumb, source);
    try
    {
      await thumb.LoadStudyAsync(study, source.Token);
    }
    catch (OperationCanceledException)
    {
      // Expected when the page or filter changes before loading finishes.
    }
    catch (Exception ex)
    {
      Trace.TraceError("Thumbnail list: {0}", ex);
    }
  }

  private void Thumb_Unloaded(object sender, RoutedEventArgs e)
  {
    var thumb = (ThumbWnd)sender;
    // The entry is missing when RefreshPage or OnClosing has already cancelled and disposed its
    // source.
    if (!readers.Remove(thumb, out var source))
      return;
    source.Cancel();
    source.Dispose();
  }

  private void Filter_Click(object sender, RoutedEventArgs e)
  {
    var toggle = (ToggleButton)sender;
    // Tag must hold the modality name as a string, or this cast throws.
    if (toggle.IsChecked == true) filters.Add((string)toggle.Tag);
    else filters.Remove((string)toggle.Tag);
    page = 0;
    RefreshPage();
  }

  private void MovePage(int delta)
  {
    var next = Math.Clamp(page + delta, 0, pageCount - 1);
    if (next != page) { page = next; RefreshPage(); }
  }

  private void Previous_Click(object sender, RoutedEventArgs e) => MovePage(-1);
  private void Next_Click(object sender, RoutedEventArgs e) => MovePage(1);
  private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
  {
    if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    else if (e.Key is Key.PageUp or Key.PageDown)
    {
      MovePage(e.Key == Key.PageDown ? 1 : -1);
      e.Handled = true;
    }
  }

  public void ShowList()
  {
    // The item list is bound again only when the window is hidden, because OnClosing set it to
    // null.
    if (!IsVisible)
    {
      RefreshPage();
      Show();
    }
    Activate();
  }

  public void Shutdown() { shutdown = true; Close(); }

  protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
  {
    settings.SetPrefThumbListPos(new Point(Left, Top));
    settings.SetPrefThumbListWidth((int)Width);
    // A failed save is only traced, and the window still closes or hides.
    if (!settings.SaveUserSettings())
      Trace.TraceError("Thumbnail list settings: {0}", settings.LastError);
    foreach (var reader in readers.Values)
    {
      reader.Cancel();
      reader.Dispose();
    }
    readers.Clear();
    // Unbinding the items unloads the thumbnail controls.
    Studies.ItemsSource = null;
    if (!shutdown)
    {
      // An ordinary close only hides the window, so ShowList can show the same instance again.
      e.Cancel = true;
      Hide();
    }
    base.OnClosing(e);
  }
}
