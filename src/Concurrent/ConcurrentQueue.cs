/*
 * Producer-consumer queue whose semaphore count tracks enqueues: each Enqueue releases once, and
 * consumers wait on the semaphore with a timeout before taking from the queue under its lock. A
 * flush takes every item for one count, so a later wait can succeed with nothing queued and yield
 * null or an empty array.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Braritro.Shared.Concurrent;
public class ConcurrentQueue<T> : IDisposable where T : class
{
  protected readonly Queue<T> queue = new();
  protected readonly SemaphoreSlim semaphore = new(0);
  protected bool disposed = false;

  public void Enqueue(T item)
  {
    lock (queue)
    {
      if (!disposed)
      {
        queue.Enqueue(item);
      }
    }

    // Released outside the lock. After Dispose, Release throws and the exception is swallowed.
    try { semaphore.Release(); } catch { }
  }

  public T? TryDequeue(int msTimeout)
  {
    try
    {
      if (semaphore.Wait(msTimeout))
      {
        lock (queue)
        {
          // Null means the timeout elapsed or the queue was empty.
          if (queue.TryDequeue(out T? result)) { return result; }
        }
      }
    }
    catch { }

    return null;
  }
  public T[] TryFlush(int msTimeout)
  {
    try
    {
      if (semaphore.Wait(msTimeout))
      {
        lock (queue)
        {
          if (queue.Count > 0)
          {
            var result = queue.ToArray();
            queue.Clear();
            return result;
          }
        }
      }
    }
    catch
    {
      // When waiting throws, as on a disposed semaphore, any items still queued are drained
      // without waiting.
      lock (queue)
      {
        if (queue.Count > 0)
        {
          var result = queue.ToArray();
          queue.Clear();
          return result;
        }
      }
    }

    return [];
  }
  /// <summary>
  /// A method rather than a property; it reads the count under the queue lock.
  /// </summary>
  public int Count() { lock (queue) { return queue.Count; } }

  public async Task<T?> TryDequeueAsync(int msTimeout)
  {
    try
    {
      if (await semaphore.WaitAsync(msTimeout).ConfigureAwait(false))
      {
        lock (queue)
        {
          if (queue.TryDequeue(out T? result)) { return result; }
        }
      }
    }
    catch
    {
      // A failed wait still hands out one queued item, if there is one.
      lock (queue)
      {
        if (queue.TryDequeue(out T? result)) { return result; }
      }
    }

    return null;
  }
  public async Task<T[]> TryFlushAsync(int msTimeout)
  {
    try
    {
      if (await semaphore.WaitAsync(msTimeout).ConfigureAwait(false))
      {
        lock (queue)
        {
          if (queue.Count > 0)
          {
            var result = queue.ToArray();
            queue.Clear();
            return result;
          }
        }
      }
    }
    catch
    {
      lock (queue)
      {
        if (queue.Count > 0)
        {
          var result = queue.ToArray();
          queue.Clear();
          return result;
        }
      }
    }

    return [];
  }
  public void Dispose()
  {
    // Setting the flag under the queue lock ensures no Enqueue adds an item after Dispose returns.
    lock (queue) { disposed = true; }
    semaphore.Dispose();
    GC.SuppressFinalize(this);
  }
}
