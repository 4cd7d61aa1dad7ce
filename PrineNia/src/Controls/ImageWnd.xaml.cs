/*
 * Shows DICOM images in a grid of ViewWnd panes of up to 6 by 6, or one image enlarged in
 * ExpandedImageHost, and passes each pane's events on to the panes of every peer window.
 * OpenLayoutAsync and SetViewLayout fill and arrange the grid. ShowExpandedImage and RestoreImages
 * switch between grid and expanded mode. The viewStudies map records which study each pane holds,
 * and a study mark is closed only when no pane in any peer window still maps to that study. The
 * revision counters let async opens and frame reads check, after they resume, whether a close or a
 * newer request has made their result obsolete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PrineNia.ApplicationServices;
using PrineNia.Imaging;
using PrineNia.Settings;

namespace PrineNia.Controls;

public partial class ImageWnd : UserControl
{
	/// <summary>
	/// Panes are created on demand and never removed. A pane's place in the list gives its grid
	/// cell: index i sits at row i / LayoutColumns, column i % LayoutColumns. Only the first
	/// LayoutRows * LayoutColumns panes are shown.
	/// </summary>
	private readonly List<ViewWnd> views = new();
	/// <summary>
	/// SetMonitorPeers replaces this instance so that all peer windows open and close marks on one
	/// shared object.
	/// </summary>
	private StudyMarks studyMarks = new();
	/// <summary>
	/// Holds the study last opened into each pane. It decides when a study mark may be closed,
	/// which modalities count as visible, and which sources are retained.
	/// </summary>
	private readonly Dictionary<ViewWnd, EnStudy> viewStudies = new();
	/// <summary>
	/// Set while CopySeriesAsync awaits, so CanCopySeries reports false and the copy cannot start
	/// again.
	/// </summary>
	private bool copyingSeries;
	/// <summary>
	/// Deep copy of the last palette applied. SetViewLayout clears it, so SaveWorkspace copies
	/// saved sizes and links back only while the grid is still the one loaded from that workspace.
	/// </summary>
	private System.Xml.Linq.XElement? workspaceGeometry;
	public const int MaxViewLayout = 6;
	/// <summary>
	/// Null while this window has no peers. PeerWindows then yields only this window.
	/// </summary>
	private IReadOnlyList<ImageWnd>? peers;
	/// <summary>
	/// Taken from the token given to OpenLayoutAsync. Before the first open it is the default
	/// token, which is never cancelled.
	/// </summary>
	private CancellationToken lifetimeToken;
	private ViewWnd? activeView;
	private ViewWnd? expandedView;
	/// <summary>
	/// Zero-based index, within the expanded pane, of the image shown in the expanded host.
	/// </summary>
	private int expandedIndex;
	/// <summary>
	/// Incremented whenever the expanded image changes or expanded mode ends. Pending frame reads
	/// compare it with the value they captured and drop their result if it has moved on.
	/// </summary>
	private long expandedRevision;
	/// <summary>
	/// Incremented by CloseAllStudies, so file drops still loading when a close happens discard
	/// their result.
	/// </summary>
	private long studyCloseRevision;
	/// <summary>
	/// The selected image. ActiveImage exposes it, the orientation and color commands act on it,
	/// and it is drawn as the highlighted reference line.
	/// </summary>
	private DicomDisplayImage? scoutSource;
	private bool splitBarsVisible = true;
	private SyncScrollMode syncMode;
	/// <summary>
	/// Only one filter or reset runs at a time. ApplyFilterAsync skips its request while the gate
	/// is held; ResetImageAsync waits for it.
	/// </summary>
	private readonly SemaphoreSlim filterGate = new(1, 1);
	public bool ScoutEnabled { get; set; } = true;
	public Brush ScoutColor { get; set; } = Brushes.Lime;
	public Brush SelectedScoutColor { get; set; } = Brushes.Orange;
	public double ScoutWidth { get; set; } = 1.0;
	/// <summary>
	/// About one frame long. Many ImagesChanged events within that time lead to a single
	/// RefreshScoutLines, which stops the timer.
	/// </summary>
	private readonly DispatcherTimer scoutRefreshTimer = new()
	{ Interval = TimeSpan.FromMilliseconds(16) };
	private bool scrollBarsVisible = true;

	/// <summary>
	/// Views must be assigned before SetViewLayout(1, 1), which creates the first pane and
	/// refreshes scout lines.
	/// </summary>
	public ImageWnd()
	{
		InitializeComponent();
		scoutRefreshTimer.Tick += (_, _) => RefreshScoutLines();
		Unloaded += (_, _) => scoutRefreshTimer.Stop();
		Views = views.AsReadOnly();
		ExpandedImage.ImageSelected += image =>
		{
			activeView?.PrioritizeDownloads();
			scoutSource = image;
			RefreshScoutLines();
		};
		ExpandedImage.GammaCompleted += ApplyCompletedGamma;
		ExpandedImage.WindowLevelCompleted += ApplyCompletedWindow;
		ExpandedImage.TransformCompleted += ApplyCompletedTransform;
		ExpandedImageHost.PreviewMouseWheel += ExpandedImage_MouseWheel;
		InitializeExpandedMouseBindings();
		SetViewLayout(1, 1);
	}

	/// <summary>
	/// Only adds panes, never removes them. New panes start collapsed until SetViewLayout shows
	/// them. Each handler captures its own view, so the receiving code knows which pane raised the
	/// event.
	/// </summary>
	private void EnsureViews(int count)
	{
		while (views.Count < count)
		{
			var view = new ViewWnd { Visibility = Visibility.Collapsed };
			views.Add(view);
			view.SyncRequested += SynchronizeScroll;
			view.ExpandRequested += source => ShowExpandedImage(view, source);
			view.ImagesChanged += ScheduleScoutRefresh;
			view.ImagesChanged += () => VisibleStudiesChanged?.Invoke();
			view.IsVisibleChanged += (_, _) => VisibleStudiesChanged?.Invoke();
			view.CineStateChanged += () => CineStateChanged?.Invoke();
			// Acts only while this pane is the expanded one. It copies the pane's first displayed
			// frame into the expanded host, which keeps cine playback visible in expanded mode.
			view.CineFramePresented += () =>
			{
				if (expandedView != view) return;
				var image = view.ImageViews.FirstOrDefault()?.Display;
				if (image is null) return;
				expandedIndex = view.FindImageIndex(image);
				expandedRevision++;
				ExpandedImage.SetImage(image, expandedIndex + 1);
				scoutSource = image;
				ScheduleScoutRefresh();
			};
			view.ViewDropRequested += SwapViewWindows;
			view.GammaCompleted += ApplyCompletedGamma;
			view.WindowLevelCompleted += ApplyCompletedWindow;
			view.TransformCompleted += ApplyCompletedTransform;
			view.ImageSelected += image =>
			{
				activeView = view;
				scoutSource = image;
				RefreshScoutLines();
			};
			view.SeriesDropRequested += OpenDroppedSeries;
			view.FilesDropRequested += OpenDroppedFiles;
			// Preview events run before the pane handles the click, so activeView already points
			// at this pane when the click is processed.
			view.PreviewMouseLeftButtonDown += (sender, _) =>
			{
				activeView = (ViewWnd)sender;
				CineStateChanged?.Invoke();
			};
			view.PreviewMouseRightButtonDown += (sender, _) =>
			{
				activeView = (ViewWnd)sender;
				CineStateChanged?.Invoke();
			};
			ViewGrid.Children.Add(view);
			view.SetScrollBarVisible(scrollBarsVisible);
			view.SetSyncMode(syncMode);
		}
	}

	/// <summary>
	/// Swaps both the list slots and the grid cells, and ignores panes outside the current layout.
	/// Example with 2 columns: source index 0 and target index 3 put source at row 1, column 1, and
	/// target at row 0, column 0.
	/// </summary>
	private void SwapViewWindows(ViewWnd target, ViewWnd source)
	{
		int sourceIndex = views.IndexOf(source), targetIndex = views.IndexOf(target);
		if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex
			|| sourceIndex >= LayoutRows * LayoutColumns || targetIndex >= LayoutRows * LayoutColumns) return;
		(views[sourceIndex], views[targetIndex]) = (views[targetIndex], views[sourceIndex]);
		Grid.SetRow(source, targetIndex / LayoutColumns);
		Grid.SetColumn(source, targetIndex % LayoutColumns);
		Grid.SetRow(target, sourceIndex / LayoutColumns);
		Grid.SetColumn(target, sourceIndex % LayoutColumns);
		activeView = source;
		source.PrioritizeDownloads();
		UpdateSplitBars();
		RefreshScoutLines();
	}

	/// <summary>
	/// If any path is a directory, the series read from the paths replace the whole layout.
	/// Otherwise the files go into the target pane. The captured revision makes the result be
	/// dropped if CloseAllStudies runs while loading.
	/// </summary>
	private async void OpenDroppedFiles(ViewWnd target, string[] paths)
	{
		if (lifetimeToken.IsCancellationRequested) return;
		long revision = studyCloseRevision;
		try
		{
			if (paths.Any(Directory.Exists))
			{
				var loaded = await Task.Run(() => LocalDicomDrop.ReadSeries(paths, lifetimeToken), lifetimeToken);
				if (loaded.Count == 0 || lifetimeToken.IsCancellationRequested || revision != studyCloseRevision) return;
				LocalStudiesOpened?.Invoke(loaded.Select(series => series.Study).Distinct().ToArray());
				var first = loaded[0].Study.Series;
				// The grid size is resolved from the series count of the first study. Its series
				// are then placed one per pane in index order, as many as the grid holds.
				var size = StartupLayout.Resolve(0, 0, first.Count);
				var assignments = first.Take(size.Rows * size.Columns).Select((series, index) =>
					new ViewAssignment(index, 1, 1, series.Images.ToArray()) { Study = series.Study }).ToArray();
				await OpenLayoutAsync(new StartupLayout(size.Rows, size.Columns, assignments), lifetimeToken);
				return;
			}
			var images = await Task.Run(() => LocalDicomDrop.CreateImages(paths, lifetimeToken), lifetimeToken);
			if (lifetimeToken.IsCancellationRequested || revision != studyCloseRevision) return;
			if (images.Count == 0) return;
			activeView = target;
			// The pane is mapped to its new study first. The old study is closed only if no pane
			// in any peer window, including this one, still maps to it.
			viewStudies.TryGetValue(target, out var previousStudy);
			var study = images[0].Series.Study;
			viewStudies[target] = study;
			if (previousStudy is not null && !PeerWindows.Any(w => w.viewStudies.Values.Contains(previousStudy))) studyMarks.Close(previousStudy);
			await target.OpenAsync(images, 1, 1, lifetimeToken);
			// A later drop may have put another study into this pane while this open was awaited;
			// in that case the rest is skipped.
			if (lifetimeToken.IsCancellationRequested || revision != studyCloseRevision
				|| !viewStudies.TryGetValue(target, out var current) || current != study) return;
			LocalStudiesOpened?.Invoke(images.Select(image => image.Series.Study).Distinct().ToArray());
			if (target.FailedFileCount > 0)
				MessageBox.Show(Window.GetWindow(this),
					string.Format(Localization.Text("Message.DicomFilesFailed"), target.FailedFileCount),
					"PrineNia", MessageBoxButton.OK, MessageBoxImage.Information);
			RefreshScoutLines();
		}
		catch (OperationCanceledException) { }
		catch (Exception exception)
		{
			if (!lifetimeToken.IsCancellationRequested)
				MessageBox.Show(Window.GetWindow(this), exception.Message, "PrineNia",
					MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

	/// <summary>
	/// Maps the pane to the series' study, opens a mark for it and hands the mark to the pane.
	/// ImageLayoutY gives the image rows and ImageLayoutX the columns.
	/// </summary>
	private async void OpenDroppedSeries(ViewWnd target, EnSeries series)
	{
		if (lifetimeToken.IsCancellationRequested) return;
		activeView = target;
		viewStudies.TryGetValue(target, out var previousStudy);
		viewStudies[target] = series.Study;
		if (previousStudy is not null && !PeerWindows.Any(window => window.viewStudies.Values.Contains(previousStudy))) studyMarks.Close(previousStudy);
		int mark = studyMarks.Open(series.Study);
		try
		{
			await target.OpenAsync(series.Images, series.ImageLayoutY, series.ImageLayoutX, lifetimeToken, mark);
		}
		catch (OperationCanceledException) { }
		catch (Exception exception)
		{
			if (!lifetimeToken.IsCancellationRequested)
				MessageBox.Show(Window.GetWindow(this), exception.Message, "PrineNia",
					MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

	/// <summary>
	/// Throws ArgumentOutOfRangeException unless both sizes are between 1 and MaxViewLayout.
	/// workspaceGeometry is cleared before that check. The call also leaves expanded mode and
	/// rebuilds equal star-sized rows and columns.
	/// </summary>
	public void SetViewLayout(int rows, int columns)
	{
		workspaceGeometry = null;
		if (rows is < 1 or > MaxViewLayout) throw new ArgumentOutOfRangeException(nameof(rows));
		if (columns is < 1 or > MaxViewLayout) throw new ArgumentOutOfRangeException(nameof(columns));
		EnsureViews(rows * columns);
		LayoutRows = rows;
		LayoutColumns = columns;
		RestoreImages();
		ViewGrid.RowDefinitions.Clear();
		ViewGrid.ColumnDefinitions.Clear();
		for (int row = 0; row < rows; row++)
			ViewGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });
		for (int column = 0; column < columns; column++)
			ViewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
		// Panes outside the layout are collapsed, suspended and parked at cell 0,0. Every span is
		// reset to 1, which undoes cell merges from a workspace.
		for (int index = 0; index < views.Count; index++)
		{
			bool active = index < rows * columns;
			views[index].Visibility = active ? Visibility.Visible : Visibility.Collapsed;
			if (active) views[index].ResumeDisplays();
			else views[index].SuspendDisplays(null);
			Grid.SetRow(views[index], active ? index / columns : 0);
			Grid.SetColumn(views[index], active ? index % columns : 0);
			Grid.SetRowSpan(views[index], 1);
			Grid.SetColumnSpan(views[index], 1);
		}
		UpdateSplitBars();
		RefreshScoutLines();
	}

	/// <summary>
	/// Sizes the grid to fit one pane per series of the layout target's study. Does nothing if
	/// there is no target or no study is recorded for it.
	/// </summary>
	public void SetAllViewLayout()
	{
		if (GetLayoutTarget() is not { } target || !viewStudies.TryGetValue(target, out var study)) return;
		var size = StartupLayout.Resolve(0, 0, study.Series.Count);
		SetViewLayout(size.Rows, size.Columns);
	}

	public event Action? CineStateChanged;
	/// <summary>
	/// In expanded mode the expanded pane is used, so cine and floating commands act on the image
	/// being shown.
	/// </summary>
	internal ViewWnd? FloatingSource => expandedView ?? GetLayoutTarget();
	private ViewWnd? CineTarget => expandedView ?? GetLayoutTarget();
	public bool CanToggleCineMode => CineTarget?.CanToggleCineMode ?? false;
	public bool IsCineMode => CineTarget?.IsCineMode ?? false;
	public async Task ToggleCineModeAsync()
	{
		if (CineTarget is { } target) await target.ToggleCineModeAsync();
	}
	public bool CanCine => CineTarget?.CanCine ?? false;
	public bool CinePlaying => CineTarget?.CinePlaying ?? false;
	public bool CineLoopEnabled => CineTarget?.CineLoopEnabled ?? false;
	public bool CineYoyoEnabled => CineTarget?.CineYoyoEnabled ?? false;
	public async Task ExecuteCineAsync(string command)
	{
		if (CineTarget is { } target) await target.ExecuteCineAsync(command);
	}

	/// <summary>
	/// Returns activeView if it is visible. Otherwise returns the first pane in the layout that has
	/// images, or null if there is none.
	/// </summary>
	private ViewWnd? GetLayoutTarget()
	{
		if (activeView is null || activeView.Visibility != Visibility.Visible)
			return views.Take(LayoutRows * LayoutColumns).FirstOrDefault(v => v.ImageCount > 0);
		return activeView;
	}

	public async Task SetActiveImageLayoutAsync(int rows, int columns)
	{
		if (GetLayoutTarget() is not { } target) return;
		RestoreImages();
		await target.SetImageLayoutAsync(rows, columns);
	}

	/// <summary>
	/// Returns the first dropped path ending in .xml, compared without case, or null. When it is
	/// null the drag events are left unhandled, so the panes can take the drop.
	/// </summary>
	private static string? DroppedXml(DragEventArgs e)
	{
		if (!e.Data.GetDataPresent(DataFormats.FileDrop)
			|| e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return null;
		return paths.FirstOrDefault(path => string.Equals(Path.GetExtension(path), ".xml", StringComparison.OrdinalIgnoreCase));
	}
	private void XmlDragOver(object sender, DragEventArgs e)
	{
		if (DroppedXml(e) is null) return;
		e.Effects = e.AllowedEffects.HasFlag(DragDropEffects.Copy) ? DragDropEffects.Copy : DragDropEffects.None;
		e.Handled = true;
	}
	private void XmlDrop(object sender, DragEventArgs e)
	{
		string? path = DroppedXml(e);
		if (path is null) return;
		e.Handled = true;
		e.Effects = DragDropEffects.None;
		// Effects is reset to None first, so the drop reports no copy when copying is not allowed
		// or the application is not App.
		if (!e.AllowedEffects.HasFlag(DragDropEffects.Copy) || Application.Current is not App app) return;
		app.OpenDroppedXml(path);
		e.Effects = DragDropEffects.Copy;
	}

	public void ApplyAutoFov()
	{
		ApplyImageOrientation((view, source, scope) =>
		{
			// Only visible panes, or the expanded one, get the auto field of view.
			if (view.IsVisible || view == expandedView) view.ApplyAutoFov(source, scope);
		});
	}

	public Task ApplyVoiLutAsync(int index)
	{
		var tasks = new List<Task>();
		ApplyImageOrientation((view, source, scope) => tasks.Add(view.ApplyVoiLutAsync(source, scope, index)));
		return Task.WhenAll(tasks);
	}

	public IReadOnlyList<ViewWnd> Views { get; }
	public event Action? VisibleStudiesChanged;
	public event Action<IReadOnlyList<EnStudy>>? LocalStudiesOpened;
	/// <summary>
	/// In expanded mode only the expanded pane counts. Otherwise every visible, open pane does.
	/// Each modality is listed once.
	/// </summary>
	public IEnumerable<string> VisibleModalities => viewStudies
		.Where(pair => pair.Key.IsOpen && (expandedView is not null ? pair.Key == expandedView : pair.Key.IsVisible))
		.Select(pair => pair.Value.Modality).Distinct();
	public int LayoutRows { get; private set; }
	public int LayoutColumns { get; private set; }
	private IEnumerable<ImageWnd> PeerWindows => peers ?? new[] { this };
	private IEnumerable<ViewWnd> AllViews => PeerWindows.SelectMany(window => window.views);

	/// <summary>
	/// Gives this window its peers and their shared study marks, so study close checks and
	/// broadcasts cover every window.
	/// </summary>
	public void SetMonitorPeers(IReadOnlyList<ImageWnd> windows, StudyMarks marks)
	{
		peers = windows;
		studyMarks = marks;
	}

	/// <summary>
	/// This window's map is cleared before the check, so its own entries do not keep a study open.
	/// </summary>
	private void ReleaseStudyMarks()
	{
		var studies = viewStudies.Values.Distinct().ToArray();
		viewStudies.Clear();
		foreach (var study in studies)
			if (!PeerWindows.Any(window => window.viewStudies.Values.Contains(study))) studyMarks.Close(study);
	}

	/// <summary>
	/// Passes every image of every study still mapped in any peer window to
	/// AzureImageSource.Retain.
	/// </summary>
	private void RetainOpenSources()
	{
		AzureImageSource.Retain(PeerWindows.SelectMany(window => window.viewStudies.Values).Distinct()
			.SelectMany(study => study.Series).SelectMany(series => series.Images));
	}

	/// <summary>
	/// The mode is stored in every peer so that panes created later by EnsureViews get it too.
	/// </summary>
	public void SetSyncScrollMode(SyncScrollMode mode)
	{
		foreach (var window in PeerWindows) window.syncMode = mode;
		foreach (var view in AllViews) view.SetSyncMode(mode);
	}

	public void ResetSyncScroll()
	{
		foreach (var view in AllViews) view.SyncOffset = 0;
	}

	/// <summary>
	/// Builds a reduced metadata object that carries only the frame at index frame and broadcasts
	/// it through MainWindow. All panes of every peer window then receive the full metadata
	/// together with the two preference flags.
	/// </summary>
	private async void SynchronizeScroll(ViewWnd source, int start, int offset, int movement, DicomMetadata metadata, int frame)
	{
		if (Application.Current is not App app) return;
		var message = new DicomMetadata(0, 0, metadata.StudyUid, "", "", "", metadata.Modality, "",
			new DicomFrameMetadata[] { metadata.Frames[frame] })
		{ StationName = metadata.StationName, SliceLocation = metadata.SliceLocation };
		(Application.Current.MainWindow as MainWindow)?.BroadcastScroll(new ScrollMessage(source.SyncColumns,
			source.SyncPageSize, source.SyncGroup, start, offset, movement, message));
		await Task.WhenAll(AllViews.Select(view => view.ReceiveSyncAsync(source, start, offset, movement, metadata, frame,
			app.Settings.GetPrefDoNotSyncMultiPlane(), app.Settings.GetPrefStationNameForSliceLocation())));
	}

	/// <summary>
	/// The incoming message carries a single frame, so frame index 0 is passed. Only this window's
	/// panes receive it.
	/// </summary>
	internal Task ReceiveExternalScrollAsync(ScrollMessage message)
	{
		if (Application.Current is not App app) return Task.CompletedTask;
		return Task.WhenAll(views.Select(view => view.ReceiveSyncCoreAsync(message.Columns, message.PageSize, message.Group,
			message.Start, message.Offset, message.Movement, message.Metadata, 0,
			app.Settings.GetPrefDoNotSyncMultiPlane(), app.Settings.GetPrefStationNameForSliceLocation())));
	}

	public void SetSplitBarsVisible(bool visible)
	{
		splitBarsVisible = visible;
		UpdateSplitBars();
	}

	/// <summary>
	/// A pane gets a right edge unless it is in the last column, and a bottom edge unless it is in
	/// the last row. Example for 2 rows by 3 columns: index 2 is in column 2, so no right edge; it
	/// is in row 0, so it has a bottom edge.
	/// </summary>
	private void UpdateSplitBars()
	{
		for (int index = 0; index < views.Count; index++)
		{
			bool active = splitBarsVisible && index < LayoutRows * LayoutColumns;
			views[index].SetSplitEdges(active && index % LayoutColumns < LayoutColumns - 1,
				active && index / LayoutColumns < LayoutRows - 1);
		}
	}

	public void SetScrollBarsVisible(bool visible)
	{
		scrollBarsVisible = visible;
		foreach (var view in views) view.SetScrollBarVisible(visible);
	}

	public async Task SetImagesHiddenAsync(bool hidden)
	{
		RestoreImages();
		await Task.WhenAll(views.Select(view => view.SetImagesHiddenAsync(hidden)));
		RefreshScoutLines();
	}

	private void ApplyCompletedTransform(DicomDisplayImage source, bool pan)
	{
		if (Application.Current is not App app || lifetimeToken.IsCancellationRequested) return;
		foreach (var view in AllViews) view.ApplyTransform(source, app.CurrentApplyType, pan);
	}

	public void RotateImages(bool clockwise)
	{
		ApplyImageOrientation((view, source, scope) => view.RotateImages(source, scope, clockwise));
	}

	public void ZoomIn()
	{
		ApplyImageOrientation((view, source, scope) => view.ZoomIn(source, scope));
	}

	public Task SetColorLutAsync(ColorLookupTable? lut)
	{
		var tasks = new List<Task>();
		ApplyImageOrientation((view, source, scope) => tasks.Add(view.SetColorLutAsync(source, scope, lut)));
		return Task.WhenAll(tasks);
	}

	public void BeginFreeRotation(Window owner, Action completed)
	{
		// In grid mode, uses the image view that shows ActiveImage in any peer window. If none is
		// found, completed is called at once so the caller does not wait forever.
		ImageView? view = expandedView is null
			? AllViews.SelectMany(v => v.ImageViews).FirstOrDefault(v => v.Display is not null && v.Display == ActiveImage)
			: ExpandedImage;
		if (view is null)
		{
			completed();
			return;
		}
		view.BeginFreeRotation(owner, completed);
	}

	public void CancelFreeRotation()
	{
		ExpandedImage.CancelFreeRotation();
		foreach (var view in AllViews.SelectMany(v => v.ImageViews)) view.CancelFreeRotation();
	}

	public async Task ApplyFilterAsync(ImageFilterKind? kind)
	{
		// WaitAsync(0) returns false at once if another filter or reset holds the gate, and the
		// request is then dropped. The operations are collected first and then awaited one by one.
		if (!await filterGate.WaitAsync(0)) return;
		try
		{
			var operations = new List<(ViewWnd View, DicomDisplayImage Source, ApplyType Scope)>();
			ApplyImageOrientation((view, source, scope) => operations.Add((view, source, scope)));
			foreach (var operation in operations)
				await operation.View.ApplyFilterAsync(operation.Source, operation.Scope, kind);
		}
		finally { filterGate.Release(); }
	}

	public async Task ResetImageAsync()
	{
		// Unlike ApplyFilterAsync, this waits for the gate, so a reset is never lost.
		await filterGate.WaitAsync();
		try
		{
			CancelFreeRotation();
			var operations = new List<(ViewWnd View, DicomDisplayImage Source, ApplyType Scope)>();
			ApplyImageOrientation((view, source, scope) => operations.Add((view, source, scope)));
			foreach (var operation in operations)
				await operation.View.ResetImageAsync(operation.Source, operation.Scope);
			ActiveImageChanged?.Invoke();
		}
		finally { filterGate.Release(); }
	}

	public Task ResetWindowAsync()
	{
		var pending = new List<Task>();
		ApplyImageOrientation((view, source, scope) => pending.Add(view.ResetWindowAsync(source, scope)));
		return Task.WhenAll(pending);
	}

	public Task InvertImagesAsync()
	{
		var pending = new List<Task>();
		ApplyImageOrientation((view, source, scope) => pending.Add(view.InvertImagesAsync(source, scope)));
		return Task.WhenAll(pending);
	}

	public void ZoomOut()
	{
		ApplyImageOrientation((view, source, scope) => view.ZoomOut(source, scope));
	}

	public void SetImageSizing(ImageSizingMode mode)
	{
		if (Application.Current is not App app) return;
		ApplyImageOrientation((view, source, scope) => view.SetImageSizing(source, scope, mode,
			app.Settings.GetPrefMonitorPixelX(), app.Settings.GetPrefMonitorPixelY()));
	}

	public void FlipImages(bool vertical)
	{
		ApplyImageOrientation((view, source, scope) => view.FlipImages(source, scope, vertical));
	}

	/// <summary>
	/// Picks the source image in this order: the expanded image, else scoutSource if the target
	/// pane shows it, else the target's first displayed image. The action is then applied to every
	/// pane in every peer window with the current apply scope.
	/// </summary>
	private void ApplyImageOrientation(Action<ViewWnd, DicomDisplayImage, ApplyType> apply)
	{
		if (Application.Current is not App app || lifetimeToken.IsCancellationRequested) return;
		var target = GetLayoutTarget();
		var source = expandedView is not null ? ExpandedImage.Display
			: target is not null && target.ImageViews.Any(v => v.Display == scoutSource) ? scoutSource
			: target?.ImageViews.Select(v => v.Display).FirstOrDefault(d => d is not null);
		if (source is null) return;
		foreach (var view in AllViews) apply(view, source, app.CurrentApplyType);
	}

	public async Task ApplyPresetWindowAsync(DicomDisplayImage source, double center, double width)
	{
		if (Application.Current is App app)
			await Task.WhenAll(AllViews.Where(view => view.IsVisible || view == expandedView)
				.Select(view => view.ApplyWindowAsync(source, app.CurrentApplyType, center, width)));
	}

	private async void ApplyCompletedGamma(DicomDisplayImage source)
	{
		if (Application.Current is not App app) return;
		try
		{
			await Task.WhenAll(AllViews.Select(view => view.SetGammaAsync(source, app.CurrentApplyType, source.Gamma)));
		}
		catch (Exception exception)
		{
			MessageBox.Show(exception.Message, "PrineNia");
		}
	}

	private async void ApplyCompletedWindow(DicomDisplayImage source)
	{
		// Center and width are read once, before any await, so every pane gets the same values.
		if (Application.Current is not App app || lifetimeToken.IsCancellationRequested) return;
		double center = source.Center;
		double width = source.Width;
		try
		{
			await Task.WhenAll(AllViews.Where(view => view.IsVisible || view == expandedView)
				.Select(view => view.ApplyWindowAsync(source, app.CurrentApplyType, center, width)));
		}
		catch (Exception exception)
		{
			MessageBox.Show(Localization.Text("Message.WindowApplyFailed") + "\n" + exception.Message, "PrineNia");
		}
	}

	public void SelectAllImages(bool selected = true)
	{
		GetLayoutTarget()?.SelectAllImages(selected);
	}

	internal void LoadAnnotations(EnStudy study, IReadOnlyList<AnnotationXml.LoadedImage> images)
	{
		foreach (var view in views) view.LoadAnnotations(study, images);
	}

	internal void ResetAnnotations()
	{
		// In expanded mode the reset is based on the expanded image. Editing is cancelled unless
		// the scope is Select and the image is not selected.
		if (expandedView is not null && ExpandedImage.Display is { } image && Application.Current is App app)
		{
			if (lifetimeToken.IsCancellationRequested) return;
			if (app.CurrentApplyType != ApplyType.Select || image.IsSelected) ExpandedImage.CancelAnnotationEditing();
			foreach (var view in AllViews) view.ResetAnnotations(image, app.CurrentApplyType);
			return;
		}
		ApplyImageOrientation((view, source, scope) => view.ResetAnnotations(source, scope));
	}

	internal IEnumerable<EnStudy> OpenAnnotationStudies => viewStudies.Values.Distinct();

	internal IEnumerable<(EnStudy, System.Xml.Linq.XElement)> AnnotationSnapshots()
		=> views.SelectMany(view => view.AnnotationSnapshots());

	internal void SetSelectedMeasurementColor(Color color)
	{
		// Uses the image box in this window that shows scoutSource, or the expanded host in
		// expanded mode.
		ImageView? view = expandedView is null
			? views.SelectMany(v => v.ImageViews).FirstOrDefault(v => v.Display is not null && v.Display == scoutSource)
			: ExpandedImage;
		view?.SetSelectedMeasurementColor(color);
	}

	internal void SetSelectedMarkingColor(Color color)
	{
		ImageView? view = expandedView is null
			? views.SelectMany(v => v.ImageViews).FirstOrDefault(v => v.Display is not null && v.Display == scoutSource)
			: ExpandedImage;
		view?.SetSelectedMarkingColor(color);
	}

	internal void SetSelectedTextColor(Color color)
	{
		ImageView? view = expandedView is null
			? views.SelectMany(v => v.ImageViews).FirstOrDefault(v => v.Display is not null && v.Display == scoutSource)
			: ExpandedImage;
		view?.SetSelectedTextColor(color);
	}

	public DicomDisplayImage? ActiveImage => scoutSource;
	public event Action? ActiveImageChanged;
	public bool ScoutSimple { get; set; }

	/// <summary>
	/// Starts the timer only if it is idle, so repeated calls within one interval lead to one
	/// refresh.
	/// </summary>
	private void ScheduleScoutRefresh()
	{
		if (!scoutRefreshTimer.IsEnabled) scoutRefreshTimer.Start();
	}

	/// <summary>
	/// If any pane in the layout is still preparing its scout presentation, all lines are cleared
	/// and nothing more is done. Otherwise scoutSource moves to a shown image if it is no longer
	/// displayed, and ActiveImageChanged is raised on every full refresh.
	/// </summary>
	public void RefreshScoutLines()
	{
		scoutRefreshTimer.Stop();
		var layoutViews = views.Take(LayoutRows * LayoutColumns).ToArray();
		var boxes = layoutViews.SelectMany(v => v.ImageViews).ToList();
		if (ExpandedImage.Display is not null) boxes.Add(ExpandedImage);
		if (layoutViews.Any(v => v.ScoutPresentationPending))
		{
			foreach (var box in boxes)
				box.SetScoutLines(Array.Empty<ScoutSegment>(), ScoutColor, SelectedScoutColor, ScoutWidth);
			return;
		}
		if (!boxes.Any(v => v.Display == scoutSource))
			scoutSource = ExpandedImage.Display
				?? activeView?.ImageViews.Select(v => v.Display).FirstOrDefault(d => d is not null)
				?? boxes.Select(v => v.Display).FirstOrDefault(d => d is not null);
		ActiveImageChanged?.Invoke();
		// Frames are gathered only when some box shows a localizer. They come from the
		// non-localizer frames of each layout pane.
		ScoutFrame[][] frames = !ScoutEnabled || !boxes.Any(t => t.Display?.Metadata?.IsLocalizer ?? false)
			? Array.Empty<ScoutFrame[]>()
			: layoutViews.Select(v => v.ScoutFrames.Where(f => !f.Metadata.IsLocalizer).ToArray()).ToArray();
		foreach (var box in boxes)
		{
			var segments = new List<ScoutSegment>();
			if (ScoutEnabled && box.Display?.Metadata is { } metadata)
			{
				var target = new ScoutFrame(metadata, box.Display.FrameNumber);
				if (metadata.IsLocalizer)
					foreach (var series in frames)
						foreach (var frame in ScoutSimple && series.Length > 1 ? new[] { series[0], series[^1] } : series)
							if (ScoutLine.Calculate(frame, target, false) is { } segment) segments.Add(segment);
				// Every box other than the one showing the selected image also gets that image's
				// line, with the flag set to true.
				if (scoutSource?.Metadata is { } selected && scoutSource != box.Display
					&& ScoutLine.Calculate(new ScoutFrame(selected, scoutSource.FrameNumber), target, true) is { } line)
					segments.Add(line);
			}
			box.SetScoutLines(segments, ScoutColor, SelectedScoutColor, ScoutWidth);
		}
	}

	public void RefreshTextOverlays()
	{
		foreach (var view in views) view.RefreshTextOverlays();
		if (ExpandedImage.Display is { } image)
		{
			image.RefreshOverlay();
			ExpandedImage.SetImage(image, 0);
		}
	}

	/// <summary>
	/// Incrementing the revision first makes drops still loading give up their result. Panes are
	/// closed before their marks are released and the open sources are retained.
	/// </summary>
	public void CloseAllStudies()
	{
		studyCloseRevision++;
		RestoreImages();
		foreach (var view in views) view.CloseImages();
		ReleaseStudyMarks();
		RetainOpenSources();
		activeView = null;
		scoutSource = null;
	}

	/// <summary>
	/// Cancels the render for the previously expanded pane and increments the revision, so pending
	/// frame reads are dropped. The index passed to SetImage is one-based. The grid is hidden
	/// rather than collapsed.
	/// </summary>
	private void ShowExpandedImage(ViewWnd view, DicomDisplayImage source)
	{
		expandedView?.CancelExpandedRender();
		expandedRevision++;
		if (expandedView is not null) expandedView.CineExpanded = false;
		expandedView = activeView = view;
		view.CineExpanded = true;
		expandedIndex = view.FindImageIndex(source);
		ExpandedImage.SetImage(source, expandedIndex + 1);
		foreach (var other in views) other.SuspendDisplays(source);
		ViewGrid.Visibility = Visibility.Hidden;
		ExpandedImageHost.Visibility = Visibility.Visible;
		RefreshScoutLines();
	}

	private void RestoreImages()
	{
		// Always increments the revision, so frame reads still in flight are ignored. Visible
		// panes are resumed only when expanded mode is actually being left.
		bool wasExpanded = expandedView is not null;
		expandedRevision++;
		expandedView?.CancelExpandedRender();
		if (expandedView is not null) expandedView.CineExpanded = false;
		expandedView = null;
		ExpandedImageHost.Visibility = Visibility.Collapsed;
		ExpandedImage.SetImage(null, 0);
		ViewGrid.Visibility = Visibility.Visible;
		if (wasExpanded)
			foreach (var view in views.Where(view => view.Visibility == Visibility.Visible)) view.ResumeDisplays();
	}

	private async void ExpandedImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// Only a double-click leaves expanded mode. The pane is kept beforehand because
		// RestoreImages clears expandedView.
		if (e.ClickCount != 2) return;
		var view = expandedView;
		RestoreImages();
		e.Handled = true;
		if (view is not null) await view.RefreshAfterExpansionAsync();
	}

	private async void ExpandedImage_MouseWheel(object sender, MouseWheelEventArgs e)
	{
		e.Handled = true;
		var view = expandedView;
		if (view is null || view.VisibleImageCount == 0 || e.Delta == 0) return;
		// A negative delta moves to the next image and a positive one to the previous, clamped to
		// the pane's visible images. Example: at index 0 a positive delta clamps to 0, and
		// ShowExpandedFrameAsync returns because the index is unchanged.
		int next = Math.Clamp(expandedIndex + (e.Delta < 0 ? 1 : -1), 0, view.VisibleImageCount - 1);
		await ShowExpandedFrameAsync(view, next, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
	}

	/// <summary>
	/// The index is set before the await, so fast wheel steps build on each other. A result is
	/// shown only if no newer request or mode change came in. After a failure the index is set back
	/// to the image actually shown. OutOfMemoryException is not caught.
	/// </summary>
	private async Task ShowExpandedFrameAsync(ViewWnd view, int next, bool shift)
	{
		if (next == expandedIndex) return;
		expandedIndex = next;
		long revision = ++expandedRevision;
		try
		{
			var image = await view.ReadExpandedImageAsync(next, shift);
			if (revision != expandedRevision || expandedView != view || image is null) return;
			ExpandedImage.SetImage(image, next + 1);
			scoutSource = image;
			RefreshScoutLines();
		}
		catch (OperationCanceledException) { }
		catch (Exception exception) when (exception is not OutOfMemoryException)
		{
			if (revision == expandedRevision && ExpandedImage.Display is { } shown)
				expandedIndex = view.FindImageIndex(shown);
		}
	}

	public Task OpenAsync(StartParameter parameter, CancellationToken cancellationToken, int monitorIndex = 1)
		=> OpenLayoutAsync(StartupLayout.Create(parameter, monitorIndex), cancellationToken);

	public Task OpenStudyAsync(EnStudy study, CancellationToken cancellationToken)
		=> OpenLayoutAsync(StartupLayout.CreateForStudy(study), cancellationToken);

	private async Task OpenLayoutAsync(StartupLayout layout, CancellationToken cancellationToken)
	{
		// Unless only files are opened, a load completion is begun for every study in the layout.
		// It is disposed when the method ends and marked complete only if nothing was cancelled.
		using var completion = DicomImageLoader.OpenFilesOnly ? null
			: StudyLoadCompletion.Shared.Begin(layout.Views.SelectMany(item => item.Images)
				.Select(image => image.Series.Study), true);
		RestoreImages();
		foreach (var view in views) view.CloseImages();
		// The token is stored before any pane opens, so the handlers check this layout's lifetime.
		lifetimeToken = cancellationToken;
		ReleaseStudyMarks();
		activeView = null;
		SetViewLayout(layout.Rows, layout.Columns);
		ApplyWorkspaceGeometry(layout.WorkspacePalette);
		var tasks = new List<Task>();
		// Each pane gets a mark for its study and its entry in viewStudies before its open starts.
		// All panes load at the same time, and the first assigned pane becomes active.
		foreach (var assignment in layout.Views)
		{
			var study = assignment.Study ?? assignment.Images.FirstOrDefault()?.Series.Study;
			int? mark = study is not null ? studyMarks.Open(study) : null;
			if (study is not null) viewStudies[views[assignment.Index]] = study;
			activeView ??= views[assignment.Index];
			tasks.Add(views[assignment.Index].OpenAsync(assignment.Images, assignment.Rows, assignment.Columns,
				cancellationToken, mark, assignment.Workspace));
		}
		RetainOpenSources();
		await Task.WhenAll(tasks);
		// Throws if cancelled, so completion.Complete is skipped.
		cancellationToken.ThrowIfCancellationRequested();
		completion?.Complete();
	}
}
