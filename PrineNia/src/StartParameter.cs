/*
 * Loads a viewer start-parameter XML file into studies, series, images and a monitor and pane
 * layout, plus the options held in the base class. Read(string) opens the file with DTDs
 * prohibited and no resolver, then passes the document to Read(XDocument), which resets the
 * options and calls the section readers in a fixed order. ReadStudy builds Studies and the
 * Prev/Main/Next slots, and ReadSeries and ReadImage fill each study. ReadHanging then links panes
 * to those series through FindSeries, so studies must be read before the layout. Problems that do
 * not stop loading go into Warnings, and failures that do are reported through a false return and
 * LastError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Peldevio.Startup;

namespace PrineNia
{
    /// <summary>
    /// スタートパラメーターのファイルを読み込みます。
    /// </summary>
    public sealed class StartParameter : StartParameterBase
    {
        /// <summary>
        /// 設定値を読み込んだかです。
        /// </summary>
        public bool IsLoaded { get; private set; }

        /// <summary>
        /// 最後のエラーメッセージです。
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// 現在のワークスペースのファイルパスです。ファイルパスが指定されていない場合、空文字が設定されます。
        /// </summary>
        public string Workspace { get; private set; } = "";

        /// <summary>
        /// 検査の情報のリストです。
        /// </summary>
        public List<EnStudy> Studies { get; } = new();

        /// <summary>
        /// 前の検査です。
        /// </summary>
        public EnStudy PreviousStudy { get; private set; }

        /// <summary>
        /// 現在の検査です。
        /// </summary>
        public EnStudy MainStudy { get; private set; }

        /// <summary>
        /// 次の検査です。
        /// </summary>
        public EnStudy NextStudy { get; private set; }

        /// <summary>
        /// 検査の情報をクリアします。
        /// </summary>
        public void ClearStudies()
        {
            Studies.Clear();
            // Empties the slots too, so a later ReadStudy has no earlier Prev/Main/Next study to
            // reuse.
            NextStudy = PreviousStudy = MainStudy = null;
        }

        /// <summary>
        /// 画像リストを取得する方法です。null の場合、警告を追加します。
        /// </summary>
        public Action<EnStudy> ImageListLoader { get; set; }

        /// <summary>
        /// 読み込まれた警告です。
        /// </summary>
        public List<string> Warnings { get; } = new();

        /// <summary>
        /// スタートパラメーターのファイルを読み込みます。
        /// </summary>
        public bool Read(string filename)
        {
            XDocument document;

            // Only the four exception types in the filter are caught; any other exception leaves
            // this method.
            try
            {
                // A null, empty or whitespace path becomes an ArgumentException, so it is reported
                // through the same catch as file and XML errors.
                if (string.IsNullOrWhiteSpace(filename))
                {
                    throw new ArgumentException(StartupText.Get("Message.StartPathMissing"));
                }

                // With DTD processing prohibited, a document that contains a DTD throws
                // XmlException and is reported as invalid XML.
                var settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                };
                using XmlReader reader = XmlReader.Create(filename, settings);
                document = XDocument.Load(reader);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException or ArgumentException)
            {
                // XML errors get a fixed localized message, while file access and argument errors
                // keep their own exception message.
                LastError = ex is XmlException ? StartupText.Get("Message.StartXmlInvalid") : ex.Message;
                // On failure, IsLoaded and every earlier loaded value keep their previous state.
                return false;
            }

            return Read(document);
        }

        /// <summary>
        /// XMLドキュメントを読み込みます。
        /// </summary>
        public bool Read(XDocument document)
        {
            XElement root = document.Root;
            // A missing root or a root with any other name fails before anything is reset, so the
            // previous load stays intact.
            if (root?.Name != "ViewerParameter")
            {
                LastError = StartupText.Get("Message.ViewerRootMissing");
                return false;
            }

            // Restores every base option to its initializer default, so a setting absent from this
            // file does not keep a value from an earlier Read.
            ResetOptions();

            Warnings.Clear();
            Workspace = "";
            Version = Attribute(root, "Version");
            UserId = Attribute(root, "UserID");
            UserName = Attribute(root, "UserName");
            LicenseKey = Attribute(root, "LicenseKey");
            // A missing WideView or MonitorCount attribute gives -1, meaning use the settings; a
            // non-numeric one gives 0 through Integer.
            WideView = Integer(Attribute(root, "WideView"), -1);
            MonitorCount = Integer(Attribute(root, "MonitorCount"), -1);
            ReadAuthority(root);
            ReadUserSettings(root);
            ReadClientSettings(root);
            ReadClientUserSettings(root);
            ReadDirectorySettings(root);
            ReadOverlay(root);
            ReadFont(root);
            ReadIcon(root);
            ReadActiveSlice(root);
            // Must run before ReadHanging, which looks up series and images in what ReadStudy
            // built.
            ReadStudy(root);
            ReadHanging(root);
            ReadWorkspace(root);

            IsLoaded = true;
            LastError = null;
            return true;
        }

        /// <summary>
        /// 検査/シリーズノードを読み込みます。
        /// </summary>
        public void ReadStudy(XElement root)
        {
            // Collects the non-null Prev/Main/Next studies from the previous load, so a Study node
            // with the same UID reuses that object instead of creating a new one.
            var studies = new List<EnStudy> { PreviousStudy, MainStudy, NextStudy }
                .OfType<EnStudy>()
                .ToList();
            Studies.Clear();
            NextStudy = MainStudy = PreviousStudy = null;

            foreach (XElement studyNode in root.Elements("Study"))
            {
                string uid = Attribute(studyNode, "UID");
                string type = Attribute(studyNode, "Type");
                EnStudy study = studies.FirstOrDefault(item => item.StudyUid == uid);
                bool existed = study is not null;
                if (study is not null)
                {
                    // Taking the study out of the pool means a second Study node with the same UID
                    // in this file creates a new object.
                    studies.Remove(study);
                }

                study ??= new EnStudy { StudyUid = uid };
                study.Type = type;
                // Prev and Next only fill their slots and are not added to Studies, so FindSeries
                // cannot find their series. Main and any other or empty Type go into Studies, and
                // with several Main nodes the last becomes MainStudy while all stay in the list.
                switch (type)
                {
                    case "Prev":
                        PreviousStudy = study;
                        break;
                    case "Next":
                        NextStudy = study;
                        break;
                    case "Main":
                        MainStudy = study;
                        Studies.Add(study);
                        break;
                    default:
                        Studies.Add(study);
                        break;
                }

                // A reused study keeps its earlier ID, layout, storage and patient info; only its
                // series are merged again below.
                if (!existed)
                {
                    study.StudyId = Integer(Attribute(studyNode, "StudyID"));
                    study.SeriesLayoutX = Integer(Attribute(studyNode, "SeriesLayoutX"));
                    study.SeriesLayoutY = Integer(Attribute(studyNode, "SeriesLayoutY"));
                    XElement azure = studyNode.Element("AzureStorage");
                    // A missing AzureStorage node or child gives an empty string through Text, so
                    // Trim always has a string to work on.
                    study.AzureAccountName = Text(azure, "AccountName").Trim();
                    study.AzureAccountKey = Text(azure, "AccountKey").Trim();
                    study.AzureContainerName = Text(azure, "ContainerName").Trim();
                    study.AzureEndpoint = Text(azure, "Endpoint").Trim();
                    XElement infoNode = studyNode.Element("Info");
                    // Eight-character values are reformatted by Date, and any other length gives
                    // an empty string.
                    study.StudyDate = Date(Text(infoNode, "StudyDate"));
                    study.PatientId = Text(infoNode, "PatientID");
                    study.PatientName = Text(infoNode, "PatientName");
                    study.BirthDate = Date(Text(infoNode, "BirthDate"));
                    study.Age = Text(infoNode, "Age");
                    study.Sex = Text(infoNode, "Sex");
                    study.Modality = Text(infoNode, "Modality");
                    study.StudyDescription = Text(infoNode, "StudyDescription");
                    study.AnnotationInfoFilePath = Text(studyNode.Element("AnnotationInfo"), "FileName");
                }

                ReadSeries(studyNode, study);
            }
        }

        /// <summary>
        /// シリーズノードを読み込みます。
        /// </summary>
        public void ReadSeries(XElement studyNode, EnStudy study)
        {
            foreach (XElement seriesNode in studyNode.Elements("Series"))
            {
                string seriesUid = Attribute(seriesNode, "UID");
                EnSeries series = study.GetSeries(seriesUid);
                // When study.GetSeries gives null for this UID, a new series is appended with
                // Index equal to its position, e.g. 0, 1, 2 in file order; otherwise the returned
                // series is updated in place.
                if (series is null)
                {
                    series = new EnSeries(study) { SeriesUid = seriesUid, Index = study.Series.Count };
                    study.Series.Add(series);
                }

                // A missing layout attribute defaults to 1 and a missing Zoom to 1.0, while
                // non-numeric values become 0.
                series.ImageLayoutX = Integer(Attribute(seriesNode, "ImageLayoutX"), 1);
                series.ImageLayoutY = Integer(Attribute(seriesNode, "ImageLayoutY"), 1);
                // The number is cast without a range check, so 99 is kept as an undefined
                // SortType, and a missing attribute gives Unspecified.
                series.SortType = (SortType)Integer(Attribute(seriesNode, "SortType"));
                series.SortDirection = Direction(seriesNode);
                // Only the exact text True enables AutoSort; true or 1 give false.
                series.AutoSort = Attribute(seriesNode, "AutoSort") == "True";
                series.Zoom = Number(Attribute(seriesNode, "Zoom"), 1.0);
                XElement infoNode = seriesNode.Element("Info");
                // Description and thumbnail are overwritten only when their elements exist, so a
                // reused series otherwise keeps its earlier values.
                if (infoNode?.Element("SeriesDescription") is { } description)
                {
                    series.SeriesDescription = description.Value;
                }

                if (infoNode?.Element("ThumbnailImage") is { } thumbnail)
                {
                    series.ThumbnailPath = thumbnail.Value;
                }

                ReadImage(seriesNode, series);
            }
        }

        /// <summary>
        /// Image ノードを読み込みます。
        /// </summary>
        public void ReadImage(XElement seriesNode, EnSeries series)
        {
            foreach (XElement imageNode in seriesNode.Elements("Image"))
            {
                string path = imageNode.Value;
                // Removes every .dcm occurrence and keeps the text after the last backslash, e.g.
                // C:\a\1.2.3.dcm gives 1.2.3. A path with no backslash is used whole, and forward
                // slashes are not split.
                string withoutExtension = path.Replace(".dcm", "", StringComparison.Ordinal);
                string instanceUid = withoutExtension.Substring(withoutExtension.LastIndexOf('\\') + 1);
                EnImage image = series.GetImage(instanceUid);
                if (image is null)
                {
                    // New images are indexed by their position in the series, in file order.
                    image = new EnImage(series) { InstanceUid = instanceUid, Index = series.Images.Count };
                    series.Images.Add(image);
                }

                image.Path = path;
                // Each image starts with its series zoom, which ReadHanging may later replace with
                // a pane zoom.
                image.ZoomScale = series.Zoom;
            }
        }

        /// <summary>
        /// UID からシリーズを取得します。
        /// </summary>
        public EnSeries FindSeries(string uid)
        {
            // Searches only Studies, in list order, returning the first series with that UID or
            // null.
            return Studies.SelectMany(study => study.Series).FirstOrDefault(series => series.SeriesUid == uid);
        }

        /// <summary>
        /// ハンギングプロトコルのノードを読み込みます。
        /// </summary>
        public void ReadHanging(XElement root)
        {
            // Cleared even when no HangingProtocol node exists, so an earlier layout does not
            // survive a new read.
            Monitors.Clear();
            XElement hanging = root.Element("HangingProtocol");
            if (hanging is null)
            {
                return;
            }

            foreach (XElement monitorNode in hanging.Elements("UserMonitor"))
            {
                // Missing monitor attributes give 0, not -1.
                StartMonitor monitor = new()
                {
                    Index = Integer(Attribute(monitorNode, "MonitorIndex")),
                    LayoutX = Integer(Attribute(monitorNode, "PaneLayoutColCount")),
                    LayoutY = Integer(Attribute(monitorNode, "PaneLayoutRowCount"))
                };
                Monitors.Add(monitor);

                foreach (XElement paneNode in monitorNode.Elements("Pane"))
                {
                    // Unlike the series zoom, a missing pane Zoom gives 0.
                    StartPane pane = new()
                    {
                        LocationX = Integer(Attribute(paneNode, "LocationX")),
                        LocationY = Integer(Attribute(paneNode, "LocationY")),
                        LayoutX = Integer(Attribute(paneNode, "ImageLayoutX")),
                        LayoutY = Integer(Attribute(paneNode, "ImageLayoutY")),
                        SortType = (SortType)Integer(Attribute(paneNode, "SortType")),
                        SortDirection = Direction(paneNode),
                        AutoSort = Attribute(paneNode, "AutoSort") == "True",
                        Zoom = Number(Attribute(paneNode, "Zoom")),
                        Comment = Text(paneNode.Element("Info"), "Comment")
                    };
                    monitor.Panes.Add(pane);

                    foreach (XElement seriesNode in paneNode.Elements("Series"))
                    {
                        // Series that are not in Studies, including those of Prev and Next
                        // studies, add a warning and are skipped.
                        EnSeries series = FindSeries(Attribute(seriesNode, "UID"));
                        if (series is null)
                        {
                            Warnings.Add(StartupText.Get("Message.LayoutSeriesMissing"));
                            continue;
                        }

                        // With several series in one pane, the pane ends up with the study of the
                        // last series found.
                        pane.Study = series.Study;
                        StartSeries paneSeries = new(series);
                        pane.Series.Add(paneSeries);
                        // The loader runs for each pane series whose study still reports zero
                        // images, so one study can be passed more than once while its count stays
                        // 0. With no loader, a warning is added instead.
                        if (series.Study.ImageCount == 0)
                        {
                            if (ImageListLoader is not null)
                            {
                                ImageListLoader(series.Study);
                            }
                            else
                            {
                                Warnings.Add(StartupText.Get("Message.PacsQueryRequired"));
                            }
                        }

                        foreach (XElement imageNode in seriesNode.Elements("Image"))
                        {
                            // Images are matched by the exact Path text written in the study
                            // section, not by UID.
                            EnImage image = series.Images.FirstOrDefault(item => item.Path == imageNode.Value);
                            if (image is null)
                            {
                                Warnings.Add(StartupText.Get("Message.LayoutImageMissing"));
                                continue;
                            }

                            paneSeries.Images.Add(image);
                            // Overwrites the series zoom set by ReadImage, so an image shown in
                            // several panes keeps the zoom of the last pane.
                            image.ZoomScale = pane.Zoom;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ワークスペースを読み込みます。
        /// </summary>
        public void ReadWorkspace(XElement root)
        {
            // A missing Workspace or FileName element sets the path to an empty string.
            Workspace = Text(root.Element("Workspace"), "FileName");
        }

        /// <summary>
        /// 使用するモニター数を取得します。
        /// </summary>
        public int GetUserMonitorCount(IStartupSettings settings)
        {
            // Priority is the number of UserMonitor nodes, then a positive MonitorCount attribute,
            // then the settings value; e.g. no layout with MonitorCount -1 or 0 uses the settings.
            return Monitors.Count > 0 ? Monitors.Count :
                MonitorCount > 0 ? MonitorCount :
                settings.GetPrefGeneralMonitorCount();
        }

        /// <summary>
        /// 横長画像モードかを取得します。
        /// </summary>
        public bool GetWideView(IStartupSettings settings)
        {
            bool result = false;
            if (GetUserMonitorCount(settings) >= 2)
            {
                // With two or more monitors, a WideView of -1 defers to the settings, 0 gives
                // false and any other value, such as 1 or 5, gives true. With fewer monitors the
                // result stays false.
                result = WideView != -1 ? WideView != 0 : settings.GetWideView();
            }

            return result;
        }

        private static string Text(XElement parent, string name)
        {
            // Returns an empty string for a null parent or a missing child.
            return parent?.Element(name)?.Value ?? "";
        }

        private static string Date(string value)
        {
            // Splits an eight-character value into 4/2/2 parts, e.g. 12345678 gives 1234/56/78;
            // the digits themselves are not checked.
            return value.Length == 8 ? value[..4] + "/" + value.Substring(4, 2) + "/" + value.Substring(6, 2) : "";
        }

        private static SortDirection Direction(XElement node)
        {
            // Only the exact text Asc is ascending; a missing attribute or any other text is
            // descending.
            return Attribute(node, "SortDirection") == "Asc" ? SortDirection.Ascending : SortDirection.Descending;
        }
    }
}
