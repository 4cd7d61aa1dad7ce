using System.IO;
using System.Net;
using PrineNia.KDicom;
using NLog;

namespace Bunny;

public sealed class DicomReceiver : IAsyncDisposable
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    // Every Called AE is accepted and at most 3 peers are served at once, as Start logs.
    private readonly KDicomSM manager = new() { ValidateCalledAE = false, MaximumConnections = 3 };

    /// <summary>Directory where received images are saved.</summary>
    public string StorageDirectory { get; } = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Syterel", "Bunny", "Received");
    /// <summary>Raised from a worker thread after write acceptance; MainWindow must marshal it.</summary>
    public event Action<string>? Received;
    /// <summary>Raised from a worker thread.</summary>
    public event Action<string>? Error;
    /// <summary>The actual local port; zero until Start succeeds.</summary>
    public int Port => manager.Port;
    /// <summary>Per-client traffic snapshots for the Network tab.</summary>
    public NetworkMonitor Monitor { get; } = new();
    /// <summary>Printer-provider registration for the Print Server tab.</summary>
    public PrintServer Printer { get; } = new();
    /// <summary>Called on a DICOM worker thread; return immutable worklist rows.</summary>
    public Func<IReadOnlyList<WorklistItem>>? WorklistProvider { get; set; } = WorklistStore.Load;

    /// <summary>Creates the PrineNia manager and registers the supported presentation contexts.</summary>
    /// <param name="storageDirectory">Optional storage directory; the per-user default if null.</param>
    public DicomReceiver(string? storageDirectory = null)
    {
        if (storageDirectory is not null) StorageDirectory = storageDirectory;
        using var data = new KDicomDS();
        // Collects every transfer syntax UID the library can name, dropping empty and repeated
        // ones, so storage classes accept any of them.
        string[] syntaxes = [.. Enum.GetValues<KD_TRANSFER_SYNTAX>()
            .Select(data.GetTransferSyntaxUID).Where(uid => uid.Length > 0).Distinct()];
        // Verification, worklist and print classes accept only the two uncompressed syntaxes
        // listed here.
        manager.SupportedClasses["1.2.840.10008.1.1"] = ["1.2.840.10008.1.2.1", "1.2.840.10008.1.2"];
        manager.SupportedClasses["1.2.840.10008.5.1.4.31"] = ["1.2.840.10008.1.2.1", "1.2.840.10008.1.2"];
        foreach (var modality in new[] { "1.2.840.10008.5.1.1.9", "1.2.840.10008.5.1.1.1",
            "1.2.840.10008.5.1.1.2", "1.2.840.10008.5.1.1.4", "1.2.840.10008.5.1.1.16" })
            manager.SupportedClasses[modality] = ["1.2.840.10008.1.2.1", "1.2.840.10008.1.2"];
        // Each suffix is appended to the storage class root; for example, "2" gives
        // "1.2.840.10008.5.1.4.1.1.2".
        foreach (var suffix in new[] { "2", "2.1", "4", "4.1", "6.1", "7", "1", "1.1", "1.2", "12.1", "128" })
            manager.SupportedClasses["1.2.840.10008.5.1.4.1.1." + suffix] = syntaxes;
        manager.RequestReceived = HandleAsync;
        manager.ConnectionCreated += Monitor.Attach;
        // Connection errors run on a worker thread; Error only carries the text, and subscribers
        // must marshal it.
        manager.ConnectionError += ex =>
        {
            Log.Error(ex, "DICOM connection failed.");
            Error?.Invoke("DICOM connection failed: " + ex.Message);
        };
    }

    /// <summary>Starts on one operator-selected port while accepting all Called AE values.</summary>
    public void Start(int port)
    {
        try
        {
            manager.Start(IPAddress.Any, port);
            Log.Info("Listening on port {0}; Called AE validation disabled; maximum connections 3.", Port);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not start listener on port {0}.", port);
            throw;
        }
    }

    /// <summary>Runs on PrineNia's DICOM worker; commits writes first, then sends the matching status.</summary>
    async Task HandleAsync(KDicomSocket socket, KDicomSOP request, CancellationToken token)
    {
        // A cancel request gets no response.
        if (request.Command == KD_DIMSE.C_CANCEL_RQ) return;
        // Print requests can carry the class in either UID field, so the affected UID is used when
        // present and the requested UID otherwise.
        if (PrintServer.IsPrintClass(request.AffectedClassUid.Length > 0
            ? request.AffectedClassUid : request.RequestedClassUid))
        {
            await Printer.HandleAsync(socket, request, token).ConfigureAwait(false);
            return; // PrintServer sends its own responses.
        }
        if (request.Command == KD_DIMSE.C_FIND_RQ && request.AffectedClassUid == "1.2.840.10008.5.1.4.31")
        {
            await WorklistService.FindAsync(socket, request, WorklistProvider, token).ConfigureAwait(false);
            return; // WorklistService sends its own responses.
        }
        // Any command not handled below is answered with this status, never left unanswered.
        ushort status = 0x0211; // Unrecognized operation.
        if (request.Command == KD_DIMSE.C_ECHO_RQ) status = 0;
        else if (request.Command == KD_DIMSE.C_STORE_RQ)
        {
            status = 0xC000; // Processing failure until the dataset has been saved.
            var dataset = request.Dataset;
            if (dataset is not null)
                try
                {
                    // A cancelled request skips the save, and its exception is excluded from the
                    // filter below so it propagates and no response is sent.
                    token.ThrowIfCancellationRequested();
                    _ = Directory.CreateDirectory(StorageDirectory);
                    // A random GUID name keeps concurrent or repeated instances from overwriting
                    // each other.
                    var path = Path.Combine(StorageDirectory, Guid.NewGuid().ToString("N") + ".dcm");
                    if (!dataset.SaveDS(path, dataset.GetTransferSyntax(), true))
                        throw new IOException(dataset.LastError);
                    // Success is reported only after SaveDS returns true, so the sender is never
                    // told a failed write succeeded.
                    status = 0;
                    Log.Info("DICOM file received: {0}", Path.GetFileName(path));
                    Received?.Invoke(path);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    status = 0xA700; // Out of resources.
                    Log.Error(ex, "Could not save received DICOM.");
                    Error?.Invoke("Could not save received DICOM: " + ex.Message);
                }
        }
        using var response = KDicomSOP.Response(request, status);
        await socket.SendAsync(response, token).ConfigureAwait(false);
    }

    /// <summary>Stops the listener and releases the print server.</summary>
    public async ValueTask DisposeAsync()
    {
        // The listener stops first, so no new print requests reach the printer while it is
        // disposed.
        await manager.DisposeAsync().ConfigureAwait(false);
        Printer.Dispose();
        Log.Info("DICOM listener stopped.");
    }
}
