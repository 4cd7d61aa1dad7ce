/*
 * Holds a study, its series and their images as a tree. Each series and image keeps the parent
 * passed to its constructor, so an image can reach the study's storage settings through
 * Series.Study. Lookups by UID search these lists in order and return the first match or null.
 * MarkNumber is the one property that raises change notifications, and it also signals
 * SmallMarkSource because that value is computed from it. StartMonitor, StartPane and StartSeries
 * describe a startup screen layout whose series entries point back at EnSeries objects and carry
 * their own image lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.XPath;

namespace PrineNia;

public sealed class EnStudy : System.ComponentModel.INotifyPropertyChanged
{
    public string Type { get; set; } = "";
    public string StudyUid { get; set; } = "";
    public string StudyDate { get; set; } = "";
    public string AccessionNumber { get; set; } = "";
    public string PatientId { get; set; } = "";
    public string PatientName { get; set; } = "";
    public string BirthDate { get; set; } = "";
    public string Age { get; set; } = "";
    public string Sex { get; set; } = "";
    public string Modality { get; set; } = "";
    public string StudyDescription { get; set; } = "";
    public string AnnotationInfoFilePath { get; set; } = "";

    public string AzureAccountName { get; set; } = "";
    public string AzureAccountKey { get; set; } = "";
    public string AzureContainerName { get; set; } = "";
    /// <summary>Blob service address; empty means the account's public host.</summary>
    public string AzureEndpoint { get; set; } = "";

    //no need to save
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Setting the same value again does nothing. A real change raises PropertyChanged for both
    /// MarkNumber and SmallMarkSource, so listeners also refresh the derived image path.
    /// </summary>
    public int? MarkNumber
    {
        get => markNumber;
        internal set
        {
            if (markNumber == value)
                return;

            markNumber = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(MarkNumber)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(SmallMarkSource)));
        }
    }
    /// <summary>
    /// The number is padded to two digits, so 7 yields mark_bigger_07.png. No number yields null.
    /// </summary>
    public string? SmallMarkSource => MarkNumber is int number
        ? $"pack://application:,,,/Peldevio.UI;component/Assets/Mark/mark_bigger_{number:00}.png"
        : null;

    private int? markNumber;

    public int StudyId { get; set; }
    public int SeriesLayoutX { get; set; }
    public int SeriesLayoutY { get; set; }

    public List<EnSeries> Series { get; } = [];
    /// <summary>
    /// Account name, key and container must all be non-blank. AzureEndpoint is not checked.
    /// </summary>
    public bool IsAzure => !string.IsNullOrWhiteSpace(AzureAccountName)
        && !string.IsNullOrWhiteSpace(AzureAccountKey)
        && !string.IsNullOrWhiteSpace(AzureContainerName);

    public int SeriesCount => Series.Count;

    public int ImageCount => Series.Sum(series => series.Images.Count);

    /// <summary>
    /// Series without images are skipped, so this is the first image of the first non-empty series.
    /// FirstImagePath gives an empty string when there is none.
    /// </summary>
    public EnImage? FirstImage => Series.SelectMany(series => series.Images).FirstOrDefault();
    public string FirstImagePath => FirstImage?.Path ?? "";

    public EnSeries? GetSeries(string uid) => Series.FirstOrDefault(series => series.SeriesUid == uid);

    /// <summary>
    /// Searches every series in list order, so a UID repeated across series resolves to the
    /// earliest one.
    /// </summary>
    public EnImage? GetImage(string uid) => Series.SelectMany(series => series.Images)
        .FirstOrDefault(image => image.InstanceUid == uid);
}

public sealed class EnSeries(EnStudy study)
{
    public EnStudy Study { get; } = study;

    public string SeriesUid { get; set; } = "";
    public int Index { get; set; }
    /// <summary>
    /// A new series starts as a 1 by 1 image grid at 100 zoom, sorted descending.
    /// </summary>
    public int ImageLayoutX { get; set; } = 1;
    public int ImageLayoutY { get; set; } = 1;
    public SortType SortType { get; set; }
    public SortDirection SortDirection { get; set; } = SortDirection.Descending;
    public bool AutoSort { get; set; }
    public double Zoom { get; set; } = 100.0;

    #region  Not saved

    //Series comment
    public string SeriesDescription { get; set; } = "";

    public string ThumbnailPath { get; set; } = "";

    #endregion  Not saved

    public List<EnImage> Images { get; } = [];
    public int ImageCount => Images.Count;

    public EnImage? GetImage(string uid) => Images.FirstOrDefault(image => image.InstanceUid == uid);
}

public sealed class EnImage(EnSeries series)
{
    internal bool ReadInfoFromFile { get; init; }

    public EnSeries Series { get; } = series;
    public string Path { get; set; } = "";

    public string InstanceUid { get; set; } = "";
    public int Index { get; set; }
    public double ZoomScale { get; set; } = 100;
    /// <summary>
    /// Read through the owning series on each access, so it follows later changes to the study's
    /// storage fields.
    /// </summary>
    public bool IsAzure => Series.Study.IsAzure;
}

#region Startup pane

public sealed class StartSeries(EnSeries series)
{
    public EnSeries Series { get; } = series;
    public List<EnImage> Images { get; } = [];
}

public sealed class StartPane
{
    public int LocationX { get; set; }
    public int LocationY { get; set; }

    public int LayoutX { get; set; }
    public int LayoutY { get; set; }
    public SortType SortType { get; set; }
    public SortDirection SortDirection { get; set; }
    public bool AutoSort { get; set; }
    public double Zoom { get; set; }

    public EnStudy? Study { get; set; }    //display target
    public List<StartSeries> Series { get; } = [];
    public string Comment { get; set; } = "";

    /// <summary>
    /// Counts only the images in the pane's StartSeries lists, not every image of the referenced
    /// series.
    /// </summary>
    public int GetImageCount() => Series.Sum(series => series.Images.Count);
}

public sealed class StartMonitor
{
    public int Index { get; set; }
    public int LayoutX { get; set; }
    public int LayoutY { get; set; }

    public List<StartPane> Panes { get; } = [];
}

#endregion
