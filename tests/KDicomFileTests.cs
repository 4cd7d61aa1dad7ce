/*
 * Writes the shared Dump with dcmtk's dump2dcm and checks that KDicomFile and KDicomDS read it the
 * same way across transfer syntaxes, without a meta header, with trailing padding, from memory and
 * after saving. Every dcmtk call goes through Info, so all tools get the same data dictionary, and
 * through Run, which captures their output and stops them after 60 s. Peer starts a dcmtk server
 * on a port from FreePort and returns only once that port accepts a connection.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PrineNia.KDicom;
using Xunit;

namespace PrineNia.Tests;

/// <summary>Runs dcmtk tools and peers for the KDicom tests.</summary>
static class Dcmtk
{
    /// <summary>
    /// The shared data set: 20 top-level elements, including an explicit-length sequence with one
    /// item, two pixel spacing values, an overlay element in repeating group 6002 and a 2x2 image
    /// of 16-bit samples.
    /// </summary>
    public const string Dump = """
        (0008,0005) CS [ISO_IR 100]
        (0008,0016) UI =CTImageStorage
        (0008,0018) UI [1.2.826.0.1.3680043.2.1125.1.1]
        (0008,0060) CS [CT]
        (0008,1140) SQ (Sequence with explicit length #=1)
          (fffe,e000) na (Item with explicit length #=2)
            (0008,1150) UI =CTImageStorage
            (0008,1155) UI [1.2.826.0.1.3680043.2.1125.1.9]
          (fffe,e00d) na (ItemDelimitationItem for re-encoding)
        (fffe,e0dd) na (SequenceDelimitationItem for re-encoding)
        (0010,0010) PN [Doe^John]
        (0010,0020) LO [ID42]
        (0020,000d) UI [1.2.826.0.1.3680043.2.1125.1.2]
        (0020,000e) UI [1.2.826.0.1.3680043.2.1125.1.3]
        (0028,0002) US 1
        (0028,0004) CS [MONOCHROME2]
        (0028,0010) US 2
        (0028,0011) US 2
        (0028,0030) DS [0.5\0.25]
        (0028,0100) US 16
        (0028,0101) US 12
        (0028,0102) US 11
        (0028,0103) US 0
        (6002,0010) US 2
        (7fe0,0010) OW 0001\0002\0100\0fff
        """;

    public static string TempDir()
    {
        // A new GUID in each name keeps tests from sharing a folder; the caller deletes it.
        var dir = Path.Combine(Path.GetTempPath(), "kdicom-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs a tool to its end (killed after 60 s); returns exit code and all output.</summary>
    public static (int Exit, string Output) Run(string tool, params string[] args)
    {
        using var p = Process.Start(Info(tool, args))!;
        // Both pipes are read asynchronously before waiting, so a tool that fills one pipe cannot
        // stall the wait; stdout comes before stderr in the result.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(60_000)) { p.Kill(true); throw new TimeoutException(tool + " did not finish."); }
        return (p.ExitCode, stdout.Result + stderr.Result);
    }

    /// <summary>Writes a DICOM file from dump text with dump2dcm and the given options.</summary>
    public static string Make(string dir, string name, string dump, params string[] options)
    {
        string text = Path.Combine(dir, name + ".dump"), file = Path.Combine(dir, name + ".dcm");
        File.WriteAllText(text, dump);
        // Options go before the input and output paths, and a non-zero exit fails the test with
        // the tool's output.
        var r = Run("dump2dcm", [.. options, text, file]);
        Assert.True(r.Exit == 0, r.Output);
        return file;
    }

    /// <summary>The data set part of dcmdump's listing (meta header left out).</summary>
    public static string DataSet(string file)
    {
        var r = Run("dcmdump", file);
        Assert.True(r.Exit == 0, r.Output);
        var lines = r.Output.Split('\n');
        // Lines up to the marker are dropped, then Skip(2) drops the marker and the line after it,
        // so only the elements are compared.
        return string.Join('\n', lines.SkipWhile(l => !l.StartsWith("# Dicom-Data-Set")).Skip(2));
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick an unused loopback port, and the listener stops at once so
        // the server can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }

    static ProcessStartInfo Info(string tool, string[] args)
    {
        var info = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) info.ArgumentList.Add(a);
        info.Environment["DCMDICTPATH"] = "/usr/share/libdcmtk17/dicom.dic";
        return info;
    }

    /// <summary>
    /// dcmprscp on a free port as the printer PRINTSCP, storing what it prints under dir/db.
    /// </summary>
    public static Peer PrintScp(string dir)
    {
        // The configuration's relative db and spool directories resolve against dir, because Peer
        // starts dcmprscp there; only db is created beforehand.
        int port = FreePort();
        Directory.CreateDirectory(Path.Combine(dir, "db"));
        File.WriteAllText(Path.Combine(dir, "print.cfg"), $"""
            [[GENERAL]]
            [DATABASE]
            Directory = db
            [PRINT]
            Directory = spool
            [[COMMUNICATION]]
            [PRINTSCP]
            Aetitle = PRINTSCP
            Description = test printer
            Hostname = localhost
            Port = {port}
            Type = LOCALPRINTER
            DisplayFormat = 1,1\1,2\2,2
            FilmDestination = MAGAZINE\PROCESSOR
            FilmSizeID = 8INX10IN\14INX17IN
            MagnificationType = REPLICATE\BILINEAR
            MediumType = PAPER\CLEAR FILM\BLUE FILM
            SupportsTrim = true
            MaxDensity = 320
            MinDensity = 20
            MaxPDU = 32768
            Supports12Bit = true
            """);
        return new Peer("dcmprscp", port, dir, "-c", "print.cfg", "-p", "PRINTSCP");
    }

    /// <summary>A dcmtk server on 127.0.0.1, killed on Dispose.</summary>
    public sealed class Peer : IDisposable
    {
        readonly Process process;
        readonly System.Text.StringBuilder output = new();
        public int Port { get; }
        /// <summary>What the server has logged so far.</summary>
        public string Output { get { lock (output) return output.ToString(); } }
        public Peer(string tool, int port, string workDir, params string[] args)
        {
            Port = port;
            var info = Info(tool, args); info.WorkingDirectory = workDir;
            process = Process.Start(info)!;
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            // A successful TCP connect means the server is ready. It is retried every 100 ms while
            // under 20 s and the server still runs. After that, the filter rejects the
            // SocketException, so the last catch kills the server and rethrows.
            var until = DateTime.UtcNow.AddSeconds(20);
            while (true)
            {
                try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return; }
                catch (SocketException) when (DateTime.UtcNow < until && !process.HasExited) { Thread.Sleep(100); }
                catch { Dispose(); throw; }
            }
        }
        /// <summary>
        /// An InvalidOperationException from Kill or WaitForExit is ignored, so the Process is
        /// still released when the server has already gone; the constructor also calls this on
        /// failure.
        /// </summary>
        public void Dispose() { try { process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { } process.Dispose(); }
    }
}

/// <summary>
/// xUnit makes one instance per test, so each test gets its own folder, removed with its files in
/// Dispose.
/// </summary>
public class KDicomFileTests : IDisposable
{
    readonly string dir = Dcmtk.TempDir();
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// The options select explicit little (+te), implicit (+ti) or explicit big endian (+tb); -F
    /// leaves out the meta header. Padding appends zero bytes after the last element: 6 is fewer
    /// than an explicit element header's 8, and 40 is more. Each variant must still yield the same
    /// 20 elements.
    /// </summary>
    [Theory]
    [InlineData("explicit", KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE, 0, "+te")]
    [InlineData("implicit", KD_TRANSFER_SYNTAX.IMPLICIT_LITTLE, 0, "+ti")]
    [InlineData("big", KD_TRANSFER_SYNTAX.EXPLICIT_BIG, 0, "+tb")]
    [InlineData("nometa-explicit", KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE, 0, "+te", "-F")]
    [InlineData("nometa-implicit", KD_TRANSFER_SYNTAX.IMPLICIT_LITTLE, 0, "+ti", "-F")]
    [InlineData("short-padding", KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE, 6, "+te")]
    [InlineData("long-padding", KD_TRANSFER_SYNTAX.IMPLICIT_LITTLE, 40, "+ti")]
    public void ReadsFile(string name, KD_TRANSFER_SYNTAX syntax, int padding, params string[] options)
    {
        string path = Dcmtk.Make(dir, name, Dcmtk.Dump, options);
        using (var f = File.Open(path, FileMode.Append)) f.Write(new byte[padding]);

        using var file = KDicomFile.OpenMapped(path);
        var ds = file.Dataset;
        Assert.Equal(syntax, ds.TransferSyntax);
        // The meta header's transfer syntax UID must match KDicomDS's UID for the detected syntax;
        // files written with -F have no such element, so both sides are null.
        Assert.Equal(options.Contains("-F") ? null : new KDicomDS().GetTransferSyntaxUID(syntax),
            file.FileMetaInfo.Contains(new KDicomTag(0x0002, 0x0010)) ? file.FileMetaInfo.GetString(new KDicomTag(0x0002, 0x0010)) : null);
        Assert.DoesNotContain(ds.Elements, e => e.GetTag().group == 0x0002);
        Assert.Equal("Doe^John", ds.GetString(KDicomTag.PatientName));
        Assert.Equal((ushort)2, ds.GetSingleValue<ushort>(KDicomTag.Rows));
        Assert.Equal("0.5\\0.25", ds.GetString(KDicomTag.PixelSpacing));
        Assert.Equal("1.2.826.0.1.3680043.2.1125.1.9",
            ds.GetSequence(new KDicomTag(0x0008, 0x1140)).Items[0].GetString(new KDicomTag(0x0008, 0x1155)));
        var pixels = ds.Find(KDicomTag.PixelData)!;
        // The OW words 0001, 0002, 0100 and 0fff read as 1, 2, 256 and 4095 in every byte order,
        // big endian included.
        Assert.Equal(new ushort[] { 1, 2, 0x100, 0xfff }, Enumerable.Range(0, 4).Select(i => pixels.GetValueUS(i)));
        // Overlay groups repeat (60xx): the dictionary's masked entry gives the VR in implicit files.
        Assert.Equal((ushort)2, ds.GetSingleValue<ushort>(new KDicomTag(0x6002, 0x0010)));
        // Only top-level elements count: the sequence counts once without its item's two elements,
        // and the padding adds none.
        Assert.Equal(20, ds.Elements.Count);
    }

    [Fact]
    public void OpensFromMemory()
    {
        string path = Dcmtk.Make(dir, "memory", Dcmtk.Dump, "+te");
        using var file = KDicomFile.OpenMemory(new MemoryStream(File.ReadAllBytes(path)));
        Assert.Equal("ID42", file.Dataset.GetString(KDicomTag.PatientID));
        Assert.Equal((ushort)0xfff, file.Dataset.Find(KDicomTag.PixelData)!.GetValueUS(3));
    }

    [Fact]
    public void ReadsUndefinedLengthUnSequenceItemsAsImplicit()
    {
        // Cutting at the overlay line keeps Dump through (0028,0103), dropping the overlay and the
        // pixel data, so the appended (0029,1010) comes last in ascending tag order.
        string path = Dcmtk.Make(dir, "un", Dcmtk.Dump.Split("(6002")[0], "+te");
        // A private sequence stored as UN with undefined length; its item holds (0008,0100) SH
        // encoded implicit little endian, as the standard has it.
        using (var f = File.Open(path, FileMode.Append))
            f.Write(Convert.FromHexString("29001010554E0000FFFFFFFF" + "FEFF00E0FFFFFFFF" + "080000010400000041424320"
                + "FEFF0DE000000000" + "FEFFDDE000000000"));
        using var file = KDicomFile.OpenMapped(path);
        // The first child is the sequence's item, and its first child is the (0008,0100) element.
        Assert.Equal("ABC", file.Dataset.Find(new KDicomTag(0x0029, 0x1010))!.Children[0].Children[0].GetValueSH(0));
    }

    [Theory]
    [InlineData("+tb", KD_TRANSFER_SYNTAX.EXPLICIT_LITTLE)]
    [InlineData("+te", KD_TRANSFER_SYNTAX.IMPLICIT_LITTLE)]
    public void SavedFileReadsTheSameInDcmdump(string from, KD_TRANSFER_SYNTAX to)
    {
        string source = Dcmtk.Make(dir, "source", Dcmtk.Dump, from), saved = Path.Combine(dir, "saved.dcm");
        using (var ds = new KDicomDS())
        {
            Assert.True(ds.LoadDS(source), ds.LastError);
            Assert.True(ds.SaveDS(saved, to, true), ds.LastError);
        }
        // DataSet leaves out the meta header, which differs between the two files, so only the
        // elements and their values are compared.
        Assert.Equal(Dcmtk.DataSet(source), Dcmtk.DataSet(saved));
        using (var file = KDicomFile.OpenMapped(saved)) Assert.Equal(to, file.Dataset.TransferSyntax);
    }

    [Fact]
    public void UnsupportedTransferSyntaxIsReported()
    {
        // Deflated explicit little endian is a real syntax KDicom has no codec for.
        string path = Dcmtk.Make(dir, "deflated", Dcmtk.Dump, "+td");
        var error = Assert.Throws<InvalidDataException>(() => KDicomFile.OpenMapped(path));
        Assert.Contains("transfer syntax", error.Message, StringComparison.OrdinalIgnoreCase);
    }
}
