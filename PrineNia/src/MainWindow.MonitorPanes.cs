/*
 * Wires one monitor pane of the main window: it takes the pane's top bar, thumbnail, image, left
 * bar, patient info, old-study and tool bar controls, then registers command ids on the top bar
 * that act on that pane's image window through lambdas and small per-command objects. State
 * handlers hang on the top bar's CommandMenuOpening and CommandStateChanged events and on the
 * image window's cine, active-image and visible-study events, and several also run once at setup,
 * so menu states match the view. When the running application is App, its settings set the image
 * window's colors, overlays, stack, page and sync modes, and the pane's first study open is queued
 * on the dispatcher. SetImageFullScreen keeps one window-wide flag and pushes it to every pane.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using PrineNia.ApplicationServices;
using PrineNia.Controls;
using PrineNia.Imaging;
using PrineNia.Settings;

namespace PrineNia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Called once for each pane; every lambda below captures this call's locals, so a pane's
    /// commands keep acting on its own controls however many panes are set up.
    /// </summary>
    private void InitializeMonitorPane(MonitorPane pane, int monitorIndex)
    {
        var topBar = pane.TopBarControl;
        var oldStudy = pane.OldStudyControl;
        var toolBar = pane.ToolBarControl;
        var leftBar = pane.LeftBarControl;
        var patInfo = pane.PatInfoControl;
        ThumbWnd thumbWnd = pane.ThumbWndControl;
        var imageWnd = pane.ImageWndControl;

        // These window-wide fields are overwritten on every call, so after several panes are set
        // up they hold the controls of the pane initialized last.
        TopBarControl = topBar;
        ThumbWndControl = thumbWnd;
        ImageWndControl = imageWnd;
        // The commands of this pane run on its own controls.
        var monitor = PaneCommands(pane);

        // The nine cine ids share one handler type; each registration below gets its own
        // CineCommand carrying its id and this pane's command object.
        var cineCommands = new[]
        {
            "ID_CINE_FIRST",
            "ID_CINE_LAST",
            "ID_CINE_PREVIOUS",
            "ID_CINE_NEXT",
            "ID_CINE_PLAY",
            "ID_CINE_REVERSE",
            "ID_CINE_STOP",
            "ID_CINE_LOOP",
            "ID_CINE_YOYO"
        };

        // The cine states are refreshed only after the toggle has been awaited, so the checked
        // items read the new mode rather than the old one.
        topBar.RegisterCommand("ID_VIEW_CINEMODE", () => TopBar.Run(async () =>
        {
            await imageWnd.ToggleCineModeAsync();
            monitor.UpdateCineCommands();
        }));
        foreach (var id in cineCommands)
        {
            topBar.RegisterCommand(id, new CineCommand { id = id, monitor = monitor }.Execute);
        }

        // Cine states are refreshed from the image window's cine event, from every menu opening
        // and once right now, so they are correct before either event fires.
        imageWnd.CineStateChanged += monitor.UpdateCineCommands;
        imageWnd.VisibleStudiesChanged += UpdateLicenseTitle;
        topBar.CommandMenuOpening += monitor.UpdateCineCommands;
        monitor.UpdateCineCommands();
        imageWnd.AddHandler(ImageView.MeasurementCompletedEvent, new RoutedEventHandler(OnMeasurementCompleted));

        // Only the first pane initialized becomes the active monitor, because ??= assigns only
        // while the field is still null.
        activeMonitor ??= pane;

        // PreviewMouseDown tunnels, so it reaches the pane before any child control handles the
        // click.
        pane.PreviewMouseDown += OnMonitorPanePreviewMouseDown;
        pane.GotKeyboardFocus += OnMonitorPaneGotKeyboardFocus;
        imageWnd.AddHandler(ImageView.MouseActionRequestedEvent, new RoutedEventHandler(OnChangeMouseAction));
        imageWnd.AddHandler(ImageView.ShortcutMenuRequestedEvent, new RoutedEventHandler(OnOpenShortcutMenu));
        // Any click inside any pane leaves image full screen; this handler runs after
        // OnMonitorPanePreviewMouseDown, which was added first, and SetImageFullScreen returns at
        // once when full screen is already off.
        pane.PreviewMouseDown += (_, _) => SetImageFullScreen(false);

        Localization.SetUseUiFontSize(topBar, true);
        Localization.SetUseUiFontSize(oldStudy, true);
        Localization.SetUseUiFontSize(toolBar, true);

        // The left bar reads the current grid through this callback and sends a chosen layout
        // straight to SetViewLayout, without holding a reference to the image window.
        leftBar.GetViewLayout = () => (imageWnd.RowCount, imageWnd.ColumnCount);
        leftBar.ViewLayoutSelected += imageWnd.SetViewLayout;
        leftBar.ThumbnailListRequested += ShowThumbnailList;

        // Each pair becomes an id by formatting, e.g. (2, 3) gives "ID_VIEWLAYOUT_2X3"; view
        // layouts stop at two rows by three columns.
        foreach (var (rows, columns) in new[] { (1, 1), (1, 2), (1, 3), (2, 1), (2, 2), (2, 3) })
        {
            topBar.RegisterCommand($"ID_VIEWLAYOUT_{rows}X{columns}", new ViewLayoutCommand { rows = rows, columns = columns, monitor = monitor }.Apply);
        }

        topBar.RegisterCommand("ID_VIEWLAYOUT_ALL", imageWnd.SetAllViewLayout);

        // The image layouts use a different set of sizes, e.g. (4, 4) gives "ID_IMAGELAYOUT_4X4",
        // and each gets its own ImageLayoutCommand.
        foreach (var (rows, columns) in new[] { (1, 1), (1, 2), (2, 1), (2, 2), (3, 3), (4, 4) })
        {
            topBar.RegisterCommand($"ID_IMAGELAYOUT_{rows}X{columns}", new ImageLayoutCommand { rows = rows, columns = columns, monitor = monitor }.Apply);
        }

        // The checked layout items are worked out anew on each menu opening.
        topBar.CommandMenuOpening += monitor.CheckLayoutCommand;
        // Selection copies a region the user drags, image copies the image at its pixel size and
        // image box copies the pane as shown.
        topBar.RegisterCommand("ID_COPY_SELECTION", () => imageWnd.CopyImageToClipboard(0));
        topBar.RegisterCommand("ID_COPY_IMAGE", () => imageWnd.CopyImageToClipboard(1));
        topBar.RegisterCommand("ID_COPY_IMAGEBOX", () => imageWnd.CopyImageToClipboard(2));
        topBar.RegisterCommand("ID_TOOL_REPORT", monitor.ShowReport);
        topBar.CommandMenuOpening += monitor.CheckFloatingCommand;
        // The discard starts the async method without awaiting it, so the command returns at its
        // first await and the task's outcome is not passed back to the top bar; the file and
        // workspace commands below do the same.
        topBar.RegisterCommand("ID_VIEW_FLOATING", () => _ = ShowFloatingImageAsync(imageWnd.FloatingSource));
        topBar.CommandMenuOpening += UpdateWindowCommands;
        topBar.RegisterCommand("ID_FILE_CLOSE", CloseAllStudies);
        topBar.RegisterCommand("ID_VIEW_OLDSTUDYWINDOW", ShowThumbnailList);
        topBar.RegisterCommand("ID_FILE_SAVEANNOTATION", () => _ = SaveAnnotationsAsync());
        topBar.RegisterCommand("ID_FILE_LOADANNOTATION", () => _ = LoadAnnotationsAsync());
        topBar.RegisterCommand("ID_FILE_LOADWORKSPACE", () => _ = WorkspaceCommandAsync("load"));
        topBar.RegisterCommand("ID_FILE_SAVEWORKSPACE", () => _ = WorkspaceCommandAsync("save"));
        // Any command other than load or save rebuilds the start layout.
        topBar.RegisterCommand("ID_FILE_RESETWORKSPACE", () => _ = WorkspaceCommandAsync("reset"));
        topBar.CommandMenuOpening += monitor.UpdateWorkspaceCommands;
        // Both ids run the same ResetAnnotations method.
        topBar.RegisterCommand("ID_FILE_RESETANNOTATION", imageWnd.ResetAnnotations);
        topBar.RegisterCommand("ID_EDIT_REMOVEALLANNOTATION", imageWnd.ResetAnnotations);
        // Each color command only opens a palette; the color is applied when the matching Selected
        // event fires and is written to the image window's dependency property.
        topBar.RegisterCommand("ID_MEASURE_COLOR", topBar.OpenMeasurementPalette);
        topBar.MeasurementColorSelected += color => imageWnd.SetValue(ImageView.MeasurementColorProperty, color);
        topBar.RegisterCommand("ID_MARKING_COLOR", topBar.OpenMarkingPalette);
        topBar.MarkingColorSelected += color => imageWnd.SetValue(ImageView.MarkingColorProperty, color);
        topBar.RegisterCommand("ID_TEXT_COLOR", topBar.OpenTextPalette);
        topBar.TextColorSelected += color => imageWnd.SetValue(ImageView.TextColorProperty, color);

        // Color LUT menu
        colorLuts = ((Application.Current as App)?.Settings?.ColorLuts ?? Array.Empty<string>()).ToArray();
        // colorLuts is a copy of the settings list, empty when the application is not App or has
        // no settings; the none entry is registered whatever the list holds.
        topBar.RegisterCommand("ID_COLORLUT_NONE", () => imageWnd.SetColorLutFile(""));
        // For a name "Hot" this registers "ID_COLORLUT_FILE:Hot" with the relative path
        // "LUT\Hot.lut"; duplicate names would register the same id twice.
        foreach (var lut in colorLuts)
        {
            // The command id carries the LUT name after the colon, and the file is looked up in the
            // "LUT" folder that the settings list.
            topBar.RegisterCommand($"ID_COLORLUT_FILE:{lut}", () => imageWnd.SetColorLutFile(System.IO.Path.Combine("LUT", lut + ".lut")));
        }
        // LUT checks follow the active image, so they are refreshed on its change as well as on
        // menu opening and once at setup.
        topBar.CommandMenuOpening += monitor.UpdateLutCommands;
        imageWnd.ActiveImageChanged += monitor.UpdateLutCommands;
        monitor.UpdateLutCommands();

        // Filter menu
        topBar.RegisterCommand("ID_FILTER_BLUR", () => imageWnd.ApplyImageFilter(PrineNia.Imaging.ImageFilters.Blur));
        // Each filter command passes a filter from ImageFilters to the same ApplyImageFilter call;
        // only the filter differs.
        topBar.RegisterCommand("ID_FILTER_SHARPEN", () => imageWnd.ApplyImageFilter(PrineNia.Imaging.ImageFilters.Sharpen));
        topBar.RegisterCommand("ID_FILTER_SHARPENMORE", () => imageWnd.ApplyImageFilter(PrineNia.Imaging.ImageFilters.SharpenMore));
        topBar.RegisterCommand("ID_FILTER_EDGEENHANCE", () => imageWnd.ApplyImageFilter(PrineNia.Imaging.ImageFilters.EdgeEnhance));
        topBar.RegisterCommand("ID_FILTER_MEDIAN", () => imageWnd.ApplyImageFilter(PrineNia.Imaging.ImageFilters.MedianFilter3));
        topBar.RegisterCommand("ID_FILTER_UNDO", imageWnd.Undo);
        topBar.RegisterCommand("ID_IMAGE_AUTOFOV", imageWnd.ApplyAutoFov);
        // The undo item's state is updated only when the menu opens.
        topBar.CommandMenuOpening += monitor.UpdateUndoCommand;
        // The reset methods are async, so they go through TopBar.Run instead of being registered
        // directly.
        topBar.RegisterCommand("ID_IMAGE_RESET", () => TopBar.Run(imageWnd.ResetImageAsync));
        topBar.RegisterCommand("ID_WINDOW_RESET", () => TopBar.Run(imageWnd.ResetWindowAsync));
        // Window presets are filled in when the menu opens, before ID_WINDOW_PRESET can be chosen.
        topBar.CommandMenuOpening += monitor.ShowWindowPresets;
        topBar.RegisterCommand("ID_WINDOW_PRESET", monitor.OpenWindowPreset);
        topBar.RegisterCommand("ID_TOOL_DICOMTAG", monitor.OpenTagViewWindow);
        topBar.RegisterCommand("ID_TOOL_WINDOWPRINT", PrintWindow);
        topBar.RegisterCommand("ID_TOOL_DICOMPRINT", PrintDicom);
        topBar.CommandMenuOpening += UpdateDicomPrintCommand;
        topBar.CommandMenuOpening += monitor.UpdateMirroredCommand;
        // These MainWindow handlers receive this pane's imageWnd, not the shared ImageWndControl
        // field, so they still act on this pane after a later pane reassigns that field.
        topBar.RegisterCommand("ID_IMAGE_INVERSE", () => OnImageInvertTopClick(imageWnd));
        topBar.RegisterCommand("ID_ZOOM_ZOOMIN", imageWnd.ZoomIn);
        topBar.RegisterCommand("ID_ZOOM_ZOOMOUT", imageWnd.ZoomOut);
        // Real size uses the monitor's physical pixel size, pixel size maps one image pixel to one
        // screen pixel.
        topBar.RegisterCommand("ID_ZOOM_REALSIZE", () => OnImageSizingPhysicalTopClick(imageWnd));
        topBar.RegisterCommand("ID_ZOOM_PIXELSIZE", () => OnImageSizingPixelTopClick(imageWnd));
        topBar.RegisterCommand("ID_ZOOM_FITTOSCREEN", () => OnImageSizingFitTopClick(imageWnd));
        topBar.RegisterCommand("ID_TOOL_PREFERENCE", () => OpenSettingsWindow(PrefArea.Measurement));
        // Left and right turn the images by 90 degrees.
        topBar.RegisterCommand("ID_IMAGE_ROTATELEFT", () => OnImageRotateLeftTopClick(imageWnd));
        topBar.RegisterCommand("ID_IMAGE_ROTATERIGHT", () => OnImageRotateRightTopClick(imageWnd));
        topBar.RegisterCommand("ID_IMAGE_FLIPVERTICALLY", () => OnImageFlipVTopClick(imageWnd));
        topBar.RegisterCommand("ID_IMAGE_FLIPHORIZONTALLY", () => OnImageFlipHTopClick(imageWnd));
        topBar.RegisterCommand("ID_VIEW_FULLSCREEN", OnImageFullScreenTopClick);
        topBar.RegisterCommand("ID_EDIT_SELECTALL", () => OnImageSelectAllTopClick(imageWnd));

        // Sort menu mapping
        sortCommands = new Dictionary<string, ImageSortOrder>
        {
            ["ID_SORT_SERIES1"] = ImageSortOrder.SeriesImageAcquisition,
            ["ID_SORT_SERIES2"] = ImageSortOrder.SeriesAcquisitionImage,
            ["ID_SORT_INSTANCE"] = ImageSortOrder.InstanceTime,
            ["ID_SORT_SLICEPOSI"] = ImageSortOrder.SlicePosition,
            ["ID_SORT_ECHOTIME"] = ImageSortOrder.EchoTime,
            ["ID_SORT_SOPINSTANCEUID"] = ImageSortOrder.SopInstanceUid
        };
        // sortCommands is replaced with a new dictionary on each call, while each SortImagesAction
        // keeps its own key and sort order, e.g. "ID_SORT_ECHOTIME" with EchoTime.
        foreach (var pair in sortCommands)
        {
            topBar.RegisterCommand(pair.Key, new SortImagesAction { pair = pair, view = monitor }.Run);
        }

        topBar.RegisterCommand("ID_SORT_ASCENDING", () => OnImageSortAscendingTopClick(imageWnd));
        topBar.RegisterCommand("ID_SORT_DESCENDING", () => OnImageSortDescendingTopClick(imageWnd));
        // Sort states follow the active image and the cine state, and are also set once right now.
        topBar.CommandMenuOpening += UpdateSortCommands;
        imageWnd.ActiveImageChanged += UpdateSortCommands;
        imageWnd.CineStateChanged += UpdateSortCommands;
        UpdateSortCommands();

        // The series and shift commands act on this pane's image window, and their states are
        // refreshed on menu opening and on cine state changes.
        topBar.RegisterCommand("ID_DISPLAY_COPYSERIES", () => OnDisplayCopySeriesTopClick(imageWnd));
        topBar.RegisterCommand("ID_DISPLAY_SHIFTLEFT", imageWnd.ShiftLeft);
        // The handlers are async void, so the command returns before the series change completes.
        topBar.RegisterCommand("ID_DISPLAY_PREVIOUSSERIES", () => OnDisplayPreviousSeriesTopClick(imageWnd));
        topBar.RegisterCommand("ID_DISPLAY_NEXTSERIES", () => OnDisplayNextSeriesTopClick(imageWnd));
        topBar.CommandMenuOpening += UpdateSeriesCommand;
        imageWnd.CineStateChanged += UpdateSeriesCommand;
        topBar.CommandMenuOpening += UpdateSeriesCommands;
        imageWnd.CineStateChanged += UpdateSeriesCommands;
        topBar.RegisterCommand("ID_DISPLAY_SHIFTRIGHT", imageWnd.ShiftRight);
        topBar.CommandMenuOpening += UpdateSeriesCommand;
        imageWnd.CineStateChanged += UpdateSeriesCommand;
        topBar.CommandMenuOpening += UpdateSeriesCommands;
        imageWnd.CineStateChanged += UpdateSeriesCommands;
        // Selection and hide commands are routed through MainWindow handlers that receive this
        // pane's image window.
        topBar.RegisterCommand("ID_EDIT_DESELECTALL", () => OnImageSelectNoneTopClick(imageWnd));
        topBar.RegisterCommand("ID_EDIT_HIDEIMAGE", () => OnAddImageTopClick(imageWnd));
        topBar.RegisterCommand("ID_EDIT_RESETHIDE", () => OnCloseImageTopClick(imageWnd));
        // Mouse-action commands only select the action that later mouse input will perform;
        // nothing changes on the image until the user drags.
        topBar.RegisterCommand("ID_IMAGE_POINTER", () => imageWnd.SetActiveMouseAction(MouseAction.Pointer));
        topBar.RegisterCommand("ID_DISPLAY_FASTPAGING", () => OnDisplayFastPagingTopClick(topBar, imageWnd));
        // Each CommandStateChanged handler captures this pane's topBar and imageWnd, so it updates
        // the states of this pane's top bar only.
        topBar.CommandStateChanged += () => UpdateChangeCommand(topBar, imageWnd);
        topBar.RegisterCommand("ID_IMAGE_ZOOM", () => imageWnd.SetActiveMouseAction(MouseAction.Zoom));
        topBar.RegisterCommand("ID_IMAGE_MAGNIFY", () => imageWnd.SetActiveMouseAction(MouseAction.Magnify));
        topBar.RegisterCommand("ID_IMAGE_ROTATEFREE", () => imageWnd.SetActiveMouseAction(MouseAction.Rotate));
        topBar.CommandStateChanged += () => UpdateFreeRotateCommand(topBar, imageWnd);
        topBar.RegisterCommand("ID_IMAGE_GAMMA", () => imageWnd.SetActiveMouseAction(MouseAction.GammaCorrection));
        topBar.CommandStateChanged += () => UpdateGammaCommand(topBar, imageWnd);
        topBar.RegisterCommand("ID_IMAGE_WINDOW", () => imageWnd.SetActiveMouseAction(MouseAction.WindowLevel));
        topBar.RegisterCommand("ID_WINDOW_ROI", () => imageWnd.SetActiveMouseAction(MouseAction.RoiWindowing));
        topBar.CommandStateChanged += () => UpdateWindowCommand(topBar, imageWnd);
        topBar.CommandStateChanged += () => UpdateRoiWindowCommand(topBar, imageWnd);
        topBar.CommandStateChanged += () => UpdateCtWindowCommand(topBar, imageWnd);
        topBar.RegisterCommand("ID_IMAGE_PAN", () => imageWnd.SetActiveMouseAction(MouseAction.Pan));
        topBar.RegisterCommand("ID_MEASURE_2POINTDISTANCE", () => imageWnd.SetActiveMouseAction(MouseAction.Distance));
        topBar.RegisterCommand("ID_MEASURE_BASEDISTANCE", () => imageWnd.SetActiveMouseAction(MouseAction.Parallel));
        // Each loop variable is a fresh capture per iteration, so e.g. "ID_AREA_POLYGON" keeps
        // AreaShape.Polygon in its lambda.
        foreach (var (id, shape) in new[] { ("ID_AREA_ELLIPSE", AreaShape.Ellipse), ("ID_AREA_RECTANGLE", AreaShape.Rectangle), ("ID_AREA_POLYGON", AreaShape.Polygon) })
        {
            topBar.RegisterCommand(id, () => imageWnd.AddAreaAnnotation(shape));
        }

        // The ROI ids use the same three shapes but start an ROI annotation instead of an area
        // annotation.
        foreach (var (id, shape) in new[] { ("ID_ROI_ELLIPSE", AreaShape.Ellipse), ("ID_ROI_RECTANGLE", AreaShape.Rectangle), ("ID_ROI_POLYGON", AreaShape.Polygon) })
        {
            topBar.RegisterCommand(id, () => imageWnd.StartRoiAnnotation(shape));
        }

        // The three text sizes share AddTextAnnotation and differ only in the TextSize passed.
        topBar.RegisterCommand("ID_TEXT_TEXTLARGE", () => imageWnd.AddTextAnnotation(TextSize.Large));
        topBar.RegisterCommand("ID_TEXT_TEXTMEDIUM", () => imageWnd.AddTextAnnotation(TextSize.Medium));
        topBar.RegisterCommand("ID_TEXT_TEXTSMALL", () => imageWnd.AddTextAnnotation(TextSize.Small));
        topBar.RegisterCommand("ID_TEXT_TEXTARROW", imageWnd.AddTextArrowAnnotation);
        topBar.RegisterCommand("ID_MARKING_LINE", imageWnd.AddLineMarking);
        topBar.RegisterCommand("ID_MARKING_ARROW", imageWnd.AddArrowMarking);
        topBar.RegisterCommand("ID_MARKING_CROSS", imageWnd.AddCrossMarking);
        topBar.RegisterCommand("ID_MARKING_RECTANGLE", imageWnd.AddRectangleMarking);
        topBar.RegisterCommand("ID_MARKING_ELLIPSE", imageWnd.AddEllipseMarking);
        // Profile, angle and probe measurements are mouse actions too, chosen the same way as the
        // tools above.
        topBar.RegisterCommand("ID_MEASURE_PROFILE", () => imageWnd.SetActiveMouseAction(MouseAction.LineProfilePixels));
        topBar.RegisterCommand("ID_MEASURE_CENTER", () => imageWnd.SetActiveMouseAction(MouseAction.LineProfileCentered));
        topBar.RegisterCommand("ID_MEASURE_CEANGLE", () => imageWnd.SetActiveMouseAction(MouseAction.AngleCenter));
        topBar.RegisterCommand("ID_MEASURE_SVA", () => imageWnd.SetActiveMouseAction(MouseAction.AngleSva));
        topBar.RegisterCommand("ID_MEASURE_COBBANGLE", () => imageWnd.SetActiveMouseAction(MouseAction.AngleCobb));
        topBar.RegisterCommand("ID_MEASURE_CTR", () => imageWnd.SetActiveMouseAction(MouseAction.Ctr));
        topBar.RegisterCommand("ID_MEASURE_PROBE", () => imageWnd.SetActiveMouseAction(MouseAction.Probe));
        topBar.RegisterCommand("ID_MEASURE_BASEANGLE", () => imageWnd.SetActiveMouseAction(MouseAction.AngleBase));
        topBar.RegisterCommand("ID_MEASURE_ANGLE", () => imageWnd.SetActiveMouseAction(MouseAction.Angle));
        topBar.RegisterCommand("ID_MEASURE_DISTANCE", () => imageWnd.SetActiveMouseAction(MouseAction.Distance));

        var application = Application.Current;
        // If the running application is not App, everything below is skipped: no settings are
        // applied, the setting-dependent commands are not registered and no study is loaded.
        app = application as App;
        if (app is not null)
        {
            // The study loading of this pane: thumbnails, opening and the first open at start.
            var load = new StudyLoadContext { parameter = app.StartParameter, monitor = monitor };
            // The title is set once now and then again on every VisibleStudiesChanged event hooked
            // above.
            UpdateLicenseTitle();
            var parameter = app.StartParameter;
            // The main study is the first non-null study among the panes of this monitor's start
            // entry, else MainStudy, else the first listed study, else null; e.g. panes holding
            // (null, S2) give S2.
            var startMonitor = parameter.Monitors.FirstOrDefault(monitor.IsMonitor);
            var mainStudy = startMonitor?.Panes.Select(static p => p.Study).FirstOrDefault(static s => s is not null)
                ?? parameter.MainStudy
                ?? parameter.Studies.FirstOrDefault();

            // Settings colors are the starting values; a palette choice later overwrites them
            // through the handlers above.
            imageWnd.SetValue(ImageView.TextColorProperty, app.Settings.GetRGBText());
            imageWnd.SetValue(ImageView.MarkingColorProperty, app.Settings.GetRGBMarking());
            imageWnd.SetValue(ImageView.MeasurementColorProperty, app.Settings.GetRGBMeasure());
            imageWnd.SetValue(ViewWnd.StackModeProperty, app.Settings.GetDisplayStack());
            // Page mode is on only when stack mode is off, e.g. stack true and page true give page
            // mode false.
            imageWnd.SetValue(ViewWnd.PageModeProperty, app.Settings.GetDisplayPageMode() && !app.Settings.GetDisplayStack());

            topBar.RegisterCommand("ID_DISPLAY_STACK", monitor.ToggleDisplayStack);
            // The command state is set from the same setting as the property above, so the menu
            // starts in line with the view.
            topBar.SetCommandState("ID_DISPLAY_STACK", true, app.Settings.GetDisplayStack());

            topBar.RegisterCommand("ID_DISPLAY_PAGEMODE", monitor.TogglePageMode);
            // The same stack rule applies here, so the page-mode item never starts set while stack
            // mode is on.
            topBar.SetCommandState("ID_DISPLAY_PAGEMODE", true, app.Settings.GetDisplayPageMode() && !app.Settings.GetDisplayStack());

            // The stored number is cast to the enum and checked with Enum.IsDefined, so a value
            // outside the enum falls back to RowNumber.
            var syncMode = (SyncScrollMode)app.Settings.GetDisplaySync();
            imageWnd.SetSyncScrollMode(Enum.IsDefined(syncMode) ? syncMode : SyncScrollMode.RowNumber);

            foreach (var mode in new[] { SyncScrollMode.RowNumber, SyncScrollMode.SlicePosition, SyncScrollMode.ScrollNumber })
            {
                // ToUpperInvariant keeps ids culture-independent, e.g. SlicePosition always gives
                // "ID_SYNCSCROLL_SLICEPOSITION" even under cultures that upper-case 'i'
                // differently.
                var command = $"ID_SYNCSCROLL_{mode.ToString().ToUpperInvariant()}";
                // Unchecking the mode's item turns synchronised scrolling off; the choice is saved.
                topBar.RegisterCommand(command, new SyncCommand { mode = mode, command = command, load = load }.Apply);
            }

            topBar.RegisterCommand("ID_SYNCSCROLL_RESET", imageWnd.ResetSyncScroll);

            // Split and scroll bars start from settings, and their toggles are registered next to
            // them.
            imageWnd.SetSplitBarsVisible(app.Settings.GetShowSplitBar());
            topBar.RegisterCommand("ID_VIEW_SPLITBAR", monitor.ToggleSplitBar);

            imageWnd.SetScrollBarsVisible(app.Settings.GetShowScrollV());
            topBar.RegisterCommand("ID_VIEW_SCROLLBAR", monitor.ToggleScrollBar);

            foreach (var scope in new[] { ApplyType.Active, ApplyType.Select, ApplyType.Series, ApplyType.Study, ApplyType.All })
            {
                // Each scope gives an id such as "ID_APPLY_SERIES", with its own ApplyScopeCommand
                // sharing this pane's load context.
                topBar.RegisterCommand($"ID_APPLY_{scope.ToString().ToUpperInvariant()}", new ApplyScopeCommand { scope = scope, load = load }.Apply);
            }

            // Scout, ruler, annotation, text and shutter overlays start from settings before their
            // toggle commands are registered.
            imageWnd.ScoutEnabled = app.Settings.GetOverlayScout();

            imageWnd.SetValue(ImageView.IsRulerVisibleProperty, app.Settings.GetOverlayRuler());
            topBar.RegisterCommand("ID_DISPLAY_RULER", monitor.ToggleRuler);

            imageWnd.SetValue(ImageView.IsAnnotationVisibleProperty, app.Settings.GetOverlayAnno());
            topBar.RegisterCommand("ID_DISPLAY_MEASURE", monitor.ToggleMeasure);

            imageWnd.SetValue(ImageView.IsTextOverlayVisibleProperty, app.Settings.GetOverlayText());
            topBar.RegisterCommand("ID_DISPLAY_IMAGEINFORMATION", monitor.ToggleImageInformation);

            imageWnd.ScoutSimple = app.Settings.GetScoutSimple();

            imageWnd.SetValue(ImageView.IsShutterVisibleProperty, app.Settings.GetOverlayShutter());
            topBar.RegisterCommand("ID_DISPLAY_SHUTTER", monitor.ToggleShutter);

            // Cross line color 2 is used for scout lines and color 1 for the selected one; each
            // gets a new brush.
            imageWnd.ScoutColor = new SolidColorBrush(app.Settings.GetPrefCrossLineColor2());
            imageWnd.SelectedScoutColor = new SolidColorBrush(app.Settings.GetPrefCrossLineColor1());
            imageWnd.ScoutWidth = app.Settings.GetPrefCrossLineSize();
            topBar.RegisterCommand("ID_DISPLAY_SCOUTLINE", monitor.ToggleScoutLine);

            // mainStudy may be null here when the start parameter lists no study at all.
            UpdatePatientInfo(pane, mainStudy, parameter.AtPatientMask);
            patInfo.FontFamily = new(app.Settings.GetFontFace());

            // Choosing or opening a study in the old-study list, and opening local studies in the
            // image window, all go through the shared load context.
            oldStudy.StudySelected += load.LoadThumbnails;
            oldStudy.StudyOpenRequested += load.OpenStudy;
            // The old-study list reuses the patient info's FontFamily object, so both show the
            // configured face.
            oldStudy.FontFamily = patInfo.FontFamily;
            imageWnd.LocalStudiesOpened += load.MergeStudies;
            toolBar.Initialize(topBar, imageWnd, app.Settings);
            // The list is filled with the start studies, with mainStudy passed in alongside them.
            oldStudy.LoadStudies(parameter.Studies, app.Settings, mainStudy);

            // Takes the lifetime token and resets the opened flag before queuing the load, so
            // the first open starts from a fresh state.
            load.initialLoadToken = lifetime.Token;
            load.opened = false;
            // Loaded priority runs the first open after layout and render of the queued work;
            // BeginInvoke returns at once, so this method finishes before any study loads.
            pane.Dispatcher.BeginInvoke(new Action(load.OpenInitial), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Applies one full-screen state to all panes, since the flag is held once for the whole
    /// window.
    /// </summary>
    private void SetImageFullScreen(bool enabled)
    {
        // Leaving early when the state is unchanged keeps every pane click from re-laying out the
        // panes or taking focus.
        if (imageFullScreen == enabled)
        {
            return;
        }

        imageFullScreen = enabled;

        // Every pane gets the same value, so no pane stays in the other mode.
        foreach (var pane in monitorPanes)
        {
            pane.SetImageFullScreen(enabled);
        }

        // Focus is moved to the main window after the panes have changed mode.
        Focus();
    }
}
