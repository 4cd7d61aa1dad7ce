using PrineNia.Imaging;
using PrineNia.KDicom;
using PrineNia.Service;
using Xunit;

namespace PrineNia.Tests;

/// <summary>
/// DICOM print as the print dialog runs it: the printer from PrinterAE.xml, a C-ECHO to verify it,
/// then the film session through ServiceManager, against dcmtk's dcmprscp on 127.0.0.1. The image
/// boxes are built as DicomPrintPixels builds them at 12 bits, from pixels made here instead of a
/// WPF bitmap.
/// </summary>
public sealed class PrineNiaDicomPrintTests : IDisposable
{
    readonly string dir = Dcmtk.TempDir();
    public void Dispose() => Directory.Delete(dir, true);

    sealed class Recorder : IProgress<ServiceProgress>
    {
        public readonly List<ServiceProgress> Reports = [];
        public void Report(ServiceProgress value) { lock (Reports) Reports.Add(value); }
    }

    [Fact]
    public async Task VerifiesAndPrintsOnDcmprscpAndReportsAMissingPrinter()
    {
        using var peer = Dcmtk.PrintScp(dir);
        int port = peer.Port, nobody = Dcmtk.FreePort();
        File.WriteAllText(Path.Combine(dir, "PrinterAE.xml"), $"""
            <PrinterAEList>
              <AE title="PRINTSCP">
                <Network><IP>127.0.0.1</IP><Port>{port}</Port><Desc>film</Desc></Network>
                <FilmSession><Medium>PAPER</Medium><Destination>MAGAZINE</Destination></FilmSession>
                <FilmBox><Size>8INX10IN</Size><Magnification>REPLICATE</Magnification><Min use="1">20</Min></FilmBox>
                <ImageBox><bits>12</bits></ImageBox>
              </AE>
              <AE title="NOPRINTER"><Network><IP>127.0.0.1</IP><Port>{nobody}</Port></Network></AE>
            </PrinterAEList>
            """);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var printers = DicomPrinter.Load(Path.Combine(dir, "PrinterAE.xml"));
        Assert.Equal(["PRINTSCP", "NOPRINTER"], printers.Select(p => p.Title));
        var printer = printers[0].Clone();
        printer.Validate();
        DicomPrinter.ValidateAE("PRINENIA");
        await using var service = new ServiceManager(Path.Combine(dir, "log")) { Timeout = TimeSpan.FromSeconds(20) };
        var endpoint = new ServiceEndpoint(printer.Host, int.Parse(printer.Port), printer.Title, "PRINENIA");

        await service.EchoAsync(endpoint, null, timeout.Token);

        // Two 12-bit images on a 1x1 layout: two films in one session.
        const int perPage = 1;
        byte[] pixels = [.. Enumerable.Range(0, 64 * 64 * 2).Select(i => (byte)(i % 2 == 0 ? i : 0))];
        using var session = KDicomPrint.CreateFilmSession(1, printer.Destination, printer.Medium, printer.Label, printer.Priority);
        using var film = printer.Film(1, perPage);
        var progress = new Recorder();
        int films = 0;
        await service.PrintAsync(endpoint, session, film, 2, (i, _) =>
        {
            var box = KDicomPrint.CreateImageBox((ushort)(i % perPage + 1), 64, 64, pixels, 16, printer.Polarity);
            var matrix = box.GetElement(0x2020, 0x0110).Children[0];
            box.GetElement(0x0028, 0x0101, matrix).FreeMem(); box.GetElement(0x0028, 0x0101, matrix).AddValueUS(12);
            box.GetElement(0x0028, 0x0102, matrix).FreeMem(); box.GetElement(0x0028, 0x0102, matrix).AddValueUS(11);
            box.AddElement(0x2010, 0x0060).AddValueCS(printer.Magnification);
            return Task.FromResult(box);
        }, progress, timeout.Token, perPage, count => films = count);
        Assert.Equal(2, films);
        Assert.Equal((ServiceState.Completed, 2, 2), (progress.Reports[^1].State, progress.Reports[^1].CompletedImages, progress.Reports[^1].TotalImages));
        // dcmprscp stores each printed film as a Stored Print object plus its image; the 12-bit
        // image items reach it in tag order.
        var stored = Directory.GetFiles(Path.Combine(dir, "db"), "*.dcm").Select(f => Dcmtk.Run("dcmdump", f).Output).ToArray();
        Assert.True(stored.Length >= 4);
        Assert.Equal(2, stored.Count(d => d.Contains("(0028,0101) US 12") && d.Contains("(0028,0102) US 11")));
        Assert.DoesNotContain("ascending tag order", peer.Output);

        // A printer that isn't there fails the verify, reports Failed and logs it.
        var missing = printers[1];
        missing.Validate();
        var failed = new Recorder();
        var error = await Assert.ThrowsAnyAsync<Exception>(() =>
            service.EchoAsync(new(missing.Host, int.Parse(missing.Port), missing.Title, "PRINENIA"), failed, timeout.Token));
        Assert.Equal((ServiceState.Failed, error.Message), (failed.Reports[^1].State, failed.Reports[^1].Message));
        Assert.Contains(Directory.GetFiles(Path.Combine(dir, "log"), "*_PRINENIA.txt"), f => File.ReadAllText(f).Contains(error.Message));
    }
}
