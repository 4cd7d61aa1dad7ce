/*
 * Runs outgoing DICOM associations and incoming listeners, and writes their traffic to per-day,
 * per-AE log files. RunAsync is the shared path: it registers a job id with a linked cancellation
 * source and a completion signal under one lock, sets AE titles, hooks logging, lets the caller
 * add presentation contexts, then connects, runs the operation, releases and reports progress.
 * EchoAsync and PrintAsync each pass one context and an operation to RunAsync. Cancel and
 * DisposeAsync reach running jobs through the shared dictionaries, and DisposeAsync also stops
 * every server started by StartServer.
 */
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Text;
using PrineNia.KDicom;
namespace PrineNia.Service;

/// <summary>
/// IsBusy is true only while Connecting or Running; the image counts stay 0 unless PrintAsync fills
/// them in.
/// </summary>
public sealed record ServiceProgress(Guid JobId, ServiceState State, string Message, int CompletedImages = 0, int TotalImages = 0, long BytesSent = 0, long TotalBytes = 0) { public bool IsBusy => State is ServiceState.Connecting or ServiceState.Running; }
/// <summary>
/// CallingAE also names the log file for client jobs.
/// </summary>
public sealed record ServiceEndpoint(string Host, int Port, string CalledAE, string CallingAE = "PRINENIA");

public sealed class ServiceManager : IAsyncDisposable
{
    public string LogDirectory { get; }
    public int LogLevel { get; set; }
    public ServiceManager(string logDirectory) { LogDirectory = Path.GetFullPath(logDirectory); }
    private readonly object gate = new();
    /// <summary>
    /// jobs and completions share the same keys and are only added to or removed from together,
    /// under gate.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> jobs = new();
    private readonly Dictionary<Guid, TaskCompletionSource> completions = new();
    public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);
    private readonly object logGate = new();
    private readonly List<KDicomSM> servers = new();
    private bool disposed;
    /// <summary>
    /// Returns false once a job has finished, because RunAsync's finally removes its entry.
    /// </summary>
    public bool Cancel(Guid id) { lock (gate) { if (!jobs.TryGetValue(id, out CancellationTokenSource? c)) return false; c.Cancel(); return true; } }
    public async Task RunAsync(ServiceEndpoint endpoint, Action<KDicomSocket> configure, Func<KDicomSocket, CancellationToken, Task> operation, IProgress<ServiceProgress>? progress = null, CancellationToken token = default)
    {
        Guid id = Guid.NewGuid();
        // Linked, so the caller's token, Cancel and DisposeAsync can each stop the job.
        using var source = CancellationTokenSource.CreateLinkedTokenSource(token);
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Checking disposed under the same lock DisposeAsync takes means no job can register after
        // DisposeAsync has taken its snapshot.
        lock (gate) { ObjectDisposedException.ThrowIf(disposed, this); jobs.Add(id, source); completions.Add(id, finished); }
        // Exceptions from the progress handler are traced and swallowed, so a faulty handler
        // cannot fail the job.
        void Report(ServiceState state, string message, long bytes = 0, long total = 0) { try { progress?.Report(new ServiceProgress(id, state, message, 0, 0, bytes, total)); } catch (Exception ex) { Trace.WriteLine(ex); } }
        using var socket = new KDicomSocket { Timeout = Timeout };
        try
        {
            socket.Associate.Calling = endpoint.CallingAE; socket.Associate.Called = endpoint.CalledAE;
            // Logging is attached before configure runs, so anything the caller does is logged
            // too.
            Attach(socket, id, endpoint.CallingAE); socket.DatasetSending += (b, t) => Report(ServiceState.Running, "Sending", b, t);
            configure(socket);
            Report(ServiceState.Connecting, "Connecting");
            await socket.ConnectAsync(endpoint.Host, endpoint.Port, source.Token).ConfigureAwait(false);
            Report(ServiceState.Running, "Connected");
            await operation(socket, source.Token).ConfigureAwait(false);
            // A failed release is only logged; the operation has already succeeded, so the job
            // still reports Completed.
            try { if (socket.IsAssociated) await socket.ReleaseAsync(source.Token).ConfigureAwait(false); }
            catch (Exception ex) { WriteLog(endpoint.CallingAE, id, $"Release: {ex.Message}"); }
            Report(ServiceState.Completed, "Complete");
        }
        catch (Exception ex)
        {
            bool cancel = source.IsCancellationRequested;
            // A cancellation that neither the caller nor Cancel asked for is reported as a network
            // timeout.
            string message = ex is OperationCanceledException && !cancel ? "Network timeout" : ex.Message;
            WriteLog(endpoint.CallingAE, id, message);
            Report(cancel ? ServiceState.Cancelled : ServiceState.Failed, message);
            if (cancel) throw new OperationCanceledException("Service cancelled", ex, source.Token);
            throw;
        }
        finally { lock (gate) { jobs.Remove(id); completions.Remove(id); } finished.TrySetResult(); }
    }

    public Task EchoAsync(ServiceEndpoint endpoint, IProgress<ServiceProgress>? progress = null, CancellationToken token = default) => RunAsync(endpoint, (s) => s.Associate.AddPresentation("1.2.840.10008.1.1"), async (s, t) => {
        using KDicomSOP response = await s.EchoAsync(t).ConfigureAwait(false);
        // The status is written as four hex digits; for example, 272 becomes "0110".
        if (response.Status != 0) throw new IOException($"C-ECHO failed: {response.Status:X4}");
    }, progress, token);
    public async ValueTask DisposeAsync()
    {
        Task[] waiting; KDicomSM[] current;
        // Snapshots are taken under the lock and awaited outside it. Clearing servers means a
        // second DisposeAsync does not dispose them again.
        lock (gate) { disposed = true; foreach (CancellationTokenSource c in jobs.Values) c.Cancel(); waiting = completions.Values.Select(c => c.Task).ToArray(); current = servers.ToArray(); servers.Clear(); }
        foreach (KDicomSM server in current) await server.DisposeAsync().ConfigureAwait(false);
        // Waits until each running job has passed through its finally block.
        await Task.WhenAll(waiting).ConfigureAwait(false);
    }
    public void Attach(KDicomSocket socket, Guid connectionId, string ae)
    {
        socket.Activity += text => WriteLog(ae, connectionId, text);
        socket.MessageTransferred += (sending, message) =>
        {
            StringBuilder text = new StringBuilder(sending ? "SEND " : "RECEIVE ").Append(message.Command);
            int count = 0;
            // Affected and requested UIDs are written side by side with no separator.
            if (LogLevel >= 1) text.Append($" PID={message.ContextId} ID={message.MessageId} Status={message.Status:X4} Class={message.AffectedClassUid}{message.RequestedClassUid} Instance={message.AffectedInstanceUid}{message.RequestedInstanceUid} Remaining={message.Remaining} Completed={message.Completed} Failed={message.Failed} Warnings={message.Warnings}");
            if (LogLevel >= 2 && message.Dataset != null) { Dump(message.Dataset.Elements, 0); }
            WriteLog(ae, connectionId, text.ToString());
            void Dump(IEnumerable<KDicomElement> elements, int depth)
            {
                // count is shared across the recursion, so the dump stops after 2048 elements in
                // total or when it goes deeper than 32 levels. Only loaded text values of up to
                // 1024 bytes in the listed VRs are printed, with CR and LF turned into spaces so
                // each element stays on one line.
                foreach (KDicomElement element in elements) { if (++count > 2048 || depth > 32) return; text.AppendLine().Append(' ', depth).Append(element.GetTag()).Append(' ').Append(element.GetchVR()).Append(" Length=").Append(element.GetLength()); if (!element.IsValueDeferred && element.GetLength() <= 1024 && element.GetchVR() is "AE" or "CS" or "LO" or "SH" or "ST" or "UI" or "IS" or "DS") text.Append(" [").Append(element.GetValueLO(0).Replace('\r', ' ').Replace('\n', ' ')).Append(']'); Dump(element.Children, depth + 1); }
            }
        };
    }
    private void WriteLog(string ae, Guid id, string message)
    {
        try
        {
            // For example, the AE "MY AE!" becomes "MY_AE_", and names are cut to 16 characters.
            string safe = new string(ae.Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').Take(16).ToArray());
            // logGate serializes appends, so lines from parallel jobs never interleave within a
            // file.
            lock (logGate) { Directory.CreateDirectory(LogDirectory); File.AppendAllText(Path.Combine(LogDirectory, $"{DateTime.Now:yyyyMMdd}_{safe}.txt"), $"{DateTime.Now:HH:mm:ss} [{id}] {message}{Environment.NewLine}", Encoding.UTF8); }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { Trace.WriteLine(ex); }
    }
    public Task PrintAsync(ServiceEndpoint endpoint, KDicomDS session, KDicomDS film, int imageCount, Func<int, CancellationToken, Task<KDicomDS>> imageFactory, IProgress<ServiceProgress>? progress = null, CancellationToken token = default, int imagesPerFilm = 0, Action<int>? filmCompleted = null)
    {
        // current keeps the latest progress value so that Stage can resend it with a new message.
        ServiceProgress? current = null; int completed = 0; var forwarding = new InlineProgress(Report);
        // Every value is rewritten with the print's own image counts, overriding the zeros that
        // RunAsync sends.
        void Report(ServiceProgress value) { current = value with { CompletedImages = completed, TotalImages = imageCount }; progress?.Report(current); }
        // Stage is dropped until a first report exists, because it needs that report's JobId.
        void Stage(string message) { if (current is not null) forwarding.Report(current with { Message = message }); }
        return RunAsync(endpoint, (s) => s.Associate.AddPresentation("1.2.840.10008.5.1.1.9"), async (s, t) =>
        {
            var print = new KDicomPrint(s);
            print.StageChanged += Stage;
            print.FilmCompleted += filmCompleted;
            print.ImageCompleted += value => { completed = value.Item1; Stage("Sending images"); };
            // current is set here because RunAsync reports Connecting before running the
            // operation.
            print.Warning += status => WriteLog(endpoint.CallingAE, current!.JobId, $"Print warning: {status:X4}");
            print.CleanupWarning += ex => WriteLog(endpoint.CallingAE, current!.JobId, $"Print cleanup: {ex.Message}");
            // A non-positive imagesPerFilm puts all images on one film; for example, imageCount 10
            // with imagesPerFilm 0 gives 10 per film.
            await print.PrintFilmsAsync(session, film, imageCount, imagesPerFilm > 0 ? imagesPerFilm : imageCount, imageFactory, t).ConfigureAwait(false);
        }, forwarding, token);
    }
    /// <summary>
    /// Calls the callback synchronously, unlike Progress&lt;T&gt;, so current is updated before the
    /// next stage reads it.
    /// </summary>
    private sealed class InlineProgress(Action<ServiceProgress> report) : IProgress<ServiceProgress> { public void Report(ServiceProgress value) => report(value); }
    public int StartServer(IPAddress address, int port, string calledAE, Action<KDicomSM>? configure = null)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Timeout is copied when the server is created, so later changes to it do not reach
            // running servers.
            var server = new KDicomSM { CalledAE = calledAE, Timeout = Timeout };
            if (configure != null) configure(server);
            // Each incoming connection logs under a new Guid, while listener errors log under
            // Guid.Empty.
            server.ConnectionCreated += socket => Attach(socket, Guid.NewGuid(), calledAE);
            server.ConnectionError += ex => WriteLog(calledAE, Guid.Empty, ex.Message);
            server.Start(address, port); servers.Add(server);
            return server.Port;
        }
    }
}
