namespace Velveren.Core.Cloud;

/// <summary>
/// Uploads several objects in parallel instead of one at a time, up to a given number of lanes.
///
/// <para>Bounded by bytes as well as by count, so a batch of large objects cannot hold an unbounded amount
/// of data in flight.</para>
///
/// <para>Deliberately simple: <see cref="WriteAsync"/> returns once it holds a free lane, so the producing
/// pack writer is throttled whenever every lane is busy and memory stays bounded by
/// lanes x object size.</para>
/// </summary>
internal sealed class ConcurrentObjectWriter : IAsyncDisposable
{
    private readonly IObjectStore _store;
    private readonly SemaphoreSlim _slots;
    private readonly long _maxBytesInFlight;
    private long _bytesInFlight;
    private readonly List<Task> _running = new();
    private readonly object _gate = new();

    public ConcurrentObjectWriter(IObjectStore store, int lanes, long maxBytesInFlight)
    {
        _store = store;
        _slots = new SemaphoreSlim(lanes, lanes);
        _maxBytesInFlight = maxBytesInFlight;
    }

    /// <summary>
    /// Queues a batch of objects (uploaded in order within one lane) on a free lane and returns as soon as one
    /// is available. Uploading a pack's objects through one call keeps them in order while the caller still
    /// serializes a single pack.
    /// </summary>
    public async Task WriteAsync(params (string Key, byte[] Bytes)[] objects)
    {
        Harvest();   // surface errors as early as is cheap
        // Summed as long so a batch of large arrays cannot overflow int.
        long bytes = objects.Sum(o => (long)o.Bytes.Length);
        // The lane is taken before the byte check, so at most "lanes" batches are ever admitted or
        // waiting on bytes.
        await _slots.WaitAsync().ConfigureAwait(false);

        // The byte budget may hold work back further, but memory must always be able to move: if nothing is
        // in flight, an oversized batch is admitted rather than waiting forever. An earlier upload's
        // error surfacing here gives the lane back.
        try
        {
            while (Volatile.Read(ref _bytesInFlight) > 0 &&
                   Volatile.Read(ref _bytesInFlight) + bytes > _maxBytesInFlight)
                await DrainOneAsync().ConfigureAwait(false);
        }
        catch
        {
            _slots.Release();
            throw;
        }

        // Bytes are counted before the task starts, and RunAsync subtracts the same total in its
        // finally, so failed uploads also release their budget.
        Interlocked.Add(ref _bytesInFlight, bytes);
        var task = RunAsync(objects, bytes);
        // A fault inside RunAsync is not seen here; it surfaces through Harvest, DrainOneAsync or
        // DrainAsync.
        lock (_gate) _running.Add(task);
    }

    private async Task RunAsync((string Key, byte[] Bytes)[] objects, long bytes)
    {
        try
        {
            foreach (var (key, data) in objects)
                await _store.PutObjectAsync(key, data).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Add(ref _bytesInFlight, -bytes);
            _slots.Release();
        }
    }

    /// <summary>Waits for whichever in-flight upload finishes first, so a lane becomes free.</summary>
    private async Task DrainOneAsync()
    {
        Task[] snapshot;
        lock (_gate) snapshot = _running.ToArray();
        if (snapshot.Length == 0) return;
        // WhenAny does not throw; Harvest afterwards rethrows the first faulted upload.
        await Task.WhenAny(snapshot).ConfigureAwait(false);
        Harvest();
    }

    /// <summary>Waits for every queued upload and rethrows the first error.</summary>
    public async Task DrainAsync()
    {
        while (true)
        {
            Task[] snapshot;
            // Tasks are removed under the lock and awaited outside it; the loop repeats for tasks
            // added while waiting.
            lock (_gate) { snapshot = _running.ToArray(); _running.Clear(); }
            if (snapshot.Length == 0) return;
            await Task.WhenAll(snapshot).ConfigureAwait(false);
        }
    }

    /// <summary>Drops completed uploads and rethrows the first error from one.</summary>
    private void Harvest()
    {
        Task? fault = null;
        lock (_gate)
        {
            for (var i = _running.Count - 1; i >= 0; i--)
            {
                var t = _running[i];
                if (!t.IsCompleted) continue;
                _running.RemoveAt(i);
                // Faulted tasks beyond the first are removed without being rethrown, so their
                // errors are dropped.
                if (fault is null && t.IsFaulted) fault = t;
            }
        }
        // Rethrown outside the lock so no lock is held while the exception unwinds.
        fault?.GetAwaiter().GetResult();
    }

    public async ValueTask DisposeAsync()
    {
        Task[] snapshot;
        lock (_gate) { snapshot = _running.ToArray(); _running.Clear(); }
        // Errors are swallowed because DrainAsync is the path that reports them; the semaphore is
        // disposed only after every upload has finished.
        try { await Task.WhenAll(snapshot).ConfigureAwait(false); } catch { /* the caller saw the error */ }
        _slots.Dispose();
    }
}
