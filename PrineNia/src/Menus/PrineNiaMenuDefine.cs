/*
 * Builds the application's menu tree in one pass and returns its top-level entries. Create makes a
 * root with an empty id, then calls the local helper ui once per entry. Each call creates an item,
 * fills its header and icon title from the settings' text lookups, appends it to the given parent
 * and returns it, so the caller can then adjust its display, combo or check state. Within each
 * parent, items appear in the order of the calls. Several toggles take their checked state from
 * the settings at build time, so a tree reflects the settings as they were when Create ran.
 */
using System.Collections.Generic;
using PrineNia.Settings;

namespace PrineNia.Menus
{
    /// <summary>
    /// Holds no state: everything lives in Create and its local helper, so each call yields a newly
    /// built tree.
    /// </summary>
    public static class PrineNiaMenuDefine
    {
        /// <summary>
        /// settings must not be null. It is dereferenced in every ui call for text lookups, and
        /// again for check states, color LUT names and the apply type.
        /// </summary>
        public static IReadOnlyList<MenuDefinition> Create(PrineNiaSettings settings)
        {
            // The root is only a container. It is never returned, and its UniqueId is the prefix
            // for the keys of the top-level menus.
            MenuDefinition root = new MenuDefinition("", "");

            // Submenu entries like File get no command id, so commandId keeps its null default.
            MenuDefinition mFile = ui(root, "File");
            ui(mFile, "Close", commandId: "ID_FILE_CLOSE").ShowItem(0, 0);
            ui(mFile, "LoadWorkspace", commandId: "ID_FILE_LOADWORKSPACE").ShowItem(0, 0);
            ui(mFile, "SaveWorkspace", commandId: "ID_FILE_SAVEWORKSPACE").ShowItem(0, 0);
            ui(mFile, "ResetWorkspace", commandId: "ID_FILE_RESETWORKSPACE").ShowItem(0, 0);
            ui(mFile, "LoadAnnotation", commandId: "ID_FILE_LOADANNOTATION").ShowItem(0, 0);
            ui(mFile, "SaveAnnotation", commandId: "ID_FILE_SAVEANNOTATION").ShowItem(0, 0);
            ui(mFile, "ResetAnnotation", commandId: "ID_FILE_RESETANNOTATION").ShowItem(0, 0);
            // Exit is the only File entry given a legacyIcon; the others keep the empty-string
            // default.
            ui(mFile, "Exit", commandId: "ID_APP_EXIT", legacyIcon: "IDP_APP_EXIT").ShowItem(0, 0);

            MenuDefinition mEdit = ui(root, "Edit");
            // Copy is a submenu nested under Edit. Its three items hang one level deeper, so their
            // keys are built from Copy's UniqueId, which itself starts with Edit's.
            MenuDefinition mCopy = ui(mEdit, "Copy");
            ui(mCopy, "Selection", commandId: "ID_COPY_SELECTION", legacyIcon: "IDP_COPY_SELECTIONTOCLIPBOARD").ShowItem(0, 1);
            ui(mCopy, "Image", commandId: "ID_COPY_IMAGE", legacyIcon: "IDP_COPY_IMAGETOCLIPBOARD").ShowItem(0, 1);
            ui(mCopy, "ImageBox", commandId: "ID_COPY_IMAGEBOX", legacyIcon: "IDP_CAPTURE_IMAGETOCLIPBOARD").ShowItem(0, 1);
            ui(mEdit, "RemoveAllAnno", commandId: "ID_EDIT_REMOVEALLANNOTATION", legacyIcon: "IDP_EDIT_REMOVEALLANNOTATION").ShowItem(0, 0);
            ui(mEdit, "SelectAll", commandId: "ID_EDIT_SELECTALL", legacyIcon: "IDP_EDIT_SELECTAL").ShowItem(-1, 0);
            ui(mEdit, "DeselectAll", commandId: "ID_EDIT_DESELECTALL", legacyIcon: "IDP_EDIT_DESELECTAL").ShowItem(-1, 0);
            ui(mEdit, "HideImage", commandId: "ID_EDIT_HIDEIMAGE", legacyIcon: "IDP_EDIT_HIDEIMAGE").ShowItem(-1, 0);
            ui(mEdit, "ResetHide", commandId: "ID_EDIT_RESETHIDE", legacyIcon: "IDP_EDIT_RESETHIDE").ShowItem(-1, 0);

            MenuDefinition mView = ui(root, "View");
            ui(mView, "FullScreen", commandId: "ID_VIEW_FULLSCREEN", legacyIcon: "IDP_VIEW_FULLSCREEN").ShowItem(-1, -1);
            // A toggle's check state is set here only where an IsChecked assignment follows its
            // creation, as it does for this one.
            var mScrollBar = ui(mView, "ScrollBar", commandId: "ID_VIEW_SCROLLBAR", legacyIcon: "IDP_VIEW_SCROLLBAR", isToggle: true);
            mScrollBar.ShowItem(0, -1);
            mScrollBar.IsChecked = settings.GetShowScrollV();
            // The assignment on the returned item sets the check state without a local variable.
            // Unlike ScrollBar, this entry gets no ShowItem call.
            ui(mView, "SplitBar", commandId: "ID_VIEW_SPLITBAR", isToggle: true).IsChecked = settings.GetShowSplitBar();
            // CineMode is a toggle whose check state is not read from settings here; the same
            // holds for FastPaging, StackMode and PageMode below.
            ui(mView, "CineMode", commandId: "ID_VIEW_CINEMODE", legacyIcon: "IDP_VIEW_CINEMODE", isToggle: true);
            MenuDefinition mViewLayout = ui(mView, "ViewLayout");
            // Ids such as 1x1 repeat in ImageLayout below. Their keys stay distinct only because
            // each is prefixed with its own parent's UniqueId. The same holds for Reset, Color,
            // ROI, SlicePosition and Ellipse elsewhere in the tree.
            ui(mViewLayout, "1x1", commandId: "ID_VIEWLAYOUT_1X1", legacyIcon: "IDP_VIEWLAYOUT_1X1");
            ui(mViewLayout, "1x2", commandId: "ID_VIEWLAYOUT_1X2", legacyIcon: "IDP_VIEWLAYOUT_1X2");
            ui(mViewLayout, "1x3", commandId: "ID_VIEWLAYOUT_1X3", legacyIcon: "IDP_VIEWLAYOUT_1X3");
            ui(mViewLayout, "2x1", commandId: "ID_VIEWLAYOUT_2X1", legacyIcon: "IDP_VIEWLAYOUT_2X2");
            ui(mViewLayout, "2x2", commandId: "ID_VIEWLAYOUT_2X2", legacyIcon: "IDP_VIEWLAYOUT_2X2");
            ui(mViewLayout, "2x3", commandId: "ID_VIEWLAYOUT_2X3", legacyIcon: "IDP_VIEWLAYOUT_2X3");
            ui(mViewLayout, "All", commandId: "ID_VIEWLAYOUT_ALL", legacyIcon: "IDP_VIEWLAYOUT_AL");
            MenuDefinition mImageLayout = ui(mView, "ImageLayout");
            ui(mImageLayout, "1x1", commandId: "ID_IMAGELAYOUT_1X1", legacyIcon: "IDP_IMAGELAYOUT_1X1");
            ui(mImageLayout, "1x2", commandId: "ID_IMAGELAYOUT_1X2", legacyIcon: "IDP_IMAGELAYOUT_1X2");
            ui(mImageLayout, "2x1", commandId: "ID_IMAGELAYOUT_2X1", legacyIcon: "IDP_IMAGELAYOUT_2X1");
            ui(mImageLayout, "2x2", commandId: "ID_IMAGELAYOUT_2X2", legacyIcon: "IDP_IMAGELAYOUT_2X2");
            ui(mImageLayout, "3x3", commandId: "ID_IMAGELAYOUT_3X3", legacyIcon: "IDP_IMAGELAYOUT_3X3");
            ui(mImageLayout, "4x4", commandId: "ID_IMAGELAYOUT_4X4", legacyIcon: "IDP_IMAGELAYOUT_4X4");
            ui(mView, "ThumbList", commandId: "ID_VIEW_OLDSTUDYWINDOW", legacyIcon: "IDP_OLDSTUDY").ShowItem(0, 0);
            ui(mView, "Floating", commandId: "ID_VIEW_FLOATING", legacyIcon: "IDP_VIEW_FLOATING").ShowItem(0, 0);

            MenuDefinition mDisplay = ui(root, "Display");
            var mImageInfo = ui(mDisplay, "ImageInfo", commandId: "ID_DISPLAY_IMAGEINFORMATION", legacyIcon: "IDP_DISPLAY_IMAGEINFORMATION", isToggle: true);
            mImageInfo.ShowItem(0, 0);
            mImageInfo.IsChecked = settings.GetOverlayText();
            var mMeasureDisp = ui(mDisplay, "Measure", commandId: "ID_DISPLAY_MEASURE", legacyIcon: "IDP_DISPLAY_MEASURE", isToggle: true);
            mMeasureDisp.ShowItem(0, 0);
            mMeasureDisp.IsChecked = settings.GetOverlayAnno();
            var mScoutLine = ui(mDisplay, "ScoutLine", commandId: "ID_DISPLAY_SCOUTLINE", legacyIcon: "IDP_DISPLAY_SCOUTLINE", isToggle: true);
            mScoutLine.ShowItem(0, 0);
            mScoutLine.IsChecked = settings.GetOverlayScout();
            var mRuler = ui(mDisplay, "Ruler", commandId: "ID_DISPLAY_RULER", legacyIcon: "IDP_DISPLAY_RULER", isToggle: true);
            mRuler.ShowItem(0, 0);
            mRuler.IsChecked = settings.GetOverlayRuler();
            var mShutter = ui(mDisplay, "Shutter", commandId: "ID_DISPLAY_SHUTTER", legacyIcon: "IDP_DISPLAY_SHUTTER", isToggle: true);
            mShutter.ShowItem(0, 0);
            mShutter.IsChecked = settings.GetOverlayShutter();
            var mSync = ui(mDisplay, "SyncScroll");
            var mRow = ui(mSync, "RowNumber", commandId: "ID_SYNCSCROLL_ROWNUMBER", legacyIcon: "IDP_SYNCSCROLL_ROWNUMBER", isToggle: true, group: "sync");
            // The three SyncScroll toggles compare one stored value against three different
            // constants, so at most one of them starts checked. If the value matches none, all
            // three start unchecked. They share the group tag sync.
            mRow.IsChecked = settings.GetDisplaySync() == 33099;
            mRow.ShowItem(1, 0);
            var mSlice = ui(mSync, "SlicePosition", commandId: "ID_SYNCSCROLL_SLICEPOSITION", legacyIcon: "IDP_SYNCSCROLL_SLICEPOSITION", isToggle: true, group: "sync");
            mSlice.IsChecked = settings.GetDisplaySync() == 33100;
            mSlice.ShowItem(1, 0);
            var mScroll = ui(mSync, "ScrollNumber", commandId: "ID_SYNCSCROLL_SCROLLNUMBER", legacyIcon: "IDP_SYNCSCROLL_SCROLLNUMBER", isToggle: true, group: "sync");
            mScroll.IsChecked = settings.GetDisplaySync() == 33183;
            mScroll.ShowItem(1, 0);
            // Reset is a plain command, not a toggle, and has no group, so it is outside the sync
            // set.
            ui(mSync, "Reset", commandId: "ID_SYNCSCROLL_RESET", legacyIcon: "IDP_SYNCSCROLL_RESET").ShowItem(0, 0);
            MenuDefinition mSort = ui(mDisplay, "Sort");
            ui(mSort, "SerisImageAcq", commandId: "ID_SORT_SERIES1", legacyIcon: "IDP_SORT_SERIES1");
            ui(mSort, "SerisAcqImage", commandId: "ID_SORT_SERIES2", legacyIcon: "IDP_SORT_SERIES2");
            ui(mSort, "InstanceCreationTime", commandId: "ID_SORT_INSTANCE", legacyIcon: "IDP_SORT_INSTANCE");
            ui(mSort, "SlicePosition", commandId: "ID_SORT_SLICEPOSI", legacyIcon: "IDP_SORT_SLICEPOSI");
            ui(mSort, "EchoTime", commandId: "ID_SORT_ECHOTIME", legacyIcon: "IDP_SORT_ECHOTIME");
            ui(mSort, "SOPInstanceUID", commandId: "ID_SORT_SOPINSTANCEUID", legacyIcon: "IDP_SORT_SOPINSTANCEUID");
            // Ascending and Descending sit in the same flat list as the sort keys. None of the
            // Sort entries is a toggle, and none calls ShowItem.
            ui(mSort, "Ascending", commandId: "ID_SORT_ASCENDING", legacyIcon: "IDP_SORT_ASCENDING");
            ui(mSort, "Descending", commandId: "ID_SORT_DESCENDING", legacyIcon: "IDP_SORT_DESCENDING");
            // FastPaging carries the mouse group tag, which it shares with the pointer, zoom, pan
            // and window tools, with the Measure, Marking and Text menus, and with their tools.
            // StackMode and PageMode below are toggles with the empty default group.
            ui(mDisplay, "FastPaging", commandId: "ID_DISPLAY_FASTPAGING", legacyIcon: "IDP_DISPLAY_FASTPAGING", isToggle: true, group: "mouse").ShowItem(0, 0);
            ui(mDisplay, "StackMode", commandId: "ID_DISPLAY_STACK", legacyIcon: "IDP_DISPLAY_STACK", isToggle: true).ShowItem(0, 0);
            ui(mDisplay, "PageMode", commandId: "ID_DISPLAY_PAGEMODE", isToggle: true).ShowItem(0, 0);
            ui(mDisplay, "CopySeries", commandId: "ID_DISPLAY_COPYSERIES", legacyIcon: "IDP_DISPLAY_COPYSERIES").ShowItem(0, 0);
            ui(mDisplay, "ShiftLeft", commandId: "ID_DISPLAY_SHIFTLEFT", legacyIcon: "IDP_DISPLAY_SHIFTLEFT").ShowItem(0, 0);
            ui(mDisplay, "ShiftRight", commandId: "ID_DISPLAY_SHIFTRIGHT", legacyIcon: "IDP_DISPLAY_SHIFTRIGHT").ShowItem(0, 0);
            ui(mDisplay, "PreviousSeries", commandId: "ID_DISPLAY_PREVIOUSSERIES", legacyIcon: "IDP_DISPLAY_PREVIOUSSERIES").ShowItem(0, 0);
            ui(mDisplay, "NextSeries", commandId: "ID_DISPLAY_NEXTSERIES", legacyIcon: "IDP_DISPLAY_NEXTSERIES").ShowItem(0, 0);

            // Image mixes one-shot commands (Inverse, the rotations, the flips and Reset) with
            // mouse-group toggles (Pointer, ZoomMouse, Pan, Magnify, Window, Gamma and
            // RotateFree). It also holds the Zoom, WindowMenu, ColorLUT and Filter submenus.
            MenuDefinition mImage = ui(root, "Image");
            ui(mImage, "Pointer", commandId: "ID_IMAGE_POINTER", legacyIcon: "IDP_IMAGE_POINTER", isToggle: true, group: "mouse").ShowItem(0, 0);
            MenuDefinition mZoom = ui(mImage, "Zoom");
            ui(mZoom, "In", commandId: "ID_ZOOM_ZOOMIN", legacyIcon: "IDP_IMAGE_ZOOMIN").ShowItem(1, 1);
            ui(mZoom, "Out", commandId: "ID_ZOOM_ZOOMOUT", legacyIcon: "IDP_IMAGE_ZOOMOUT").ShowItem(1, 1);
            ui(mZoom, "RealSize", commandId: "ID_ZOOM_REALSIZE", legacyIcon: "IDP_ZOOM_REALSIZE").ShowItem(0, 0);
            ui(mZoom, "PixelSize", commandId: "ID_ZOOM_PIXELSIZE", legacyIcon: "IDP_ZOOM_PIXELSIZE").ShowItem(0, 0);
            ui(mZoom, "FitToScreen", commandId: "ID_ZOOM_FITTOSCREEN", legacyIcon: "IDP_ZOOM_FITTOSCREEN").ShowItem(0, 0);
            ui(mImage, "ZoomMouse", commandId: "ID_IMAGE_ZOOM", legacyIcon: "IDP_IMAGE_ZOOM", isToggle: true, group: "mouse").ShowItem(1, 1);
            ui(mImage, "Pan", commandId: "ID_IMAGE_PAN", legacyIcon: "IDP_IMAGE_PAN", isToggle: true, group: "mouse").ShowItem(1, 1);
            ui(mImage, "Magnify", commandId: "ID_IMAGE_MAGNIFY", legacyIcon: "IDP_IMAGE_MAGNIFY", isToggle: true, group: "mouse").ShowItem(0, 1);
            ui(mImage, "Window", commandId: "ID_IMAGE_WINDOW", legacyIcon: "IDP_IMAGE_WINDOW", isToggle: true, group: "mouse").ShowItem(0, 1);
            ui(mImage, "Inverse", commandId: "ID_IMAGE_INVERSE", legacyIcon: "IDP_IMAGE_INVERSE").ShowItem(0, 1);
            ui(mImage, "Rotate", commandId: "ID_IMAGE_ROTATELEFT", legacyIcon: "IDP_IMAGE_ROTATE").ShowItem(0, 1);
            ui(mImage, "RotateR", commandId: "ID_IMAGE_ROTATERIGHT", legacyIcon: "IDP_IMAGE_ROTATER").ShowItem(0, 1);
            ui(mImage, "FlipV", commandId: "ID_IMAGE_FLIPVERTICALLY", legacyIcon: "IDP_IMAGE_FLIPH").ShowItem(0, 1);
            ui(mImage, "FlipH", commandId: "ID_IMAGE_FLIPHORIZONTALLY", legacyIcon: "IDP_IMAGE_FLIPV").ShowItem(0, 1);
            // The submenu id WindowMenu differs from the Window tool above. Both have the same
            // parent, so equal ids would give both entries the same key.
            MenuDefinition mWindow = ui(mImage, "WindowMenu");
            ui(mWindow, "ROI", commandId: "ID_WINDOW_ROI", legacyIcon: "IDP_WINDOW_ROI", isToggle: true, group: "mouse").ShowItem(0, 1);
            ui(mWindow, "Preset", commandId: "ID_WINDOW_PRESET", legacyIcon: "IDP_IMAGE_LUTPRESET").ShowItem(0, 1);
            // VOILUT has no legacyIcon argument, so it keeps the empty-string default.
            ui(mWindow, "VOILUT", commandId: "ID_MENU_WINDOW_FIRST").ShowItem(0, -1);
            ui(mWindow, "Reset", commandId: "ID_WINDOW_RESET", legacyIcon: "IDP_WINDOW_RESET").ShowItem(0, 1);

            MenuDefinition mColorLut = ui(mImage, "ColorLUT");
            ui(mColorLut, "None", commandId: "ID_COLORLUT_NONE", isToggle: true, group: "colorlut");
            // One toggle per configured color LUT name follows None, in the order ColorLuts yields
            // them. With no names, only None is present; all of them share the colorlut group.
            foreach (string colorLut in settings.ColorLuts)
            {
                // The name serves as the id and is appended to the command id: a LUT named Hot
                // gives command ID_COLORLUT_FILE:Hot. The Header that ui set from the MenuTitle
                // lookup is then overwritten with the raw name. The IconTitle lookup had already
                // run on the looked-up header. Duplicate names yield entries with equal ids and
                // keys.
                ui(mColorLut, colorLut, commandId: "ID_COLORLUT_FILE:" + colorLut, isToggle: true, group: "colorlut").Header = colorLut;
            }

            // These calls pass commandId and legacyIcon positionally, in the order of ui's
            // parameter list.
            var mImage_MFT = ui(mImage, "Gamma", "ID_IMAGE_GAMMA", "IDP_IMAGE_GAMMA", isToggle: true, group: "mouse");
            mImage_MFT.ShowItem(0, 0);
            var mImage_MFTRegion = ui(mImage, "RotateFree", "ID_IMAGE_ROTATEFREE", "IDP_IMAGE_ROTATEFREE", isToggle: true, group: "mouse");
            mImage_MFTRegion.ShowItem(0, 0);
            var mAutoFOV = ui(mImage, "AutoFOV", "ID_IMAGE_AUTOFOV", "IDP_IMAGE_AUTOFOV");
            mAutoFOV.ShowItem(0, 0);
            // Filter is a submenu marked as a combo. Its six entries are plain commands, not
            // toggles.
            var mImage_FilterMFT = ui(mImage, "Filter");
            mImage_FilterMFT.ShowItem(0, 0);
            mImage_FilterMFT.IsCombo = true;
            ui(mImage_FilterMFT, "Blur", commandId: "ID_FILTER_BLUR", legacyIcon: "IDP_FILTER_BLUR");
            ui(mImage_FilterMFT, "Sharpen", commandId: "ID_FILTER_SHARPEN", legacyIcon: "IDP_FILTER_SHARPEN");
            ui(mImage_FilterMFT, "SharpenMore", commandId: "ID_FILTER_SHARPENMORE", legacyIcon: "IDP_FILTER_SHARPENMORE");
            ui(mImage_FilterMFT, "EdgeEnhance", commandId: "ID_FILTER_EDGEENHANCE", legacyIcon: "IDP_FILTER_EDGEENHANCE");
            ui(mImage_FilterMFT, "Median", commandId: "ID_FILTER_MEDIAN", legacyIcon: "IDP_FILTER_MEDIAN");
            ui(mImage_FilterMFT, "Undo", commandId: "ID_FILTER_UNDO", legacyIcon: "IDP_FILTER_UNDO");
            ui(mImage, "Reset", "ID_IMAGE_RESET", "IDP_IMAGE_RESET").ShowItem(0, 0);

            // Measure is itself a toggle in the mouse group, unlike any top-level menu before it,
            // and it is also a combo. Its tools carry the same tag.
            MenuDefinition mMeasure = ui(root, "Measure", isToggle: true, group: "mouse");
            mMeasure.ShowItem(1, -1);
            mMeasure.IsCombo = true;   // combo button disp
            var mMeasure_2PDistance = ui(mMeasure, "2PDistance", commandId: "ID_MEASURE_2POINTDISTANCE", isToggle: true, group: "mouse");
            mMeasure_2PDistance.ShowItem(1, 0);
            var mMeasure_Distance = ui(mMeasure, "Distance", commandId: "ID_MEASURE_DISTANCE", legacyIcon: "IDP_MEASURE_DISTANCE", isToggle: true, group: "mouse");
            mMeasure_Distance.ShowItem(1, 0);
            var mMeasure_BaseDistance = ui(mMeasure, "BaseDistance", commandId: "ID_MEASURE_BASEDISTANCE", isToggle: true, group: "mouse");
            mMeasure_BaseDistance.ShowItem(1, 0);
            // Area, like ROI below, is a nested submenu with no command or toggle of its own. Its
            // shapes are mouse-group toggles.
            var mMeasure_Area = ui(mMeasure, "Area");
            ui(mMeasure_Area, "EllipseArea", commandId: "ID_AREA_ELLIPSE", legacyIcon: "IDP_MEASURE_A_ELLIPSE", isToggle: true, group: "mouse").ShowItem(1, 0);
            ui(mMeasure_Area, "RectangleArea", commandId: "ID_AREA_RECTANGLE", legacyIcon: "IDP_MEASURE_A_RECT", isToggle: true, group: "mouse").ShowItem(1, 0);
            ui(mMeasure_Area, "PolygonArea", commandId: "ID_AREA_POLYGON", legacyIcon: "IDP_MEASURE_A_POLY", isToggle: true, group: "mouse").ShowItem(1, 0);
            var mMeasure_Angle = ui(mMeasure, "Angle", commandId: "ID_MEASURE_ANGLE", legacyIcon: "IDP_MEASURE_ANGLE", isToggle: true, group: "mouse");
            mMeasure_Angle.ShowItem(1, 0);
            var mMeasure_BaseAngle = ui(mMeasure, "BaseAngle", commandId: "ID_MEASURE_BASEANGLE", legacyIcon: "IDP_MEASURE_BASEANGLE", isToggle: true, group: "mouse");
            mMeasure_BaseAngle.ShowItem(1, 0);
            MenuDefinition mROI = ui(mMeasure, "ROI");
            ui(mROI, "Ellipse", commandId: "ID_ROI_ELLIPSE", legacyIcon: "IDP_MEASURE_R_ELLIPSE", isToggle: true, group: "mouse").ShowItem(1, 0);
            ui(mROI, "Rectangle", commandId: "ID_ROI_RECTANGLE", legacyIcon: "IDP_ROI_RECTANGLE", isToggle: true, group: "mouse").ShowItem(1, 0);
            ui(mROI, "Polygon", commandId: "ID_ROI_POLYGON", legacyIcon: "IDP_ROI_POLYGON", isToggle: true, group: "mouse").ShowItem(1, 0);
            var mMeasure_Probe = ui(mMeasure, "Probe", commandId: "ID_MEASURE_PROBE", legacyIcon: "IDP_MEASURE_PROBE", isToggle: true, group: "mouse");
            mMeasure_Probe.ShowItem(1, 0);
            var mMeasure_CTR = ui(mMeasure, "CTR", commandId: "ID_MEASURE_CTR", legacyIcon: "IDP_MEASURE_CTR", isToggle: true, group: "mouse");
            mMeasure_CTR.ShowItem(1, 0);
            var mMeasure_Cobb = ui(mMeasure, "Cobb", commandId: "ID_MEASURE_COBBANGLE", legacyIcon: "IDP_MEASURE_COBBANGLE", isToggle: true, group: "mouse");
            mMeasure_Cobb.ShowItem(1, 0);
            var mMeasure_SAV = ui(mMeasure, "SVA", commandId: "ID_MEASURE_SVA", legacyIcon: "IDP_MEASURE_SAV", isToggle: true, group: "mouse");
            mMeasure_SAV.ShowItem(1, 0);
            var mMeasure_CE = ui(mMeasure, "CE", commandId: "ID_MEASURE_CEANGLE", legacyIcon: "IDP_MEASURE_CEANGLE", isToggle: true, group: "mouse");
            mMeasure_CE.ShowItem(1, 0);
            var mMeasure_Center = ui(mMeasure, "Center", commandId: "ID_MEASURE_CENTER", legacyIcon: "IDP_MEASURE_CENTER", isToggle: true, group: "mouse");
            mMeasure_Center.ShowItem(1, 0);
            var mMeasure_Profile = ui(mMeasure, "Profile", commandId: "ID_MEASURE_PROFILE", legacyIcon: "IDP_MEASURE_PROFILE", isToggle: true, group: "mouse");
            mMeasure_Profile.ShowItem(1, 0);
            // Color is a plain command, not a toggle, and gets no ShowItem call. Marking and Text
            // end with the same kind of entry.
            var mMeasure_Color = ui(mMeasure, "Color", commandId: "ID_MEASURE_COLOR", legacyIcon: "IDP_MEASURE_COLOR");

            // Marking and Text follow the Measure pattern. Each is a mouse-group toggle marked as
            // a combo, holding mouse-group tools and a Color command.
            MenuDefinition mMarking = ui(root, "Marking", isToggle: true, group: "mouse");
            mMarking.ShowItem(0, -1);
            mMarking.IsCombo = true;
            var mMakring_Line = ui(mMarking, "Line", commandId: "ID_MARKING_LINE", legacyIcon: "IDP_MARKING_LINE", isToggle: true, group: "mouse");
            mMakring_Line.ShowItem(0, 0);
            var mMakring_Arrow = ui(mMarking, "Arrow", commandId: "ID_MARKING_ARROW", legacyIcon: "IDP_MARKING_ANNO", isToggle: true, group: "mouse");
            mMakring_Arrow.ShowItem(0, 0);
            var mMakring_Cross = ui(mMarking, "Cross", commandId: "ID_MARKING_CROSS", legacyIcon: "IDP_MARKING_CROSS", isToggle: true, group: "mouse");
            mMakring_Cross.ShowItem(0, 0);
            var mMakring_Rect = ui(mMarking, "Rect", commandId: "ID_MARKING_RECTANGLE", legacyIcon: "IDP_MARKING_RECT", isToggle: true, group: "mouse");
            mMakring_Rect.ShowItem(0, 0);
            var mMakring_Ellipse = ui(mMarking, "Ellipse", commandId: "ID_MARKING_ELLIPSE", legacyIcon: "IDP_MARKING_ELLIPSE", isToggle: true, group: "mouse");
            mMakring_Ellipse.ShowItem(0, 0);
            var mmMarking_Color = ui(mMarking, "Color", commandId: "ID_MARKING_COLOR", legacyIcon: "IDP_MEASURE_COLOR");

            MenuDefinition mText = ui(root, "Text", isToggle: true, group: "mouse");
            mText.ShowItem(0, -1);
            mText.IsCombo = true;
            var mText_TextLarge = ui(mText, "TextLarge", commandId: "ID_TEXT_TEXTLARGE", legacyIcon: "IDP_MARKING_TEXT", isToggle: true, group: "mouse");
            mText_TextLarge.ShowItem(0, 0);
            var mText_TextMeduim = ui(mText, "TextMedium", commandId: "ID_TEXT_TEXTMEDIUM", legacyIcon: "IDP_MARKING_TEXTM", isToggle: true, group: "mouse");
            mText_TextMeduim.ShowItem(0, 0);
            var mText_TextSmall = ui(mText, "TextSmall", commandId: "ID_TEXT_TEXTSMALL", legacyIcon: "IDP_MARKING_TEXTS", isToggle: true, group: "mouse");
            mText_TextSmall.ShowItem(0, 0);
            var mText_TextArrow = ui(mText, "TextArrow", commandId: "ID_TEXT_TEXTARROW", legacyIcon: "IDP_TEXT_ARROW", isToggle: true, group: "mouse");
            mText_TextArrow.ShowItem(0, 0);
            var mmText_Color = ui(mText, "Color", commandId: "ID_TEXT_COLOR", legacyIcon: "IDP_MEASURE_COLOR");

            // Only Yoyo and Loop are toggles here. Passing an empty group equals the default, so
            // they carry no group tag.
            MenuDefinition mCine = ui(root, "Cine");
            ui(mCine, "Next", commandId: "ID_CINE_NEXT", legacyIcon: "IDP_MENU_CINE_NEXT");
            ui(mCine, "Previous", commandId: "ID_CINE_PREVIOUS", legacyIcon: "IDP_MENU_CINE_PREVIOUS");
            ui(mCine, "First", commandId: "ID_CINE_FIRST", legacyIcon: "IDP_MENU_CINE_FIRST");
            ui(mCine, "Last", commandId: "ID_CINE_LAST", legacyIcon: "IDP_MENU_CINE_LAST");
            ui(mCine, "Play", commandId: "ID_CINE_PLAY", legacyIcon: "IDP_MENU_CINE_PLAY");
            ui(mCine, "Reverse", commandId: "ID_CINE_REVERSE", legacyIcon: "IDP_MENU_CINE_REVERSE");
            ui(mCine, "Stop", commandId: "ID_CINE_STOP", legacyIcon: "IDP_MENU_CINE_STOP");
            ui(mCine, "Yoyo", commandId: "ID_CINE_YOYO", legacyIcon: "IDP_MENU_CINE_YOYO", isToggle: true, group: "");
            ui(mCine, "Loop", commandId: "ID_CINE_LOOP", legacyIcon: "IDP_MENU_CINE_LOOP", isToggle: true, group: "");

            // Apply is a combo with ShowCombo turned off. Its five toggles share the Apply group,
            // and their ids are compared below with the name of the saved ApplyType.
            MenuDefinition mApply = ui(root, "Apply");
            mApply.ShowItem(1, -1);
            mApply.IsCombo = true;
            mApply.ShowCombo = false;
            var mApply_Active = ui(mApply, "Active", commandId: "ID_APPLY_ACTIVE", legacyIcon: "IDP_TOOL_ACTIVE", isToggle: true, group: "Apply");
            mApply_Active.ShowItem(1, 0);
            var mApply_Select = ui(mApply, "Select", commandId: "ID_APPLY_SELECT", legacyIcon: "IDP_TOOL_SELECTED", isToggle: true, group: "Apply");
            mApply_Select.ShowItem(1, 0);
            var mApply_Series = ui(mApply, "Series", commandId: "ID_APPLY_SERIES", legacyIcon: "IDP_TOOL_SERIES", isToggle: true, group: "Apply");
            mApply_Series.ShowItem(1, 0);
            var mApply_Study = ui(mApply, "Study", commandId: "ID_APPLY_STUDY", legacyIcon: "IDP_TOOL_STUDY", isToggle: true, group: "Apply");
            mApply_Study.ShowItem(1, 0);
            var mApply_All = ui(mApply, "All", commandId: "ID_APPLY_ALL", legacyIcon: "IDP_TOOL_ALL", isToggle: true, group: "Apply");
            mApply_All.ShowItem(1, 0);
            var apply_setting = settings.GetApplyType();
            // Values outside 0 to 4 are replaced by ApplyType.Active. For example, a stored 7
            // becomes Active, whose name matches the child id Active.
            if ((int)apply_setting < 0 || 4 < (int)apply_setting)
            {
                apply_setting = ApplyType.Active;
            }
            // Every child's check state is assigned explicitly. A child is checked only when its
            // id equals the enum name; if no id matches, all five end unchecked.
            foreach (var item in mApply.Children)
            {
                if (item.Id == apply_setting.ToString())
                {
                    item.IsChecked = true;
                }
                else
                {
                    item.IsChecked= false;
                }
            }

            MenuDefinition mTool = ui(root, "Tool");
            ui(mTool, "Report", commandId: "ID_TOOL_REPORT", legacyIcon: "IDP_TOOL_REPORT").ShowItem(0, 0);
            ui(mTool, "DICOMPrint", commandId: "ID_TOOL_DICOMPRINT", legacyIcon: "IDP_TOOL_DICOMPRINT").ShowItem(0, 0);
            ui(mTool, "WindowPrint", commandId: "ID_TOOL_WINDOWPRINT", legacyIcon: "IDP_TOOL_WINDOWPRINT").ShowItem(0, 0);
            ui(mTool, "DICOMTag", commandId: "ID_TOOL_DICOMTAG", legacyIcon: "IDP_TOOL_DICOMTAG").ShowItem(-1, 0);
            ui(mTool, "Preference", commandId: "ID_TOOL_PREFERENCE", legacyIcon: "IDP_TOOL_PREFERENCE").ShowItem(-1, 0);

            MenuDefinition mHelp = ui(root, "Help");
            // About is the last entry appended to the tree. It gets no ShowItem call and keeps the
            // empty legacyIcon default.
            ui(mHelp, "About", commandId: "ID_APP_ABOUT");

            // Only the top-level menus are returned, in creation order: File, Edit, View, Display,
            // Image, Measure, Marking, Text, Cine, Apply, Tool and Help.
            return root.Children;

            // This local helper sits after the return statement and captures settings from Create.
            // Its defaults are: no command, empty icon, not a toggle and empty group.
            MenuDefinition ui(MenuDefinition parent, string id, string commandId = null, string legacyIcon = "", bool isToggle = false, string group = "")
            {
                // The second argument joins the parent's UniqueId and id, so the key is built
                // along the whole path. For example, Close under File gets File's UniqueId
                // followed by Close.
                MenuDefinition item = new(id, parent.UniqueId + id)
                {
                    CommandId = commandId,
                    LegacyIcon = legacyIcon,
                    IsToggle = isToggle,
                    Group = group,
                };
                // The header comes from the MenuTitle text section, looked up under the item's
                // UniqueId with id also passed to the lookup.
                item.Header = settings.GetPrivateText("MenuTitle", item.UniqueId, id);
                // Text from the last '(' onward is dropped for the icon title. A header 'Zoom In
                // (I)' gives 'Zoom In ' with its trailing space kept. A header with no '(',
                // including an empty one, is used whole.
                int bracket = item.Header.LastIndexOf('(');
                string iconTitle = bracket >= 0 ? item.Header.Substring(0, bracket) : item.Header;
                // The icon title is a second lookup, in the IconTitle section under the same key,
                // with the stripped header also passed.
                item.IconTitle = settings.GetPrivateText("IconTitle", item.UniqueId, iconTitle);
                // Appending in call order fixes each item's position among its siblings. The item
                // is returned so callers can chain ShowItem or set IsChecked, IsCombo or Header.
                parent.Children.Add(item);
                return item;
            }
        }
    }
}
