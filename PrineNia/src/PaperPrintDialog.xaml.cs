/*
 * The dialog fills its controls from saved paper-print settings and reads them back into a
 * PaperPrintOptions for preview, PDF export or printing. Settings are written back only after
 * those steps succeed. Prepare gets the images for the chosen range through getImages and takes
 * the paper size and printable area from the print ticket. It then builds a PaperPaginator, which
 * draws each page as a grid of image cells with a header and footer. The fields paginator,
 * previewPage and page are shared by the preview, paging, Setup and close handlers. Guard shows
 * any exception from these handlers as an error box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using PrineNia.ApplicationServices;
using PrineNia.Imaging;
using PrineNia.Settings;

namespace PrineNia;

[System.Diagnostics.CodeAnalysis.SuppressMessage("Interoperability", "CA1416:Validate platform compatibility",
  Justification = "Peldevio.UI is Windows-only.")]
public partial class PaperPrintDialog : Peldevio.UI.DialogWindow
{
  private readonly PrineNiaSettings settings;
  /// <summary>
  /// Called with the Range index to get the images to print; Prepare rejects an empty result.
  /// </summary>
  private readonly System.Func<int, IReadOnlyList<PrintImage>> getImages;
  /// <summary>
  /// Keeps one print ticket (orientation, media size, copy count) across Setup, Print and Prepare,
  /// so choices made in the printer dialog carry into later layouts.
  /// </summary>
  private readonly System.Windows.Controls.PrintDialog printer = new System.Windows.Controls.PrintDialog();
  /// <summary>
  /// Stays null until a preview or PDF export succeeds, and Setup sets it back to null so a layout
  /// for the old paper is not paged.
  /// </summary>
  private PaperPaginator? paginator;
  /// <summary>
  /// The page shown in Preview; it is disposed before it is replaced and when the window closes.
  /// </summary>
  private System.Windows.Documents.DocumentPage? previewPage;
  /// <summary>
  /// Zero-based index of the previewed page; ShowPage clamps it into the paginator's range.
  /// </summary>
  private int page;
  /// <summary>
  /// ZoomChanged does nothing until this is true, so the explicit call after the controls are
  /// filled is what first enables or disables Ratio and Align.
  /// </summary>
  private bool ready;

  internal PaperPrintDialog(PrineNiaSettings settings, System.Func<int, IReadOnlyList<PrintImage>> getImages)
  {
    this.settings = settings;
    this.getImages = getImages;
    InitializeComponent();
    WindowPresetDialog.ConfigureWindow(this);
    // The seven labels map to indexes 0 to 6, which the clamp below enforces for a stored value
    // outside that range.
    Range.ItemsSource = new[] { "Active", "Select", "Series", "Study", "All", "View", "View Select" };
    Range.SelectedIndex = Math.Clamp(settings.GetPrintRange(false), 0, 6);
    // Both combo boxes list the integers 1 to 9, so SelectedItem is set by value to the clamped
    // stored count.
    Columns.ItemsSource = Rows.ItemsSource = Enumerable.Range(1, 9).ToArray();
    Columns.SelectedItem = Math.Clamp(settings.GetPrintLayoutH(false), 1, 9);
    Rows.SelectedItem = Math.Clamp(settings.GetPrintLayoutV(false), 1, 9);
    ShowNumber(Copies, settings.GetPrintCopy(false));
    ShowNumber(LeftMargin, settings.GetPrintMarginLeft(false));
    ShowNumber(TopMargin, settings.GetPrintMarginTop(false));
    ShowNumber(RightMargin, settings.GetPrintMarginRight(false));
    ShowNumber(BottomMargin, settings.GetPrintMarginBottom(false));
    ShowNumber(ImageMargin, settings.GetPrintMarginImage());
    ShowNumber(PrintFont, settings.GetPrintFontSize(false));
    ShowNumber(LineSize, settings.GetPrintLineSize(false));
    Info.IsChecked = settings.GetPrintShowInfo(false) != 0;
    Annotations.IsChecked = settings.GetPrintShowAnno(false) != 0;
    Ruler.IsChecked = settings.GetPrintShowRuler(false) != 0;
        // Only index 2 enables Ratio and Align in ZoomChanged.
        Zoom.ItemsSource = new[] { "DoNotUse", "VisibleArea", "RealSize" }.Select(k => Localization.Text("PrintDialog." + k)).ToArray();
    Zoom.SelectedIndex = Math.Clamp(settings.GetPrintZoom(false), 0, 2);
        Align.ItemsSource = new[] { "Center", "RightTop", "LeftTop", "RightBottom", "LeftBottom" }.Select(k => Localization.Text("PrintDialog." + k)).ToArray();
    Align.SelectedIndex = Math.Clamp(settings.GetPrintZoomAlign(false), 0, 4);
    ShowNumber(Ratio, settings.GetPrintZoomRatio(false));
    Header.Text = settings.GetPrintHeader();
    Footer.Text = settings.GetPrintFooter();
    ready = true;
    ZoomChanged(this, null!);
    try
    {
      // A stored orientation of 2 means landscape; any other value gives portrait.
      printer.PrintTicket.PageOrientation = settings.GetPrintOrt() == 2 ? System.Printing.PageOrientation.Landscape : System.Printing.PageOrientation.Portrait;
      // Media size is chosen in this order: a stored media name, then a stored width and height in
      // millimetres converted by PaperPrintOptions.Millimeter, then ISO A4.
      if (Enum.TryParse(settings.GetValueString("PaperPrint", "MediaName"), out System.Printing.PageMediaSizeName media))
        printer.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(media);
      else if (settings.GetPrintPaperWidth() > 0 && settings.GetPrintPaperHeight() > 0)
        printer.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(settings.GetPrintPaperWidth() * PaperPrintOptions.Millimeter, settings.GetPrintPaperHeight() * PaperPrintOptions.Millimeter);
      else
        printer.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4);
      PrinterName.Text = printer.PrintQueue?.FullName ?? "";
    }
    catch (System.Printing.PrintSystemException)
    {
      // Printer ticket details are optional.
    }
    // Clears the preview source before disposing the page it draws from.
    Closed += (_, _) =>
    {
      Preview.Source = null;
      previewPage?.Dispose();
      paginator = null;
    };
  }

  /// <summary>
  /// A fractional value shown here, such as 2.5, is later rejected by ReadInteger, because integer
  /// parsing accepts no decimal point.
  /// </summary>
  internal static void ShowNumber(TextBox box, double value) => box.Text = value.ToString(CultureInfo.CurrentCulture);
  /// <summary>
  /// Bounds are inclusive. For Copies with min 1, the text "0" or "abc" throws an
  /// InvalidOperationException with the localized range message, which Guard then shows.
  /// </summary>
  internal static int ReadInteger(TextBox box, int min, int max)
  {
    if (!int.TryParse(box.Text, out var value) || value < min || value > max)
      throw new InvalidOperationException(string.Format(Localization.Text("Message.IntegerRange"), min, max));
    return value;
  }

  /// <summary>
  /// Boxes are read in argument order and the first invalid one throws, so nothing is prepared or
  /// saved. Columns and Rows must have a selection.
  /// </summary>
  private PaperPrintOptions Options() => new PaperPrintOptions(
    Range.SelectedIndex,
    ReadInteger(Copies, 1, 100),
    (int)Columns.SelectedItem!,
    (int)Rows.SelectedItem!,
    ReadInteger(LeftMargin, 0, 500), ReadInteger(TopMargin, 0, 500), ReadInteger(RightMargin, 0, 500), ReadInteger(BottomMargin, 0, 500),
    ReadInteger(ImageMargin, 0, 500),
    Info.IsChecked == true,
    Annotations.IsChecked == true,
    Ruler.IsChecked == true,
    ReadInteger(PrintFont, 1, 100),
    ReadInteger(LineSize, 1, 15),
    Zoom.SelectedIndex,
    ReadInteger(Ratio, 1, 2000),
    Align.SelectedIndex,
    Header.Text,
    Footer.Text);

  /// <summary>
  /// Booleans are stored as 1 or 0 to match the != 0 test used when loading. If SaveClientSettings
  /// fails, the call throws with the settings' LastError.
  /// </summary>
  private void Save(PaperPrintOptions o)
  {
    settings.SetPrintRange(false, o.Range); settings.SetPrintCopy(false, o.Copies);
    settings.SetPrintLayoutH(false, o.Columns); settings.SetPrintLayoutV(false, o.Rows);
    settings.SetPrintMarginLeft(false, (int)o.Left); settings.SetPrintMarginTop(false, (int)o.Top);
    settings.SetPrintMarginRight(false, (int)o.Right); settings.SetPrintMarginBottom(false, (int)o.Bottom);
    settings.SetPrintMarginImage((int)o.Gap);
    settings.SetPrintShowInfo(false, o.Info ? 1 : 0); settings.SetPrintShowAnno(false, o.Annotations ? 1 : 0); settings.SetPrintShowRuler(false, o.Ruler ? 1 : 0);
    settings.SetPrintFontSize(false, (int)o.FontSize); settings.SetPrintLineSize(false, (int)o.LineSize);
    settings.SetPrintZoom(false, o.Zoom); settings.SetPrintZoomRatio(false, (int)o.Ratio); settings.SetPrintZoomAlign(false, o.Align);
    settings.SetPrintHeader(o.Header); settings.SetPrintFooter(o.Footer);
    if (!settings.SaveClientSettings()) throw new System.InvalidOperationException(settings.LastError);
  }

  /// <summary>
  /// Size starts at A4 in the unit given by PaperPrintOptions.Millimeter. The ticket's media size
  /// replaces it and is swapped for landscape, so 210 by 297 becomes 297 by 210. The queue's
  /// imageable area then replaces the full page. A PrintSystemException keeps whatever had been
  /// assigned before it.
  /// </summary>
  private PaperPaginator Prepare(PaperPrintOptions options)
  {
    var images = getImages(options.Range);
    if (images.Count == 0) throw new System.InvalidOperationException(Localization.Text("Message.NoSelectedImage"));
    var paper = new Size(210 * PaperPrintOptions.Millimeter, 297 * PaperPrintOptions.Millimeter);
    var area = new Rect(paper);
    try
    {
      var ticket = printer.PrintTicket;
      var cap = printer.PrintQueue?.GetPrintCapabilities(ticket);
      paper = new Size(ticket.PageMediaSize?.Width ?? paper.Width, ticket.PageMediaSize?.Height ?? paper.Height);
      if (ticket.PageOrientation is System.Printing.PageOrientation.Landscape or System.Printing.PageOrientation.ReverseLandscape) paper = new Size(paper.Height, paper.Width);
      area = new Rect(paper);
      var capable = cap?.PageImageableArea;
      if (capable != null) area = new Rect(capable.OriginWidth, capable.OriginHeight, capable.ExtentWidth, capable.ExtentHeight);
    }
    catch (System.Printing.PrintSystemException)
    {
      // Fall back to A4 imageable area.
    }
    // The result is discarded. The call runs the cell layout once, so any exception it raises
    // reaches the caller's Guard before a paginator exists.
    options.Cell(paper, area, 0);
    return new PaperPaginator(images, options, paper, area);
  }

  private void ShowPage()
  {
    if (paginator == null) return;
    page = Math.Clamp(page, 0, paginator.PageCount - 1);
    // The source is cleared before disposal so Preview never holds a disposed page.
    Preview.Source = null;
    previewPage?.Dispose();
    previewPage = null;
    previewPage = paginator.GetPage(page);
    // The VisualBrush is stretched over a rectangle of PageSize, so the preview keeps the page's
    // proportions.
    Preview.Source = new DrawingImage(new GeometryDrawing(new VisualBrush(previewPage.Visual) { Stretch = Stretch.Fill }, null,
      new RectangleGeometry(new Rect(paginator.PageSize))));
    // The label is one-based, so the first of three pages reads "1 / 3".
    PageLabel.Text = $"{page + 1} / {paginator.PageCount}";
  }

  private void Guard(System.Action action)
  {
    try { action(); }
    catch (System.Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
  }

  private void PreviewClick(object sender, RoutedEventArgs e) => Guard(() =>
  {
    // Options are saved only after Prepare succeeds, so a failed preview changes no stored values.
    var options = Options(); paginator = Prepare(options); Save(options); page = 0; ShowPage();
  });

  private void PdfClick(object sender, RoutedEventArgs e) => Guard(() =>
  {
    var options = Options();
    var prepared = Prepare(options);
    // The file name comes from the patient id. Invalid characters become '_' and trailing spaces
    // and dots are removed, so "AB/12." gives "AB_12". An empty result falls back to "PrineNia".
    var name = prepared.PatientId.Trim();
    var invalid = Path.GetInvalidFileNameChars();
    name = new string(name.Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray()).TrimEnd(' ', '.');
    if (name.Length == 0) name = "PrineNia";
    var dialog = new SaveFileDialog { Title = Localization.Text("PrintDialog.CreatePdf"), Filter = "PDF (*.pdf)|*.pdf", DefaultExt = ".pdf", AddExtension = true, FileName = name + ".pdf" };
    if (dialog.ShowDialog(this) != true) return;
    var old = Cursor; Cursor = System.Windows.Input.Cursors.Wait;
    // After export, the exported pagination becomes the preview from its first page.
    try { Peldevio.UI.DocumentPdfExporter.Save(prepared, dialog.FileName, 200); Save(options); paginator = prepared; page = 0; ShowPage(); }
    finally { Cursor = old; }
  });

  private void PreviousClick(object sender, RoutedEventArgs e) => Guard(() => { if (page > 0) { page--; ShowPage(); } });
  /// <summary>
  /// While paginator is null the lifted comparison is false, so Next does nothing.
  /// </summary>
  private void NextClick(object sender, RoutedEventArgs e) => Guard(() => { if (page + 1 < paginator?.PageCount) { page++; ShowPage(); } });

  private void SetupClick(object sender, RoutedEventArgs e) => Guard(() =>
  {
    if (printer.ShowDialog() == true)
    {
      PrinterName.Text = printer.PrintQueue?.FullName ?? "";
      // Copies takes the count from the printer dialog, or 1 if the ticket gives none.
      Copies.Text = (printer.PrintTicket.CopyCount ?? 1).ToString();
      SavePrinter();
      // The preview is cleared because the paper or orientation may have changed.
      paginator = null;
      Preview.Source = null;
      previewPage?.Dispose();
      previewPage = null;
      PageLabel.Text = "";
    }
  });

  private void PrintClick(object sender, RoutedEventArgs e) => Guard(() =>
  {
    // The copy count is put on the ticket first so the printer dialog opens with it. The count the
    // user leaves there is then copied back into options.
    var options = Options(); printer.PrintTicket.CopyCount = options.Copies;
    if (printer.ShowDialog() != true) return;
    options = options with { Copies = printer.PrintTicket.CopyCount ?? options.Copies };
    var prepared = Prepare(options);
    SavePrinter(); Save(options);
    printer.PrintDocument(prepared, "PrineNia");
  });
  private void ZoomChanged(object sender, SelectionChangedEventArgs e)
    { if (ready) Ratio.IsEnabled = Align.IsEnabled = Zoom.SelectedIndex == 2; }
  private void CloseClick(object sender, RoutedEventArgs e) => Close();

  private void SavePrinter()
  {
    var ticket = printer.PrintTicket;
    // Only Landscape is stored as 2; other orientations are stored as 1.
    settings.SetPrintOrt((short)(ticket.PageOrientation == System.Printing.PageOrientation.Landscape ? 2 : 1));
    // An empty name makes the constructor fall back to the stored width and height.
    settings.SetValueString("PaperPrint", "MediaName", ticket.PageMediaSize?.PageMediaSizeName?.ToString() ?? "");
    settings.SetPrintPaperWidth((ticket.PageMediaSize?.Width ?? 0) / PaperPrintOptions.Millimeter);
    settings.SetPrintPaperHeight((ticket.PageMediaSize?.Height ?? 0) / PaperPrintOptions.Millimeter);
    if (!settings.SaveClientSettings()) throw new System.InvalidOperationException(settings.LastError);
  }

  private sealed partial class PaperPaginator : System.Windows.Documents.DocumentPaginator
  {
    private readonly IReadOnlyList<PrintImage> images;
    private readonly PaperPrintOptions options;
    private readonly Rect imageable;
    public PaperPaginator(IReadOnlyList<PrintImage> images, PaperPrintOptions options, Size paper, Rect imageable)
    {
      this.images = images; this.options = options; PageSize = paper; this.imageable = imageable;
    }
    public string PatientId => images.FirstOrDefault()?.Image.Series.Study.PatientId ?? "";
    public override bool IsPageCountValid => true;
    public override int PageCount => options.PageCount(images.Count);
    public override Size PageSize { get; set; }
    public override IDocumentPaginatorSource? Source => null;
    /// <summary>
    /// A page number outside the range returns DocumentPage.Missing. Page n holds images n*cells to
    /// n*cells+cells-1: in a 3 by 2 layout, page 1 holds images 6 to 11, and the loop stops at the
    /// last image. Each image is scaled to fit inside a black cell and centred. A 200 by 200 bitmap
    /// in a 100 by 50 frame gets scale 0.25 and is drawn 50 by 50 at frame X plus 25.
    /// </summary>
    public override System.Windows.Documents.DocumentPage GetPage(int pageNumber)
    {
      if (pageNumber < 0 || pageNumber >= PageCount) return System.Windows.Documents.DocumentPage.Missing;
      var visual = new DrawingVisual();
      using var drawing = visual.RenderOpen();
      drawing.DrawRectangle(Brushes.White, null, new Rect(PageSize));
      var cells = options.Columns * options.Rows;
      for (var cell = 0; cell < cells && pageNumber * cells + cell < images.Count; cell++)
      {
        var frame = options.Cell(PageSize, imageable, cell);
        var bitmap = PrineNia.Controls.ImageView.PrintBitmap(images[pageNumber * cells + cell], options, frame.Size);
        var scale = Math.Min(frame.Width / bitmap.Width, frame.Height / bitmap.Height);
        var targetFrame = new Rect(frame.X + (frame.Width - bitmap.Width * scale) / 2, frame.Y + (frame.Height - bitmap.Height * scale) / 2, bitmap.Width * scale, bitmap.Height * scale);
        drawing.DrawRectangle(Brushes.Black, null, frame);
        drawing.DrawImage(bitmap, targetFrame);
      }
      // The header sits 2 units above the top margin line and the footer 2 units below the bottom
      // margin line, with margins converted from millimetres. Text is centred but never starts
      // left of the imageable area, and it is clipped to that area.
      void Caption(string text, bool footer)
      {
        if (string.IsNullOrWhiteSpace(text)) return;
        var formatted = new System.Windows.Media.FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
          new Typeface(Localization.FontFamilyName), options.FontSize, Brushes.Black, 1);
        var y = footer ? PageSize.Height - options.Bottom * PaperPrintOptions.Millimeter : options.Top * PaperPrintOptions.Millimeter;
        var textY = footer ? y + 2 : y - formatted.Height - 2;
        drawing.PushClip(new RectangleGeometry(imageable));
        drawing.DrawText(formatted, new Point(Math.Max(imageable.Left, (PageSize.Width - formatted.Width) / 2), textY));
        drawing.Pop();
      }
      Caption(options.Header, false);
      Caption(options.Footer, true);
      // The bleed box is the whole page and the content box is the imageable area.
      return new System.Windows.Documents.DocumentPage(visual, PageSize, new Rect(PageSize), imageable);
    }
  }
}
