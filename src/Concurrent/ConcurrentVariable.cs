/*
 * Wraps a value so that reads, writes, and conditional or computed updates each happen under one
 * ReaderWriterLockSlim.
 */
using System;
using System.Threading;

namespace Braritro.Shared.Concurrent;
/// <summary>
/// Value guarded by a reader-writer lock; all members swallow lock exceptions, and Change swallows
/// a delegate's exception after releasing the lock.
/// </summary>
public class ConcurrentVariable<T> : IDisposable
{
  protected T value;
  protected readonly ReaderWriterLockSlim locker;

  public ConcurrentVariable(T value)
  {
    this.value = value;
    locker = new ReaderWriterLockSlim();
  }

  public T Value
  {
    get { try { locker.EnterReadLock(); var x = value; locker.ExitReadLock(); return x; } catch { return value; } }
    set { try { locker.EnterWriteLock(); this.value = value; locker.ExitWriteLock(); } catch { } }
  }
  public bool Change(Func<T, bool> condition, T newValue)
  {
    bool result = false;
    try
    {
      // An upgradeable read lets the condition see the value while other readers continue. The
      // write lock is taken only when an update is due.
      locker.EnterUpgradeableReadLock();
      // Change(v => v == 0, 5) stores 5 and returns true only while the current value is 0.
      if (condition(value)) { locker.EnterWriteLock(); this.value = newValue; locker.ExitWriteLock(); result = true; }
      locker.ExitUpgradeableReadLock();
    }
    catch { if (locker.IsUpgradeableReadLockHeld) locker.ExitUpgradeableReadLock(); }
    return result;
  }
  public T Change(Func<T, T> transform)
  {
    T value;
    // The transform runs inside the write lock. On 4, Change(v => v + 1) stores and returns 5. If
    // the transform throws, the unchanged value is returned.
    try { locker.EnterWriteLock(); this.value = value = transform(this.value); locker.ExitWriteLock(); } catch { value = this.value; if (locker.IsWriteLockHeld) locker.ExitWriteLock(); }
    return value;
  }

  public void Dispose()
  {
    locker.Dispose();
    GC.SuppressFinalize(this);
  }
}
