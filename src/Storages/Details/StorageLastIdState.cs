/*
 * Keeps the last issued record id in an eight-byte side file that stays open for the object's
 * lifetime; a file of any other length starts the counter at zero.
 */
using System;
using System.IO;

namespace Braritro.Shared.Storages.Details
{
    internal class StorageLastIdState : IDisposable
    {
        private readonly FileStream fs;
        private long lastId;
        private readonly byte[] buffer = new byte[8];

        public StorageLastIdState(string path)
        {
            fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            if (fs.Length == 8 && fs.Read(buffer, 0, 8) == 8)
            {
                lastId = FastBitConverter.ReadLong(buffer, 0);
            }
        }

        public long Get() => lastId;

        public long Increase()
        {
            lastId++;
            FastBitConverter.WriteLong(buffer, 0, lastId);
            fs.Seek(0, SeekOrigin.Begin);
            // The whole value is rewritten at offset 0 and flushed before returning, so the id
            // handed out is already saved.
            fs.Write(buffer, 0, 8);
            fs.Flush();
            return lastId;
        }

        public void Dispose()
        {
            fs.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
