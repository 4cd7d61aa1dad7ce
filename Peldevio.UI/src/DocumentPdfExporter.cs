using System;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Peldevio.UI;

/// <summary>
/// Writes the pages of a paginator to a PDF file, one PDF page per document page.
/// </summary>
public static class DocumentPdfExporter
{
	/// <summary>
	/// Each page is rendered to a bitmap at the given resolution and placed over the whole PDF page,
	/// which keeps the page size of the document (1/96 inch units become 1/72 inch points).
	/// </summary>
	public static void Save(DocumentPaginator paginator, string path, int dpi)
	{
		using var document = new PdfDocument();
		paginator.ComputePageCount();
		for (var number = 0; number < paginator.PageCount; number++)
		{
			using var page = paginator.GetPage(number);
			var size = page.Size;
			var pdfPage = document.AddPage();
			pdfPage.Width = XUnit.FromPoint(size.Width * 72 / 96);
			pdfPage.Height = XUnit.FromPoint(size.Height * 72 / 96);
			using var png = Render(page.Visual, size, dpi);
			using var graphics = XGraphics.FromPdfPage(pdfPage);
			using var image = XImage.FromStream(png);
			graphics.DrawImage(image, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
		}
		document.Save(path);
	}

	/// <summary>
	/// Renders the visual on a white background and returns it as a 24-bit PNG stream.
	/// </summary>
	private static MemoryStream Render(Visual visual, Size size, int dpi)
	{
		// For example an A4 page of 793.7 × 1122.5 units at 200 dpi gives 1654 × 2339 pixels.
		var width = Math.Max(1, (int)Math.Ceiling(size.Width * dpi / 96));
		var height = Math.Max(1, (int)Math.Ceiling(size.Height * dpi / 96));
		var bitmap = new RenderTargetBitmap(width, height, dpi, dpi, PixelFormats.Pbgra32);
		var background = new DrawingVisual();
		using (var context = background.RenderOpen())
			context.DrawRectangle(Brushes.White, null, new Rect(size));
		bitmap.Render(background);
		bitmap.Render(visual);
		var encoder = new PngBitmapEncoder();
		encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0)));
		var stream = new MemoryStream();
		encoder.Save(stream);
		stream.Position = 0;
		return stream;
	}
}
