using System.Diagnostics;
using System.Text.Json;
using Bunny;
using PrineNia.KDicom;
using Xunit;

namespace PrineNia.Tests;

/// <summary>
/// Bunny's DICOM services through DicomReceiver on 127.0.0.1 and a free port, driven by dcmtk.
/// Bunny keeps its settings and worklist under LocalApplicationData, so XDG_DATA_HOME points at a
/// temporary folder before Bunny's types first read it. One class, so its tests never share the
/// settings file at the same time.
/// </summary>
public sealed class BunnyTests : IDisposable
{
    static string Home => BunnyHome.Path;
    readonly string work = Directory.CreateTempSubdirectory("bunny-test-").FullName;
    readonly DicomReceiver receiver;

    public BunnyTests()
    {
        _ = Home;
        // Code page 0 asks Windows for its ANSI code page; the tests choose UTF-8.
        new BunnySettings(3000, 65001).Save();
        receiver = new DicomReceiver(Path.Combine(work, "Received"));
        receiver.Start(0);
    }

    public void Dispose()
    {
        receiver.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(30));
        Directory.Delete(work, true);
    }

    static (int Exit, string Output) Run(string tool, params string[] args)
    {
        var info = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(60_000)) { process.Kill(true); throw new TimeoutException(tool + " did not finish."); }
        return (process.ExitCode, output.Result + error.Result);
    }

    /// <summary>Writes a dcmdump-style text and turns it into a DICOM file with dump2dcm.</summary>
    string Dicom(string name, string dump)
    {
        var text = Path.Combine(work, name + ".txt");
        var path = Path.Combine(work, name + ".dcm");
        File.WriteAllText(text, dump);
        var result = Run("dump2dcm", text, path);
        Assert.True(result.Exit == 0, result.Output);
        return path;
    }

    string Image(string name, string sopClass, string instance) => Dicom(name, $"""
        (0008,0016) UI [{sopClass}]
        (0008,0018) UI [{instance}]
        (0008,0060) CS [CT]
        (0010,0010) PN [STORE^TEST]
        (0020,000d) UI [1.2.826.0.1.3680043.2.1143.1]
        (0020,000e) UI [1.2.826.0.1.3680043.2.1143.1.1]
        (0028,0002) US 1
        (0028,0004) CS [MONOCHROME2]
        (0028,0010) US 4
        (0028,0011) US 4
        (0028,0100) US 16
        (0028,0101) US 12
        (0028,0102) US 11
        (0028,0103) US 0
        (7fe0,0010) OW 0000\0100\0200\0300\0400\0500\0600\0700\0800\0900\0a00\0b00\0c00\0d00\0e00\0fff
        """);

    static (string Instance, byte[] Pixels) Read(string path)
    {
        using var ds = new KDicomDS();
        Assert.True(ds.LoadDS(path, false), ds.LastError);
        return (ds.GetElement(0x0008, 0x0018)!.GetValueUI(), ds.GetElement(0x7fe0, 0x0010)!.GetValue().ToArray());
    }

    string Port => receiver.Port.ToString();

    [Fact]
    public void EchoSucceedsForAnyCalledAE()
    {
        var result = Run("echoscu", "-aet", "TESTSCU", "-aec", "ANY_TITLE", "127.0.0.1", Port);
        Assert.True(result.Exit == 0, result.Output);
    }

    [Fact]
    public void StoreSavesImagesAndMonitorCountsThem()
    {
        var received = new List<string>();
        receiver.Received += path => { lock (received) received.Add(path); };
        string[] sent = [Image("one", "1.2.840.10008.5.1.4.1.1.2", "1.2.826.0.1.3680043.2.1143.1.1.1"),
            Image("two", "1.2.840.10008.5.1.4.1.1.2", "1.2.826.0.1.3680043.2.1143.1.1.2")];
        var result = Run("storescu", ["-aec", "BUNNY", "127.0.0.1", Port, .. sent]);
        Assert.True(result.Exit == 0, result.Output);

        // Each image lands once in the storage folder and reads back as it was sent.
        var saved = Directory.GetFiles(receiver.StorageDirectory).Select(Read).OrderBy(s => s.Instance).ToArray();
        Assert.Equal(sent.Select(Read).OrderBy(s => s.Instance), saved);
        lock (received) Assert.Equal(2, received.Count);

        // The network monitor's row for the association counts both stored images once it closes.
        NetworkConnection? row = null;
        for (var i = 0; i < 100 && row?.Connection != "Closed"; i++, Thread.Sleep(50))
            row = receiver.Monitor.Snapshot().SingleOrDefault();
        Assert.NotNull(row);
        Assert.Equal(("127.0.0.1", 2, "Closed"), (row.IpAddress, row.ImageCount, row.Connection));
        Assert.True(row.PduData > 2 * 32);
    }

    [Fact]
    public void StoreRefusesUnsupportedSopClass()
    {
        // RT Image Storage is not among Bunny's storage classes, so its presentation context is refused.
        var file = Image("rt", "1.2.840.10008.5.1.4.1.1.481.1", "1.2.826.0.1.3680043.2.1143.1.1.3");
        var result = Run("storescu", "-aec", "BUNNY", "127.0.0.1", Port, file);
        Assert.NotEqual(0, result.Exit);
        Assert.False(Directory.Exists(receiver.StorageDirectory) && Directory.EnumerateFiles(receiver.StorageDirectory).Any());
    }

    static WorklistItem Item(string name, DateTime date) => new()
    {
        Name = name, PatientId = name.Length.ToString(), Modality = "CT", StudyDate = date, StudyInstanceUid = WorklistItem.NewUid()
    };

    (string Output, string[] Names) Find(string query)
    {
        var answers = Directory.CreateDirectory(Path.Combine(work, "answers-" + Guid.NewGuid().ToString("N"))).FullName;
        var result = Run("findscu", "-v", "-W", "-aec", "BUNNY", "-X", "-od", answers, "127.0.0.1", Port, query);
        Assert.True(result.Exit == 0, result.Output);
        var names = Directory.GetFiles(answers).Order().Select(path =>
        {
            using var ds = new KDicomDS();
            Assert.True(ds.LoadDS(path, false), ds.LastError);
            return ds.GetElement(0x0010, 0x0010)!.GetValueString(0);
        }).Order().ToArray();
        return (result.Output, names);
    }

    [Fact]
    public void WorklistFindMatchesWildcardAndDateRange()
    {
        WorklistStore.Save([
            Item("SMITH^JOHN", new DateTime(2024, 1, 15, 9, 30, 0)),
            Item("SMITH^ANNA", new DateTime(2024, 3, 1, 8, 0, 0)),
            Item("JONES^BOB", new DateTime(2024, 1, 20, 10, 0, 0)),
            Item("smith^zoe", new DateTime(2024, 1, 31, 23, 0, 0))]);
        Assert.Equal(4, WorklistStore.Load().Count);
        var query = Dicom("query", """
            (0010,0010) PN [SMITH*]
            (0010,0020) LO (no value available)
            (0040,0100) SQ (Sequence with undefined length #=1)
            (fffe,e000) na (Item with undefined length #=2)
            (0008,0060) CS (no value available)
            (0040,0002) DA [20240101-20240131]
            (fffe,e00d) na (ItemDelimitationItem)
            (fffe,e0dd) na (SequenceDelimitationItem)
            """);
        var (output, names) = Find(query);
        // The wildcard ignores case, the upper date bound is inclusive, and the final response is a success.
        Assert.Equal(["SMITH^JOHN", "smith^zoe"], names);
        Assert.Contains("Final Find Response (Success)", output);

        // The physician is the requesting physician, (0032,1032), as the item documents.
        using var filled = new KDicomDS();
        WorklistService.Fill(filled, Item("SMITH^JOHN", new DateTime(2024, 1, 15)) with { Physician = "DOE^JANE" });
        Assert.Equal("DOE^JANE", filled.GetElement(0x0032, 0x1032)?.GetValueString(0));
    }

    [Fact]
    public void WorklistFindAnswersErrors()
    {
        // A matching key Bunny does not support makes the query invalid: 0xA900.
        WorklistStore.Save([Item("SMITH^JOHN", new DateTime(2024, 1, 15))]);
        var invalid = Dicom("invalid", """
            (0008,0020) DA [20240115]
            (0010,0010) PN (no value available)
            """);
        var (output, names) = Find(invalid);
        Assert.Empty(names);
        Assert.Contains("Final Find Response (Error: DataSetDoesNotMatchSOPClass)", output); // 0xA900

        // An unreadable worklist file is an unavailable store, not a bad query: 0xA700.
        File.WriteAllText(Path.Combine(Home, "Syterel", "Bunny", "worklist.json"), "{ not json");
        Assert.Throws<JsonException>(() => WorklistStore.Load());
        var valid = Dicom("valid", "(0010,0010) PN [SMITH*]\n");
        (output, names) = Find(valid);
        Assert.Empty(names);
        Assert.Contains("Final Find Response (Refused: OutOfResources)", output); // 0xA700
    }

    [Fact]
    public void SettingsSaveLoadAndRejectInvalidValues()
    {
        new BunnySettings(104, 949).Save();
        Assert.Equal(new BunnySettings(104, 949), BunnySettings.Load());
        Assert.Throws<InvalidDataException>(() => new BunnySettings(0, 65001).Save());
        Assert.Throws<InvalidDataException>(() => new BunnySettings(104, 1252).Save());
        Assert.Equal(new BunnySettings(104, 949), BunnySettings.Load());

        // A stored file with any out-of-range field is refused as a whole.
        File.WriteAllText(Path.Combine(Home, "Syterel", "Bunny", "settings.json"), """{"LocalPort":70000,"WorklistCodePage":65001}""");
        Assert.Throws<InvalidDataException>(() => BunnySettings.Load());
    }

    [Fact]
    public void PrintServerAnswersPrinterGetAndCreate()
    {
        var spool = Directory.CreateDirectory(Path.Combine(work, "spool")).FullName;
        var database = Directory.CreateDirectory(Path.Combine(work, "database")).FullName;
        var config = Path.Combine(work, "print.cfg");
        File.WriteAllText(config, $"""
            [[GENERAL]]
            [PRINT]
            Directory = {spool}
            [DATABASE]
            Directory = {database}
            [[COMMUNICATION]]
            [BUNNY]
            Type = PRINTER
            Aetitle = BUNNY
            Hostname = 127.0.0.1
            Port = {Port}
            MaxPDU = 16384
            DisplayFormat = 1,1
            FilmSizeID = 14INX17IN
            ImplicitOnly = true
            """);
        var image = Image("print", "1.2.840.10008.5.1.4.1.1.7", "1.2.826.0.1.3680043.2.1143.1.1.4");
        var render = Run("dcmpsprt", "-c", config, "-p", "BUNNY", image);
        Assert.True(render.Exit == 0, render.Output);
        var job = Directory.GetFiles(database, "SP_*").Single();
        var print = Run("dcmprscu", "-c", config, "-p", "BUNNY", "+d", job);

        // The printer's N-GET, then the film session's and the film box's N-CREATE, each succeed;
        // the film box lists one image box for its 1,1 layout.
        var answers = System.Text.RegularExpressions.Regex.Matches(print.Output, "INCOMING DIMSE MESSAGE(.*?)END DIMSE MESSAGE",
            System.Text.RegularExpressions.RegexOptions.Singleline).Select(m => m.Groups[1].Value).ToArray();
        Assert.True(answers.Length >= 3, print.Output);
        Assert.Matches("N-GET RSP(.|\n)*Success(.|\n)*PrinterName", answers[0]);
        Assert.Matches("N-CREATE RSP(.|\n)*BasicFilmSessionSOPClass(.|\n)*Success", answers[1]);
        Assert.Matches("N-CREATE RSP(.|\n)*BasicFilmBoxSOPClass(.|\n)*Success", answers[2]);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(answers[2], "BasicGrayscaleImageBoxSOPClass"));
        // The image box's N-SET is answered too; its PNG preview needs WPF, which tests run without.
        Assert.Contains("N-SET RSP", answers[3]);
    }
}

/// <summary>The temporary LocalApplicationData that every Bunny and DCMViewer test shares.</summary>
static class BunnyHome
{
    public static readonly string Path = Directory.CreateTempSubdirectory("bunny-home-").FullName;

    static BunnyHome() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path);
}
