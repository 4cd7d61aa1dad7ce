/*
 * These are the top-bar command handlers for the main window. Each one turns a top-bar click,
 * check or update into calls on an image window control, or into enabled and checked states on the
 * top bar. Handlers that take TopBar and ImageWnd parameters act on whichever pane's controls are
 * passed in; handlers with sender and e use this window's own TopBarControl and ImageWndControl
 * members. The print and settings handlers open modal dialogs, and after the settings dialog
 * closes, saved changes are pushed to every pane in monitorPanes. The mode handlers write every
 * drawing and operation flag each time, so only the intended mode stays on.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using PrineNia.Controls;
using PrineNia.Imaging;
using PrineNia.ApplicationServices;
using PrineNia.Settings;
using System.Windows.Controls;
using Peldevio.Startup;

namespace PrineNia;

/// <summary>
/// メインウィンドウです。
/// </summary>
public partial class MainWindow : Window
{

    /// <summary>
    /// Opens the paper print dialog modally over this window. It returns without any message when
    /// no image is active or when the running application is not an App.
    /// </summary>
    private void PrintWindow()
    {
        if (ImageWndControl.ActiveImage is null)
        {
            return;
        }

        if (Application.Current is not App app)
        {
            return;
        }

        try
        {
            // GetPrintImages is passed as a delegate rather than as a list, so the dialog asks for
            // images through it instead of getting a fixed set here.
            Window dialog = new PaperPrintDialog(app.Settings, ImageWndControl.GetPrintImages);
            dialog.Owner = this;
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            // Any exception from building or showing the dialog is shown as an error box with its
            // message, so it does not leave the command handler.
            MessageBox.Show(this, ex.Message, "PrineNia", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Works the same way as PrintWindow, with the same guards and error box, but opens the DICOM
    /// print dialog instead.
    /// </summary>
    private void PrintDicom()
    {
        if (ImageWndControl.ActiveImage is null)
        {
            return;
        }

        if (Application.Current is not App app)
        {
            return;
        }

        try
        {
            Window dialog = new DicomPrintDialog(app.Settings, ImageWndControl.GetPrintImages);
            dialog.Owner = this;
            dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "PrineNia", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // DicomPrintボタン無効化細工
    private void UpdateDicomPrintCommand()
    {
        // The command is enabled only while an image is active, which matches the guard in
        // PrintDicom.
        TopBarControl.SetCommandState("ID_TOOL_DICOMPRINT", ImageWndControl.ActiveImage != null);
    }

    // WindowPrintボタン無効化細工
    private void OnPrintWindowTopUpdate()
    {
        // The command is enabled only while an image is active, which matches the guard in
        // PrintWindow.
        TopBarControl.SetCommandState("ID_TOOL_WINDOWPRINT", ImageWndControl.ActiveImage != null);
    }

    /// <summary>
    /// The ImageWndControl parameter hides the window member of the same name, so the inversion
    /// runs on the passed pane. Because this is async void and nothing awaits it, the catch below
    /// is the only place a failed inversion is reported.
    /// </summary>
    private async void OnImageInvertTopClick(ImageWnd ImageWndControl)
    {
        try
        {
            await ImageWndControl.InvertImagesAsync();
        }
        catch (Exception ex)
        {
            // The localized failure text and the exception message are shown on two lines.
            MessageBox.Show(this, Localization.Text("Message.InvertFailed") + "\n" + ex.Message, "PrineNia");
        }
    }

    /// <summary>
    /// 拡大縮小の元になる画像サイズを設定します。
    /// </summary>
    private void OnImageSizingPhysicalTopClick(ImageWnd ImageWndControl)
    {
        ImageWndControl.SetImageSizing(ImageSizingMode.Physical);
    }

    /// <summary>
    /// The three sizing handlers differ only in the ImageSizingMode they pass to the same call.
    /// </summary>
    private void OnImageSizingPixelTopClick(ImageWnd ImageWndControl)
    {
        ImageWndControl.SetImageSizing(ImageSizingMode.Pixel);
    }

    private void OnImageSizingFitTopClick(ImageWnd ImageWndControl)
    {
        ImageWndControl.SetImageSizing(ImageSizingMode.Fit);
    }

    /// <summary>
    /// 設定ウィンドウを開きます。
    /// </summary>
    private void OpenSettingsWindow(PrefArea area)
    {
        // When the running application is not an App, app is null. The dialog still opens, but no
        // branch below applies anything, since each one needs app?.Settings.
        var app = Application.Current as App;
        // The preset toolbar value is captured before the dialog opens, so a change to it can be
        // detected afterwards even when the toolbar settings themselves were not saved.
        var presetBefore = app?.Settings.GetPrefGeneralPresetToolbar();
        var dlg = new SettingsWindow() { Owner = this };
        // The tab of the requested area is shown first; the general tab is the default one.
        FrameworkElement? page = area switch
        {
            PrefArea.Measurement => dlg.ImageSettingsTab,
            _ => null
        };
        // Only PrefArea.Measurement maps to a page. For any other area page is null and no tab is
        // selected here.
        if (page?.Parent is TabItem tab) tab.IsSelected = true;
        // ShowDialog blocks until the window closes, so the saved flags read below reflect what
        // the user did in it.
        dlg.ShowDialog();

        // 表示設定の変更反映
        if (dlg.ChangesSaved && app?.Settings is { } settings)
        {
            // The new settings are applied to every pane in monitorPanes, not just to this
            // window's control.
            foreach (var monitor in monitorPanes)
            {
                // Cross-line color 2 becomes the scout color and color 1 the selected scout color.
                monitor.ImageWndControl.ScoutColor = new SolidColorBrush(settings.GetPrefCrossLineColor2());
                monitor.ImageWndControl.SelectedScoutColor = new SolidColorBrush(settings.GetPrefCrossLineColor1());
                //CustomPixel
                foreach (var view in monitor.ImageWndControl.Views)
                {
                    // Every view in the pane gets the monitor pixel X and Y values.
                    view.UpdateMonitorPixel(settings.GetPrefMonitorPixelX(), settings.GetPrefMonitorPixelY());
                }

                // The refreshes come after the values are set, so overlays and scout lines redraw
                // with the new colors and pixel sizes.
                monitor.ImageWndControl.RefreshTextOverlays();
                monitor.ImageWndControl.RefreshScoutLines();
            }
        }

        // オーバーレイユーザー設定の変更反映
        if (dlg.OverlayChangesSaved && app?.Settings is { } overlaySettings)
        {
            // The overlay definition is read from Overlay.xml in the user settings folder into
            // DicomImageLoader.OverlayOptions. It is loaded once here and then each pane redraws
            // its text overlays from it.
            DicomImageLoader.OverlayOptions.Definition.Read(Path.Combine(overlaySettings.GetPathUserSetting(), "Overlay.xml"));

            // オーバーレイ表示に反映
            foreach (var monitor in monitorPanes)
            {
                monitor.ImageWndControl.RefreshTextOverlays();
            }
        }

        if (dlg.ToolbarChangesSaved && app?.Settings is { } toolbarSettings)
        {
            // ツールバー設定変更反映
            foreach (var monitor in monitorPanes)
            {
                // A saved toolbar change reloads both the top bar and the tool bar of each pane.
                monitor.TopBarControl.ReloadConfiguration(toolbarSettings);
                monitor.ToolBarControl.ReloadConfiguration();
            }
        }
        else if (!presetBefore.Equals(app?.Settings.GetPrefGeneralPresetToolbar()))
        {
            // プリセットボタンだけに変更があった場合は再構築
            foreach (var monitor in monitorPanes)
            {
                // This branch runs only when the toolbar was not saved but the preset value
                // differs from the one captured before the dialog. In that case only the preset
                // buttons are rebuilt.
                monitor.ToolBarControl.RefreshPresetButtons();
            }
        }
        // The title is updated after every close of the dialog, whether or not anything was saved.
        UpdateLicenseTitle();
    }

    /// <summary>
    /// The rotate and flip handlers act on the passed pane's control through its parameter.
    /// </summary>
    private void OnImageRotateRightTopClick(ImageWnd ImageWndControl)
    {
        // True turns clockwise (right) and false counter-clockwise (left).
        ImageWndControl.RotateImages(true);
    }

    /// <summary>
    /// Passes false, which is the counter-clockwise direction described in the right-rotate
    /// handler.
    /// </summary>
    private void OnImageRotateLeftTopClick(ImageWnd ImageWndControl)
    {
        ImageWndControl.RotateImages(false);
    }

    private void OnImageFlipHTopClick(ImageWnd ImageWndControl)
    {
        // True flips vertically (top to bottom) and false horizontally (left to right).
        ImageWndControl.FlipImages(false);
    }

    /// <summary>
    /// Passes true, which is the vertical flip described in the horizontal-flip handler.
    /// </summary>
    private void OnImageFlipVTopClick(ImageWnd ImageWndControl)
    {
        ImageWndControl.FlipImages(true);
    }

    /// <summary>
    /// フルスクリーン表示の切替
    /// </summary>
    private void OnImageFullScreenTopClick()
    {
        // Toggles by passing the negation of the current imageFullScreen state.
        SetImageFullScreen(!imageFullScreen);
    }

    /// <summary>
    /// 画像選択操作 (すべて選択)
    /// </summary>
    private void OnImageSelectAllTopClick(ImageWnd ImageWndControl)
    {
        // SelectAllImages(true) selects all images; OnImageSelectNoneTopClick passes false to the
        // same call.
        ImageWndControl.SelectAllImages(true);
    }

    /// <summary>
    /// Each entry in sortCommands pairs a command ID with a sort order. Every entry is enabled only
    /// when CanSortImages is true, and it is checked only when its order equals CurrentSortOrder.
    /// </summary>
    private void UpdateSortCommands()
    {
        bool canSort = ImageWndControl.CanSortImages;
        foreach (var item in this.sortCommands)
        {
            this.TopBarControl.SetCommandState(item.Key, canSort, ImageWndControl.CurrentSortOrder == item.Value);
        }

        // Ascending and descending are both set from SortDescending, so exactly one of them is
        // checked. For example, when SortDescending is false, ascending is checked and descending
        // is not.
        this.TopBarControl.SetCommandState("ID_SORT_ASCENDING", canSort, !ImageWndControl.SortDescending);
        this.TopBarControl.SetCommandState("ID_SORT_DESCENDING", canSort, ImageWndControl.SortDescending);
    }

    private async void OnImageSortAscendingTopClick(ImageWnd ImageWndControl)
    {
        // The two sort handlers differ only in the direction flag; both pass null as the first
        // argument.
        await ImageWndControl.SortImagesAsync(null, false);
    }

    private async void OnImageSortDescendingTopClick(ImageWnd ImageWndControl)
    {
        await ImageWndControl.SortImagesAsync(null, true);
    }

    /// <summary>
    /// The series handlers await the passed pane's async operation without a catch of their own.
    /// </summary>
    private async void OnDisplayCopySeriesTopClick(ImageWnd ImageWndControl)
    {
        await ImageWndControl.CopySeriesAsync();
    }

    private async void OnDisplayPreviousSeriesTopClick(ImageWnd ImageWndControl)
    {
        await ImageWndControl.PreviousSeriesAsync();
    }

    private async void OnDisplayNextSeriesTopClick(ImageWnd ImageWndControl)
    {
        await ImageWndControl.NextSeriesAsync();
    }

    /// <summary>
    /// The update handlers copy the control's Can* flag into the command's enabled state.
    /// </summary>
    private void OnDisplayNextSeriesTopUpdate()
    {
        this.TopBarControl.SetCommandState("ID_DISPLAY_NEXTSERIES", ImageWndControl.CanNextSeries);
    }

    private void OnDisplayPreviousSeriesTopUpdate()
    {
        this.TopBarControl.SetCommandState("ID_DISPLAY_PREVIOUSSERIES", ImageWndControl.CanPreviousSeries);
    }

    private void OnDisplayShiftRightTopUpdate()
    {
        // Shift right and shift left both follow CanShiftViews, so they are always enabled or
        // disabled together.
        this.TopBarControl.SetCommandState("ID_DISPLAY_SHIFTRIGHT", ImageWndControl.CanShiftViews);
    }


    private void OnDisplayShiftLeftTopUpdate()
    {
        this.TopBarControl.SetCommandState("ID_DISPLAY_SHIFTLEFT", ImageWndControl.CanShiftViews);
    }

    private void OnDisplayCopySeriesTopUpdate()
    {
        this.TopBarControl.SetCommandState("ID_DISPLAY_COPYSERIES", ImageWndControl.CanCopySeries);
    }

    /// <summary>
    /// 画像選択操作 (すべて選択解除)
    /// </summary>
    private void OnImageSelectNoneTopClick(ImageWnd ImageWndControl)
    {
        ImageWndControl.SelectAllImages(false);
    }

    /// <summary>
    /// 画像を非表示にする
    /// </summary>
    private async void OnAddImageTopClick(ImageWnd ImageWndControl)
    {
        // Passes true to SetImagesHiddenAsync; OnCloseImageTopClick passes false to the same call.
        await ImageWndControl.SetImagesHiddenAsync(true);
    }

    /// <summary>
    /// 画像の非表示を解除する
    /// </summary>
    private async void OnCloseImageTopClick(ImageWnd ImageWndControl)
    {
        await ImageWndControl.SetImagesHiddenAsync(false);
    }

    /// <summary>
    /// 描画・操作モードをすべて解除
    /// </summary>
    private void OnImagePointerTopUnchecked(ImageWnd ImageWndControl)
    {
        // 各モードを固定に
        ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
        // Every drawing and operation mode is set explicitly, with the area shape back to None
        // and the text and marking kinds back to None. This way no mode left over from an
        // earlier tool stays active.
        ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
        // The same list of flags is written by OnImageZoomTopChecked, OnImageZoomTopUnchecked,
        // OnImageMaskTopChecked and OnImageMaskTopUnchecked. A new mode flag has to be added to
        // all five for the modes to stay exclusive. Gamma, window ROI, window level, magnify and
        // fast paging are not in the list, so a mode reset leaves them as they are.
        ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
        ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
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
    }

    /// <summary>
    /// ポインターに戻して高速ページングを有効化
    /// </summary>
    private void OnImagePointerTopChecked(object sender, RoutedEventArgs e)
    {
        // After the pointer command is executed, its own command is set enabled and unchecked, and
        // fast paging is set enabled and checked.
        this.TopBarControl.Execute("ID_IMAGE_POINTER");
        this.TopBarControl.SetCommandState("ID_IMAGE_POINTER", true, false);
        this.TopBarControl.SetCommandState("ID_DISPLAY_FASTPAGING", true, true);
    }

    private void OnDisplayFastPagingTopClick(TopBar TopBarControl, ImageWnd ImageWndControl)
    {
        // The view's fast paging flag copies whatever checked state the top bar reports for the
        // command when this runs.
        ImageWndControl.SetValue(ImageView.IsFastPagingEnabledProperty, TopBarControl.IsChecked("ID_DISPLAY_FASTPAGING"));
    }

    /// <summary>
    /// 画像拡大モードにします。
    /// </summary>
    private void OnImageZoomTopChecked(ImageWnd ImageWndControl)
    {
        // 各モードを固定に
        ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
        ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.TextKindProperty, TextAnnotationKind.None);
        ImageWndControl.SetValue(ImageView.MarkingKindProperty, MarkingKind.None);
        ImageWndControl.SetValue(ImageView.IsProfileDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCenterDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCeDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsSvaDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCobbDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsCtrDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsProbeEnabledProperty, false);
        // This is the only flag that differs from the reset in the other mode handlers: zoom is
        // turned on.
        ImageWndControl.SetValue(ImageView.IsZoomEnabledProperty, true);
        ImageWndControl.SetValue(ImageView.IsPanEnabledProperty, false);
    }

    /// <summary>
    /// 画像拡大モードを解除
    /// </summary>
    private void OnImageZoomTopUnchecked(object sender, RoutedEventArgs e)
    {
        // 各モードを固定に
        ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
        // This handler has no ImageWnd parameter, so it resets the window's own ImageWndControl
        // rather than a passed pane's control.
        ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
        ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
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
    }

    /// <summary>
    /// 自由回転を開始
    /// </summary>
    private void OnImagePointerTopUnchecked2(TopBar TopBarControl, ImageWnd ImageWndControl)
    {
        // The pointer command is executed before the active-image check, so it runs even when
        // there is nothing to rotate.
        TopBarControl.Execute("ID_IMAGE_POINTER");

        if (ImageWndControl.ActiveImage is null)
        {
            return;
        }

        // The top bar is changed to mark free rotation as the checked command only once an active
        // image is known to exist.
        TopBarControl.SetCommandState("ID_IMAGE_POINTER", true, false);
        TopBarControl.SetCommandState("ID_IMAGE_ROTATEFREE", true, true);
        // Whenever BeginFreeRotation invokes this callback, the pointer command runs only if free
        // rotation is still checked. If the user has already switched to another command, it is
        // not executed again.
        ImageWndControl.BeginFreeRotation(this, () =>
        {
            if (TopBarControl.IsChecked("ID_IMAGE_ROTATEFREE"))
            {
                TopBarControl.Execute("ID_IMAGE_POINTER");
            }
        });
    }

    /// <summary>
    /// 自由回転を解除
    /// </summary>
    private void UpdateFreeRotateCommand(TopBar TopBarControl, ImageWnd ImageWndControl)
    {
        // Rotation is cancelled only once the command is no longer checked; while it is still
        // checked, nothing happens here.
        if (!TopBarControl.IsChecked("ID_IMAGE_ROTATEFREE"))
        {
            ImageWndControl.CancelFreeRotation();
        }
    }

    /// <summary>
    /// 描画・操作モードをすべて解除
    /// </summary>
    private void OnImageMaskTopUnchecked(object sender, RoutedEventArgs e)
    {
        // 各モードを固定に
        ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
        // Same reset as OnImageZoomTopUnchecked, on the window's own ImageWndControl.
        ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
        ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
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
    }

    /// <summary>
    /// ガンマ調整の切替
    /// </summary>
    private void UpdateGammaCommand(TopBar TopBarControl, ImageWnd ImageWndControl)
    {
        // Gamma is a separate flag that follows its command's checked state, and the mode resets
        // never touch it.
        ImageWndControl.SetValue(ImageView.IsGammaEnabledProperty, TopBarControl.IsChecked("ID_IMAGE_GAMMA"));
    }

    /// <summary>
    /// 描画・操作モードをすべて解除
    /// </summary>
    private void OnImageMaskTopChecked(object sender, RoutedEventArgs e)
    {
        // 各モードを固定に
        ImageWndControl.SetValue(ImageView.IsLineDrawingEnabledProperty, false);
        // Despite being the checked handler, this writes the same all-off values as the unchecked
        // one.
        ImageWndControl.SetValue(ImageView.IsRoiDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsRelativeAngleEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsAngleDrawingEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.AreaShapeProperty, AreaShape.None);
        ImageWndControl.SetValue(ImageView.IsRelativeDistanceEnabledProperty, false);
        ImageWndControl.SetValue(ImageView.IsPolylineDrawingEnabledProperty, false);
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
    }

    /// <summary>
    /// ウィンドウ・レベル ROI をクリックした場合
    /// </summary>
    private void UpdateRoiWindowCommand(TopBar TopBarControl, ImageWnd ImageWndControl)
    {
        // The window ROI flag mirrors the ID_WINDOW_ROI checked state on the passed pane.
        ImageWndControl.SetValue(ImageView.IsWindowRoiEnabledProperty, TopBarControl.IsChecked("ID_WINDOW_ROI"));
    }

    /// <summary>
    /// ウィンドウ・レベル変更 をクリックした場合
    /// </summary>
    private void UpdateWindowCommand(TopBar TopBarControl, ImageWnd ImageWndControl)
    {
        // The window level flag mirrors the ID_IMAGE_WINDOW checked state on the passed pane.
        ImageWndControl.SetValue(ImageView.IsWindowLevelEnabledProperty, TopBarControl.IsChecked("ID_IMAGE_WINDOW"));
    }

    /// <summary>
    /// 拡大/詳細モードをクリック
    /// </summary>
    private void OnImageMagnifyTopChecked(TopBar TopBarControl, ImageWnd ImageWndControl)
    {
        // The magnify flag mirrors the ID_IMAGE_MAGNIFY checked state. Like gamma and window
        // level, it sits outside the mode reset.
        ImageWndControl.SetValue(ImageView.IsMagnifyEnabledProperty, TopBarControl.IsChecked("ID_IMAGE_MAGNIFY"));
    }
}
