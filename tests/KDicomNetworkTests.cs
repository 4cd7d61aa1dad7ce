/*
 * Runs KDicomSocket, KDicomPrint and the KDicomSM server against dcmtk command-line programs on
 * the loopback address, in both directions. Client tests start a dcmtk peer through Peer on a free
 * port, build a socket with Client, associate, run echo, store, find or print, and then release.
 * Server tests start the in-process Server and run echoscu and storescu against it. Every test
 * shares one temporary directory, the list of started peers and a 60-second cancellation token,
 * and Dispose cleans up all three. Results are checked by comparing data sets dumped by dcmtk, or
 * by counting the files the peers write.
 */
using System.Net;
using PrineNia.KDicom;
using Xunit;

namespace PrineNia.Tests;

public class KDicomNetworkTests : IDisposable
{
    /// <summary>
    /// The only image class that the clients offer and that Server supports; a store of any other
    /// class is refused in the last test.
    /// </summary>
    const string CtImage = "1.2.840.10008.5.1.4.1.1.2";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own scratch directory.
    /// </summary>
    readonly string dir = Dcmtk.TempDir();
    readonly List<IDisposable> peers = [];
    /// <summary>
    /// One 60-second budget for every network call in a test; the socket's own 20-second Timeout is
    /// shorter and so usually trips first.
    /// </summary>
    readonly CancellationTokenSource timeout = new(TimeSpan.FromSeconds(60));

    public void Dispose()
    {
        // Peers are stopped before the directory they write into is deleted.
        foreach (var p in peers) p.Dispose();
        timeout.Dispose();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Every "{port}" in args becomes the chosen port; with port 41000, ("storescp", "-aet", "X",
    /// "{port}") runs storescp -aet X 41000. The peer is recorded so that Dispose stops it.
    /// </summary>
    Dcmtk.Peer Peer(string tool, params string[] args)
    {
        int port = Dcmtk.FreePort();
        var peer = new Dcmtk.Peer(tool, port, dir, [.. args.Select(a => a.Replace("{port}", port.ToString()))]);
        peers.Add(peer);
        return peer;
    }

    /// <summary>
    /// Sets up the association request only, with the called AE title and one presentation context
    /// for each class given; nothing is sent until ConnectAsync.
    /// </summary>
    static KDicomSocket Client(string called, params string[] classes)
    {
        var socket = new KDicomSocket { Timeout = TimeSpan.FromSeconds(20) };
        socket.Associate.Called = called;
        foreach (var c in classes) socket.Associate.AddPresentation(c);
        return socket;
    }

    [Fact]
    public async Task EchoesAndStoresToStorescp()
    {
        // Received files go to their own subfolder, so Assert.Single sees only what storescp wrote
        // and not the source file made in dir.
        string output = Directory.CreateDirectory(Path.Combine(dir, "in")).FullName;
        string file = Dcmtk.Make(dir, "ct", Dcmtk.Dump, "+te");
        var peer = Peer("storescp", "-aet", "STORESCP", "-od", output, "{port}");

        await using var socket = Client("STORESCP", KDicomNetworkUID.Verification, CtImage);
        await socket.ConnectAsync("127.0.0.1", peer.Port, timeout.Token);
        // Each response is disposed straight after its status is read; 0 means success.
        using (var echo = await socket.EchoAsync(timeout.Token)) Assert.Equal(0, echo.Status);
        using (var store = await socket.StoreAsync(file, token: timeout.Token)) Assert.Equal(0, store.Status);
        await socket.ReleaseAsync(timeout.Token);

        // A round trip passes only if the dcmtk dumps of the sent and received files are equal.
        string received = Assert.Single(Directory.GetFiles(output));
        Assert.Equal(Dcmtk.DataSet(file), Dcmtk.DataSet(received));
    }

    [Fact]
    public async Task FindsWorklistItemsOnWlmscpfs()
    {
        // wlmscpfs with -dfp looks for worklist files under dir/wl in a folder named after the
        // called AE title, so the folder name must match the "WLMSCP" the client calls.
        string ae = Directory.CreateDirectory(Path.Combine(dir, "wl", "WLMSCP")).FullName;
        File.WriteAllText(Path.Combine(ae, "lockfile"), "");
        Dcmtk.Make(ae, "item", """
            (0008,0005) CS [ISO_IR 100]
            (0008,0050) SH [ACC1]
            (0010,0010) PN [Roe^Jane]
            (0010,0020) LO [WL1]
            (0020,000d) UI [1.2.826.0.1.3680043.2.1125.2.1]
            (0032,1060) LO [Chest]
            (0040,0100) SQ (Sequence with explicit length #=1)
              (fffe,e000) na (Item with explicit length #=4)
                (0008,0060) CS [CT]
                (0040,0001) AE [CT1]
                (0040,0002) DA [20240101]
                (0040,0009) SH [SPS1]
              (fffe,e00d) na (ItemDelimitationItem for re-encoding)
            (fffe,e0dd) na (SequenceDelimitationItem for re-encoding)
            (0040,1001) SH [RP1]
            """, "-F", "+te");
        // wlmscpfs reads only files ending in .wl, so the made .dcm file is renamed.
        File.Move(Path.Combine(ae, "item.dcm"), Path.Combine(ae, "item.wl"));
        var peer = Peer("wlmscpfs", "-s", "-dfr", "-dfp", Path.Combine(dir, "wl"), "{port}");

        await using var socket = Client("WLMSCP", KDicomNetworkUID.Worklist);
        await socket.ConnectAsync("127.0.0.1", peer.Port, timeout.Token);
        // Empty elements ask for a value to be returned, and filled ones must match: patient ID
        // WL1, and modality CT inside the scheduled step item.
        using var query = new KDicomDS();
        query.AddElement(0x0010, 0x0010);
        query.AddElement(0x0010, 0x0020).AddValueLO("WL1");
        var step = query.AddElement(0x0040, 0x0100);
        // Passing a parent nests the new element: the item goes under the sequence, and the
        // modality and step ID go into that item.
        var item = query.AddElement(0xFFFE, 0xE000, step);
        query.AddElement(0x0008, 0x0060, item).AddValueCS("CT");
        query.AddElement(0x0040, 0x0009, item);
        var found = new List<(string Name, string Step)>();
        // The callback runs once for each pending match; final is the closing response, with
        // status 0 once all matches have been sent.
        using var final = await socket.FindAsync(KD_QR_ROOT.MODALITY_WORKLIST_ROOT, query, (r, _) =>
        {
            var ds = r.Dataset!;
            found.Add((ds.GetElement(0x0010, 0x0010)!.GetValueString(0),
                ds.GetElement(0x0040, 0x0009, ds.GetElement(0x0040, 0x0100)!.Children[0])!.GetValueSH(0)));
            return Task.CompletedTask;
        }, timeout.Token);
        Assert.Equal(0, final.Status);
        // Exactly one match, with the name and the step ID taken from the first item of the step
        // sequence.
        Assert.Equal([("Roe^Jane", "SPS1")], found);
        await socket.ReleaseAsync(timeout.Token);
    }

    [Fact]
    public async Task PrintsFilmOnDcmprscp()
    {
        var peer = Dcmtk.PrintScp(dir);
        // The print peer is added to peers by hand so that Dispose still stops it.
        peers.Add(peer);

        await using var socket = Client("PRINTSCP", KDicomNetworkUID.GrayscalePrint);
        await socket.ConnectAsync("127.0.0.1", peer.Port, timeout.Token);
        var print = new KDicomPrint(socket);
        int films = 0, images = 0;
        print.FilmCompleted += _ => films++;
        print.ImageCompleted += _ => images++;
        using var session = KDicomPrint.CreateFilmSession();
        using var film = KDicomPrint.CreateFilmBox(1, 2);
        // 64×64 8-bit pixels; each index is cut to a byte, so the values run 0..255 four times per
        // row.
        byte[] pixels = [.. Enumerable.Range(0, 64 * 64).Select(i => (byte)i)];
        // Two images are printed; the callback gives image i the box position i+1, so images 0 and
        // 1 fill positions 1 and 2 and the events count one film and two images.
        await print.PrintFilmsAsync(session, film, 2, 2,
            (i, _) => Task.FromResult(KDicomPrint.CreateImageBox((ushort)(i + 1), 64, 64, pixels)), timeout.Token);
        await socket.ReleaseAsync(timeout.Token);
        Assert.Equal((1, 2), (films, images));
        // dcmprscp stores each printed film as a Stored Print object plus one image per box.
        Assert.True(Directory.GetFiles(Path.Combine(dir, "db"), "*.dcm").Length >= 3);
    }

    /// <summary>
    /// In-process SCP that accepts only the called AE PRINENIA and CT in explicit or implicit
    /// little endian; port 0 lets the system choose, and Port reports the choice.
    /// </summary>
    KDicomSM Server(string received)
    {
        var server = new KDicomSM { CalledAE = "PRINENIA", Timeout = TimeSpan.FromSeconds(20) };
        server.SupportedClasses[CtImage] = [KDicomNetworkUID.ExplicitLittle, KDicomNetworkUID.ImplicitLittle];
        // Answers like the programs' receivers: echo succeeds, a stored data set is written out.
        server.RequestReceived = async (socket, request, token) =>
        {
            ushort status = 0;
            // Only C-STORE writes a file, in the transfer syntax it arrived in; a failed save
            // answers 0xA700 instead of 0, and echo always gets 0.
            if (request.Command == KD_DIMSE.C_STORE_RQ && !request.Dataset!.SaveDS(received, request.Dataset.GetTransferSyntax(), true))
                status = 0xA700;
            // The response is built from the request, so it answers that message and its class.
            using var response = KDicomSOP.Response(request, status);
            await socket.SendAsync(response, token);
        };
        server.Start(IPAddress.Loopback, 0);
        return server;
    }

    [Fact]
    public async Task ServerAnswersEchoscuAndStorescu()
    {
        string received = Path.Combine(dir, "received.dcm"), file = Dcmtk.Make(dir, "ct", Dcmtk.Dump, "+tb");
        await using var server = Server(received);
        string port = server.Port.ToString();

        // dcmtk's tools exit with 0 only on success; their output becomes the assertion message.
        var echo = Dcmtk.Run("echoscu", "-aec", "PRINENIA", "127.0.0.1", port);
        Assert.True(echo.Exit == 0, echo.Output);
        var store = Dcmtk.Run("storescu", "-aec", "PRINENIA", "127.0.0.1", port, file);
        Assert.True(store.Exit == 0, store.Output);
        Assert.Equal(Dcmtk.DataSet(file), Dcmtk.DataSet(received));
    }

    [Fact]
    public async Task AssociationsWithoutUsableTermsAreRefused()
    {
        await using var server = Server(Path.Combine(dir, "unused.dcm"));
        string port = server.Port.ToString();

        // A wrong called AE title is rejected by the server.
        var wrong = Dcmtk.Run("echoscu", "-aec", "SOMEONE", "127.0.0.1", port);
        Assert.NotEqual(0, wrong.Exit);
        Assert.Contains("Rejected", wrong.Output, StringComparison.OrdinalIgnoreCase);

        // A peer offering only classes the server does not support gets no usable context.
        Assert.NotEqual(0, Dcmtk.Run("storescu", "-aec", "PRINENIA", "127.0.0.1", port,
            Dcmtk.Make(dir, "mr", Dcmtk.Dump.Replace("=CTImageStorage", "=MRImageStorage"), "+te")).Exit);

        // As a client, an association whose contexts were all rejected is closed with an error.
        var peer = Peer("storescp", "-aet", "STORESCP", "-od", dir, "{port}");
        // storescp does not accept this class, so the one context offered is rejected,
        // ConnectAsync throws, and the socket is left unassociated.
        await using var socket = Client("STORESCP", "1.2.826.0.1.3680043.2.1125.99");
        var error = await Assert.ThrowsAsync<IOException>(() => socket.ConnectAsync("127.0.0.1", peer.Port, timeout.Token));
        Assert.Contains("No presentation context accepted", error.Message);
        Assert.False(socket.IsAssociated);
    }
}
