/*
 * Integer counter guarded by a reader-writer lock. Each change returns the value it produced, and
 * WaitAsync polls until the counter reaches a target.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Braritro.Shared.Concurrent;
public class ConcurrentCounter : IDisposable
{
  protected readonly ReaderWriterLockSlim locker = new();
  protected int value = 0;

  public void Reset() { try { locker.EnterWriteLock(); value = 0; locker.ExitWriteLock(); } catch { } }
  /// <summary>
  /// If the lock throws, the current value is read without the lock and returned.
  /// </summary>
  public int Increment() { try { locker.EnterWriteLock(); var x = ++value; locker.ExitWriteLock(); return x; } catch { return value; } }
  public int Decrement() { try { locker.EnterWriteLock(); var x = --value; locker.ExitWriteLock(); return x; } catch { return value; } }
  public int Value { get { try { locker.EnterReadLock(); var x = value; locker.ExitReadLock(); return x; } catch { return value; } } }
  public async Task WaitAsync(int value, int scanPeriodMs)
  {
    bool res = false;
    // With the counter at 0, target 3 and a 50 ms period, the loop checks every 50 ms until three
    // increments happen. Any exception, such as from a disposed lock, ends the wait silently.
    try { while (!res) { locker.EnterReadLock(); res = this.value == value; locker.ExitReadLock(); if (!res) { await Task.Delay(scanPeriodMs); } } } catch { }
  }

  public void Dispose()
  {
    locker.Dispose();
    GC.SuppressFinalize(this);
  }
}
