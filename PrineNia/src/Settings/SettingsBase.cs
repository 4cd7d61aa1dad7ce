/*
 * Stores the application's settings in two in-memory XML documents, one for user settings and one
 * for client settings, each with a "Setting" root, group elements under it and a "value" attribute
 * on each item. Typed getters and setters for integers, doubles, colors and flags all pass through
 * GetValueString and SetValueString, and changes stay in memory until a Save call writes them to
 * disk through a temporary file. The Read methods swap in a document only once it has loaded and
 * passed the root check. Path helpers base their results on ApplicationDirectory, and
 * GetPrivateText looks up translated text in a language ini file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace PrineNia.Settings
{
    /// <summary>
    /// PRINENIA 기본 설정 저장 클래스
    /// </summary>
    public class SettingsBase
    {
        /// <summary>
        /// Study 리스트 정렬 (true : 오름차순, false : 내림차순)
        /// </summary>
        /// <returns></returns>
        public bool GetStudyListSortDir()
        {
            // A missing or non-numeric value falls back to 1, so the order is ascending unless a 0
            // is stored; any other nonzero number also counts as ascending.
            var value = GetValueInteger("TopBar", "StudyListSortDir", 1, true);
            return value != 0;
        }

        public void SetStudyListSortDir(bool asc)
        {
            SetValueInteger("TopBar", "StudyListSortDir", asc ? 1 : 0, true);
        }

        public int GetStudyListSortType()
        {
            return GetValueInteger("TopBar", "StudyListSortType", 1, true);
        }

        public void SetStudyListSortType(int value)
        {
            SetValueInteger("TopBar", "StudyListSortType", value, true);
        }

        public bool GetUseFileMap()
        {
            // A missing or unreadable entry yields 1, so the file map is on by default.
            var value = GetValueInteger("Preference", "UseFileMap", 1, true);
            return value != 0;
        }

        public void SetUseFileMap(bool value)
        {
            SetValueInteger("Preference", "UseFileMap", value ? 1 : 0, true);
        }

        /// <summary>
        /// Color Setting (RBG Byte)
        /// </summary>
        /// <returns></returns>
        public Color GetRGBMeasure()
        {
            // The default "FFFFFF" decodes to white, and GetColor only falls back to it when the
            // stored text does not parse as hex.
            return GetColor("Menu", "MeasureColor", "FFFFFF");
        }

        public void SetRGBMeasure(Color value)
        {
            SetColor("Menu", "MeasureColor", value);
        }

        public Color GetRGBMarking()
        {
            return GetColor("Menu", "MarkingColor", "FFFFFF");
        }

        public void SetRGBMarking(Color value)
        {
            SetColor("Menu", "MarkingColor", value);
        }

        public Color GetRGBText()
        {
            return GetColor("Menu", "TextColor", "FFFFFF");
        }

        public void SetRGBText(Color value)
        {
            SetColor("Menu", "TextColor", value);
        }
        
        /// <summary>
        /// Topbar 의 Position 저장값
        /// </summary>
        public int GetToolbarPos()
        {
            return GetValueInteger("Menu", "Toolbar", 0, true);
        }

        public void SetToolbarPos(int value)
        {
            SetValueInteger("Menu", "Toolbar", value, true);
        }


        /// <summary>
        /// 애플리케이션 실행 경로. Build 시 Copy Local 된 AppContext.BaseDirectory 를 기본값으로 사용합니다.
        /// </summary>
        public string ApplicationDirectory { get; }

        /// <summary>
        /// PrineNia 시작 시 초기화되는 설정값들
        /// </summary>
        public string LanguageFilePath { get; set; }
        // 다국어용 Language Text File 경로

        public string DefaultFontFace { get; set; }
        // 다국어 지원에서 필요하기 때문에 미리 초기화
        // 한국어, 일본어를 제외하고 모두 MS Sans Serif 라고 함.

        public string StartIconSize { get; set; } = "";

        // Application 기본 폰트 설정 (UserSetting.xml)
        public string StartFontFace { get; set; } = "";
        public int StartFontSize { get; set; } = -1;

        public string UserSettingsPath { get; set; } = "";
        public string ClientSettingsPath { get; set; } = "";
        public string? LastError { get; private set; }

        /// <summary>
        /// Both documents start with an empty "Setting" root, so getters return defaults and
        /// setters work before any file is read, and Root(...) is never null.
        /// </summary>
        private XDocument user = new(new XElement("Setting"));
        private XDocument client = new(new XElement("Setting"));

        public SettingsBase(string? applicationDirectory = null)
        {
            // This has to be set before the language switch below, because GetPathSetting builds
            // its path from ApplicationDirectory.
            ApplicationDirectory = Path.GetFullPath(applicationDirectory ?? AppContext.BaseDirectory);

            string language = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
            switch (language)
            {
                case "ko": DefaultFontFace = "맑은 고딕"; break;
                case "ja": DefaultFontFace = "MS UI Gothic"; break;
                default: DefaultFontFace = "MS Sans Serif"; break;
            }

            // 다국어 지원
            switch (language)
            {
                // The language file is looked up in the Setting folder under the application
                // directory; languages other than Korean and Japanese get an empty path, which
                // makes GetPrivateText return its defaults.
                case "ko": LanguageFilePath = Path.Combine(GetPathSetting(), "Korean.ini"); break;
                case "ja": LanguageFilePath = Path.Combine(GetPathSetting(), "Japanese.ini"); break;
                default: LanguageFilePath = ""; break;
            }
        }

        // 실행 파일 경로 리턴
        // 경로 마지막 \ 표시
        public string GetPathApp()
        {
            // Trims any trailing separator and then adds exactly one, so "C:\App" and "C:\App\"
            // both give "C:\App\".
            return Path.TrimEndingDirectorySeparator(ApplicationDirectory) + Path.DirectorySeparatorChar;
        }

        // 로그 파일 저장 경로 (로그 파일)
        public string GetPathLog()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "PrineNia",
                "Log");
        }

        // 임시 저장 경로
        public string GetPathTemp()
        {
            return Path.Combine(Path.GetTempPath(), "PrineNia");
        }

        // 초기값 경로 리턴
        public string GetPathSetting()
        {
            return Path.Combine(ApplicationDirectory, "Setting");
        }

        public string GetPathSettingFile()
        {
            return Path.Combine(ApplicationDirectory, "Setting.ini");
        }

        public string GetPathUserSetting()
        {
            // A null or empty override falls back to the Setting folder; SaveUserSettings writes
            // UserSetting.xml inside whichever folder this returns.
            return string.IsNullOrEmpty(UserSettingsPath)
                ? GetPathSetting()
                : UserSettingsPath;
        }

        public string GetPathClientSetting()
        {
            return string.IsNullOrEmpty(ClientSettingsPath)
                ? GetPathSetting()
                : ClientSettingsPath;
        }
        /// <summary>
        /// 사용자 설정 파일 읽기
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool ReadUserSettings(string path) => Read(path, true);

        /// <summary>
        /// 클라이언트 설정 파일 읽기
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public bool ReadClientSettings(string path) => Read(path, false);

        private bool Read(string path, bool isUser)
        {
            try
            {
                // DTDs are prohibited and no resolver is set, so the file can't make the reader
                // fetch external entities or expand a DTD.
                using var reader = XmlReader.Create(path, new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                });
                var document = XDocument.Load(reader);
                // A well-formed file with any other root is rejected, which keeps the non-null
                // Root invariant that the getters and setters depend on.
                if (document.Root?.Name != "Setting")
                {
                    throw new XmlException("Expected a Setting root element.");
                }

                // The document is replaced only after loading and validation succeed; on failure
                // the earlier in-memory settings stay in place and only LastError changes.
                if (isUser) user = document; else client = document;
                LastError = null;
                return true;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is XmlException || error is ArgumentException)
            {
                LastError = error.Message;
                return false;
            }
        }

        public bool SaveUserSettings() => Save(Path.Combine(GetPathUserSetting(), "UserSetting.xml"), user);
        public bool SaveClientSettings() => Save(Path.Combine(GetPathClientSetting(), "ClientSetting.xml"), client);

        /// <summary>
        /// Preserve the previous successful setting files if one save fails.
        /// </summary>
        public bool SaveUserAndClientSettings()
        {
            string clientPath = Path.Combine(GetPathClientSetting(), "ClientSetting.xml");
            try
            {
                // The old client file is read into memory before anything is written, so it can be
                // put back if the user save fails after the client save has succeeded.
                byte[]? previousClient = File.Exists(clientPath) ? File.ReadAllBytes(clientPath) : null;
                if (!SaveClientSettings())
                {
                    return false;
                }
                if (SaveUserSettings())
                {
                    return true;
                }
                // The user file does not need restoring, because Save replaces the target only
                // after the whole document is written, so a failed user save leaves it unchanged;
                // LastError still holds the user save's error here.
                if (previousClient == null)
                {
                    // If no client file existed before, rolling back means deleting the new one.
                    File.Delete(clientPath);
                }
                else
                {
                    // The old bytes are restored through a temporary file and a move, so a failed
                    // restore write cannot leave a half-written ClientSetting.xml behind.
                    string restorePath = clientPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    try
                    {
                        File.WriteAllBytes(restorePath, previousClient);
                        File.Move(restorePath, clientPath, overwrite: true);
                    }
                    finally
                    {
                        if (File.Exists(restorePath))
                        {
                            File.Delete(restorePath);
                        }
                    }
                }
                return false;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is ArgumentException)
            {
                LastError = error.Message;
                return false;
            }
        }

        private bool Save(string path, XDocument document)
        {
            string? temporaryPath = null;
            try
            {
                string fullPath = Path.GetFullPath(path);
                // Creates the target folder, for example the default Setting folder, if it does
                // not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
                // The temporary name sits beside the target and is unique, so the later replace or
                // move stays within one folder and concurrent saves do not clash.
                temporaryPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // The file is written as UTF-8 without a byte order mark, and the writer is
                // disposed before the replace so the content is flushed and the handle released.
                using (var writer = XmlWriter.Create(temporaryPath, new XmlWriterSettings
                {
                    Encoding = new UTF8Encoding(false),
                    Indent = true
                }))
                {
                    document.Save(writer);
                }
                // File.Replace swaps an existing file for the new one, and a plain move is used
                // when there is nothing to replace.
                if (File.Exists(fullPath)) File.Replace(temporaryPath, fullPath, null);
                else File.Move(temporaryPath, fullPath);
                LastError = null;
                return true;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is ArgumentException || error is XmlException)
            {
                LastError = error.Message;
                return false;
            }
            finally
            {
                // After a successful replace or move the temporary file is already gone, so this
                // only cleans up after a failure; errors during cleanup are ignored so they can't
                // hide the real result.
                if (temporaryPath != null)
                {
                    try { File.Delete(temporaryPath); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
            }
        }

        private XElement? Root(bool isUser)
        {
            return (isUser ? user : client).Root;
        }

        // (string)로 표시자료형용, (int)는 정수형
        public string GetValueString(string group, string element, string defaultValue = "", bool isUser = true)
        {
            // A missing group, item or attribute returns defaultValue, but an attribute that is
            // present and empty returns "", not the default; only the first element with a
            // matching name is read.
            return (string?)Root(isUser)!.Element(group)?.Element(element)?.Attribute("value") ?? defaultValue;
        }

        public void SetValueString(string group, string element, string value, bool isUser = true)
        {
            var groupName = XName.Get(group);
            var elementName = XName.Get(element);
            var document = Root(isUser)!;
            var groupElement = document.Element(groupName);
            // Missing group and item elements are created as needed, so a value can be set on an
            // empty document.
            if (groupElement == null) { groupElement = new XElement(groupName); document.Add(groupElement); }
            var child = groupElement.Element(elementName);
            if (child == null) { child = new XElement(elementName); groupElement.Add(child); }
            child.SetAttributeValue("value", value);
        }

        /// <summary>
        /// Empty text from a missing entry fails the parse and yields the default;
        /// NumberStyles.Integer allows surrounding spaces and a sign, so " -3 " reads as -3, while
        /// "3.5" or "abc" give the default.
        /// </summary>
        public int GetValueInteger(string group, string element, int defaultValue, bool isUser = true)
        {
            // A value that is present but not numeric falls back to the default
            return int.TryParse(
                GetValueString(group, element, "", isUser),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int value)
                ? value
                : defaultValue;
        }

        public void SetValueInteger(string group, string element, int value, bool isUser = true)
        {
            SetValueString(group, element, value.ToString(CultureInfo.InvariantCulture), isUser);
        }

        public double GetValueDouble(string group, string element, double defaultValue, bool isUser = true)
        {
            // NumberStyles.Float accepts a decimal point and exponent, so "1.5e2" reads as 150;
            // "NaN" and "Infinity" parse but are rejected by the finite check and give the
            // default.
            return double.TryParse(
                GetValueString(group, element, "", isUser),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double value) && double.IsFinite(value)
                ? value
                : defaultValue;
        }

        public void SetValueDouble(string group, string element, double value, bool isUser = true)
        {
            // Non-finite values are refused here because GetValueDouble would read them back as
            // the default anyway.
            if (!double.IsFinite(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            // Round-trip double format gives the exact original value back on a later parse
            SetValueString(
                group, element,
                value.ToString("R", CultureInfo.InvariantCulture),
                isUser);
        }

        // Color setting
        protected Color GetColor(string group, string element, string defaultValue)
        {
            // Bits 0-7 hold red, 8-15 green and 16-23 blue, so a stored "0000FF" decodes to red
            // 255, green 0, blue 0; anything above bit 23 is ignored.
            if (!uint.TryParse(GetValueString(group, element, defaultValue), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out uint x))
            {
                // A bad default string makes uint.Parse throw, so callers must pass valid hex as
                // the default.
                x = uint.Parse(defaultValue, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            
            return Color.FromRgb(
                (byte)(x & 0xFF),
                (byte)((x >> 8) & 0xFF),
                (byte)((x >> 16) & 0xFF)
                );
        }

        // defaultValue
        //"FFFFFF" : RGB (255,255,255)
        //"FF0000" : RGB (  0,  0,255)

        
        protected void SetColor(string group, string element, Color color)
        {

            // This packs the color in the same byte order GetColor reads; R=0x12, G=0x34, B=0x56
            // gives 0x563412, stored as "563412". Alpha is dropped, and the value always goes to
            // the user document.
            var encodedColor = color.R | (color.G << 8) | (color.B << 16);
            SetValueString(group, element,
                encodedColor.ToString("X6", CultureInfo.InvariantCulture), true);
        }


        public MonitorResourceSize GetResourceSize()
        {
            // Matching ignores case, and any other text, including the initial empty string, maps
            // to Default.
            return StartIconSize.ToUpperInvariant() switch
            {
                "LARGE" => MonitorResourceSize.Large,
                "3M" => MonitorResourceSize.ThreeMegapixel,
                "5M" => MonitorResourceSize.FiveMegapixel,
                _ => MonitorResourceSize.Default,
            };
        }

        public int GetIconSizeX()
        {
            // Large and Default both give 17, and each larger resource size gives a wider icon.
            return GetResourceSize() switch
            {
                MonitorResourceSize.Large => 17,
                MonitorResourceSize.ThreeMegapixel => 26,
                MonitorResourceSize.FiveMegapixel => 34,
                MonitorResourceSize.FourKDisplay => 64,
                _ => 17,
            };
        }


        /// <summary>
        /// 다국어 지원 부분
        /// </summary>

        /// <summary>
        /// GetPrivateText
        /// PRINENIA 다국어 iniFile 에서 문자열 get
        /// </summary>
        /// <returns></returns>
        public string GetPrivateText(string section, string item, string defaultValue = "")
        {
            // The file is read again on every call, so edits to it show up without a restart; a
            // missing file just returns the default.
            if (string.IsNullOrEmpty(LanguageFilePath) || !File.Exists(LanguageFilePath))
            {
                return defaultValue;
            }

            bool inSection = false;
            // Lines are trimmed first, and blank lines and lines starting with ';' are skipped
            // before any section or key parsing.
            foreach (string rawLine in File.ReadLines(LanguageFilePath, Encoding.UTF8))
            {
                var line = rawLine.Trim();
                if (line.StartsWith(';') || line.Length == 0)
                {
                    continue;
                }

                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    // Section names match without regard to case; each header switches the current
                    // section on or off, so a section that is repeated is searched in every block,
                    // while keys before the first header are never matched.
                    inSection = string.Equals(line[1..^1], section, StringComparison.OrdinalIgnoreCase);
                    continue;
                }

                int separator = line.IndexOf('=');
                if (!inSection
                    || separator < 0
                    || !string.Equals(line[..separator].Trim(), item, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string value = line[(separator + 1)..].Trim();
                // Only the first matching key is used. Surrounding double quotes are removed, so
                // `Open = "Open File"` in section [Menu] gives Open File for ("menu", "open"), and
                // an empty value gives the default.
                return value.Length == 0 ? defaultValue : value.Trim('"');
            }

            return defaultValue;
        }
    }

}
