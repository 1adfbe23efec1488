/*
 * Stores items of T in one file of fixed-size blocks, one block per id, each a four-byte length
 * prefix followed by the formatted item; a zero length marks an empty or removed block. Public
 * methods take the lock and pass the call to StorageData, which finds a block at (id - FirstId) *
 * blockSize and keeps FirstId and Count in memory. The last issued id lives in a separate .lastid
 * file, so ids keep rising after leading blocks are trimmed. Removal only zeroes prefixes; CleanUp
 * rewrites the file without its leading empty blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Braritro.Shared.Pagination;
using Braritro.Shared.Storages.Details;

namespace Braritro.Shared.Storages
{
    public class LocalStorage<T> : IDisposable where T : class
    {
        private readonly StorageData data;
        /// <summary>
        /// A single reader-writer lock guards every call, because StorageData shares one stream
        /// position and one buffer between all operations; reads that seek take it for writing too.
        /// </summary>
        private readonly ReaderWriterLockSlim locker = new ReaderWriterLockSlim();

        public LocalStorage(string folder, int itemSize)
        {
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            data = new StorageData(Path.Combine(folder, "main.db"), itemSize);
        }

        public T Add(T item)
        {
            locker.EnterWriteLock();
            var result = data.Write(null, item);
            locker.ExitWriteLock();
            return result;
        }

        public T Read(long id)
        {
            locker.EnterWriteLock();
            var result = data.Read(id);
            locker.ExitWriteLock();

            return result;
        }

        public List<T> Read(Func<T, bool> predicate)
        {
            locker.EnterWriteLock();
            try
            {
                return data.Read(predicate);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public Response<T> ReadPage(long page, long pageSize, Func<T, bool> predicate)
        {
            locker.EnterWriteLock();
            try
            {
                return data.ReadPage(page, pageSize, predicate);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public bool Update(long id, T item)
        {
            locker.EnterWriteLock();
            // Write returns the item on success and default when the id lies outside
            // FirstId..lastId or writing throws, which becomes false here; the item's own Id is
            // neither read nor changed.
            var result = data.Write(id, item) != default;
            locker.ExitWriteLock();

            return result;
        }

        public void Insert(T item)
        {
            locker.EnterWriteLock();
            try
            {
                // Unlike Add, the position comes from the item's own Id; see StorageData.Insert
                // for the padding rule.
                data.Insert(item);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        public void RemoveUntil(Func<T, bool> predicate)
        {
            locker.EnterWriteLock();
            try
            {
                data.RemoveUntil(predicate);
            }
            finally
            {
                locker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Only the stream length is read, with no seek, so the shared read lock is enough here.
        /// </summary>
        public long GetDbSize()
        {
            locker.EnterReadLock();
            var length = data.FileLength();
            locker.ExitReadLock();

            return length;
        }

        public void Dispose()
        {
            data.Dispose();
            locker.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// FirstId is the id stored in the file's first block and Count the number of whole blocks
        /// in the file; CleanUp recomputes both and appends advance them.
        /// </summary>
        private class StorageData : IDisposable
        {
            private readonly StorageLastIdState lastId;
            private readonly string path;
            private readonly string tmpPath;
            private FileStream fs;
            private readonly IdPropertyAccessor<T> idProperty = new IdPropertyAccessor<T>();
            private readonly FastFormatter formatter = new FastFormatter(typeof(T));
            private readonly int blockSize;
            private byte[] buffer;
            public long FirstId { get; private set; }
            public long Count { get; private set; }

            public StorageData(string path, int itemSize)
            {
                lastId = new StorageLastIdState($"{path}.lastid");
                this.path = path;
                tmpPath = $"{path}.tmp";
                // Example: itemSize 100 gives blockSize 104, so the block for id FirstId + 2
                // starts at byte 208.
                blockSize = itemSize + 4;
                buffer = new byte[blockSize];
                fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                CleanUp();
            }

            public long FileLength()
            {
                return fs.Length;
            }

            public long? GetId(T item)
            {
                return idProperty.GetId(item);
            }

            /// <summary>
            /// Walks blocks from the start until one has a positive length prefix or a prefix can't
            /// be read in full; i ends as the byte offset of the first live block.
            /// </summary>
            public void CleanUp()
            {
                if (fs.Length > 0)
                {
                    long i = 0;
                    while (i < fs.Length)
                    {
                        fs.Seek(i, SeekOrigin.Begin);
                        if (fs.Read(buffer, 0, 4) != 4)
                            break;
                        if (FastBitConverter.ReadInt(buffer, 0) > 0)
                            break;
                        i += blockSize;
                    }

                    if (i > 0)
                    {
                        // Some live data remains, so the tail from i is copied in 1 MiB chunks
                        // into the .tmp file, which then replaces the data file. Example: two
                        // empty 104-byte blocks give i = 208, and everything after byte 208
                        // becomes the new file.
                        if (i < fs.Length)
                        {
                            fs.Seek(i, SeekOrigin.Begin);
                            var tmpStream = new FileStream(tmpPath, FileMode.Create, FileAccess.Write);
                            var buf = new byte[1048576];
                            int j;
                            var remains = fs.Length - i;
                            while ((j = fs.Read(buf, 0, remains > buf.Length ? buf.Length : (int)remains)) > 0)
                            {
                                tmpStream.Write(buf, 0, j);
                                i += j;
                                remains -= j;
                                if (remains <= 0)
                                    break;
                            }
                            tmpStream.Dispose();
                            fs.Dispose();
                            File.Move(tmpPath, path, true);
                        }
                        else
                        {
                            // Every block was empty, so the file is deleted and recreated empty;
                            // lastId stays in its own file, so the next append still gets a new
                            // id.
                            fs.Dispose();
                            File.Delete(path);
                        }
                        fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                    }
                }
                // Counts whole blocks, including empty ones after the first live block; a trailing
                // partial block is ignored.
                Count = fs.Length / blockSize;

                // FirstId comes from the Id of the item in the first block; it stays 0 when the
                // file is empty, the prefix isn't positive or the item has no readable Id, and the
                // first append then sets it.
                FirstId = 0;
                if (fs.Length >= blockSize)
                {
                    fs.Seek(0, SeekOrigin.Begin);
                    if (fs.Read(buffer, 0, blockSize) == blockSize)
                    {
                        var len = FastBitConverter.ReadInt(buffer, 0);
                        if (len > 0)
                        {
                            var item = Deserialize(4, len);
                            if (item != default)
                            {
                                var id = GetId(item);
                                if (id != null)
                                    FirstId = id.Value;
                            }
                        }
                    }
                }
            }

            private T Deserialize(int offset, int len)
            {
                return formatter.Read(buffer, offset, len) is T item ? item : default;
            }

            /// <summary>
            /// Marks a block empty by overwriting only its four-byte length prefix with zero;
            /// out-of-range ids and I/O errors are ignored, and Count and FirstId are left for
            /// CleanUp to recompute.
            /// </summary>
            public void Remove(long id)
            {
                try
                {
                    if (id >= FirstId && id <= lastId.Get() && lastId.Get() > 0)
                    {
                        fs.Seek((id - FirstId) * blockSize, SeekOrigin.Begin);
                        FastBitConverter.WriteInt(buffer, 0, 0);
                        fs.Write(buffer, 0, 4);
                        fs.Flush();
                    }
                }
                catch
                {
                }
                return;
            }

            /// <summary>
            /// Places an item at the id it already carries: an id inside FirstId..lastId overwrites
            /// that block, lastId + 1 appends, and a larger id first appends empty blocks for each
            /// missing id. Items with no readable Id, or an Id below FirstId, are not stored.
            /// </summary>
            public void Insert(T item)
            {

                var id = idProperty.GetId(item);
                if (id != null && id >= FirstId)
                {
                    if (id >= FirstId && id <= lastId.Get())
                    {
                        Write(id, item);
                    }
                    else if(id == lastId.Get() + 1)
                    {
                        Write(null, item);
                    }
                    else
                    {
                        while (id != lastId.Get() + 1)
                        {
                            // add empty
                            fs.Seek(0, SeekOrigin.End);
                            // Only the prefix is zeroed; the rest of the block repeats whatever
                            // the buffer last held and is ignored because its length is 0.
                            // Example: with FirstId 1 and lastId 3, an item with Id 6 adds empty
                            // blocks for ids 4 and 5 and is then appended as 6.
                            FastBitConverter.WriteInt(buffer, 0, 0);
                            fs.Write(buffer, 0, blockSize);
                            fs.Flush();
                            lastId.Increase();
                            if (FirstId == 0)
                                FirstId = lastId.Get();
                            Count++;
                        }
                        Write(null, item);
                    }
                }
            }

            /// <summary>
            /// Appends when id is null, otherwise overwrites the block of an existing id; either
            /// way exactly blockSize bytes are written, so blocks stay aligned. Returns the item on
            /// success and default when the id is out of range or anything throws.
            /// </summary>
            public T Write(long? id, T item)
            {
                try
                {
                    if (id == null)
                    {
                        // The new id is set on the item before formatting so the stored bytes
                        // contain it; lastId itself advances only after the block is written.
                        idProperty.SetId(lastId.Get() + 1, item);
                        fs.Seek(0, SeekOrigin.End);
                    }
                    else if (id >= FirstId && id <= lastId.Get() && lastId.Get() > 0)
                    {
                        fs.Seek((id.Value - FirstId) * blockSize, SeekOrigin.Begin);
                    }
                    else
                    {
                        return default;
                    }

                    var offset = 4;
                    // Formats the item starting after the prefix; the returned length becomes the
                    // prefix that readers use to tell live blocks from empty ones.
                    var len = formatter.Write(item, ref buffer, ref offset);
                    FastBitConverter.WriteInt(buffer, 0, len);
                    fs.Write(buffer, 0, blockSize);
                    fs.Flush();

                    if (id == null)
                    {
                        lastId.Increase();
                        if (FirstId == 0)
                            FirstId = lastId.Get();
                        Count++;
                    }
                }
                catch
                {
                    return default(T);
                }
                return item;
            }

            /// <summary>
            /// Example: FirstId 5 and blockSize 104 put id 7 at byte 208. Out-of-range ids, empty
            /// blocks, short reads and exceptions all yield default.
            /// </summary>
            public T Read(long id)
            {
                try
                {
                    if (id >= FirstId && id <= lastId.Get() && lastId.Get() > 0)
                    {
                        fs.Seek((id - FirstId) * blockSize, SeekOrigin.Begin);
                        if (fs.Read(buffer, 0, blockSize) == blockSize)
                        {
                            var len = FastBitConverter.ReadInt(buffer, 0);
                            if (len > 0)
                            {
                                return Deserialize(4, len);
                            }
                        }
                    }
                }
                catch
                {
                }
                return default;
            }

            /// <summary>
            /// Scans every block from the start, stopping at a partial block, and returns the live
            /// items the predicate accepts in file order.
            /// </summary>
            public List<T> Read(Func<T, bool> predicate)
            {
                var result = new List<T>();
                long readed = 0;
                fs.Seek(0, SeekOrigin.Begin);
                while (readed < fs.Length)
                {
                    if (fs.Read(buffer, 0, blockSize) != blockSize)
                        break;

                    readed += blockSize;
                    var len = FastBitConverter.ReadInt(buffer, 0);
                    if (len > 0)
                    {
                        var item = Deserialize(4, len);
                        if (item != default && predicate(item))
                            result.Add(item);
                    }
                }
                return result;
            }

            /// <summary>
            /// Empties every block from FirstId up to, but not including, the first live item the
            /// predicate accepts, or all blocks when none does; CleanUp then drops them from the
            /// file. Example: FirstId 1, lastId 10 and a first match with Id 4 remove ids 1 to 3,
            /// leaving FirstId 4 and Count 7.
            /// </summary>
            public void RemoveUntil(Func<T, bool> predicate)
            {
                if (Count > 0)
                {
                    T item = default;
                    long readed = 0;
                    fs.Seek(0, SeekOrigin.Begin);
                    while (readed < fs.Length)
                    {
                        if (fs.Read(buffer, 0, blockSize) != blockSize)
                            break;

                        readed += blockSize;
                        var len = FastBitConverter.ReadInt(buffer, 0);
                        if (len > 0)
                        {
                            var currentItem = Deserialize(4, len);
                            if (currentItem != default && predicate(currentItem))
                            {
                                item = currentItem;
                                break;
                            }
                        }
                    }

                    long? stop = null;
                    if (item != default)
                        stop = idProperty.GetId(item);
                    if (stop == null)
                    {
                        stop = lastId.Get() + 1;
                    }

                    for (long i = FirstId; i < stop.Value; i++)
                    {
                        Remove(i);
                    }

                    CleanUp();
                }
            }

            private long GetCount(Func<T, bool> predicate)
            {
                long count = 0;
                long readed = 0;
                fs.Seek(0, SeekOrigin.Begin);
                while (readed < fs.Length)
                {
                    if (fs.Read(buffer, 0, blockSize) != blockSize)
                        break;

                    readed += blockSize;
                    var len = FastBitConverter.ReadInt(buffer, 0);
                    if (len > 0)
                    {
                        var item = Deserialize(4, len);
                        if (item != default)
                        {
                            if (predicate(item))
                                count++;
                        }
                    }
                }
                return count;
            }

            /// <summary>
            /// Returns page number page (counting from 1) of pageSize items. Without a predicate
            /// the total is Count, empty blocks included, and reading seeks straight to the first
            /// block of the page. With one, matches are counted first, then the scan starts again
            /// and skips the first (page - 1) * pageSize matches.
            /// </summary>
            public Response<T> ReadPage(long page, long pageSize, Func<T, bool> predicate)
            {
                var totalItems = predicate == null ? Count : GetCount(predicate);

                if (pageSize < 1)
                    pageSize = 1;

                var pages = CalculatePagesCount(totalItems, pageSize);

                // Out-of-range pages clamp to the last page, then to 1; with no items, pages is 0
                // and page ends as 1. Example: 25 items and pageSize 10 give 3 pages, and page 5
                // becomes 3 with skip 20.
                if (page > pages)
                    page = pages;

                if (page < 1)
                    page = 1;

                var result = new List<T>();
                long skip = (page - 1) * pageSize;

                fs.Seek(predicate == null ? skip * blockSize : 0, SeekOrigin.Begin);
                while (result.Count < pageSize)
                {
                    if (fs.Read(buffer, 0, blockSize) != blockSize)
                        break;

                    var len = FastBitConverter.ReadInt(buffer, 0);
                    // Empty blocks are passed over without counting toward the page, so an
                    // unfiltered page may read past its nominal block range to fill up.
                    if (len > 0)
                    {
                        var item = Deserialize(4, len);

                        if (item != default)
                        {
                            if (predicate == null)
                            {
                                result.Add(item);
                            }
                            else if (predicate(item))
                            {
                                if (skip == 0)
                                {
                                    result.Add(item);
                                }
                                else
                                {
                                    skip--;
                                }
                            }
                        }
                    }
                }

                return new Response<T>(page, pageSize, result, totalItems, pages);
            }

            /// <summary>
            /// Ceiling division: 25 items at 10 per page give 3, 20 give 2, and 0 give 0.
            /// </summary>
            private static long CalculatePagesCount(long totalItems, long pageSize)
            {
                return totalItems % pageSize != 0
                    ? totalItems / pageSize + 1
                    : totalItems / pageSize;
            }

            public void Dispose()
            {
                fs.Dispose();
                lastId.Dispose();
                GC.SuppressFinalize(this);
            }
        }
    }
}
