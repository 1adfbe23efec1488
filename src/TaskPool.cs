using Braritro.Shared.Extensions;

namespace Braritro.Shared;

/// <summary>
/// This class is convenient to execute background code and makes the code cancel and dispose all of them when disposed;
/// </summary>
public class TaskPool : ITaskPool, IDisposable
{
    /// <summary>
    /// These members are explicit so only handlers given the pool as ITaskPool see cancellation
    /// state.
    /// </summary>
    CancellationToken ITaskPool.CancellationToken => cancellationToken;
    bool ITaskPool.IsCancellationRequested => cancellationToken.IsCancellationRequested;
    /// <summary>
    /// Active is false as soon as Dispose cancels the token; loops should check it each iteration.
    /// </summary>
    bool ITaskPool.Active => !cancellationToken.IsCancellationRequested;

    private readonly List<ManualResetEvent> awaiters = new();
    private readonly CancellationTokenSource cancellationTokenSource = new();
    private readonly CancellationToken cancellationToken;

    public TaskPool()
    {
        this.cancellationToken = cancellationTokenSource.Token;
    }


    async Task ITaskPool.DelayAsync(int ms)
    {
        // Delay ends early when the pool is cancelled, so Dispose does not wait out a full period.
        await cancellationToken.DelayAsync(ms).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a task on the pool.
    /// Usually used for situations when you want to run consumers of accumulated messages in received callbacks
    /// </summary>
    public void Run(Func<ITaskPool, Task> handler)
    {
        // Each run gets its own event, which is set even when the handler throws, so WaitAll
        // cannot hang on a failed handler.
        var awaiter = new ManualResetEvent(false);
        lock (awaiters) awaiters.Add(awaiter);

        _ = Task.Run(async () =>
        {
            try
            {
                await handler(this);
            }
            catch { }
            awaiter.Set();
        });
    }

    private void Stop()
    {
        cancellationTokenSource.Cancel();
    }

    private void WaitAll()
    {
        // Cancels first so running handlers can leave their loops before the blocking wait.
        Stop();

        if (awaiters.Count > 0)
        {
            ManualResetEvent[] events;
            lock (awaiters) events = awaiters.ToArray();
            WaitHandle.WaitAll(events!);
        }
    }

    public void Dispose()
    {
        // Blocks until every handler has returned; a handler that ignores cancellation keeps
        // Dispose waiting.
        WaitAll();
        cancellationTokenSource.Dispose();

        lock (awaiters)
            foreach (var item in awaiters)
            {
                item.Dispose();
            }

        GC.SuppressFinalize(this);
    }
}
