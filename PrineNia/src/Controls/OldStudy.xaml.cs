/*
 * Shows a filterable, sortable list of studies with one toggle button per modality found in the
 * loaded data. LoadStudies replaces the study set, reads the saved sort order from the settings
 * and rebuilds the modality buttons. Every button click, sort change and load goes through
 * RefreshList, which reapplies the filter and sort and restores a selection. Selection changes and
 * double-clicks are reported to the host through StudySelected and StudyOpenRequested. The
 * attached IsModalityOpen flag is set on the buttons from a separate set of modalities and is kept
 * apart from their checked state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using PrineNia.ApplicationServices;
using PrineNia.Settings;
using PrineNia.ViewModels;

namespace PrineNia.Controls;

public partial class OldStudy : UserControl
{
    private PrineNiaSettings settings;
    /// <summary>
    /// True only while RefreshList swaps ItemsSource and selection, so the SelectionChanged handler
    /// stays quiet and RefreshList can raise StudySelected once itself.
    /// </summary>
    private bool refreshing;
    public static bool GetIsModalityOpen(DependencyObject target) => (bool)target.GetValue(IsModalityOpenProperty);
    public static void SetIsModalityOpen(DependencyObject target, bool value) => target.SetValue(IsModalityOpenProperty, value);

    public void SetOpenModalities(IEnumerable<string> modalities)
    {
        // Stored so that buttons built by a later LoadStudies get the same flag.
        openModalities = modalities.ToHashSet();
        foreach (ToggleButton button in ModalityButtons.Children.OfType<ToggleButton>())
            SetIsModalityOpen(button, openModalities.Contains((string)button.Tag));
    }

    public event Action<EnStudy> StudySelected;
    public event Action<EnStudy> StudyOpenRequested;

    private List<EnStudy> studies = new();
    private int sortType = 1;
    private bool ascending = true;
    private HashSet<string> openModalities = new();

    public OldStudy()
    {
        InitializeComponent();
        StudyList.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Single clicks fall through to normal ListBox selection, and only the second click of
            // a double-click opens a study.
            if (e.ClickCount != 2 || e.OriginalSource is not DependencyObject source) return;
            // Walks up from the clicked element to its ListBoxItem, so clicks on empty list space
            // or on items that are not studies are ignored.
            if (ItemsControl.ContainerFromElement(StudyList, source) is not ListBoxItem item || item.Content is not EnStudy study) return;
            StudyList.SelectedItem = study;
            StudyOpenRequested?.Invoke(study);
            // Marked handled so the ListBox does not also process the double-click.
            e.Handled = true;
        };
    }

    public void ClearStudies()
    {
        studies.Clear();
        // Removing the buttons also clears the modality filter, since RefreshList reads the
        // checked buttons.
        ModalityButtons.Children.Clear();
        RefreshList();
    }

    public void LoadStudies(IEnumerable<EnStudy> source, PrineNiaSettings viewerSettings, EnStudy selected = null)
    {
        studies = source.ToList();
        settings = viewerSettings;
        sortType = settings.GetStudyListSortType();
        ascending = settings.GetStudyListSortDir();
        ModalityButtons.Children.Clear();
        // Empty modality strings get no button, and each distinct modality gets one button, in
        // order of first appearance.
        foreach (string modality in studies.Select(study => study.Modality).Where(value => value.Length > 0).Distinct())
        {
            ToggleButton button = new()
            {
                Content = modality,
                Tag = modality,
                MinWidth = 60,
                FontSize = 17,
                FontWeight = FontWeights.Normal,
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(0, 0, 3, 0),
                ToolTip = string.Format(Localization.Text("Wpf.ModalityFilter"), modality),
                Background = new SolidColorBrush(Color.FromRgb(31, 38, 48)),
                Foreground = Brushes.White
            };
            button.SetResourceReference(StyleProperty, "ModalityFilterButton");
            SetIsModalityOpen(button, openModalities.Contains(modality));
            button.Click += (_, _) => RefreshList();
            ModalityButtons.Children.Add(button);
        }
        // A given selected study is preferred over the current selection if it is still visible
        // after filtering.
        RefreshList(selected);
        if (StudyList.SelectedItem is not EnStudy initialSelection) return;
        // Scrolling waits until Loaded priority so the list has laid out its items, and it is
        // skipped if the user has already picked another study.
        StudyList.Dispatcher.BeginInvoke(() =>
        {
            if (ReferenceEquals(StudyList.SelectedItem, initialSelection)) StudyList.ScrollIntoView(initialSelection);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void RefreshList(EnStudy preferred = null)
    {
        // Filter state lives only in the buttons' IsChecked values.
        HashSet<string> visibleModalities = ModalityButtons.Children.OfType<ToggleButton>()
            .Where(button => button.IsChecked == true).Select(button => (string)button.Tag).ToHashSet();
        List<EnStudy> visible = PrineNia.ViewModels.StudyListQuery.Apply(studies, visibleModalities, sortType, ascending);

        EnStudy previous = preferred ?? StudyList.SelectedItem as EnStudy;
        refreshing = true;
        try
        {
            StudyList.ItemsSource = visible;
            // Keeps the previous study if it survived the filter, otherwise takes the first
            // visible one, or null when the list is empty.
            StudyList.SelectedItem = previous != null && visible.Contains(previous) ? previous : visible.FirstOrDefault();
        }
        finally { refreshing = false; }
        // Fires even when the selection did not change, so listeners always see the state after a
        // refresh.
        StudySelected?.Invoke(StudyList.SelectedItem as EnStudy);
    }

    private void StudyList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!refreshing) StudySelected?.Invoke(StudyList.SelectedItem as EnStudy);
    }

    private void StudyMenu_Opened(object sender, RoutedEventArgs e)
    {
        Localization.BindMenuFonts((ContextMenu)sender);
        UpdateSortChecks();
    }

    private void UpdateSortChecks()
    {
        // Direction items are tagged "Asc" or "Desc" and sort-type items carry a numeric tag, so
        // only the matching ones end up checked.
        foreach (MenuItem item in StudySortMenu.Items.OfType<MenuItem>())
            item.IsChecked = (item.Tag as string) switch
            {
                "Asc" => ascending,
                "Desc" => !ascending,
                var value when int.TryParse(value, out int type) => type == sortType,
                _ => false
            };
    }

    private void Sort_Click(object sender, RoutedEventArgs e)
    {
        string value = (string)((MenuItem)sender).Tag;
        if (value == "Asc") ascending = true;
        else if (value == "Desc") ascending = false;
        else sortType = int.Parse(value);
        UpdateSortChecks();
        settings?.SetStudyListSortType(sortType);
        settings?.SetStudyListSortDir(ascending);
        // A failed save only shows a warning with the settings' last error; the new order is still
        // applied in memory and the list is refreshed.
        if (settings != null && !settings.SaveUserSettings())
            MessageBox.Show(Localization.Text("Message.StudySortSaveFailed") + "\n" + settings.LastError, "PrineNia", MessageBoxButton.OK, MessageBoxImage.Warning);
        RefreshList();
    }

    public static readonly DependencyProperty IsModalityOpenProperty =
        DependencyProperty.RegisterAttached("IsModalityOpen", typeof(bool), typeof(OldStudy), new PropertyMetadata(false));
}
