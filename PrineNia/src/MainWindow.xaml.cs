/*
 * Hosts one to four monitor panes, each pairing an image window with a thumbnail strip, inside a
 * window that draws its own caption bar. Panes register themselves as they load into monitorPanes,
 * kept in monitor order, and the workspace, annotation and sync-scroll paths all work through that
 * list. A single cancellation source, lifetime, is passed to workspace and study loads and is
 * cancelled on close or resident reload. On reload, PrepareResidentReload tears down panes and
 * studies, then CompleteResidentReload rebuilds panes and brings the window forward. Two busy
 * flags stop workspace commands, and annotation loads and saves, from overlapping.
 */
using PrineNia.ApplicationServices;
using PrineNia.Controls;
using PrineNia.Imaging;
using PrineNia.Settings;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Xml.Linq;

namespace PrineNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created on first use by ShowFloatingImageAsync with this window as owner, then reused.
        /// </summary>
        private FloatingImageWindow floatingImageWindow;
        /// <summary>
        /// Set by InitializeSyncScrollChannel and cleared on close; BroadcastScroll does nothing
        /// while it is null.
        /// </summary>
        private SyncScrollChannel? syncScrollChannel;
        /// <summary>
        /// True while WorkspaceCommandAsync runs; WorkspaceReady reads it, so a second command is
        /// refused rather than queued.
        /// </summary>
        private bool workspaceBusy;
        private ThumbnailListWindow? thumbnailListWindow;
        /// <summary>
        /// Shared by LoadAnnotationsAsync and SaveAnnotationsAsync, so a call made while either one
        /// runs returns at once.
        /// </summary>
        private bool savingAnnotations;
        private string patientTitle = "PrineNia";
        private EnStudy? titleStudy; private bool titleShowsPatientIdentity;
        /// <summary>
        /// Clamped to 1–4 by BuildMonitorPanes.
        /// </summary>
        private int monitorCount = 1;
        /// <summary>
        /// Replaced on each BuildMonitorPanes and handed to every image window through
        /// SetMonitorPeers, so all panes share one instance.
        /// </summary>
        private StudyMarks monitorMarks = new();
        /// <summary>
        /// Kept sorted by each pane's integer DataContext (1 for the primary pane, 2 and up for the
        /// others); WorkspaceCommandAsync pairs layouts[i] with monitorPanes[i] by this order.
        /// </summary>
        private readonly List<MonitorPane> monitorPanes = new();
        private MonitorPane? activeMonitor;
        /// <summary>
        /// A cancelled source cannot be reset, so PrepareResidentReload cancels it and then swaps
        /// in a new one.
        /// </summary>
        private CancellationTokenSource lifetime = new();
        private bool startupOpened;
        private bool imageFullScreen;

        /// <summary>
        /// Called only from ConfigureCaptionFrame; its return value is ignored there.
        /// </summary>
        [DllImport("dwmapi.dll", ExactSpelling = true)]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int attribute, ref uint value, int size);

        private void CaptionBar_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the chrome's caption area as tall as the caption bar, so the draggable region
            // follows the bar when its height changes.
            WindowChrome? chrome = WindowChrome.GetWindowChrome(this);
            if (chrome != null) chrome.CaptionHeight = e.NewSize.Height;
        }

        private void ConfigureCaptionFrame()
        {
            // On builds before 22000 the frame is left as the system draws it.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
                return;
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            uint caption = 1;
            uint border = 0xFFFFFFFE;
            DwmSetWindowAttribute(hwnd, 33, ref caption, sizeof(uint));
            DwmSetWindowAttribute(hwnd, 34, ref border, sizeof(uint));
        }

        private void CaptionMinimize_Click(object sender, RoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }

        private void CaptionMaximize_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
                SystemCommands.RestoreWindow(this);
            else
                SystemCommands.MaximizeWindow(this);
        }

        private void CaptionClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Null or closed sources are ignored; failures are logged and shown to the user, never
        /// passed to the caller.
        /// </summary>
        private async Task ShowFloatingImageAsync(ViewWnd? source)
        {
            if (source == null || !source.IsOpen ||
                Application.Current is not App app) return;
            if (floatingImageWindow == null)
                floatingImageWindow = new FloatingImageWindow(app.Settings)
                { Owner = this };
            try { await floatingImageWindow.OpenFromAsync(source); }
            catch (Exception ex)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(ex, "Floating image failed");
                MessageBox.Show(this, ex.Message, "PrineNia",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The token is cancelled first so pending loads stop before their studies are closed.
        /// </summary>
        internal void PrepareResidentReload()
        {
            lifetime.Cancel();
            CloseAllStudies();
            SetImageFullScreen(false);
            // Emptying the primary host makes BuildMonitorPanes create a fresh primary pane, and
            // clearing monitorPanes lets MonitorPane_Loaded register the new panes.
            MonitorHost.ItemsSource = null;
            PrimaryMonitorHost.Children.Clear();
            monitorPanes.Clear();
            activeMonitor = null;
            titleStudy = null;
            lifetime = new CancellationTokenSource();
            startupOpened = false;
        }

        /// <summary>
        /// Rebuilds what PrepareResidentReload cleared, then brings the window forward.
        /// </summary>
        internal void CompleteResidentReload(PrineNia.Settings.WindowBounds? bounds)
        {
            BuildMonitorPanes();
            ActivateResident(bounds);
        }

        internal void ActivateResident(PrineNia.Settings.WindowBounds? bounds)
        {
            // Restoring from minimized first means the stored bounds apply to a visible window;
            // with null bounds the window is only activated.
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            if (bounds is { } stored)
                ApplyLaunchBounds(stored);
            Activate();
            Focus();
        }

        /// <summary>
        /// Subscribes UpdateLicenseTitle to license changes.
        /// </summary>
        internal void ObserveResidentLicense()
        {
            if (Application.Current is App app)
                app.License.Changed += UpdateLicenseTitle;
        }

        private void ApplyLaunchBounds(PrineNia.Settings.WindowBounds bounds)
        {
            WindowState = WindowState.Normal;
            // Minimum sizes are zeroed so the stored bounds are not held to the window's minimum
            // size.
            MinWidth = 0;
            MinHeight = 0;
            MainWindowPlacement.ApplyExplicit(
                new WindowInteropHelper(this).Handle, bounds);
        }

        internal void BroadcastScroll(ScrollMessage message)
        {
            // Reading the field once means the null check and Send use the same reference even if
            // the close handler clears the field.
            SyncScrollChannel? channel = syncScrollChannel;
            if (channel != null) channel.Send(message);
        }

        private void InitializeSyncScrollChannel()
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            SyncScrollChannel channel = new(handle, async message =>
            {
                try
                {
                    // Each incoming message goes to every pane at once; cancellation is ignored
                    // and other errors are traced, so the callback never throws into the channel.
                    await Task.WhenAll(monitorPanes
                        .Select(p => p.ImageWndControl.ReceiveExternalScrollAsync(message)));
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"Sync scroll: {ex}");
                }
            });
            syncScrollChannel = channel;
            // The channel lives until the window closes.
            Closed += (_, _) =>
            {
                syncScrollChannel?.Dispose();
                syncScrollChannel = null;
            };
        }

        private string WorkspacePath(App app)
        {
            // An explicit workspace start parameter wins and is made absolute; otherwise
            // Workspace.xml under the settings path is used.
            if (!string.IsNullOrWhiteSpace(app.StartParameter.Workspace))
                return Path.GetFullPath(app.StartParameter.Workspace);
            return Path.Combine(app.Settings.GetPathSetting(), "Workspace.xml");
        }

        /// <summary>
        /// Needs no command running, every pane ready and at least one open annotation study; with
        /// no panes, All is true but Any is false, so nothing is ready.
        /// </summary>
        private bool WorkspaceReady =>
            !workspaceBusy && monitorPanes.All(p => p.ImageWndControl.WorkspaceReady) &&
            monitorPanes.Any(p => p.ImageWndControl.OpenAnnotationStudies.Any());

        /// <summary>
        /// "save" writes the workspace, "load" reads it, and any other command rebuilds the startup
        /// layout; returning from save still clears workspaceBusy in finally.
        /// </summary>
        private async Task WorkspaceCommandAsync(string command)
        {
            if (!WorkspaceReady || Application.Current is not App app) return;
            workspaceBusy = true;
            try
            {
                if (command == "save")
                {
                    WorkspaceXml.Save(WorkspacePath(app), WorkspaceXml.Document(
                        monitorPanes.Select(p => p.ImageWndControl.SaveWorkspace())));
                    return;
                }

                // Start-parameter studies plus those open in any pane, with duplicates dropped;
                // layouts resolve their studies against this set.
                EnStudy[] studies = app.StartParameter.Studies
                    .Concat(monitorPanes.SelectMany(p => p.ImageWndControl.OpenAnnotationStudies))
                    .Distinct().ToArray();
                StartupLayout[] layouts;
                if (command == "load")
                {
                    XDocument document = WorkspaceXml.Read(WorkspacePath(app));

                    // Palettes beyond the pane count are ignored: a file with 3 palettes and 2
                    // panes uses the first 2, while fewer palettes than panes leaves the later
                    // panes untouched.
                    layouts = document.Root!.Elements("Palette")
                        .Take(monitorPanes.Count)
                        .Select(p => ImageWnd.ReadWorkspaceLayout(p, studies)).ToArray();
                    if (!layouts.Any(l => l.Views.Count > 0))
                        throw new InvalidDataException(Localization.Text("Message.WorkspaceImagesMissing"));
                }
                else
                {
                    // Monitor numbers are 1-based; if no pane gets a view, each falls back to its
                    // current study, or else the first known study.
                    layouts = monitorPanes.Select((_, i) =>
                        StartupLayout.Create(app.StartParameter, i + 1)).ToArray();
                    if (!layouts.Any(l => l.Views.Count > 0))
                        layouts = monitorPanes.Select(p => StartupLayout.CreateForStudy(
                            p.CurrentStudy ?? studies.FirstOrDefault())).ToArray();
                }
                // All panes load at once; a cancelled token ends the command silently through the
                // catch below.
                await Task.WhenAll(layouts.Select(
                    (layout, i) => monitorPanes[i].ImageWndControl.LoadWorkspaceAsync(
                        layout, lifetime.Token)));
                // Runs pane by pane after loading: the first view with a study sets that pane's
                // patient info and thumbnails.
                for (int i = 0; i < layouts.Length; i++)
                {
                    EnStudy? study = layouts[i].Views.Select(v => v.Study).FirstOrDefault(
                        s => s != null);
                    UpdatePatientInfo(monitorPanes[i], study, app.StartParameter.AtPatientMask);
                    if (study != null)
                        await monitorPanes[i].ThumbWndControl.LoadStudyAsync(
                            study, lifetime.Token);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "PrineNia",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { workspaceBusy = false; }
        }

        private void ShowThumbnailList()
        {
            if (Application.Current is not App app) return;
            // Created once and reused; the open modalities are refreshed on every call.
            if (thumbnailListWindow == null)
                thumbnailListWindow = new ThumbnailListWindow(
                    app.StartParameter.Studies, app.Settings) { Owner = this };
            thumbnailListWindow.SetOpenModalities(monitorPanes
                .SelectMany(p => p.ImageWndControl.VisibleModalities));
            thumbnailListWindow.ShowList();
        }

        private async Task LoadAnnotationsAsync()
        {
            if (savingAnnotations) return;
            savingAnnotations = true;
            try
            {
                // Every file is read on the thread pool before any is applied, so a read failure
                // leaves all windows unchanged and only shows a message.
                ImageWnd[] windows = monitorPanes.Select(p => p.ImageWndControl).ToArray();
                EnStudy[] studies = windows.SelectMany(w => w.OpenAnnotationStudies).Distinct().ToArray();
                ValidateAnnotationPaths(studies);
                foreach (var loaded in await Task.Run(() => studies.Select(study =>
                             (study, AnnotationXml.Load(study.AnnotationInfoFilePath, study.StudyUid)))
                         .ToArray()))
                    foreach (ImageWnd window in windows)
                        window.LoadAnnotations(loaded.study, loaded.Item2);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Localization.Text("Message.AnnotationLoadFailed") + "\n" +
                    ex.Message, "PrineNia",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { savingAnnotations = false; }
        }

        /// <summary>
        /// Runs before any file work: throws when no study is open or any study lacks an annotation
        /// path.
        /// </summary>
        private static void ValidateAnnotationPaths(IReadOnlyList<EnStudy> studies)
        {
            if (studies.Count == 0)
                throw new InvalidOperationException(Localization.Text("Message.NoOpenStudy"));
            if (studies.Any(s => string.IsNullOrWhiteSpace(s.AnnotationInfoFilePath)))
                throw new InvalidOperationException(Localization.Text("Message.AnnotationPathRequired"));
        }

        private async Task SaveAnnotationsAsync()
        {
            if (savingAnnotations) return;
            savingAnnotations = true;
            try
            {
                ImageWnd[] windows = monitorPanes.Select(p => p.ImageWndControl).ToArray();
                // Snapshots are matched to their study by reference, and documents are built on
                // the UI thread; only writing moves to the thread pool, so a write that fails
                // midway leaves earlier files already written.
                var snapshots = windows.SelectMany(w => w.AnnotationSnapshots()).ToArray();
                EnStudy[] studies = windows.SelectMany(w => w.OpenAnnotationStudies).Distinct().ToArray();
                ValidateAnnotationPaths(studies);
                (string Path, System.Xml.Linq.XDocument Document)[] documents = studies
                    .Select(s => (s.AnnotationInfoFilePath, AnnotationXml.Document(
                        s.StudyUid, snapshots.Where(item => ReferenceEquals(item.Item1, s))
                            .Select(item => item.Item2))))
                    .ToArray();
                await Task.Run(() => { foreach (var item in documents) AnnotationXml.Save(item.Path, item.Document); });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Localization.Text("Message.AnnotationSaveFailed") + "\n" +
                    ex.Message, "PrineNia",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { savingAnnotations = false; }
        }

        public MainWindow()
        {
            InitializeComponent();
            // In the designer only the XAML is loaded.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;
            Localization.BindFont(CaptionText);
            SetValue(ImageView.MouseSettingsProperty, (Application.Current as App)?.Settings);
            BuildMonitorPanes();
            if (Application.Current is App app)
            {
                app.License.Changed += UpdateLicenseTitle;
                Closed += (_, _) => app.License.Changed -= UpdateLicenseTitle;
            }
            // Cancelling first stops pending loads before each pane closes its studies.
            Closed += (_, _) =>
            {
                lifetime.Cancel();
                foreach (MonitorPane pane in monitorPanes)
                    pane.ImageWndControl.CloseAllStudies();
            };
        }

        private void BuildMonitorPanes()
        {
            // The requested count is clamped, so a request for 6 gives 4 and anything below 1
            // gives 1.
            monitorCount = Application.Current is App app
                ? Math.Clamp(
                    app.StartParameter.GetUserMonitorCount(app.Settings), 1, 4)
                : 1;
            monitorMarks = new StudyMarks();
            // The primary pane is built from the template only once; later calls reuse it unless
            // PrepareResidentReload emptied the host.
            if (PrimaryMonitorHost.Children.Count == 0)
            {
                PrimaryScreen = (MonitorPane)((DataTemplate)Resources[
                    "MonitorScreenTemplate"]).LoadContent();
                PrimaryMonitorHost.Children.Add(PrimaryScreen);
            }
            PrimaryScreen.DataContext = 1;
            // With 3 monitors the extra column gets 2* and ItemsSource is {2, 3}; with 1, Range(2,
            // 0) is empty and the host is collapsed.
            AdditionalMonitorColumn.Width = new GridLength(monitorCount - 1, GridUnitType.Star);
            MonitorHost.Visibility = monitorCount > 1 ? Visibility.Visible : Visibility.Collapsed;
            MonitorHost.ItemsSource = Enumerable.Range(2, monitorCount - 1).ToArray();
        }

        private void MonitorPane_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once for a pane, so panes without an int index or already
            // registered are skipped.
            if (DesignerProperties.GetIsInDesignMode(this) ||
                sender is not MonitorPane pane ||
                pane.DataContext is not int index || monitorPanes.Contains(pane))
                return;
            monitorPanes.Add(pane);
            // Panes load in no fixed order, so the list is re-sorted after every add.
            monitorPanes.Sort((left, right) => ((int)left.DataContext).CompareTo((int)right.DataContext));
            InitializeMonitorPane(pane, index);
            // Every window gets the full peer list again, so panes loaded earlier learn of later
            // ones.
            ImageWnd[] windows = monitorPanes.Select(item => item.ImageWndControl).ToArray();
            foreach (ImageWnd window in windows)
                window.SetMonitorPeers(windows, monitorMarks);
        }
    }
}
