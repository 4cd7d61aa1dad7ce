using System.Windows.Threading;

namespace Peldevio.Imaging;

/// <summary>
/// Single-flight renderer that intentionally keeps only the most recent request while a batch is active.
/// Freshly arrived events are allowed to process rather than being starved by repeated continuation posts.
/// </summary>
public sealed class LatestRenderQueue
{
    Func<Task>? pending;
    TaskCompletionSource? completion;

    public bool IsBusy => completion is not null;

    public Task Request(Func<Task> render)
    {
        // Overwrites any request still waiting, so only the newest render runs next.
        pending = render;
        // Callers during an active batch share its task, which completes once the drain runs out
        // of work.
        if (completion is not null) return completion.Task;
        // Asynchronous continuations keep awaiters from running inside DrainAsync while it holds
        // state.
        var batch = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        completion = batch;
        _ = DrainAsync(batch);
        return batch.Task;
    }

    /// <summary>Discard obsolete work without abandoning the active renderer.</summary>
    public void ClearPending() => pending = null;

    async Task DrainAsync(TaskCompletionSource batch)
    {
        try
        {
            while (pending is { } render)
            {
                // Cleared before the render runs so that requests arriving during it are detected
                // afterward.
                pending = null;
                await render();
                // Yields at Background priority so input is processed between successive renders
                // on the dispatcher.
                if (pending is not null && SynchronizationContext.Current is DispatcherSynchronizationContext)
                    await Dispatcher.Yield(DispatcherPriority.Background);
            }
            completion = null;
            batch.TrySetResult();
        }
        catch (Exception ex)
        {
            // After a failure, queued work is dropped and the next Request starts a new batch.
            pending = null;
            completion = null;
            batch.TrySetException(ex);
        }
    }
}
