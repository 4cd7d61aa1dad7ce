/*
 * Provides typed get/set pairs over section-and-key entries, read and written through the
 * inherited SettingsBase helpers (GetValueInteger, GetValueDouble, GetValueString, GetColor and
 * their setters). Each getter passes the helper a fallback value, and its setter writes the same
 * section and key, so a pair round-trips only while both sides keep identical strings. Booleans
 * are stored as the integers 1 and 0, enums and shorts as integers, and rectangles, points and
 * sizes are split into one integer key per coordinate. The Print, DICOMPrint and PaperPrint
 * sections are accessed with false as the last helper argument, and every other section with true.
 * Construction scans the LUT folder once, so ColorLuts is filled before any caller reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Peldevio.Startup;

namespace PrineNia.Settings;

/// <summary>
/// StartFontFace, StartFontSize, DefaultFontFace and ApplicationDirectory are not declared here;
/// they are inherited, and the font getters below rely on them.
/// </summary>
public sealed class PrineNiaSettings : SettingsBase, IStartupSettings
{
    /// <summary>
    /// Any nonzero stored integer reads as true, and the fallback 1 makes this true when the helper
    /// uses its fallback.
    /// </summary>
    public bool GetPatInfoName()
    {
        return GetValueInteger("TopBar", "PatNameIsTop", 1, true) != 0;
    }

    /// <summary>
    /// Writes 1 or 0, the same encoding every boolean setter in this class uses.
    /// </summary>
    public void SetPatInfoName(bool value)
    {
        SetValueInteger("TopBar", "PatNameIsTop", value ? 1 : 0, true);
    }

    /// <summary>
    /// GetColor takes its fallback as a six-hex-digit string rather than a Color value.
    /// </summary>
    public Color GetFontColor()
    {
        return GetColor("Preference", "FontColor", "FFFFFF");
    }

    public void SetFontColor(Color value)
    {
        SetColor("Preference", "FontColor", value);
    }

    /// <summary>
    /// Stored as a double with fallback 0.8; neither the getter nor the setter checks the range.
    /// </summary>
    public double GetPrefTextBrightness()
    {
        return GetValueDouble("Preference", "TextBrightness", 0.8, true);
    }

    public void SetPrefTextBrightness(double value)
    {
        SetValueDouble("Preference", "TextBrightness", value, true);
    }

    /// <summary>
    /// Uses the ImageFontColor key, separate from FontColor, so the two colors are set
    /// independently.
    /// </summary>
    public Color GetRGBImageText()
    {
        return GetColor("Preference", "ImageFontColor", "FFFFFF");
    }

    public void SetRGBImageText(Color value)
    {
        SetColor("Preference", "ImageFontColor", value);
    }

    /// <summary>
    /// The key literal is "GetMultipleMenu", Get prefix included; the setter uses the same literal,
    /// and changing only one side would stop the stored value from being read back.
    /// </summary>
    public int GetMultipleMenu()
    {
        return GetValueInteger("Preference", "GetMultipleMenu", 1, true);
    }

    public void SetMultipleMenu(int value)
    {
        SetValueInteger("Preference", "GetMultipleMenu", value, true);
    }

    public int GetPrefGeneralMonitorCount()
    {
        return GetValueInteger("Preference", "UserMonitorCount", 1, true);
    }

    public void SetPrefGeneralMonitorCount(int value)
    {
        SetValueInteger("Preference", "UserMonitorCount", value, true);
    }

    /// <summary>
    /// PresetToolbar is kept in the Menu section, not Preference.
    /// </summary>
    public int GetPrefGeneralPresetToolbar()
    {
        return GetValueInteger("Menu", "PresetToolbar", 0, true);
    }

    public void SetPrefGeneralPresetToolbar(int value)
    {
        SetValueInteger("Menu", "PresetToolbar", value, true);
    }

    /// <summary>
    /// Fallback 3. The stored value is returned unvalidated, so zero or negative counts reach
    /// callers unchanged.
    /// </summary>
    public int GetPrefGeneralThreadCount()
    {
        return GetValueInteger("Preference", "ThreadCount", 3, true);
    }

    public void SetPrefGeneralThreadCount(int value)
    {
        SetValueInteger("Preference", "ThreadCount", value, true);
    }

    public int GetPrefGeneralSyncButtonMode()
    {
        return GetValueInteger("Preference", "SyncButtonMode", 0, true);
    }

    public void SetPrefGeneralSyncButtonMode(int value)
    {
        SetValueInteger("Preference", "SyncButtonMode", value, true);
    }

    public int GetPrefGeneralSyncButtonState()
    {
        return GetValueInteger("Preference", "SyncButtonState", 0, true);
    }

    public void SetPrefGeneralSyncButtonState(int value)
    {
        SetValueInteger("Preference", "SyncButtonState", value, true);
    }

    /// <summary>
    /// Both monitor pixel values fall back to 0.0 and are stored as doubles without a range check.
    /// </summary>
    public double GetPrefMonitorPixelX()
    {
        return GetValueDouble("Preference", "MonitorPixelX", 0.0, true);
    }

    public void SetPrefMonitorPixelX(double value)
    {
        SetValueDouble("Preference", "MonitorPixelX", value, true);
    }

    public double GetPrefMonitorPixelY()
    {
        return GetValueDouble("Preference", "MonitorPixelY", 0.0, true);
    }

    public void SetPrefMonitorPixelY(double value)
    {
        SetValueDouble("Preference", "MonitorPixelY", value, true);
    }

    public int GetPrefInterpolation()
    {
        return GetValueInteger("Preference", "Interpolation", 1, true);
    }

    public void SetPrefInterpolation(int value)
    {
        SetValueInteger("Preference", "Interpolation", value, true);
    }

    /// <summary>
    /// Clamped to 10..24 on read, while the setter stores any value. Storing 30 reads back as 24,
    /// and a stored 8 reads back as 10.
    /// </summary>
    public int GetPrefImageFontSize()
    {
        return Math.Clamp(GetValueInteger("Preference", "ImageFontSize", 12, true), 10, 24);
    }

    public void SetPrefImageFontSize(int value)
    {
        SetValueInteger("Preference", "ImageFontSize", value, true);
    }

    /// <summary>
    /// Unlike the image font size, the annotation font size is returned without clamping.
    /// </summary>
    public int GetPrefAnnoFontSize()
    {
        return GetValueInteger("Preference", "AnnoFontSize", 10, true);
    }

    public void SetPrefAnnoFontSize(int value)
    {
        SetValueInteger("Preference", "AnnoFontSize", value, true);
    }

    public int GetPrefAnnoLineSize()
    {
        return GetValueInteger("Preference", "AnnoLineSize", 1, true);
    }

    public void SetPrefAnnoLineSize(int value)
    {
        SetValueInteger("Preference", "AnnoLineSize", value, true);
    }

    public int GetPrefLengthUnit()
    {
        return GetValueInteger("Preference", "LengthUnit", 0, true);
    }

    public void SetPrefLengthUnit(int value)
    {
        SetValueInteger("Preference", "LengthUnit", value, true);
    }

    public int GetPrefCrossLineSize()
    {
        return GetValueInteger("Preference", "CrossLineSize", 1, true);
    }

    public void SetPrefCrossLineSize(int value)
    {
        SetValueInteger("Preference", "CrossLineSize", value, true);
    }

    /// <summary>
    /// The first cross-line color falls back to the string "0066FF".
    /// </summary>
    public Color GetPrefCrossLineColor1()
    {
        return GetColor("Preference", "CrossLineColor1", "0066FF");
    }

    public void SetPrefCrossLineColor1(Color value)
    {
        SetColor("Preference", "CrossLineColor1", value);
    }

    /// <summary>
    /// When CrossLineColor2 has no value, its fallback is the raw string stored for
    /// CrossLineColor1, fetched with GetValueString. If CrossLineColor1 is not stored either, that
    /// inner read yields "00FF00" rather than the "0066FF" GetPrefCrossLineColor1 uses, so the two
    /// getters can return different colors on a fresh profile.
    /// </summary>
    public Color GetPrefCrossLineColor2()
    {
        return GetColor(
            "Preference",
            "CrossLineColor2",
            GetValueString("Preference", "CrossLineColor1", "00FF00", true));
    }

    public void SetPrefCrossLineColor2(Color value)
    {
        SetColor("Preference", "CrossLineColor2", value);
    }

    /// <summary>
    /// Comma-separated list read by CheckStationNameForSliceLocation.
    /// </summary>
    public string GetPrefStationNameForSliceLocation()
    {
        return GetValueString("Preference", "StationNameSliceLocation", "", true);
    }

    public void SetPrefStationNameForSliceLocation(string value)
    {
        SetValueString("Preference", "StationNameSliceLocation", value, true);
    }

    /// <summary>
    /// ShowIndexNo, ShowRowColText, ShowWindowText and ShowZoomText all fall back to 1, so each
    /// reads true until false is stored.
    /// </summary>
    public bool GetPrefShowIndexNo()
    {
        return GetValueInteger("Preference", "ShowIndexNo", 1, true) != 0;
    }

    public void SetPrefShowIndexNo(bool value)
    {
        SetValueInteger("Preference", "ShowIndexNo", value ? 1 : 0, true);
    }

    public bool GetPrefShowRowColText()
    {
        return GetValueInteger("Preference", "ShowRowColText", 1, true) != 0;
    }

    public void SetPrefShowRowColText(bool value)
    {
        SetValueInteger("Preference", "ShowRowColText", value ? 1 : 0, true);
    }

    public bool GetPrefShowWindowText()
    {
        return GetValueInteger("Preference", "ShowWindowText", 1, true) != 0;
    }

    public void SetPrefShowWindowText(bool value)
    {
        SetValueInteger("Preference", "ShowWindowText", value ? 1 : 0, true);
    }

    public bool GetPrefShowZoomText()
    {
        return GetValueInteger("Preference", "ShowZoomText", 1, true) != 0;
    }

    public void SetPrefShowZoomText(bool value)
    {
        SetValueInteger("Preference", "ShowZoomText", value ? 1 : 0, true);
    }

    /// <summary>
    /// The WS and Anno auto-load, auto-save and confirm flags all fall back to 0, so each reads
    /// false until set.
    /// </summary>
    public bool GetPrefWSAutoLoad()
    {
        return GetValueInteger("Preference", "WSAutoLoad", 0, true) != 0;
    }

    public void SetPrefWSAutoLoad(bool value)
    {
        SetValueInteger("Preference", "WSAutoLoad", value ? 1 : 0, true);
    }

    public bool GetPrefWSAutoSave()
    {
        return GetValueInteger("Preference", "WSAutoSave", 0, true) != 0;
    }

    public void SetPrefWSAutoSave(bool value)
    {
        SetValueInteger("Preference", "WSAutoSave", value ? 1 : 0, true);
    }

    public bool GetPrefWSAutoSaveConfirm()
    {
        return GetValueInteger("Preference", "WSAutoSaveConfirm", 0, true) != 0;
    }

    public void SetPrefWSAutoSaveConfirm(bool value)
    {
        SetValueInteger("Preference", "WSAutoSaveConfirm", value ? 1 : 0, true);
    }

    public bool GetPrefAnnoAutoLoad()
    {
        return GetValueInteger("Preference", "AnnoAutoLoad", 0, true) != 0;
    }

    public void SetPrefAnnoAutoLoad(bool value)
    {
        SetValueInteger("Preference", "AnnoAutoLoad", value ? 1 : 0, true);
    }

    public bool GetPrefAnnoAutoSave()
    {
        return GetValueInteger("Preference", "AnnoAutoSave", 0, true) != 0;
    }

    public void SetPrefAnnoAutoSave(bool value)
    {
        SetValueInteger("Preference", "AnnoAutoSave", value ? 1 : 0, true);
    }

    public bool GetPrefAnnoAutoSaveConfirm()
    {
        return GetValueInteger("Preference", "AnnoAutoSaveConfirm", 0, true) != 0;
    }

    public void SetPrefAnnoAutoSaveConfirm(bool value)
    {
        SetValueInteger("Preference", "AnnoAutoSaveConfirm", value ? 1 : 0, true);
    }

    /// <summary>
    /// ShowROI falls back to 0 (false).
    /// </summary>
    public bool GetPrefShowROI()
    {
        return GetValueInteger("Preference", "ShowROI", 0, true) != 0;
    }

    public void SetPrefShowROI(bool value)
    {
        SetValueInteger("Preference", "ShowROI", value ? 1 : 0, true);
    }

    /// <summary>
    /// Stored under the key ShowActiveBox; fallback 1 reads as true.
    /// </summary>
    public bool GetPrefActiveImageBox()
    {
        return GetValueInteger("Preference", "ShowActiveBox", 1, true) != 0;
    }

    public void SetPrefActiveImageBox(bool value)
    {
        SetValueInteger("Preference", "ShowActiveBox", value ? 1 : 0, true);
    }

    public bool GetPrefSingleMeasure()
    {
        return GetValueInteger("Preference", "SingleMeasure", 1, true) != 0;
    }

    public void SetPrefSingleMeasure(bool value)
    {
        SetValueInteger("Preference", "SingleMeasure", value ? 1 : 0, true);
    }

    /// <summary>
    /// Fallback 1, so this returns true unless 0 has been stored.
    /// </summary>
    public bool GetPrefDoNotSyncMultiPlane()
    {
        return GetValueInteger("Preference", "DoNotSyncMultiPlane", 1, true) != 0;
    }

    public void SetPrefDoNotSyncMultiPlane(bool value)
    {
        SetValueInteger("Preference", "DoNotSyncMultiPlane", value ? 1 : 0, true);
    }

    public bool GetPrefShowDICOMInfo()
    {
        return GetValueInteger("Preference", "ShowDICOMInfo", 0, true) != 0;
    }

    public void SetPrefShowDICOMInfo(bool value)
    {
        SetValueInteger("Preference", "ShowDICOMInfo", value ? 1 : 0, true);
    }

    public bool GetPrefAllowZoomOut()
    {
        return GetValueInteger("Preference", "AllowZoomOut", 0, true) != 0;
    }

    public void SetPrefAllowZoomOut(bool value)
    {
        SetValueInteger("Preference", "AllowZoomOut", value ? 1 : 0, true);
    }

    public int GetPrefTitleBarInfo()
    {
        return GetValueInteger("Preference", "TitleBarInfo", 0, true);
    }

    public void SetPrefTitleBarInfo(int value)
    {
        SetValueInteger("Preference", "TitleBarInfo", value, true);
    }

    public int GetPrefThumbListPages()
    {
        return GetValueInteger("Preference", "ThumbListPages", 2, true);
    }

    public void SetPrefThumbListPages(int value)
    {
        SetValueInteger("Preference", "ThumbListPages", value, true);
    }

    public int GetPrefThumbListWidth()
    {
        return GetValueInteger("Preference", "ThumbListWidth", 0, true);
    }

    public void SetPrefThumbListWidth(int value)
    {
        SetValueInteger("Preference", "ThumbListWidth", value, true);
    }

    public int GetPrefAutoLogoutTime()
    {
        return GetValueInteger("Preference", "AutoLogoutTime", 0, true);
    }

    public void SetPrefAutoLogoutTime(int value)
    {
        SetValueInteger("Preference", "AutoLogoutTime", value, true);
    }

    /// <summary>
    /// Stored under the key LastTab in the Preference section.
    /// </summary>
    public int GetLastSetting()
    {
        return GetValueInteger("Preference", "LastTab", 0, true);
    }

    public void SetLastSetting(int value)
    {
        SetValueInteger("Preference", "LastTab", value, true);
    }

    /// <summary>
    /// Each mouse button or modifier combination has its own Preference key, all with fallback 0,
    /// and the stored integers pass through unvalidated.
    /// </summary>
    public int GetPrefMouseDragLeft()
    {
        return GetValueInteger("Preference", "MouseDragLeft", 0, true);
    }

    public void SetPrefMouseDragLeft(int value)
    {
        SetValueInteger("Preference", "MouseDragLeft", value, true);
    }

    public int GetPrefMouseDragRight()
    {
        return GetValueInteger("Preference", "MouseDragRight", 0, true);
    }

    public void SetPrefMouseDragRight(int value)
    {
        SetValueInteger("Preference", "MouseDragRight", value, true);
    }

    public int GetPrefMouseDragMid()
    {
        return GetValueInteger("Preference", "MouseDragMid", 0, true);
    }

    public void SetPrefMouseDragMid(int value)
    {
        SetValueInteger("Preference", "MouseDragMid", value, true);
    }

    public int GetPrefMouseDragLR()
    {
        return GetValueInteger("Preference", "MouseDragLR", 0, true);
    }

    public void SetPrefMouseDragLR(int value)
    {
        SetValueInteger("Preference", "MouseDragLR", value, true);
    }

    public int GetPrefMouseDragShiftR()
    {
        return GetValueInteger("Preference", "MouseDragShiftR", 0, true);
    }

    public void SetPrefMouseDragShiftR(int value)
    {
        SetValueInteger("Preference", "MouseDragShiftR", value, true);
    }

    public int GetPrefMouseDragCtrlR()
    {
        return GetValueInteger("Preference", "MouseDragCtrlR", 0, true);
    }

    public void SetPrefMouseDragCtrlR(int value)
    {
        SetValueInteger("Preference", "MouseDragCtrlR", value, true);
    }

    public int GetPrefMouseClickLeft()
    {
        return GetValueInteger("Preference", "MouseClickLeft", 0, true);
    }

    public void SetPrefMouseClickLeft(int value)
    {
        SetValueInteger("Preference", "MouseClickLeft", value, true);
    }

    public int GetPrefMouseClickRight()
    {
        return GetValueInteger("Preference", "MouseClickRight", 0, true);
    }

    public void SetPrefMouseClickRight(int value)
    {
        SetValueInteger("Preference", "MouseClickRight", value, true);
    }

    public int GetPrefMouseClickMid()
    {
        return GetValueInteger("Preference", "MouseClickMid", 0, true);
    }

    public void SetPrefMouseClickMid(int value)
    {
        SetValueInteger("Preference", "MouseClickMid", value, true);
    }

    public bool GetWideView()
    {
        return GetValueInteger("Preference", "WideView", 0, true) != 0;
    }

    public void SetWideView(bool value)
    {
        SetValueInteger("Preference", "WideView", value ? 1 : 0, true);
    }

    /// <summary>
    /// From here most pairs use the Menu section; the FusionExport and print groups further down
    /// use their own sections.
    /// </summary>
    public int GetThumbnailPos()
    {
        return GetValueInteger("Menu", "ThumbnailPos", 0, true);
    }

    public void SetThumbnailPos(int value)
    {
        SetValueInteger("Menu", "ThumbnailPos", value, true);
    }

    public bool GetShowCaption()
    {
        return false;
    }

    public void SetShowCaption(bool value)
    {
        SetValueInteger("Menu", "Caption", value ? 1 : 0, true);
    }

    /// <summary>
    /// The key literals spell "Ovelay". All five overlay getters and setters use that spelling, so
    /// the entries they write are the ones they read back.
    /// </summary>
    public bool GetOverlayText()
    {
        return GetValueInteger("Menu", "OvelayText", 1, true) != 0;
    }

    public void SetOverlayText(bool value)
    {
        SetValueInteger("Menu", "OvelayText", value ? 1 : 0, true);
    }

    public bool GetOverlayAnno()
    {
        return GetValueInteger("Menu", "OvelayAnno", 1, true) != 0;
    }

    public void SetOverlayAnno(bool value)
    {
        SetValueInteger("Menu", "OvelayAnno", value ? 1 : 0, true);
    }

    /// <summary>
    /// The shutter overlay falls back to 0, while text, annotation, scout and ruler fall back to 1.
    /// </summary>
    public bool GetOverlayShutter()
    {
        return GetValueInteger("Menu", "OvelayShutter", 0, true) != 0;
    }

    public void SetOverlayShutter(bool value)
    {
        SetValueInteger("Menu", "OvelayShutter", value ? 1 : 0, true);
    }

    public bool GetOverlayScout()
    {
        return GetValueInteger("Menu", "OvelayScout", 1, true) != 0;
    }

    public void SetOverlayScout(bool value)
    {
        SetValueInteger("Menu", "OvelayScout", value ? 1 : 0, true);
    }

    public bool GetOverlayRuler()
    {
        return GetValueInteger("Menu", "OvelayRuler", 1, true) != 0;
    }

    public void SetOverlayRuler(bool value)
    {
        SetValueInteger("Menu", "OvelayRuler", value ? 1 : 0, true);
    }

    public int GetDisplaySync()
    {
        return GetValueInteger("Menu", "DisplaySync", 0, true);
    }

    public void SetDisplaySync(int value)
    {
        SetValueInteger("Menu", "DisplaySync", value, true);
    }

    public bool GetShowScrollV()
    {
        return GetValueInteger("Menu", "ScrollV", 0, true) != 0;
    }

    public void SetShowScrollV(bool value)
    {
        SetValueInteger("Menu", "ScrollV", value ? 1 : 0, true);
    }

    public bool GetShowSplitBar()
    {
        return GetValueInteger("Menu", "SplitBar", 0, true) != 0;
    }

    public void SetShowSplitBar(bool value)
    {
        SetValueInteger("Menu", "SplitBar", value ? 1 : 0, true);
    }

    /// <summary>
    /// Writes under the caller's id in the Menu section, which also holds fixed keys such as
    /// StackMode and ApplyType; an id equal to one of those shares its entry. GetComboDefault reads
    /// the same entry.
    /// </summary>
    public void SetComboDefault(string id, string value)
    {
        SetValueString("Menu", id, value, true);
    }

    public bool GetDisplayStack()
    {
        return GetValueInteger("Menu", "StackMode", 0, true) != 0;
    }

    public void SetDisplayStack(bool value)
    {
        SetValueInteger("Menu", "StackMode", value ? 1 : 0, true);
    }

    public bool GetDisplayPageMode()
    {
        return GetValueInteger("Menu", "PageMode", 0, true) != 0;
    }

    public void SetDisplayPageMode(bool value)
    {
        SetValueInteger("Menu", "PageMode", value ? 1 : 0, true);
    }

    public bool GetScoutSimple()
    {
        return GetValueInteger("Menu", "SimpleScout", 0, true) != 0;
    }

    public void SetScoutSimple(bool value)
    {
        SetValueInteger("Menu", "SimpleScout", value ? 1 : 0, true);
    }

    /// <summary>
    /// Casts the stored integer straight to ApplyType without Enum.IsDefined, so a number outside
    /// the declared members comes back as an unnamed enum value.
    /// </summary>
    public ApplyType GetApplyType()
    {
        return (ApplyType)GetValueInteger("Menu", "ApplyType", 0, true);
    }

    public void SetApplyType(ApplyType value)
    {
        SetValueInteger("Menu", "ApplyType", (int)value, true);
    }

    /// <summary>
    /// Fallback width 500; no minimum or maximum is enforced.
    /// </summary>
    public int GetFloatingWidth()
    {
        return GetValueInteger("Menu", "FloatingWidth", 500, true);
    }

    public void SetFloatingWidth(int value)
    {
        SetValueInteger("Menu", "FloatingWidth", value, true);
    }

    /// <summary>
    /// CheckAxial, CheckCoronal, CheckSagittal and CheckPet fall back to 0 (false), while
    /// DateFolder further down falls back to 1 (true).
    /// </summary>
    public bool GetFusionExportCheckAxial()
    {
        return GetValueInteger("FusionExport", "CheckAxial", 0, true) != 0;
    }

    public void SetFusionExportCheckAxial(bool value)
    {
        SetValueInteger("FusionExport", "CheckAxial", value ? 1 : 0, true);
    }

    public bool GetFusionExportCheckCoronal()
    {
        return GetValueInteger("FusionExport", "CheckCoronal", 0, true) != 0;
    }

    public void SetFusionExportCheckCoronal(bool value)
    {
        SetValueInteger("FusionExport", "CheckCoronal", value ? 1 : 0, true);
    }

    public bool GetFusionExportCheckSagittal()
    {
        return GetValueInteger("FusionExport", "CheckSagittal", 0, true) != 0;
    }

    public void SetFusionExportCheckSagittal(bool value)
    {
        SetValueInteger("FusionExport", "CheckSagittal", value ? 1 : 0, true);
    }

    public bool GetFusionExportCheckPet()
    {
        return GetValueInteger("FusionExport", "CheckPet", 0, true) != 0;
    }

    public void SetFusionExportCheckPet(bool value)
    {
        SetValueInteger("FusionExport", "CheckPet", value ? 1 : 0, true);
    }

    public int GetFusionExportRotation()
    {
        return GetValueInteger("FusionExport", "Rotation", 0, true);
    }

    public void SetFusionExportRotation(int value)
    {
        SetValueInteger("FusionExport", "Rotation", value, true);
    }

    /// <summary>
    /// Fallback is empty, and the path is not checked for existence here.
    /// </summary>
    public string GetFusionExportPath()
    {
        return GetValueString("FusionExport", "Path", "", true);
    }

    public void SetFusionExportPath(string value)
    {
        SetValueString("FusionExport", "Path", value, true);
    }

    public bool GetFusionExportDate()
    {
        return GetValueInteger("FusionExport", "DateFolder", 1, true) != 0;
    }

    public void SetFusionExportDate(bool value)
    {
        SetValueInteger("FusionExport", "DateFolder", value ? 1 : 0, true);
    }

    /// <summary>
    /// CineYoyo and CineLoop are separate keys; nothing here prevents both from being true at once.
    /// </summary>
    public bool GetCineYoyo()
    {
        return GetValueInteger("Menu", "CineYoyo", 0, true) != 0;
    }

    public void SetCineYoyo(bool value)
    {
        SetValueInteger("Menu", "CineYoyo", value ? 1 : 0, true);
    }

    public bool GetCineLoop()
    {
        return GetValueInteger("Menu", "CineLoop", 0, true) != 0;
    }

    public void SetCineLoop(bool value)
    {
        SetValueInteger("Menu", "CineLoop", value ? 1 : 0, true);
    }

    /// <summary>
    /// The first print entry that passes false as the last helper argument; the fallback -1 is
    /// returned when no index is stored.
    /// </summary>
    public int GetLastDICOMPrinter()
    {
        return GetValueInteger("Print", "LastDICOMPrinter", -1, false);
    }

    public void SetLastDICOMPrinter(int value)
    {
        SetValueInteger("Print", "LastDICOMPrinter", value, false);
    }

    /// <summary>
    /// The fallback is a fixed string, and the stored value gets no length or character check.
    /// </summary>
    public string GetCallingAETitle()
    {
        return GetValueString("Print", "CallingAE", "PRINENIA", false);
    }

    public void SetCallingAETitle(string value)
    {
        SetValueString("Print", "CallingAE", value, false);
    }

    /// <summary>
    /// dcm selects the DICOMPrint section when true and PaperPrint when false. Both sections use
    /// the same key names, so each print option has two independent values; for example,
    /// GetPrintRange(true) reads DICOMPrint/Range and GetPrintRange(false) reads PaperPrint/Range.
    /// </summary>
    public int GetPrintRange(bool dcm)
    {
        return dcm
            ? GetValueInteger("DICOMPrint", "Range", 0, false)
            : GetValueInteger("PaperPrint", "Range", 0, false);
    }

    /// <summary>
    /// Writes only the section chosen by dcm and leaves the other section's value untouched.
    /// </summary>
    public void SetPrintRange(bool dcm, int value)
    {
        if (dcm)
        {
            SetValueInteger("DICOMPrint", "Range", value, false);
        }
        else
        {
            SetValueInteger("PaperPrint", "Range", value, false);
        }
    }

    /// <summary>
    /// Copies fall back to 1 in either section.
    /// </summary>
    public int GetPrintCopy(bool dcm)
    {
        return dcm
            ? GetValueInteger("DICOMPrint", "Copy", 1, false)
            : GetValueInteger("PaperPrint", "Copy", 1, false);
    }

    public void SetPrintCopy(bool dcm, int value)
    {
        if (dcm)
        {
            SetValueInteger("DICOMPrint", "Copy", value, false);
        }
        else
        {
            SetValueInteger("PaperPrint", "Copy", value, false);
        }
    }

    /// <summary>
    /// All four margins fall back to 5 in either section, and they are read and written
    /// independently.
    /// </summary>
    public int GetPrintMarginLeft(bool dcm)
    {
        return dcm
            ? GetValueInteger("DICOMPrint", "MarginLeft", 5, false)
            : GetValueInteger("PaperPrint", "MarginLeft", 5, false);
    }

    public void SetPrintMarginLeft(bool dcm, int value)
    {
        if (dcm)
        {
            SetValueInteger("DICOMPrint", "MarginLeft", value, false);
        }
        else
        {
            SetValueInteger("PaperPrint", "MarginLeft", value, false);
        }
    }

    public int GetPrintMarginTop(bool dcm)
    {
        return dcm
            ? GetValueInteger("DICOMPrint", "MarginTop", 5, false)
            : GetValueInteger("PaperPrint", "MarginTop", 5, false);
    }

    public void SetPrintMarginTop(bool dcm, int value)
    {
        if (dcm)
        {
            SetValueInteger("DICOMPrint", "MarginTop", value, false);
        }
        else
        {
            SetValueInteger("PaperPrint", "MarginTop", value, false);
        }
    }

    public int GetPrintMarginRight(bool dcm)
    {
        return dcm
            ? GetValueInteger("DICOMPrint", "MarginRight", 5, false)
            : GetValueInteger("PaperPrint", "MarginRight", 5, false);
    }

    public void SetPrintMarginRight(bool dcm, int value)
    {
        if (dcm)
        {
            SetValueInteger("DICOMPrint", "MarginRight", value, false);
        }
        else
        {
            SetValueInteger("PaperPrint", "MarginRight", value, false);
        }
    }

    public int GetPrintMarginBottom(bool dcm)
    {
        return dcm
            ? GetValueInteger("DICOMPrint", "MarginBottom", 5, false)
            : GetValueInteger("PaperPrint", "MarginBottom", 5, false);
    }

    public void SetPrintMarginBottom(bool dcm, int value)
    {
        if (dcm)
        {
            SetValueInteger("DICOMPrint", "MarginBottom", value, false);
        }
        else
        {
            SetValueInteger("PaperPrint", "MarginBottom", value, false);
        }
    }

    /// <summary>
    /// The image margin exists only in PaperPrint, so it takes no dcm flag.
    /// </summary>
    public int GetPrintMarginImage()
    {
        return GetValueInteger("PaperPrint", "MarginImage", 0, false);
    }

    public void SetPrintMarginImage(int value)
    {
        SetValueInteger("PaperPrint", "MarginImage", value, false);
    }

    /// <summary>
    /// ShowInfo, ShowAnno and ShowRuler are returned as integers, not booleans, with fallback 1.
    /// </summary>
    public int GetPrintShowInfo(bool dcm)
    {
        return dcm
            ? GetValueInteger("DICOMPrint", "ShowInfo", 1, false)
            : GetValueInteger("PaperPrint", "ShowInfo", 1, false);
    }

    public void SetPrintShowInfo(bool dcm, int value)
    {
        if (dcm)
        {
            SetValueInteger("DICOMPrint", "ShowInfo", value, false);
        }
        else
        {
            SetValueInteger("PaperPrint", "ShowInfo", value, false);
        }
    }

    public int GetPrintShowAnno(bool dcm)
    {
        return dcm
            ? GetValueInteger("DICOMPrint", "ShowAnno", 1, false)
            : GetValueInteger("PaperPrint", "ShowAnno", 1, false);
    }

    public void SetPrintShowAnno(bool dcm, int value)
    {
        if (dcm)
        {
            SetValueInteger("DICOMPrint", "ShowAnno", value, false);
        }
        else
        {
            SetValueInteger("PaperPrint", "ShowAnno", value, false);
        }
    }

    public int GetPrintShowRuler(bool dcm)
    {
        return dcm
            ? GetValueInteger("DICOMPrint", "ShowRuler", 1, false)
            : GetValueInteger("PaperPrint", "ShowRuler", 1, false);
    }

    public void SetPrintShowRuler(bool dcm, int value)
    {
        if (dcm)
        {
            SetValueInteger("DICOMPrint", "ShowRuler", value, false);
        }
        else
        {
            SetValueInteger("PaperPrint", "ShowRuler", value, false);
        }
    }

    /// <summary>
    /// Font size falls back to 12 and line size to 2, with no clamping in either section.
    /// </summary>
    public int GetPrintFontSize(bool dcm)
    {
        return dcm
            ? GetValueInteger("DICOMPrint", "FontSize", 12, false)
            : GetValueInteger("PaperPrint", "FontSize", 12, false);
    }

    public void SetPrintFontSize(bool dcm, int value)
    {
        if (dcm)
        {
            SetValueInteger("DICOMPrint", "FontSize", value, false);
        }
        else
        {
            SetValueInteger("PaperPrint", "FontSize", value, false);
        }
    }

    public int GetPrintLineSize(bool dcm)
    {
        return dcm
            ? GetValueInteger("DICOMPrint", "LineSize", 2, false)
            : GetValueInteger("PaperPrint", "LineSize", 2, false);
    }

    public void SetPrintLineSize(bool dcm, int value)
    {
        if (dcm)
        {
            SetValueInteger("DICOMPrint", "LineSize", value, false);
        }
        else
        {
            SetValueInteger("PaperPrint", "LineSize", value, false);
        }
    }

    /// <summary>
    /// Zoom and ZoomAlign fall back to 0, and ZoomRatio falls back to 100.
    /// </summary>
    public int GetPrintZoom(bool dcm)
    {
        return dcm
            ? GetValueInteger("DICOMPrint", "Zoom", 0, false)
            : GetValueInteger("PaperPrint", "Zoom", 0, false);
    }

    public void SetPrintZoom(bool dcm, int value)
    {
        if (dcm)
        {
            SetValueInteger("DICOMPrint", "Zoom", value, false);
        }
        else
        {
            SetValueInteger("PaperPrint", "Zoom", value, false);
        }
    }

    public int GetPrintZoomRatio(bool dcm)
    {
        return dcm
            ? GetValueInteger("DICOMPrint", "ZoomRatio", 100, false)
            : GetValueInteger("PaperPrint", "ZoomRatio", 100, false);
    }

    public void SetPrintZoomRatio(bool dcm, int value)
    {
        if (dcm)
        {
            SetValueInteger("DICOMPrint", "ZoomRatio", value, false);
        }
        else
        {
            SetValueInteger("PaperPrint", "ZoomRatio", value, false);
        }
    }

    public int GetPrintZoomAlign(bool dcm)
    {
        return dcm
            ? GetValueInteger("DICOMPrint", "ZoomAlign", 0, false)
            : GetValueInteger("PaperPrint", "ZoomAlign", 0, false);
    }

    public void SetPrintZoomAlign(bool dcm, int value)
    {
        if (dcm)
        {
            SetValueInteger("DICOMPrint", "ZoomAlign", value, false);
        }
        else
        {
            SetValueInteger("PaperPrint", "ZoomAlign", value, false);
        }
    }

    /// <summary>
    /// LayoutV and LayoutH each fall back to 1, so an unset layout reads as 1 by 1.
    /// </summary>
    public int GetPrintLayoutV(bool dcm)
    {
        return dcm
            ? GetValueInteger("DICOMPrint", "LayoutV", 1, false)
            : GetValueInteger("PaperPrint", "LayoutV", 1, false);
    }

    public void SetPrintLayoutV(bool dcm, int value)
    {
        if (dcm)
        {
            SetValueInteger("DICOMPrint", "LayoutV", value, false);
        }
        else
        {
            SetValueInteger("PaperPrint", "LayoutV", value, false);
        }
    }

    public int GetPrintLayoutH(bool dcm)
    {
        return dcm
            ? GetValueInteger("DICOMPrint", "LayoutH", 1, false)
            : GetValueInteger("PaperPrint", "LayoutH", 1, false);
    }

    public void SetPrintLayoutH(bool dcm, int value)
    {
        if (dcm)
        {
            SetValueInteger("DICOMPrint", "LayoutH", value, false);
        }
        else
        {
            SetValueInteger("PaperPrint", "LayoutH", value, false);
        }
    }

    /// <summary>
    /// Header and footer text exist only for paper printing, and each falls back to empty.
    /// </summary>
    public string GetPrintHeader()
    {
        return GetValueString("PaperPrint", "Header", "", false);
    }

    public void SetPrintHeader(string value)
    {
        SetValueString("PaperPrint", "Header", value, false);
    }

    public string GetPrintFooter()
    {
        return GetValueString("PaperPrint", "Footer", "", false);
    }

    public void SetPrintFooter(string value)
    {
        SetValueString("PaperPrint", "Footer", value, false);
    }

    /// <summary>
    /// The stored int is narrowed to short by an unchecked cast in the default context, so values
    /// outside -32768..32767 wrap; for example, 70000 becomes 4464. Fallback 9.
    /// </summary>
    public short GetPrintPaper()
    {
        return (short)GetValueInteger("PaperPrint", "PaperType", 9, false);
    }

    public void SetPrintPaper(short value)
    {
        // var makes intValue a short, which widens implicitly to int in the call, so every short
        // round-trips exactly.
        var intValue = value;
        SetValueInteger("PaperPrint", "PaperType", intValue, false);
    }

    /// <summary>
    /// Both paper dimensions fall back to 0.0.
    /// </summary>
    public double GetPrintPaperHeight()
    {
        return GetValueDouble("PaperPrint", "PaperHeight", 0.0, false);
    }

    public void SetPrintPaperHeight(double value)
    {
        SetValueDouble("PaperPrint", "PaperHeight", value, false);
    }

    public double GetPrintPaperWidth()
    {
        return GetValueDouble("PaperPrint", "PaperWidth", 0.0, false);
    }

    public void SetPrintPaperWidth(double value)
    {
        SetValueDouble("PaperPrint", "PaperWidth", value, false);
    }

    /// <summary>
    /// Uses the same short narrowing as GetPrintPaper, with fallback 1.
    /// </summary>
    public short GetPrintOrt()
    {
        return (short)GetValueInteger("PaperPrint", "PaperOrt", 1, false);
    }

    public void SetPrintOrt(short value)
    {
        // intValue is a short here as well and widens to int without loss.
        var intValue = value;
        SetValueInteger("PaperPrint", "PaperOrt", intValue, false);
    }

    /// <summary>
    /// Holds LUT names without path or extension. The whole list is replaced each time ReadColorLUT
    /// runs, and it is empty when the folder is missing.
    /// </summary>
    public IReadOnlyList<string> ColorLuts { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// The base constructor runs first, so ReadColorLUT sees whatever ApplicationDirectory the base
    /// has set.
    /// </summary>
    public PrineNiaSettings(string? applicationDirectory = null)
        : base(applicationDirectory)
    {
        ReadColorLUT();
    }

    public void ReadColorLUT()
    {
        // The LUT folder sits directly under ApplicationDirectory.
        var lutDirectory = Path.Combine(ApplicationDirectory, "LUT");
        // A missing folder yields an empty list instead of letting EnumerateFiles throw
        // DirectoryNotFoundException. OfType drops the nulls that the nullable return of
        // GetFileNameWithoutExtension allows. Sorting ignores case, so "abc" precedes "Abd", where
        // ordinal order would put "Abd" first.
        ColorLuts = Directory.Exists(lutDirectory)
            ? Directory
                .EnumerateFiles(lutDirectory, "*.lut")
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>()
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray()
            : Array.Empty<string>();
    }

    public string GetFontFace()
    {
        // A non-empty StartFontFace takes precedence. Only when it is empty is the stored FontFace
        // read, with DefaultFontFace as the fallback.
        if (StartFontFace.Length != 0)
        {
            return StartFontFace;
        }

        return GetValueString("Preference", "FontFace", DefaultFontFace, true);
    }

    public int GetFontSize()
    {
        // Fallback -1 marks a missing value, and any stored value of zero or less is handled the
        // same way.
        var size = GetValueInteger("Preference", "FontSize", -1, true);
        // The chain is: the stored size if positive, else StartFontSize if positive, else 14, then
        // clamped to 10..24. For example, stored 0 with StartFontSize 30 gives 30, clamped to 24;
        // a stored 8 gives 10.
        return Math.Clamp(size > 0 ? size : StartFontSize > 0 ? StartFontSize : 14, 10, 24);
    }

    public bool CheckStationNameForSliceLocation(string station)
    {
        // Splits the stored list on commas and needs an exact, case-sensitive match with no
        // trimming. With "CT1, CT2" stored, "CT2" does not match, because the second item is "
        // CT2" with a leading space.
        return Array.Exists(
            GetPrefStationNameForSliceLocation().Split(','),
            value => StringComparer.Ordinal.Equals(value, station));
    }

    public string GetComboDefault(string id)
    {
        var value = GetValueString("Menu", id, "", true);
        // A stored non-empty value wins. Otherwise only the Measure, Marking and Text ids have
        // built-in fallbacks, and any other id yields an empty string.
        return value.Length != 0
            ? value
            : id switch
            {
                "Measure" => "Distance",
                "Marking" => "Line",
                "Text" => "TextLarge",
                _ => ""
            };
    }

    /// <summary>
    /// Each edge has its own Preference key with fallback 0, so an unset rectangle comes back with
    /// every edge at 0 and nothing here marks it as unset.
    /// </summary>
    public WindowBounds GetMainWindowRect()
    {
        return new WindowBounds(
            GetValueInteger("Preference", "MainLeft", 0, true),
            GetValueInteger("Preference", "MainTop", 0, true),
            GetValueInteger("Preference", "MainRight", 0, true),
            GetValueInteger("Preference", "MainBottom", 0, true));
    }

    /// <summary>
    /// Four separate writes with no check that Right is at least Left or Bottom at least Top.
    /// </summary>
    public void SetMainWindowRect(WindowBounds value)
    {
        SetValueInteger("Preference", "MainLeft", value.Left, true);
        SetValueInteger("Preference", "MainTop", value.Top, true);
        SetValueInteger("Preference", "MainRight", value.Right, true);
        SetValueInteger("Preference", "MainBottom", value.Bottom, true);
    }

    /// <summary>
    /// Same layout as the main window rectangle, but under the MIPMPR section with Rect-prefixed
    /// keys.
    /// </summary>
    public WindowBounds Get3DWindowRect()
    {
        return new WindowBounds(
            GetValueInteger("MIPMPR", "RectLeft", 0, true),
            GetValueInteger("MIPMPR", "RectTop", 0, true),
            GetValueInteger("MIPMPR", "RectRight", 0, true),
            GetValueInteger("MIPMPR", "RectBottom", 0, true));
    }

    public void Set3DWindowRect(WindowBounds value)
    {
        SetValueInteger("MIPMPR", "RectLeft", value.Left, true);
        SetValueInteger("MIPMPR", "RectTop", value.Top, true);
        SetValueInteger("MIPMPR", "RectRight", value.Right, true);
        SetValueInteger("MIPMPR", "RectBottom", value.Bottom, true);
    }

    /// <summary>
    /// The stored integers become the double coordinates of a Point, with fallback 200,200.
    /// </summary>
    public Point GetPrefThumbListPos()
    {
        return new Point(
            GetValueInteger("Preference", "ThumbListPosX", 200, true),
            GetValueInteger("Preference", "ThumbListPosY", 200, true));
    }

    public void SetPrefThumbListPos(Point value)
    {
        // The checked cast truncates toward zero (150.7 becomes 150, -3.9 becomes -3) and throws
        // OverflowException for NaN or values beyond the int range, instead of wrapping.
        SetValueInteger("Preference", "ThumbListPosX", checked((int)value.X), true);
        SetValueInteger("Preference", "ThumbListPosY", checked((int)value.Y), true);
    }

    /// <summary>
    /// Uses the same integer encoding as the thumbnail list position, stored in the Menu section.
    /// </summary>
    public Point GetFloatingPos()
    {
        return new Point(
            GetValueInteger("Menu", "FloatingPosX", 200, true),
            GetValueInteger("Menu", "FloatingPosY", 200, true));
    }

    /// <summary>
    /// Uses the same checked conversion as SetPrefThumbListPos, so a NaN or out-of-range coordinate
    /// throws before anything is written.
    /// </summary>
    public void SetFloatingPos(Point value)
    {
        SetValueInteger("Menu", "FloatingPosX", checked((int)value.X), true);
        SetValueInteger("Menu", "FloatingPosY", checked((int)value.Y), true);
    }

    /// <summary>
    /// Falls back to 0,0 rather than the 200,200 the other positions use.
    /// </summary>
    public Point GetFusionPos()
    {
        return new Point(
            GetValueInteger("Menu", "FusionPosX", 0, true),
            GetValueInteger("Menu", "FusionPosY", 0, true));
    }

    /// <summary>
    /// If X converts but Y overflows, X has already been written when the exception is thrown.
    /// </summary>
    public void SetFusionPos(Point value)
    {
        SetValueInteger("Menu", "FusionPosX", checked((int)value.X), true);
        SetValueInteger("Menu", "FusionPosY", checked((int)value.Y), true);
    }

    /// <summary>
    /// Negative stored values are raised to 0, because the WPF Size constructor throws
    /// ArgumentException for a negative width or height.
    /// </summary>
    public Size GetFusionSize()
    {
        return new Size(
            Math.Max(0, GetValueInteger("Menu", "FusionWidth", 0, true)),
            Math.Max(0, GetValueInteger("Menu", "FusionHeight", 0, true)));
    }

    /// <summary>
    /// Stores plain ints unclamped; a negative value is only corrected when GetFusionSize reads it
    /// back.
    /// </summary>
    public void SetFusionSize(int width, int height)
    {
        SetValueInteger("Menu", "FusionWidth", width, true);
        SetValueInteger("Menu", "FusionHeight", height, true);
    }
}
