/*
 * Lets one process per user and logon session own a named mutex, while later launches hand their
 * command-line arguments to that owner over a named pipe. Both sides derive the same pipe and
 * mutex name from a hash of the user identity, the session id and the given name. The owner calls
 * Listen once to start a loop that serves one client at a time. Each message is a 4-byte
 * little-endian length followed by a JSON string array, and the owner answers with the single byte
 * 1. Dispose stops the loop and releases the mutex.
 */
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace PrineNia;

/// <summary>
/// Owns the per-user resident single-instance contract and its bounded command pipe.
/// </summary>
internal sealed class ResidentSession : IDisposable
{
    private readonly Mutex mutex;
    private readonly string pipeName;
    /// <summary>
    /// Cancelled by Dispose to end the listen loop; it is disposed only after that loop has
    /// finished with it.
    /// </summary>
    private readonly CancellationTokenSource stopping = new();
    private Task? listener;
    private bool disposed;

    public bool IsOwner { get; }

    public ResidentSession(string name)
    {
        // Uses the Windows SID when one is available, and falls back to the plain user name on
        // other systems or when no SID is returned.
        string owner = (OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User?.Value : null) ?? Environment.UserName;
        // Hashing gives a fixed 64-character hex suffix whatever the inputs' length. The session
        // id makes separate logon sessions of the same user get separate names.
        string suffix = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner + "|" + Process.GetCurrentProcess().SessionId + "|" + name)));
        pipeName = "PrineNia.WPF." + suffix;
        mutex = new Mutex(false, @"Local\" + pipeName);
        // WaitOne(0) tries to take the mutex without blocking. An abandoned mutex is still
        // acquired by the wait, so this process counts as owner.
        try { IsOwner = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { IsOwner = true; }
    }

    public void Listen(Action<string[]> receive)
    {
        // Only the owner may listen, and only once.
        if (!IsOwner || listener is not null) throw new InvalidOperationException();
        listener = ListenAsync(receive);
    }

    private async Task ListenAsync(Action<string[]> receive)
    {
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                // A new server stream is made on each pass and disposed at its end. Allowing one
                // instance and current-user clients only means requests are served strictly one
                // after another.
                using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync(stopping.Token).ConfigureAwait(false);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token);
                // Once a client connects, it has five seconds in total to send, be processed and
                // get its reply, so a stalled client cannot hold the loop.
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                var header = new byte[4];
                await pipe.ReadExactlyAsync(header, timeout.Token).ConfigureAwait(false);
                int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                // Accepts lengths from 2, the size of "[]", up to 65536. A negative header value
                // falls below the range and is rejected.
                if (length is < 2 or > 65536) throw new InvalidDataException("Resident request too large.");
                var data = new byte[length];
                await pipe.ReadExactlyAsync(data, timeout.Token).ConfigureAwait(false);
                string[] args = JsonSerializer.Deserialize<string[]>(data) ?? throw new InvalidDataException();
                // The arguments are parsed before receive runs, so a request that throws here is
                // never delivered and never acknowledged.
                LaunchOptions.Parse(args);
                receive(args);
                await pipe.WriteAsync(new[] { (byte)1 }, timeout.Token).ConfigureAwait(false);
                await pipe.FlushAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested) { break; }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or JsonException or ArgumentException or OverflowException)
            {
                System.Diagnostics.Trace.WriteLine("Resident request rejected: " + ex.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Gives connecting, sending and waiting for the reply a shared ten-second budget, linked to
    /// the caller's token.
    /// </summary>
    public async Task ForwardAsync(string[] args, CancellationToken token = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(timeout.Token).ConfigureAwait(false);
        var data = JsonSerializer.SerializeToUtf8Bytes(args);
        // 64 * 1024 = 65536, the same upper bound the listener enforces, checked before anything
        // is written.
        if (data.Length > 64 * 1024) throw new ArgumentException("Resident request too large.");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, data.Length);
        await pipe.WriteAsync(header, timeout.Token).ConfigureAwait(false);
        await pipe.WriteAsync(data, timeout.Token).ConfigureAwait(false);
        await pipe.FlushAsync(timeout.Token).ConfigureAwait(false);
        var response = new byte[1];
        await pipe.ReadExactlyAsync(response, timeout.Token).ConfigureAwait(false);
        // Any byte other than 1 counts as rejection.
        if (response[0] != 1) throw new IOException("Resident request rejected.");
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        stopping.Cancel();
        if (IsOwner) mutex.ReleaseMutex();
        mutex.Dispose();
        if (listener is null) { stopping.Dispose(); return; }
        // The listener still reads the token as it exits, so the source is disposed only after
        // that task completes.
        _ = listener.ContinueWith(_ => stopping.Dispose(), TaskScheduler.Default);
    }
}
