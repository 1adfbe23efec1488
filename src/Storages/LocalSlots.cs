/*
 * Stores up to a fixed number of T items, one per file named by slot number in a folder, and
 * indexes them by an id kept in each item. Construction opens every slot file: slots whose saved
 * item has an id go into idToSlot, the rest wait in freeSlots. Adding takes a free slot and stamps
 * a new id from the lastid.db store; removing, updating to null or clearing writes null into the
 * slot and returns it to the free queue. A ReaderWriterLockSlim guards both collections, and every
 * change drops the cached ReadAll result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using Braritro.Shared.Storages.Details;

namespace Braritro.Shared.Storages
{
    public class LocalSlots<T, TOut> : IDisposable
        where T : class
        where TOut : class
    {
        private string GetSlotPath(long slotNo) => Path.Combine(folder, $"{slotNo}.dat");
        private readonly string folder;
        private readonly IdPropertyAccessor<T> idProperty = new();
        private readonly StorageLastIdState lastId;
        private readonly Dictionary<long, LocalSlot<T>> idToSlot = [];
        private readonly Queue<LocalSlot<T>> freeSlots = new();
        private readonly ReaderWriterLockSlim locker = new();

        private IReadOnlyDictionary<long, TOut> readAllCached = null;

        public LocalSlots(string folder, int maximumSlotsCount)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            this.folder = folder;
            lastId = new StorageLastIdState(Path.Combine(folder, "lastid.db"));

            for (var i = 0; i < maximumSlotsCount; i++)
            {
                var slot = new LocalSlot<T>(GetSlotPath(i));

                var item = slot.Read();
                if (item != null)
                {
                    var id = idProperty.GetId(item);
                    if (id.HasValue)
                    {
                        idToSlot[id.Value] = slot;
                        continue;
                    }
                }

                freeSlots.Enqueue(slot);
            }
        }

        /// <summary>
        /// Returns null and stores nothing when every slot is taken; otherwise the item gets its
        /// new id before it is written, so the id is saved with it.
        /// </summary>
        public T Add(T item)
        {
            locker.EnterWriteLock();
            T ret = default;
            if (freeSlots.Count > 0)
            {
                idProperty.SetId(lastId.Increase(), item);
                var slot = freeSlots.Dequeue();
                slot.Update(item);
                idToSlot[lastId.Get()] = slot;
                ret = item;
            }
            readAllCached = null;
            locker.ExitWriteLock();
            return ret;
        }

        /// <summary>
        /// Returns the slot's live object, not a copy; changes made to it reach the file only
        /// through Update.
        /// </summary>
        public T Read(long id)
        {
            locker.EnterReadLock();
            idToSlot.TryGetValue(id, out var slot);
            var ret = slot?.Read();
            locker.ExitReadLock();
            return ret;
        }

        public void Clear()
        {
            locker.EnterWriteLock();
            var toRemove = idToSlot.Values.ToList();
            idToSlot.Clear();
            foreach (var slot in toRemove)
            {
                slot.Update(default(T));
                freeSlots.Enqueue(slot);
            }
            readAllCached = null;
            locker.ExitWriteLock();
        }

        public void Remove(long id) => Update(id, default(T));

        /// <summary>
        /// A null item both writes an empty record and frees the slot; an unknown id changes
        /// nothing but still drops the cache.
        /// </summary>
        public void Update(long id, T item)
        {
            locker.EnterWriteLock();

            if (idToSlot.TryGetValue(id, out var slot))
            {
                slot.Update(item);
                if (item == null)//remove
                {
                    idToSlot.Remove(id);
                    freeSlots.Enqueue(slot);
                }
            }
            readAllCached = null;
            locker.ExitWriteLock();
        }

        public void Update(long id, System.Func<T, T> updater) // careful about remove!
        {
            locker.EnterWriteLock();
            try
            {
                if (idToSlot.TryGetValue(id, out var slot))
                {
                    if (slot.Update(updater) == null)
                    {
                        idToSlot.Remove(id);
                        freeSlots.Enqueue(slot);
                    }
                }
                readAllCached = null;
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        /// <summary>
        /// The upgradeable read lock admits one builder at a time alongside plain readers, and the
        /// write lock is held only to publish the result. Items whose type isn't TOut are left out,
        /// and the same cached dictionary goes to every caller until the next change.
        /// </summary>
        public IReadOnlyDictionary<long, TOut> ReadAll()
        {
            locker.EnterUpgradeableReadLock();

            IReadOnlyDictionary<long, TOut> ret;

            if (readAllCached != null)
            {
                ret = readAllCached;
            }
            else
            {
                var readAll = new Dictionary<long, TOut>();

                foreach (var pair in idToSlot)
                {
                    if (pair.Value.Read() is TOut o)
                    {
                        readAll[pair.Key] = o;
                    }
                }

                ret = readAll;

                locker.EnterWriteLock();
                readAllCached = readAll;
                locker.ExitWriteLock();
            }

            locker.ExitUpgradeableReadLock();

            return ret;
        }

        /// <summary>
        /// Closes every slot file, free and used, then the id store and the lock.
        /// </summary>
        public void Dispose()
        {
            foreach (var slot in freeSlots)
                slot.Dispose();
            foreach (var pair in idToSlot)
                pair.Value.Dispose();

            lastId.Dispose();
            locker.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
