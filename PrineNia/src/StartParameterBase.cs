/*
 * Holds viewer options read from a start-parameter document: directory paths, permission flags,
 * font and icon, identity attributes, display modes, the active slice and the monitor layout. Each
 * Read method looks for one child element of the given parent and changes its properties only when
 * that element exists, so absent sections keep whatever value was there before. ResetOptions
 * restores the initializer defaults, and StartParameter calls it before these readers so a new
 * document does not inherit values from an earlier one. Attribute, Integer and Number turn missing
 * or unparsable text into fixed fallback values for both classes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Peldevio.Startup;

namespace PrineNia
{
    /// <summary>
    /// スタートパラメーターの基底クラスです。
    /// </summary>
    public class StartParameterBase
    {
        /// <summary>
        /// ユーザー設定ディレクトリのパスです。
        /// </summary>
        public string UserSettingsPath { get; set; } = "";

        /// <summary>
        /// クライアント設定ディレクトリのパスです。
        /// </summary>
        public string ClientSettingsPath { get; set; } = "";

        /// <summary>
        /// クライアントユーザー設定ディレクトリのパスです。
        /// </summary>
        public string ClientUserSettingsPath { get; set; } = "";

        /// <summary>
        /// DICOMファイルへの出力機能が使用可能かです。
        /// </summary>
        public bool AtOutputDicomFile { get; set; }

        /// <summary>
        /// 注釈の保存が使用可能かです。
        /// </summary>
        public bool AtSaveAnnotation { get; set; }

        /// <summary>
        /// ワークスペースの保存が使用可能かです。
        /// </summary>
        public bool AtSaveWorkspace { get; set; }

        /// <summary>
        /// 計測ファイルへの出力機能が使用可能かです。
        /// </summary>
        public bool AtExportMeasurement { get; set; }

        /// <summary>
        /// 画像のフラグ保存機能が使用可能かです。
        /// </summary>
        public bool AtSaveImageFlag { get; set; }

        /// <summary>
        /// 操作履歴の参照が使用可能かです。
        /// </summary>
        public bool AtReferOperationLog { get; set; }

        /// <summary>
        /// 患者属性のマスク解除機能が使用可能かです。
        /// </summary>
        public bool AtCancelPatientMask { get; set; }

        /// <summary>
        /// ハードコピー(DICOM)機能が使用可能かです。
        /// </summary>
        public bool AtOutputDicomPrint { get; set; }

        /// <summary>
        /// ハードコピー(Windows)機能が使用可能かです。
        /// </summary>
        public bool AtOutputWindowsPrint { get; set; }

        /// <summary>
        /// 患者属性がマスクされているかです。
        /// </summary>
        public bool AtPatientMask { get; set; } = true;

        /// <summary>
        /// 表示フォントの名前です。
        /// </summary>
        public string FontName { get; set; } = "";

        /// <summary>
        /// 文字の大きさを意味する数値です。
        /// </summary>
        public int FontSize { get; set; } = -1;

        /// <summary>
        /// 表示アイコンのサイズを意味する文字列です。
        /// </summary>
        public string IconSize { get; set; } = "";

        /// <summary>
        /// バージョンの文字列です。
        /// </summary>
        public string Version { get; set; } = "";

        /// <summary>
        /// ユーザーIDの文字列です。
        /// </summary>
        public string UserId { get; set; } = "";

        /// <summary>
        /// ユーザー表示名の文字列です。
        /// </summary>
        public string UserName { get; set; } = "";

        /// <summary>
        /// ライセンスキーを表す文字列です。
        /// </summary>
        public string LicenseKey { get; set; } = "";

        /// <summary>
        /// 横長モードかを表す数値:有効=1、無効=0、設定値を使用=-1です。
        /// </summary>
        public int WideView { get; set; } = -1;

        /// <summary>
        /// 指定したモニター数を表す数値:1以上の整数、設定値を使用=-1です。
        /// </summary>
        public int MonitorCount { get; set; } = -1;

        /// <summary>
        /// 重ね表示のシリーズを同期するかです。
        /// </summary>
        public bool OverlayAll { get; set; } = true;

        /// <summary>
        /// アクティブなスライスの SOP Instance UID です。
        /// </summary>
        public string ActiveSliceUid { get; set; } = "";

        /// <summary>
        /// 一時ディレクトリのパスです。
        /// </summary>
        public string TemporaryDirectoryPath { get; set; } = "";

        /// <summary>
        /// HangingProtocol のノードを格納するリストです。
        /// </summary>
        public List<StartMonitor> Monitors { get; } = new();

        /// <summary>
        /// Copies each value from a fresh instance, so the defaults are defined once by the
        /// property initializers. A new property must also be copied here, or it will keep its
        /// value between reads. Monitors has no setter, so it is emptied rather than replaced.
        /// </summary>
        protected void ResetOptions()
        {
            var defaults = new StartParameterBase();
            UserSettingsPath = defaults.UserSettingsPath;
            ClientSettingsPath = defaults.ClientSettingsPath;
            ClientUserSettingsPath = defaults.ClientUserSettingsPath;
            AtOutputDicomFile = defaults.AtOutputDicomFile;
            AtSaveAnnotation = defaults.AtSaveAnnotation;
            AtSaveWorkspace = defaults.AtSaveWorkspace;
            AtExportMeasurement = defaults.AtExportMeasurement;
            AtSaveImageFlag = defaults.AtSaveImageFlag;
            AtReferOperationLog = defaults.AtReferOperationLog;
            AtCancelPatientMask = defaults.AtCancelPatientMask;
            AtOutputDicomPrint = defaults.AtOutputDicomPrint;
            AtOutputWindowsPrint = defaults.AtOutputWindowsPrint;
            AtPatientMask = defaults.AtPatientMask;
            FontName = defaults.FontName;
            FontSize = defaults.FontSize;
            IconSize = defaults.IconSize;
            Version = defaults.Version;
            UserId = defaults.UserId;
            UserName = defaults.UserName;
            LicenseKey = defaults.LicenseKey;
            WideView = defaults.WideView;
            MonitorCount = defaults.MonitorCount;
            OverlayAll = defaults.OverlayAll;
            ActiveSliceUid = defaults.ActiveSliceUid;
            TemporaryDirectoryPath = defaults.TemporaryDirectoryPath;
            Monitors.Clear();
        }

        /// <summary>
        /// 権限ノードを読み込みます。
        /// </summary>
        public void ReadAuthority(XElement parent)
        {
            // A missing Authority node leaves every flag unchanged, which after ResetOptions means
            // all false except AtPatientMask.
            XElement authority = parent.Element("Authority");
            if (authority is null)
            {
                return;
            }

            // Each flag changes only when its element exists, and it is true only for the exact
            // text True; e.g. true or 1 give false.
            if (authority.Element("OutputDicomFile") is { } outputDicomFile)
            {
                AtOutputDicomFile = outputDicomFile.Value == "True";
            }

            if (authority.Element("SaveAnnotation") is { } saveAnnotation)
            {
                AtSaveAnnotation = saveAnnotation.Value == "True";
            }

            if (authority.Element("SaveWorkspace") is { } saveWorkspace)
            {
                AtSaveWorkspace = saveWorkspace.Value == "True";
            }

            if (authority.Element("ExportMeasurement") is { } exportMeasurement)
            {
                AtExportMeasurement = exportMeasurement.Value == "True";
            }

            if (authority.Element("SaveImageFlag") is { } saveImageFlag)
            {
                AtSaveImageFlag = saveImageFlag.Value == "True";
            }

            if (authority.Element("ReferOperationLog") is { } referOperationLog)
            {
                AtReferOperationLog = referOperationLog.Value == "True";
            }

            if (authority.Element("CancelPatientMask") is { } cancelPatientMask)
            {
                AtCancelPatientMask = cancelPatientMask.Value == "True";
            }

            if (authority.Element("OutputDicomPrint") is { } outputDicomPrint)
            {
                AtOutputDicomPrint = outputDicomPrint.Value == "True";
            }

            if (authority.Element("OutputWindowsPrint") is { } outputWindowsPrint)
            {
                AtOutputWindowsPrint = outputWindowsPrint.Value == "True";
            }

            // A present PatientMask with any text other than True turns masking off, even though
            // the default is true.
            if (authority.Element("PatientMask") is { } patientMask)
            {
                AtPatientMask = patientMask.Value == "True";
            }
        }

        /// <summary>
        /// フォントノードを読み込みます。
        /// </summary>
        public void ReadFont(XElement parent)
        {
            XElement node = parent.Element("Font");
            if (node is null)
            {
                return;
            }

            // A present but empty Name sets an empty font name.
            if (node.Element("Name") is { } name)
            {
                FontName = name.Value;
            }

            // An empty Size keeps the current FontSize, while a non-numeric one sets 0 through
            // Integer.
            if (node.Element("Size") is { Value.Length: > 0 } size)
            {
                FontSize = Integer(size.Value);
            }
        }

        /// <summary>
        /// アイコンノードを読み込みます。
        /// </summary>
        public void ReadIcon(XElement parent)
        {
            // A missing Icon or Size keeps IconSize, while an empty Size sets it to an empty
            // string.
            XElement size = parent.Element("Icon")?.Element("Size");
            if (size is not null)
            {
                IconSize = size.Value;
            }
        }

        /// <summary>
        /// ユーザー設定ノードを読み込みます。
        /// </summary>
        public void ReadUserSettings(XElement parent)
        {
            // As with the other directory readers, an element that is present but empty overwrites
            // the path with an empty string.
            XElement directory = parent.Element("UserSettings")?.Element("DirectoryPath");
            if (directory is not null)
            {
                UserSettingsPath = directory.Value;
            }
        }

        /// <summary>
        /// クライアント設定ノードを読み込みます。
        /// </summary>
        public void ReadClientSettings(XElement parent)
        {
            // A missing ClientSettings or DirectoryPath element keeps the current path.
            XElement directory = parent.Element("ClientSettings")?.Element("DirectoryPath");
            if (directory is not null)
            {
                ClientSettingsPath = directory.Value;
            }
        }

        /// <summary>
        /// クライアントユーザー設定ノードを読み込みます。
        /// </summary>
        public void ReadClientUserSettings(XElement parent)
        {
            // A missing ClientUserSettings or DirectoryPath element keeps the current path.
            XElement directory = parent.Element("ClientUserSettings")?.Element("DirectoryPath");
            if (directory is not null)
            {
                ClientUserSettingsPath = directory.Value;
            }
        }

        /// <summary>
        /// ディレクトリノードを読み込みます。
        /// </summary>
        public void ReadDirectorySettings(XElement parent)
        {
            // Reads TemporaryDirectoryPath from DirectorySettings and keeps the current value when
            // either element is missing.
            XElement directory = parent.Element("DirectorySettings")?.Element("TemporaryDirectoryPath");
            if (directory is not null)
            {
                TemporaryDirectoryPath = directory.Value;
            }
        }

        /// <summary>
        /// 設定ノードからオーバーレイのノードを読み込みます。
        /// </summary>
        public void ReadOverlay(XElement parent)
        {
            XElement node = parent.Element("Overlay")?.Element("All");
            if (node is not null)
            {
                // Any text other than True, including an empty element, turns OverlayAll off; a
                // missing element keeps the default true.
                OverlayAll = node.Value == "True";
            }
        }

        /// <summary>
        /// 設定ノードからアクティブスライスのノードを読み込みます。
        /// </summary>
        public void ReadActiveSlice(XElement parent)
        {
            // A missing ActiveSlice or SOPInstanceUID element keeps the current UID.
            XElement uid = parent.Element("ActiveSlice")?.Element("SOPInstanceUID");
            if (uid is not null)
            {
                ActiveSliceUid = uid.Value;
            }
        }

        /// <summary>
        /// A missing attribute reads as an empty string, which Integer and Number turn into their
        /// fallback.
        /// </summary>
        protected static string Attribute(XElement node, string name) => node.Attribute(name)?.Value ?? "";

        protected static int Integer(string value, int fallback = 0)
        {
            // Only null or empty text gives the fallback; text that fails to parse, e.g. 1.5 or a
            // value above int.MaxValue, gives 0. NumberStyles.Integer with invariant culture
            // accepts surrounding whitespace and a leading sign, e.g. " -3 " gives -3.
            return string.IsNullOrEmpty(value) ? fallback : int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : 0;
        }

        protected static double Number(string value, double fallback = 0)
        {
            // NumberStyles.Float with invariant culture accepts decimals and exponents, e.g. 1e3
            // gives 1000, but not thousands separators, so 1,5 gives 0. NaN and infinity parse but
            // fail IsFinite, so they also give 0 rather than the fallback.
            return string.IsNullOrEmpty(value) ? fallback : double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) && double.IsFinite(result) ? result : 0;
        }
    }
}
