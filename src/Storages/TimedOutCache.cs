/*
 * Caches items by id for roughly liveTime, pairing a dictionary with a first-in, first-out queue
 * of insertion times. Expiry happens only inside Add, which drops at most the oldest entry per
 * call, so Read may still return items older than liveTime.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Braritro.Shared.Storages
{
    public class TimedOutCache<T> : IDisposable where T : class
    {
        private TimeSpan liveTime;
        private readonly ReaderWriterLockSlim locker;
        private readonly Dictionary<long, T> cache;
        private readonly Queue<IdForRemove> forRemove;

        public TimedOutCache(TimeSpan liveTime)
        {
            this.liveTime = liveTime;

            locker = new ReaderWriterLockSlim();
            cache = new Dictionary<long, T>();
            forRemove = new Queue<IdForRemove>();
        }

        public void Add(long id, T item)
        {
            locker.EnterWriteLock();
            // Example: with liveTime one minute, an entry added two minutes ago is removed by the
            // next Add, but only that one, even if entries behind it have also expired.
            if (forRemove.Count > 0)
            {
                var first = forRemove.Peek();
                if ((DateTime.UtcNow - first.AddingTimeUtc) >= liveTime)
                {
                    forRemove.Dequeue();
                    cache.Remove(first.Id);
                }
            }
            cache[id] = item;
            // Adding an existing id again enqueues a second entry, and the earlier one still
            // removes the id from the dictionary when it expires.
            forRemove.Enqueue(new IdForRemove(id));
            locker.ExitWriteLock();
        }

        public T Read(long id)
        {
            locker.EnterReadLock();
            cache.TryGetValue(id, out var item);
            locker.ExitReadLock();

            return item;
        }

        public void Dispose()
        {
            locker.Dispose();
            GC.SuppressFinalize(this);
        }

        private class IdForRemove
        {
            public long Id { get; }
            public DateTime AddingTimeUtc { get; }

            public IdForRemove(long id)
            {
                Id = id;
                AddingTimeUtc = DateTime.UtcNow;
            }
        }
    }
}
