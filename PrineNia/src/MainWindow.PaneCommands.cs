using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using PrineNia.Controls;
using PrineNia.Imaging;
using PrineNia.Settings;

namespace PrineNia;

/// <summary>
/// Main window of PrineNia.
/// </summary>
public partial class MainWindow : Window
{
    private sealed partial class PaneContext
    {
        internal void EnableAngleDrawing()
        {
            ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.None);
            ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);

            ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.Rectangle);
            ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, true);
            ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, true);
        }

        internal void ResetDrawingTools()
        {
            ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.None);
            ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);

            ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.Rectangle);
            ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
            ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, true);
        }

        internal bool IsMonitor(StartMonitor m)
        {
            return m.Index == monitorIndex;
        }

        internal void ToggleDisplayStack()
        {
            bool show = TopBarControl.IsChecked("ID_DISPLAY_STACK");
            app.Settings.SetDisplayStack(show);
            if (show)
            {
                // Stack and page mode are kept mutually exclusive: turning stack on also clears
                // page mode, both in the saved settings and on every pane below.
                app.Settings.SetDisplayPageMode(false);
            }
            // Stack mode is pushed to every monitor pane, not just this one, so all windows agree
            // with the single saved setting.
            foreach (MonitorPane pane in owner.monitorPanes)
            {
                pane.ImageWndControl.SetValue(ViewWnd.StackModeProperty, show);
                if (show)
                {
                    pane.ImageWndControl.SetValue(ViewWnd.PageModeProperty, false);
                }
                pane.TopBarControl.SetCommandState("ID_DISPLAY_STACK", true, show);
                if (show)
                {
                    // The page-mode button keeps its own enabled state from CanExecute, and only
                    // its checked state is cleared.
                    pane.TopBarControl.SetCommandState("ID_DISPLAY_PAGEMODE", pane.TopBarControl.CanExecute("ID_DISPLAY_PAGEMODE"), false);
                }
            }
            // The view has already changed before saving; a failed save only reports the error and
            // the new state stays in effect for this session.
            if (!app.Settings.SaveUserSettings())
            {
                MessageBox.Show(owner, ApplicationServices.Localization.Text("Message.StackSaveFailed") + "\n" + app.Settings.LastError, "PrineNia");
            }
        }

        internal void TogglePageMode()
        {
            bool enabled = TopBarControl.IsChecked("ID_DISPLAY_PAGEMODE");
            app.Settings.SetDisplayPageMode(enabled);
            if (enabled)
            {
                // Mirror of the stack toggle: enabling page mode clears stack mode so the two are
                // never both saved as on.
                app.Settings.SetDisplayStack(false);
            }
            foreach (MonitorPane pane in owner.monitorPanes)
            {
                pane.ImageWndControl.SetValue(ViewWnd.PageModeProperty, enabled);
                if (enabled)
                {
                    pane.ImageWndControl.SetValue(ViewWnd.StackModeProperty, false);
                }
                pane.TopBarControl.SetCommandState("ID_DISPLAY_PAGEMODE", true, enabled);
                if (enabled)
                {
                    // Unlike the stack toggle, this re-enables the stack button unconditionally
                    // rather than asking CanExecute.
                    pane.TopBarControl.SetCommandState("ID_DISPLAY_STACK", true, false);
                }
            }
            if (!app.Settings.SaveUserSettings())
            {
                MessageBox.Show(owner, ApplicationServices.Localization.Text("Message.PageModeSaveFailed") + "\n" + app.Settings.LastError, "PrineNia");
            }
        }

        internal void ToggleSplitBar()
        {
            bool show = TopBarControl.IsChecked("ID_VIEW_SPLITBAR");
            app.Settings.SetShowSplitBar(show);
            // Split bars apply only to this window's image control; other monitor panes keep their
            // current state until reloaded.
            ImageWndControl.SetSplitBarsVisible(show);
            if (!app.Settings.SaveUserSettings())
            {
                MessageBox.Show(owner, ApplicationServices.Localization.Text("Message.SplitSaveFailed") + "\n" + app.Settings.LastError, "PrineNia");
            }
        }

        internal void ToggleScrollBar()
        {
            bool show = TopBarControl.IsChecked("ID_VIEW_SCROLLBAR");
            app.Settings.SetShowScrollV(show);
            ImageWndControl.SetScrollBarsVisible(show);
            if (!app.Settings.SaveUserSettings())
            {
                MessageBox.Show(owner, ApplicationServices.Localization.Text("Message.ScrollbarSaveFailed") + "\n" + app.Settings.LastError, "PrineNia");
            }
        }

        internal void ToggleRuler()
        {
            bool show = TopBarControl.IsChecked("ID_DISPLAY_RULER");
            // The ruler is applied to this window only, while the saved setting affects every
            // window opened afterwards.
            ImageWndControl.SetValue(ImageView.IsRulerVisibleProperty, show);
            app.Settings.SetOverlayRuler(show);
            if (!app.Settings.SaveUserSettings())
            {
                MessageBox.Show(owner, ApplicationServices.Localization.Text("Message.RulerSaveFailed") + "\n" + app.Settings.LastError, "PrineNia");
            }
        }

        internal void ToggleMeasure()
        {
            bool show = TopBarControl.IsChecked("ID_DISPLAY_MEASURE");
            // Measurements follow one global setting, so every pane's view and toolbar check state
            // are updated together.
            foreach (MonitorPane pane in owner.monitorPanes)
            {
                pane.ImageWndControl.SetValue(ImageView.IsAnnotationVisibleProperty, show);
                pane.TopBarControl.SetCommandState("ID_DISPLAY_MEASURE", true, show);
            }
            app.Settings.SetOverlayAnno(show);
            if (!app.Settings.SaveUserSettings())
            {
                MessageBox.Show(owner, ApplicationServices.Localization.Text("Message.MeasurementSaveFailed") + "\n" + app.Settings.LastError, "PrineNia");
            }
        }

        internal void ToggleImageInformation()
        {
            bool show = TopBarControl.IsChecked("ID_DISPLAY_IMAGEINFORMATION");
            ImageWndControl.SetValue(ImageView.IsTextOverlayVisibleProperty, show);
            app.Settings.SetOverlayText(show);
            if (!app.Settings.SaveUserSettings())
            {
                MessageBox.Show(owner, ApplicationServices.Localization.Text("Message.ImageInfoSaveFailed") + "\n" + app.Settings.LastError, "PrineNia");
            }
        }

        internal void ToggleShutter()
        {
            bool show = TopBarControl.IsChecked("ID_DISPLAY_SHUTTER");
            app.Settings.SetOverlayShutter(show);
            // Shutters are updated on all panes so the toolbar checks stay consistent with the
            // shared setting.
            foreach (MonitorPane pane in owner.monitorPanes)
            {
                pane.ImageWndControl.SetValue(ImageView.IsShutterVisibleProperty, show);
                pane.TopBarControl.SetCommandState("ID_DISPLAY_SHUTTER", true, show);
            }
            if (!app.Settings.SaveUserSettings())
            {
                MessageBox.Show(owner, app.Settings.LastError, "PrineNia", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        internal void ToggleScoutLine()
        {
            // The scout state is read back from the control when saving, so the setting stores
            // whatever the control accepted.
            ImageWndControl.ScoutEnabled = TopBarControl.IsChecked("ID_DISPLAY_SCOUTLINE");
            app.Settings.SetOverlayScout(ImageWndControl.ScoutEnabled);
            // Scout lines are redrawn explicitly; setting ScoutEnabled alone is not relied on to
            // refresh them.
            ImageWndControl.RefreshScoutLines();
            if (!app.Settings.SaveUserSettings())
            {
                MessageBox.Show(owner, ApplicationServices.Localization.Text("Message.ScoutSaveFailed") + "\n" + app.Settings.LastError, "PrineNia");
            }
        }
    }

    private sealed class CineCommand
    {
        public string id;
        public MainWindow.PaneContext monitor;
        public CineCommand()
        {
        }
        /// <summary>
        /// async void: the caller cannot await or observe exceptions, so failures from
        /// ExecuteCineAsync surface on the dispatcher.
        /// </summary>
        internal async void Execute()
        {
            await monitor.ImageWndControl.ExecuteCineAsync(id);
            // Runs only after the cine command finishes, so follow-up work sees the updated image
            // state.
            monitor.UpdateCineCommands();
        }
    }

    private sealed class StudyLoadContext
    {
        public StartParameter parameter;
        public bool opened;
        public CancellationToken initialLoadToken;
        public MainWindow.PaneContext monitor;
        public StudyLoadContext()
        {
        }
        /// <summary>
        /// Patient info is updated before awaiting so the header changes immediately while
        /// thumbnails load.
        /// </summary>
        internal async void LoadThumbnails(EnStudy study)
        {
            monitor.owner.UpdatePatientInfo(monitor.pane, study, parameter.AtPatientMask);
            try
            {
                await monitor.ThumbWndControl.LoadStudyAsync(study, monitor.owner.lifetime.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }

        internal async void OpenStudy(EnStudy study)
        {
            monitor.owner.UpdatePatientInfo(monitor.pane, study, parameter.AtPatientMask);
            // Cancellation from window lifetime shutdown is expected and swallowed; other
            // exceptions still propagate.
            try
            {
                await monitor.ImageWndControl.OpenStudyAsync(study, monitor.owner.lifetime.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }

        internal void MergeStudies(IReadOnlyList<EnStudy> studies)
        {
            // Nothing is merged once the window is shutting down, and an empty list would make
            // studies[0] below invalid.
            if (studies.Count == 0 || monitor.owner.lifetime.IsCancellationRequested)
            {
                return;
            }

            foreach (EnStudy study in studies)
            {
                // Studies are matched by StudyUid: an existing entry is replaced, a new one
                // appended, so duplicates in the list collapse to the last one given.
                int index = parameter.Studies.FindIndex(s => s.StudyUid == study.StudyUid);
                if (index >= 0)
                {
                    parameter.Studies[index] = study;
                }
                else
                {
                    parameter.Studies.Add(study);
                }
            }

            foreach (MonitorPane pane in monitor.owner.monitorPanes)
            {
                // The pane that triggered the merge selects the first merged study; other panes
                // keep their current study.
                pane.OldStudyControl.LoadStudies(parameter.Studies, monitor.app.Settings, ReferenceEquals(pane, monitor.pane) ? studies[0] : pane.CurrentStudy);
            }
            // The thumbnail list is closed and cleared after merging, since its contents no longer
            // match the study list.
            monitor.owner.thumbnailListWindow?.Close();
            monitor.owner.thumbnailListWindow = null;
        }

        internal async void OpenInitial()
        {
            // Guards against opening twice: once per window at startup, once per context, and not
            // after the initial load is cancelled.
            if (monitor.owner.startupOpened || opened || initialLoadToken.IsCancellationRequested)
            {
                return;
            }

            // Set before awaiting so a second call during the open returns early.
            opened = true;
            try
            {
                await monitor.ImageWndControl.OpenAsync(parameter, initialLoadToken, monitor.monitorIndex);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private sealed class SyncCommand
    {
        public SyncScrollMode mode;
        public string command;
        public MainWindow.StudyLoadContext load;
        public SyncCommand()
        {
        }
        internal void Apply()
        {
            // An unchecked command turns syncing off; a checked one selects this command's mode.
            SyncScrollMode value = load.monitor.TopBarControl.IsChecked(command) ? mode : SyncScrollMode.Off;
            load.monitor.ImageWndControl.SetSyncScrollMode(value);
            // The mode is saved as its integer value, so reordering SyncScrollMode would change
            // what stored settings mean.
            load.monitor.app.Settings.SetDisplaySync((int)value);
            if (!load.monitor.app.Settings.SaveUserSettings())
            {
                MessageBox.Show(load.monitor.owner, ApplicationServices.Localization.Text("Message.SyncSaveFailed") + "\n" + load.monitor.app.Settings.LastError, "PrineNia");
            }
        }
    }

    private sealed class ApplyScopeCommand
    {
        public PrineNia.Settings.ApplyType scope;
        public MainWindow.StudyLoadContext load;
        public ApplyScopeCommand()
        {
        }
        internal void Apply()
        {
            load.monitor.app.SetApplyType(scope);
        }
    }

    private sealed class ViewLayoutCommand
    {
        public int rows;
        public int columns;
        public MainWindow.PaneContext monitor;
        public ViewLayoutCommand()
        {
        }
        internal void Apply()
        {
            // Changes the viewport grid, for example rows 2 and columns 3 gives six views.
            monitor.ImageWndControl.SetViewLayout(rows, columns);
        }
    }

    private sealed class ImageLayoutCommand
    {
        public int rows;
        public int columns;
        public MainWindow.PaneContext monitor;
        public ImageLayoutCommand()
        {
        }
        internal async void Apply()
        {
            // async void: layout errors cannot be awaited by the menu handler that calls Apply.
            await monitor.ImageWndControl.SetActiveImageLayoutAsync(rows, columns);
        }
    }

#if false // Left out of the build: nothing creates it, and PaneContext has no member apv.
    private sealed class ServerCommand
    {
        public string name;
        public MainWindow.PaneContext monitor;
        public ServerCommand()
        {
        }
        internal async void Select()
        {
            await monitor.apv(name);
        }
    }
#endif

    private sealed partial class ImagePresetAction
    {
        public DicomDisplayImage image;
        public MainWindow.PaneContext monitor;
        public ImagePresetAction()
        {
        }
    }
}
