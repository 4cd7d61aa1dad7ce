/*
 * Reads DICOM metadata for images in order and publishes it in batches: first enough images to
 * reach firstPageSize frames, flagged as the first page, then one image per batch. Each read waits
 * its turn in a series registration, and progress is reported as a running frame count.
 */
namespace PrineNia.Imaging;

/// <summary>One routine image and its immediately available metadata.</summary>
public sealed record LoadedImageMetadata(EnImage Image, DicomMetadata? Metadata);

/// <summary>Loads images in bounded batches while publishing an early prefix before the rest.</summary>
public static class ProgressiveImageLoader
{
    private static int activeLoads;

    /// <summary>Registers a load for UI state; the shared DICOM scheduler supplies cancellation-aware ordering.</summary>
    public static async Task LoadAsync(IReadOnlyList<EnImage> images, int firstPageSize, Func<IReadOnlyList<LoadedImageMetadata>, bool, Task> publish, CancellationToken token, Func<EnImage, bool, CancellationToken, Task<DicomMetadata?>>? read = null, Action<int>? reportFrames = null, object? owner = null)
    {
        // Study completion is tracked only for the default reader when not limited to open files,
        // and is marked complete only if the load finishes uncancelled; otherwise it is just
        // disposed.
        using var studyCompletion = read is null && !DicomImageLoader.OpenFilesOnly ? StudyLoadCompletion.Shared.Begin(images.Select(image => image.Series.Study), true) : null;
        // Counts loads in progress; the finally block undoes it on error or cancellation.
        Interlocked.Increment(ref activeLoads);
        try
        {
            await LoadCoreAsync(images, firstPageSize, publish, token, read, reportFrames, owner);
            token.ThrowIfCancellationRequested();
            studyCompletion?.Complete();
        }
        finally { Interlocked.Decrement(ref activeLoads); }
    }

    private static async Task LoadCoreAsync(IReadOnlyList<EnImage> images, int firstPageSize, Func<IReadOnlyList<LoadedImageMetadata>, bool, Task> publish, CancellationToken token, Func<EnImage, bool, CancellationToken, Task<DicomMetadata?>>? read, Action<int>? reportFrames, object? owner)
    {
        bool cacheRaw = read is null && DicomImageLoader.RawOnly;
        // The default reader runs on the DICOM queue and turns any failure except cancellation
        // into null metadata, so one unreadable file does not stop the load.
        read ??= (image, background, cancellation) => DicomWorkQueue.RunAsync(() =>
        {
            try { return DicomImageLoader.ReadMetadata(image, cancellation); }
            catch (OperationCanceledException) { throw; }
            catch { return null; }
        }, cancellation, background, owner);
        using var series = DicomWorkQueue.SeriesLoads.Register(owner ?? new());
        int index = 0, firstFrames = 0, completedFrames = 0;
        bool firstPublished = false;
        while (index < images.Count)
        {
            token.ThrowIfCancellationRequested();
            // Example: firstPageSize 3 with single-frame images gives a batch of three, then
            // batches of one; images without metadata add no frames.
            int count = Math.Min(images.Count - index, firstPublished ? 1 : Math.Max(1, firstPageSize - firstFrames));
            var batch = images.Skip(index).Take(count).ToArray();
            var loaded = new List<LoadedImageMetadata>(count);
            while (loaded.Count < batch.Length)
            {
                token.ThrowIfCancellationRequested();
                // Take the next sequential position.
                await series.NextAsync(token, previewComplete: false);
                var image = batch[loaded.Count];
                // Reads run in the foreground until the first page is published.
                var metadata = await read(image, firstPublished, token);
                token.ThrowIfCancellationRequested();
                completedFrames += metadata?.FrameCount ?? 0;
                reportFrames?.Invoke(completedFrames);
                loaded.Add(new(image, metadata));
            }
            token.ThrowIfCancellationRequested();
            index += count;
            firstFrames += loaded.Sum(item => item.Metadata?.FrameCount ?? 0);
            bool showFirst = !firstPublished && (firstFrames >= firstPageSize || index == images.Count);
            await publish(loaded, showFirst);
            firstPublished |= showFirst;
            // Signals the end of the preview only when more images remain.
            if (showFirst && index < images.Count)
                await series.NextAsync(token, previewComplete: true);
            // Remaining frames of multi-frame images are loaded in the background, one at a time,
            // before the next batch starts.
            if (cacheRaw) foreach (var item in loaded.Where(item => item.Metadata?.FrameCount > 1))
                    await DicomWorkQueue.RunAsync(() =>
                    {
                        DicomImageLoader.LoadRemainingFrames(item.Image, token);
                        return true;
                    }, token, isBackground: true, owner);
        }
    }
}
