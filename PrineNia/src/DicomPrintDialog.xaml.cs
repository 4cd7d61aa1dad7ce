/*
 * Lets the user keep a list of DICOM printers in an XML file in the settings folder, set film
 * layout and rendering options, preview pages and send images to the selected printer. Options are
 * read from the controls into a PaperPrintOptions and checked. They are written back to settings
 * before a preview or print uses them. Prepare gathers the printer, options, images (from the
 * getImages callback, keyed by range index) and film size in device-independent pixels. Preview
 * and print both split that film with CellSize and draw each cell with Render. The printing field
 * doubles as a busy flag: while it is set, Verify and Print return early, closing is refused and
 * Stop cancels the run.
 */
using Peldevio.UI;
using PrineNia.ApplicationServices;
using PrineNia.Controls;
using PrineNia.Imaging;
using PrineNia.KDicom;
using PrineNia.Service;
using PrineNia.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading;
using W = System.Windows;

namespace PrineNia
{
    public partial class DicomPrintDialog : DialogWindow
    {
        private readonly PrineNiaSettings settings;
        /// <summary>
        /// Receives the Range combo index (0 to 6) and returns the images that range covers.
        /// </summary>
        private readonly Func<int, IReadOnlyList<PrintImage>> getImages;
        private readonly ObservableCollection<DicomPrinter> printers;
        private readonly ServiceManager service;
        private readonly string printerPath;
        /// <summary>
        /// Images of the last preview, cleared on printer change, before printing and on close to
        /// release them.
        /// </summary>
        private IReadOnlyList<PrintImage> previewImages = Array.Empty<PrintImage>();
        /// <summary>
        /// Non-null only while a verify or print runs; its token is what Stop and closing cancel.
        /// </summary>
        private CancellationTokenSource? printing;
        /// <summary>
        /// Snapshot taken by the last preview, so page navigation does not re-read the controls.
        /// </summary>
        private PaperPrintOptions? previewOptions;
        private DicomPrinter? previewPrinter;
        private W.Size previewSize;
        /// <summary>
        /// Zero-based page index into previewImages.
        /// </summary>
        private int page;
        /// <summary>
        /// Stays false while the constructor fills the combos, so ZoomChanged ignores the selection
        /// events that setup raises.
        /// </summary>
        private bool ready;
        internal DicomPrintDialog(PrineNiaSettings settings, Func<int, IReadOnlyList<PrintImage>> getImages)
        {
            this.settings = settings;
            this.getImages = getImages;
            InitializeComponent();
            WindowPresetDialog.ConfigureWindow(this);
            printerPath = Path.Combine(settings.GetPathSetting(), "PrinterAE.xml");
            printers = new(DicomPrinter.Load(printerPath));
            Printers.ItemsSource = printers;
            service = new(settings.GetPathLog());
            Range.ItemsSource = new[] { "Active", "Select", "Series", "Study", "All", "View", "ViewSelect" }.Select(k => Localization.Text("DicomPrint." + k)).ToArray();
            // Stored values are clamped to the index ranges of the lists they select from, here
            // the seven range names.
            Range.SelectedIndex = Math.Clamp(settings.GetPrintRange(true), 0, 6);
            Columns.ItemsSource = Rows.ItemsSource = Enumerable.Range(1, 9).ToArray();
            Columns.SelectedItem = Math.Clamp(settings.GetPrintLayoutH(true), 1, 9);
            Rows.SelectedItem = Math.Clamp(settings.GetPrintLayoutV(true), 1, 9);
            WriteNumber(Copies, settings.GetPrintCopy(true));
            WriteNumber(LeftMargin, settings.GetPrintMarginLeft(true));
            WriteNumber(TopMargin, settings.GetPrintMarginTop(true));
            WriteNumber(RightMargin, settings.GetPrintMarginRight(true));
            WriteNumber(BottomMargin, settings.GetPrintMarginBottom(true));
            WriteNumber(PrintFont, settings.GetPrintFontSize(true));
            WriteNumber(LineSize, settings.GetPrintLineSize(true));
            Info.IsChecked = settings.GetPrintShowInfo(true) != 0;
            Annotations.IsChecked = settings.GetPrintShowAnno(true) != 0;
            Ruler.IsChecked = settings.GetPrintShowRuler(true) != 0;
            Zoom.ItemsSource = new[] { "DoNotUse", "VisibleArea", "RealSize" }.Select(k => Localization.Text("PrintDialog." + k)).ToArray();
            Zoom.SelectedIndex = Math.Clamp(settings.GetPrintZoom(true), 0, 2);
            Align.ItemsSource = new[] { "Center", "RightTop", "LeftTop", "RightBottom", "LeftBottom" }.Select(k => Localization.Text("PrintDialog." + k)).ToArray();
            Align.SelectedIndex = Math.Clamp(settings.GetPrintZoomAlign(true), 0, 4);
            WriteNumber(Ratio, settings.GetPrintZoomRatio(true));
            CallingAE.Text = settings.GetCallingAETitle();
            // An empty printer list gives no selection; otherwise the last used index is clamped
            // into the list.
            Printers.SelectedIndex = printers.Count == 0 ? -1 : Math.Clamp(settings.GetLastDICOMPrinter(), 0, printers.Count - 1);
            ready = true;
            // Runs once now that ready is true, so Ratio and Align start with the right enabled
            // state.
            ZoomChanged(this, null!);
            Closing += OnClosing;
            // Releases the preview bitmap and image list and disposes the service once the window
            // is gone.
            Closed += async (_, _) => { Preview.Source = null; previewImages = Array.Empty<PrintImage>(); await service.DisposeAsync(); };
        }
        /// <summary>
        /// Each text field goes through ReadInteger with its bounds, so one bad entry throws before
        /// anything is saved. Margins are in millimetres and are later converted at 96/25.4, so 10
        /// mm becomes about 37.8 device-independent pixels.
        /// </summary>
        private PaperPrintOptions Options() => new(Range.SelectedIndex, ReadInteger(Copies, 1, 100), (int)Columns.SelectedItem, (int)Rows.SelectedItem,
            ReadInteger(LeftMargin, 0, 500), ReadInteger(TopMargin, 0, 500), ReadInteger(RightMargin, 0, 500), ReadInteger(BottomMargin, 0, 500), 0,
            Info.IsChecked == true, Annotations.IsChecked == true, Ruler.IsChecked == true, ReadInteger(PrintFont, 1, 100), ReadInteger(LineSize, 1, 15),
            Zoom.SelectedIndex, ReadInteger(Ratio, 1, 2000), Align.SelectedIndex, "", "");
        private void Save(PaperPrintOptions o)
        {
            settings.SetPrintRange(true, o.Range); settings.SetPrintCopy(true, o.Copies);
            settings.SetPrintLayoutH(true, o.Columns); settings.SetPrintLayoutV(true, o.Rows);
            settings.SetPrintMarginLeft(true, (int)o.Left); settings.SetPrintMarginTop(true, (int)o.Top);
            settings.SetPrintMarginRight(true, (int)o.Right); settings.SetPrintMarginBottom(true, (int)o.Bottom);
            settings.SetPrintShowInfo(true, o.Info ? 1 : 0); settings.SetPrintShowAnno(true, o.Annotations ? 1 : 0); settings.SetPrintShowRuler(true, o.Ruler ? 1 : 0);
            settings.SetPrintFontSize(true, (int)o.FontSize); settings.SetPrintLineSize(true, (int)o.LineSize);
            settings.SetPrintZoom(true, o.Zoom); settings.SetPrintZoomRatio(true, (int)o.Ratio); settings.SetPrintZoomAlign(true, o.Align);
            // A failed settings write throws, which aborts the preview or print through Guard or
            // PrintClick's handler.
            if (!settings.SaveClientSettings()) throw new InvalidOperationException(settings.LastError);
        }
        /// <summary>
        /// Throws the localized "select a printer" message when the list has no selection.
        /// </summary>
        private DicomPrinter Selected() => Printers.SelectedItem as DicomPrinter ?? throw new InvalidOperationException(Localization.Text("DicomPrint.SelectPrinter"));
        /// <summary>
        /// Validates the printer copy and calling AE, reads options, fetches images and checks the
        /// film layout before persisting anything, so invalid input leaves settings untouched. Film
        /// size comes in millimetres: 356 mm becomes 356 × 96 / 25.4 ≈ 1345.5 pixels.
        /// </summary>
        private (DicomPrinter Printer, PaperPrintOptions Options, IReadOnlyList<PrintImage> Images, W.Size Size) Prepare()
        {
            var printer = Selected().Clone(); printer.Validate(); DicomPrinter.ValidateAE(CallingAE.Text);
            var options = Options(); var images = getImages(options.Range);
            if (images.Count == 0) throw new InvalidOperationException(Localization.Text("Message.NoSelectedImage"));
            // CellSize is called here only for its checks; its result is discarded.
            var physical = printer.PhysicalSize(settings.GetPathSetting()); var film = new W.Size(physical.Width * 96.0 / 25.4, physical.Height * 96.0 / 25.4); CellSize(options, film);
            settings.SetLastDICOMPrinter(Printers.SelectedIndex); settings.SetCallingAETitle(CallingAE.Text); Save(options);
            return (printer, options, images, film);
        }
        /// <summary>
        /// Splits the film into equal cells and rejects layouts where a cell is under 10 pixels or
        /// the margins leave 10 pixels or less. With a 1345.5-pixel film and 3 columns, a cell is
        /// 448.5 wide. Left plus right margins of 20 mm give 75.6, which is below 438.5, so the
        /// layout passes.
        /// </summary>
        private static W.Size CellSize(PaperPrintOptions options, W.Size film)
        {
            var cell = new W.Size(film.Width / options.Columns, film.Height / options.Rows);
            if (cell.Width < 10 || cell.Height < 10) throw new InvalidOperationException("Film layout is too small.");
            if ((options.Left + options.Right) * 96.0 / 25.4 >= cell.Width - 10 || (options.Top + options.Bottom) * 96.0 / 25.4 >= cell.Height - 10)
                throw new InvalidOperationException(Localization.Text("DicomPrint.InvalidMargin"));
            return cell;
        }
        private BitmapSource Render(PrintImage image, PaperPrintOptions options, W.Size size) =>
            ImageView.PrintBitmap(image, options, size, new W.Thickness(options.Left * 96.0 / 25.4, options.Top * 96.0 / 25.4, options.Right * 96.0 / 25.4, options.Bottom * 96.0 / 25.4), 150);
        /// <summary>
        /// Position is the 1-based slot within one film; the printer gets 12 bits only when Bits is
        /// the text "12", otherwise 8.
        /// </summary>
        private KDicomDS ImageBox(PrintImage image, PaperPrintOptions options, W.Size size, DicomPrinter printer, int position) =>
            DicomPrintPixels.Create(Render(image, options, size), (ushort)position, printer.Bits == "12" ? 12 : 8, printer.Polarity, printer.Magnification);
        /// <summary>
        /// Turns any exception from a click handler into an error box instead of letting it escape
        /// to WPF.
        /// </summary>
        private void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        private void AddClick(object sender, RoutedEventArgs e) => Guard(() => EditPrinter(null));
        private void EditClick(object sender, RoutedEventArgs e) => Guard(() => EditPrinter(Selected()));
        /// <summary>
        /// Null means add. The new list is written to the file before the observable collection
        /// changes, so a failing save leaves the shown list as it was. For an add, index is the old
        /// count, which is where the new printer lands.
        /// </summary>
        private void EditPrinter(DicomPrinter? original)
        {
            var dialog = new DicomPrinterDialog(original ?? new()) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            var next = printers.ToList(); int index = original == null ? next.Count : next.IndexOf(original);
            if (original == null) next.Add(dialog.Printer); else next[index] = dialog.Printer;
            DicomPrinter.Save(printerPath, next);
            if (original == null) printers.Add(dialog.Printer); else printers[index] = dialog.Printer;
            Printers.SelectedIndex = index;
        }
        private void DeleteClick(object sender, RoutedEventArgs e) => Guard(() =>
        {
            // Removes by reference, saves the file first, then updates the collection and selects
            // the first remaining printer or none.
            var selected = Selected(); var next = printers.Where(p => !ReferenceEquals(p, selected)).ToArray();
            DicomPrinter.Save(printerPath, next); printers.Remove(selected);
            Printers.SelectedIndex = printers.Count > 0 ? 0 : -1;
        });
        /// <summary>
        /// Sends a DICOM echo to the selected printer. It uses the printing token, so Stop can
        /// cancel it and Print is blocked meanwhile. Errors, including a port that int.Parse
        /// rejects, show in Status rather than a message box.
        /// </summary>
        private async void VerifyClick(object sender, RoutedEventArgs e)
        {
            if (printing != null) return;
            try
            {
                var printer = Selected().Clone(); printer.Validate(); DicomPrinter.ValidateAE(CallingAE.Text);
                using var cancellation = new CancellationTokenSource(); printing = cancellation; Busy(true);
                await service.EchoAsync(new(printer.Host, int.Parse(printer.Port), printer.Title, CallingAE.Text), null, cancellation.Token);
                Status.Text = Localization.Text("DicomPrint.Verified");
            }
            catch (OperationCanceledException) { Status.Text = Localization.Text("DicomPrint.Cancelled"); }
            catch (Exception ex) { Status.Text = ex.Message; }
            finally { printing = null; Busy(false); }
        }
        private void PreviewClick(object sender, RoutedEventArgs e) => Guard(() =>
        {
            (previewPrinter, previewOptions, previewImages, previewSize) = Prepare();
            page = 0; ShowPage();
        });

        /// <summary>
        /// Draws the current page at full film size, then scales it to a bitmap whose longer side
        /// is 1000 pixels. The background is white only when the printer uses an empty fill of
        /// "WHITE", otherwise black. With a 2 × 2 layout, 10 images and page 2, slots hold images 8
        /// and 9, and the other two stay background.
        /// </summary>
        private void ShowPage()
        {
            if (previewOptions == null || previewPrinter == null) return;
            int perPage = previewOptions.Columns * previewOptions.Rows;
            var cell = CellSize(previewOptions, previewSize);
            var visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                context.DrawRectangle(previewPrinter.UseEmpty && previewPrinter.Empty == "WHITE" ? Brushes.White : Brushes.Black, null, new(previewSize));
                for (int i = 0; i < perPage && page * perPage + i < previewImages.Count; i++)
                {
                    var image = Render(previewImages[page * perPage + i], previewOptions, cell);
                    context.DrawImage(image, new(i % previewOptions.Columns * cell.Width, i / previewOptions.Columns * cell.Height, cell.Width, cell.Height));
                }
            }
            // For a 1345.5 × 1690 film the scale is 1000 / 1690 ≈ 0.592, giving a 797 × 1000
            // bitmap at about 56.8 DPI, so its size in device-independent pixels still equals the
            // film.
            double scale = Math.Min(1000 / previewSize.Width, 1000 / previewSize.Height);
            var target = new RenderTargetBitmap((int)Math.Ceiling(previewSize.Width * scale), (int)Math.Ceiling(previewSize.Height * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            target.Render(visual); target.Freeze(); Preview.Source = target; PageLabel.Text = $"{page + 1} / {previewOptions.PageCount(previewImages.Count)}";
        }
        private void PreviousClick(object sender, RoutedEventArgs e) => Guard(() => { if (page > 0) { page--; ShowPage(); } });
        /// <summary>
        /// Moves forward only while another page exists for the cached image count.
        /// </summary>
        private void NextClick(object sender, RoutedEventArgs e) => Guard(() => { if (previewOptions != null && page + 1 < previewOptions.PageCount(previewImages.Count)) { page++; ShowPage(); } });

        /// <summary>
        /// Prepares and saves options, clears the preview, opens a film session and film box, then
        /// hands image creation to the service one image at a time. printedPages is filled by the
        /// service's completion callback and reported if the run is cancelled.
        /// </summary>
        private async void PrintClick(object sender, RoutedEventArgs e)
        {
            if (printing != null) return;
            int printedPages = 0;
            try
            {
                var plan = Prepare();
                var calling = CallingAE.Text;
                using var cancellation = new CancellationTokenSource(); printing = cancellation;
                Busy(true);
                Preview.Source = null; previewImages = Array.Empty<PrintImage>();
                var options = plan.Options; var printer = plan.Printer;
                int perPage = options.Columns * options.Rows; var cell = CellSize(options, plan.Size);
                int pages = options.PageCount(plan.Images.Count);
                var endpoint = new ServiceEndpoint(printer.Host, int.Parse(printer.Port), printer.Title, calling);
                using var session = KDicomPrint.CreateFilmSession(options.Copies, printer.Destination, printer.Medium, printer.Label, printer.Priority);
                using var film = printer.Film(options.Columns, options.Rows);
                Progress.Value = 0; Status.Text = $"0 / {plan.Images.Count}";
                var progress = new Progress<ServiceProgress>(value =>
                {
                    // Ignores reports that arrive after this run is no longer current. The bar
                    // never moves backwards, and 3 of 8 images gives 37.5.
                    if (!ReferenceEquals(printing, cancellation)) return;
                    var percent = Math.Min(100, 100 * value.CompletedImages / (double)plan.Images.Count);
                    if (percent > Progress.Value) Progress.Value = percent;
                    var text = $"{value.CompletedImages} / {plan.Images.Count}";
                    if (Status.Text != text) Status.Text = text;
                });
                await service.PrintAsync(endpoint, session, film, plan.Images.Count, async (i, t) =>
                {
                    // Cancellation is checked before and after the hop to the dispatcher, because
                    // the queued work may start after Stop was pressed.
                    t.ThrowIfCancellationRequested();
                    return await Dispatcher.InvokeAsync(() =>
                    {
                        t.ThrowIfCancellationRequested();
                        // Image i goes to slot i modulo perPage plus one; with 4 per page, i = 5
                        // is slot 2 of the second film.
                        return ImageBox(plan.Images[i], options, cell, printer, i % perPage + 1);
                    }, System.Windows.Threading.DispatcherPriority.Background, t);
                }, progress, cancellation.Token, perPage, completed => printedPages = completed);
                Progress.Value = 100; Status.Text = $"{plan.Images.Count} / {plan.Images.Count}";
            }
            catch (OperationCanceledException) { Status.Text = Localization.Text("DicomPrint.Cancelled") + $" ({printedPages})"; }
            catch (Exception ex) { Status.Text = ex.Message; MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error); }
            finally { printing = null; Busy(false); }
        }
        /// <summary>
        /// The options panel follows the Preview button, so settings are locked exactly while a
        /// verify or print runs.
        /// </summary>
        private void Busy(bool value)
        {
            PreviewButton.IsEnabled = PrintButton.IsEnabled = CloseButton.IsEnabled = !value; StopButton.IsEnabled = value;
            OptionsPanel.IsEnabled = PreviewButton.IsEnabled;
        }
        private void StopClick(object sender, RoutedEventArgs e) => printing?.Cancel();
        /// <summary>
        /// While a verify or print is running, closing is refused and the run is cancelled; the
        /// user can close once finally clears printing.
        /// </summary>
        private void OnClosing(object? sender, CancelEventArgs e)
        {
            if (printing == null) return;
            e.Cancel = true; printing.Cancel();
        }
        private void CloseClick(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// Ratio and Align matter only for the third zoom entry (real size), so they are enabled
        /// just for index 2.
        /// </summary>
        private void ZoomChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ready) Ratio.IsEnabled = Align.IsEnabled = Zoom.SelectedIndex == 2;
        }
        /// <summary>
        /// A preview depends on the printer's film size and empty fill, so it is discarded when the
        /// printer changes.
        /// </summary>
        private void PrinterChanged(object sender, SelectionChangedEventArgs e)
        {
            Preview.Source = null; previewImages = Array.Empty<PrintImage>(); previewOptions = null; PageLabel.Text = "";
        }

        /// <summary>
        /// Writes in the current culture to match the int.TryParse in ReadInteger, which uses the current
        /// culture as well.
        /// </summary>
        internal static void WriteNumber(TextBox box, double value) => box.Text = value.ToString(CultureInfo.CurrentCulture);
        /// <summary>
        /// Parses with the current culture and throws a localized message naming the bounds; "0" in
        /// Copies, bounded 1 to 100, throws.
        /// </summary>
        internal static int ReadInteger(TextBox box, int min, int max)
        {
            if (!int.TryParse(box.Text, out int value) || value < min || value > max) throw new InvalidOperationException(String.Format(Localization.Text("Message.IntegerRange"), min, max));
            return value;
        }
    }
}
