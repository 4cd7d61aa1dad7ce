/*
 * Downloads image blobs from Azure Blob Storage and caches one downloaded copy per image, held in
 * native memory up to 104,857,600 bytes or in a temporary file above that. Read finds or creates a
 * per-image entry, takes that entry's semaphore, and downloads only when no source is cached yet.
 * Retain and ReleaseDecodedSource dispose cached sources and drop their entries. Blob container
 * clients are cached per study, and temporary file paths are kept in a shared set so a
 * process-exit handler can delete any that remain.
 */
namespace PrineNia.Imaging;

using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using PrineNia.ApplicationServices;

using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;

/// <summary>
/// Provides an image stream backed by downloaded Azure Blob data.
/// </summary>
static class AzureImageSource
{
    /// <summary>
    /// Inclusive threshold in bytes: a blob of at most this size is held in native memory, and a
    /// larger one goes to a temporary file.
    /// </summary>
    internal const long MemoryLimit = 100L * 1024L * 1024L;
    /// <summary>
    /// Weak keys let a study's container client be collected together with the study, and GetValue
    /// builds at most one client per study.
    /// </summary>
    static readonly ConditionalWeakTable<EnStudy, BlobContainerClient> clients = [];
    /// <summary>
    /// Entries are removed explicitly by Retain and ReleaseDecodedSource; the weak keys also drop
    /// an entry once its image is collected.
    /// </summary>
    static readonly ConditionalWeakTable<EnImage, Entry> images = [];
    /// <summary>
    /// Used as a concurrent set of temporary file paths not yet deleted; the byte value is ignored.
    /// </summary>
    static readonly ConcurrentDictionary<string, byte> temporaryFiles = new();

    /// <summary>
    /// Source is read or replaced only while Gate is held, so there is at most one download per
    /// image at a time.
    /// </summary>
    sealed class Entry
    {
        internal Source Source;
        internal readonly SemaphoreSlim Gate = new(1, 1);
    }

    static AzureImageSource()
    {
        // Deletes temporary files that are still listed at exit, for example when a file-backed
        // Source was never disposed.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            foreach (string path in temporaryFiles.Keys)
                DeleteTemporaryFile(path);
        };
    }

    /// <summary>
    /// Holds either a native buffer with its byte count or a temporary file path. Open returns a
    /// new read-only stream on each call.
    /// </summary>
    internal sealed class Source : IDisposable
    {
        private readonly NativePixelBuffer buffer;
        private readonly int length;
        private bool disposed;

        internal string FilePath { get; }

        /// <summary>
        /// The buffer gets at least one byte, so a zero-length copy still allocates.
        /// </summary>
        internal Source(byte[] bytes, int length)
            : this(new NativePixelBuffer(Math.Max(1, length)), length)
        {
            bytes.AsSpan(0, length).CopyTo(buffer.Bytes);
        }

        internal Source(NativePixelBuffer buffer, int length)
        {
            this.buffer = buffer;
            this.length = length;
            // The finalizer only deletes files, and a memory source has none, so it is suppressed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer stays active here, so the file is deleted even if Dispose is never called.
        /// </summary>
        internal Source(string path)
        {
            FilePath = path;
        }

        internal Stream Open()
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (FilePath is { } path)
                return File.OpenRead(path);
            // Length and capacity both equal the byte count, so the stream exposes exactly the
            // downloaded data.
            return new BufferStream(buffer, length, length, FileAccess.Read);
        }

        public void Dispose()
        {
            disposed = true;
            // buffer is null for file-backed sources.
            buffer?.Dispose();
            if (FilePath is { } path)
                DeleteTemporaryFile(path);
            GC.SuppressFinalize(this);
        }

        ~Source()
        {
            if (FilePath is { } path)
                DeleteTemporaryFile(path);
        }
    }

    static BlobClient GetBlob(EnStudy study, string path)
    {
        // A non-empty configured endpoint is used as is; otherwise one is built from the account
        // name. Requests retry twice with a 60-second network timeout.
        var container = clients.GetValue(study, value =>
        {
            return new BlobServiceClient(
                new Uri(value.AzureEndpoint.Length > 0 ? value.AzureEndpoint : "https://" + value.AzureAccountName + ".blob.core.windows.net"),
                new StorageSharedKeyCredential(value.AzureAccountName, value.AzureAccountKey), new BlobClientOptions(BlobClientOptions.ServiceVersion.V2026_02_06)
                    {
                        Retry =
                        {
                            MaxRetries = 2,
                            NetworkTimeout = TimeSpan.FromSeconds(60)
                        }
                    })
                .GetBlobContainerClient(value.AzureContainerName);
        });
        return container.GetBlobClient(path);
    }

    /// <summary>
    /// Every cached image not in retained is removed first and then released asynchronously, so a
    /// later Read for it starts with a fresh entry.
    /// </summary>
    internal static void Retain(IEnumerable<EnImage> retained)
    {
        var live = retained.ToHashSet();
        foreach (var (image, state) in images)
        {
            // Only the caller whose Remove succeeds schedules the release, so a source is never
            // disposed twice this way.
            if (!live.Contains(image) && images.Remove(image))
                _ = ReleaseEntryAsync(state);
        }
    }

    static async Task ReleaseEntryAsync(Entry entry)
    {
        // Waits for any Read that holds the gate before disposing the source.
        await entry.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            entry.Source?.Dispose();
            entry.Source = null;
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    internal static bool UsesMemory(long length)
    {
        // Example: exactly 104,857,600 bytes uses memory, while one byte more uses a file.
        return length <= MemoryLimit;
    }

    /// <summary>
    /// Concurrent calls for one image queue on the gate, and only the first one downloads. If
    /// download is null, the image's blob is fetched. Cancellation is checked again after the gate
    /// is taken.
    /// </summary>
    internal static Source Read(
        EnImage image, CancellationToken token, Func<Source> download = null)
    {
        var entry = images.GetValue(image, _ => new Entry());
        entry.Gate.Wait(token);
        try
        {
            token.ThrowIfCancellationRequested();
            // ??= assigns only after the download returns, so a failed download leaves Source null
            // and the next call tries again.
            return entry.Source ??= download is null
                ? Download(image.Series.Study, image.Path, token)
                : download();
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    internal static void ReleaseDecodedSource(EnImage image)
    {
        // Does nothing for an image that has no entry.
        if (!images.TryGetValue(image, out var entry))
            return;
        entry.Gate.Wait();
        try
        {
            entry.Source?.Dispose();
            entry.Source = null;
            _ = images.Remove(image);
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    internal static Source Download(EnStudy study, string path, CancellationToken token)
    {
        try
        {
            var blob = GetBlob(study, path);
            // The properties give both the size and the ETag. IfMatch makes the transfer fail if
            // the blob changed after they were read, and a concurrency of 1 keeps writes to the
            // stream sequential.
            var properties = blob.GetProperties(cancellationToken: token).Value;
            return Download(properties.ContentLength, (stream, cancellation) =>
                blob.DownloadTo(stream, new BlobDownloadToOptions
                {
                    Conditions = new() { IfMatch = properties.ETag },
                    TransferOptions = new StorageTransferOptions
                    {
                        MaximumConcurrency = 1
                    }
                }, cancellation), token);
        }
        catch (RequestFailedException exception)
        {
            // Storage errors are raised as IOException carrying the HTTP status.
            throw new IOException(string.Format(Localization.Text("Message.AzureDownloadFailed"), exception.Status));
        }
    }

    internal static Source Download(long length, Action<Stream, CancellationToken> download, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (length < 0)
            throw new InvalidDataException(Localization.Text("Message.AzureSizeInvalid"));
        if (UsesMemory(length))
        {
            // checked guards the int cast. Max(1, …) makes a zero-length blob allocate one byte.
            var buffer = new NativePixelBuffer(Math.Max(1, checked((int)length)));
            try
            {
                // The stream starts empty with capacity length, so stream.Length counts the bytes
                // written and writes cannot go past the buffer.
                using var stream = new BufferStream(buffer, 0, length, FileAccess.ReadWrite);
                download(stream, token);
                token.ThrowIfCancellationRequested();
                // Example: a 10-byte blob that yields only 8 bytes is rejected here.
                if (stream.Length != length)
                    throw new IOException(Localization.Text("Message.AzureSizeMismatch"));
                // Ownership of the buffer passes to the Source; disposing the stream only drops
                // the stream's reference to it.
                return new Source(buffer, (int)length);
            }
            catch
            {
                buffer.Dispose();
                throw;
            }
        }
        var file = Path.Combine(Path.GetTempPath(), "PrineNia-" + Guid.NewGuid().ToString("N") + ".dcm");
        // Registered before the file is created, so the exit handler covers it from the start.
        temporaryFiles.TryAdd(file, 0);
        try
        {
            using (var stream = new FileStream(
                file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                download(stream, token);
                token.ThrowIfCancellationRequested();
                if (stream.Length != length)
                    throw new IOException(Localization.Text("Message.AzureSizeMismatch"));
            }
            // The write stream is already closed here, so Open can read the file.
            return new Source(file);
        }
        catch
        {
            DeleteTemporaryFile(file);
            throw;
        }
    }

    static void DeleteTemporaryFile(string path)
    {
        try
        {
            // If deletion throws, the path stays listed so the exit handler tries again.
            File.Delete(path);
            temporaryFiles.TryRemove(path, out _);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Adds a reference to the buffer's handle so the memory stays valid while the stream is open.
    /// </summary>
    sealed class BufferStream : UnmanagedMemoryStream
    {
        private NativePixelBuffer owner;

        internal BufferStream(NativePixelBuffer buffer, long length, long capacity, FileAccess access)
        {
            bool acquired = false;
            try
            {
                buffer.DangerousAddRef(ref acquired);
                unsafe
                {
                    Initialize((byte*)buffer.DangerousGetHandle(), length, capacity, access);
                }
                owner = buffer;
            }
            catch
            {
                // Releases only if the reference was actually added.
                if (acquired)
                    buffer.DangerousRelease();
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Exchange ensures the reference is released once, even when Dispose runs again or
            // from the finalizer.
            Interlocked.Exchange(ref owner, null)?.DangerousRelease();
            if (disposing)
                GC.SuppressFinalize(this);
        }

        ~BufferStream()
        {
            Dispose(false);
        }
    }
}
