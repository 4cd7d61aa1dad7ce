/*
 * Runs the main window's lifecycle and keyboard handling. When the native window is created, it
 * sets up the caption frame and the sync-scroll channel, then restores the saved placement; launch
 * bounds, if given, override that placement. Closing shuts down the floating and thumbnail windows
 * and saves the placement, and Closed cancels the shared lifetime token and closes the studies in
 * every pane. Key presses go first to Escape, then to menu and preset shortcuts, then to the +/-
 * brightness keys. Patient-info updates record the study in window-wide fields that the title
 * builder reads.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using PrineNia.ApplicationServices;
using PrineNia.Controls;
using PrineNia.Imaging;
using PrineNia.Integration;
using PrineNia.Menus;
using PrineNia.Settings;
using PrineNia.ViewModels;
using NLog;
using Color = System.Windows.Media.Color;
using SystemFonts = System.Windows.SystemFonts;

namespace PrineNia;

public partial class MainWindow
{
    private void OnWindowClosed (object? sender, EventArgs e) {
        // The token is cancelled first, so work started with lifetime.Token stops before the panes
        // close their studies.
        lifetime.Cancel();
        foreach (var pane in monitorPanes)
            pane.ImageWndControl.CloseAllStudies();
    }

    protected override void OnPreviewKeyDown (KeyEventArgs e) {
        base.OnPreviewKeyDown(e);
        // Escape leaves image full screen only when no text box has focus, so Escape still works
        // while editing text.
        if (e.Key == Key.Escape && imageFullScreen && Keyboard.FocusedElement is not TextBoxBase) {
            SetImageFullScreen(false);
            e.Handled = true;
            return;
        }
        if (!e.Handled && Keyboard.FocusedElement is not TextBoxBase and not PasswordBox
                       && activeMonitor is not null
                       && (Keyboard.Modifiers & ModifierKeys.Windows) == 0) {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so Alt
            // combinations can still match shortcuts. Top-bar shortcuts are tried before toolbar
            // presets, and the first match handles the key.
            var shortcut = MenuShortcut.FromKey(e.Key == Key.System ? e.SystemKey : e.Key, Keyboard.Modifiers);
            if (activeMonitor.TopBarControl.ExecuteShortcut(shortcut)
                || activeMonitor.ToolBarControl.ExecutePresetShortcut(shortcut)) {
                e.Handled = true;
                return;
            }
        }
        // What follows handles only the +/- keys with no Ctrl, Alt or Windows modifier; Shift is
        // allowed.
        if (e.Handled || Keyboard.FocusedElement is TextBoxBase or PasswordBox
            || (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0) {
            return;
        }
        var increasesBrightness = e.Key is Key.Add or Key.OemPlus;
        if (!increasesBrightness && e.Key is not (Key.Subtract or Key.OemMinus))
            return;
        // Step derives the next level from the current value, and the result is then persisted. If
        // saving fails, the user sees a message, but the new brightness stays in effect.
        TextBrightness.Set(TextBrightness.Step(TextBrightness.Value, increasesBrightness));
        if (System.Windows.Application.Current is App app) {
            app.Settings.SetPrefTextBrightness(TextBrightness.Value);
            if (!app.Settings.SaveUserSettings()) {
                MessageBox.Show(this, Localization.Text("Message.BrightnessSaveFailed") + "\n" + app.Settings.LastError, "PrineNia");
            }
        }
        e.Handled = true;
    }

    private void CloseAllStudies () {
        floatingImageWindow?.Shutdown();
        floatingImageWindow = null;
        thumbnailListWindow?.Shutdown();
        thumbnailListWindow = null;
        startupOpened = true;
        if (System.Windows.Application.Current is App app)
            app.StartParameter.ClearStudies();
        foreach (var pane in monitorPanes) {
            pane.ImageWndControl.CloseAllStudies();
            pane.OldStudyControl.ClearStudies();
            UpdatePatientInfo(pane, null, false);
            pane.ThumbWndControl.LoadStudyAsync(null, lifetime.Token);
        }
        DicomImageLoader.CloseStudies();
        AzureImageSource.Retain(Array.Empty<EnImage>());
    }

    private void UpdatePatientInfo (MonitorPane pane, EnStudy? study, bool showPatientIdentity) {
        pane.CurrentStudy = study;
        pane.PatInfoControl.UpdateStudy(study, showPatientIdentity);
        // The title fields are shared by all panes, so the pane updated most recently decides the
        // window title.
        titleStudy = study;
        titleShowsPatientIdentity = showPatientIdentity;
        UpdateLicenseTitle();
    }

    private void UpdateLicenseTitle () {
        // With no App instance, mask 0 is passed to FormatTitle.
        var mask = (System.Windows.Application.Current as App)?.Settings.GetPrefTitleBarInfo() ?? 0;
        patientTitle = PatientInfo.FormatTitle(titleStudy, titleShowsPatientIdentity, mask);
        // Splitting on a null separator splits on whitespace, and joining with single spaces
        // collapses and trims it, e.g. " A  B " becomes "A B".
        patientTitle = string.Join(" ", patientTitle.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        if (System.Windows.Application.Current is not App app) {
            Title = patientTitle;
            return;
        }
        if (BuildEdition.IsDemo) {
            Title = $"{patientTitle} - Demo Version for test only";
            return;
        }
        var accessKey = app.StartParameter.LicenseKey;
        // A blank key shows as "-", and null station counts show as 0.
        Title = $"{patientTitle} [Key:{(string.IsNullOrWhiteSpace(accessKey) ? "-" : accessKey)}, Max:{app.License.MaximumStations ?? 0}, Cur:{app.License.CurrentStations ?? 0}, AccessToken: {DateTime.Now:HH:mm:ss}]";
    }

    protected override void OnClosing (CancelEventArgs e) {
        base.OnClosing(e);
        // Nothing is saved when another handler has already cancelled closing.
        if (e.Cancel || System.Windows.Application.Current is not App app)
            return;
        floatingImageWindow?.Shutdown();
        floatingImageWindow = null;
        thumbnailListWindow?.Shutdown();
        thumbnailListWindow = null;
        // The placement is read from the native handle into the settings before they are saved. A
        // failed save only warns and does not stop the close.
        MainWindowPlacement.Capture(new WindowInteropHelper(this).Handle, app.Settings);
        if (!app.Settings.SaveUserSettings()) {
            MessageBox.Show(this, Localization.Text("Message.WindowBoundsSaveFailed") + "\n" + app.Settings.LastError,
                "PrineNia", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    protected override void OnSourceInitialized (EventArgs e) {
        base.OnSourceInitialized(e);
        ConfigureCaptionFrame();
        InitializeSyncScrollChannel();
        if (System.Windows.Application.Current is App app) {
            // The window handle first exists here, which is why restoring is done in
            // OnSourceInitialized. monitorCount > 1 is passed as the third argument.
            MainWindowPlacement.Restore(
                new WindowInteropHelper(this).Handle,
                app.Settings.GetMainWindowRect(),
                monitorCount > 1);
        }
        // Launch bounds are applied after the restore, so they take precedence over the saved
        // rectangle.
        if (System.Windows.Application.Current is App appLaunch && appLaunch.LaunchOptions.Bounds is { } launchBounds)
            ApplyLaunchBounds(launchBounds);
    }
}
