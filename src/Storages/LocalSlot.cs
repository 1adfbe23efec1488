/*
 * Keeps one object of type T in memory and mirrors it to one file as a 4-byte length followed by
 * the FastFormatter record. The constructor loads any saved object, and each Update replaces the
 * object and rewrites the file from the start through one reused buffer.
 */
using System;
using Braritro.Shared.Storages.Details;
using System.IO;

namespace Braritro.Shared.Storages
{
    public class LocalSlot<T> : IDisposable where T : class
    {
        private readonly FastFormatter formatter;
        private readonly FileStream fs;
        private T state = null;
        private byte[] buffer;

        public string FilePath { get; }

        public LocalSlot(string filePath)
        {
            formatter = new FastFormatter(typeof(T));
            FilePath = filePath;
            fs = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            buffer = new byte[Math.Max(fs.Length, 4096L)];

            // A file of 4 bytes or fewer, a short read, a stored length of 0 or a failed parse all
            // leave state null.
            if (fs.Length > 4)
            {
                try
                {
                    if (fs.Read(buffer, 0, (int)fs.Length) == fs.Length)
                    {
                        var len = FastBitConverter.ReadInt(buffer, 0);
                        if (len > 0 && formatter.Read(buffer, 4, len) is T item)
                        {
                            state = item;
                        }
                    }
                }
                catch
                {
                    //too bad
                }
            }
        }

        public T Read()
        {
            return state;
        }

        public T Update(System.Func<T, T> updater)
        {
            if (state != null)
            {
                state = updater(state);
                Write();
            }

            return state;
        }

        public void Update(T state)
        {
            this.state = state;
            Write();
        }

        /// <summary>
        /// The file is overwritten from the start but not truncated, so bytes past len + 4 from a
        /// longer earlier record can remain; the length prefix makes the loader ignore them. A null
        /// state writes length 0, which loads back as null. I/O errors are swallowed, and the
        /// in-memory state stays as updated.
        /// </summary>
        private void Write()
        {
            try
            {
                if (state != null)
                {
                    var offset = 4;
                    var len = formatter.Write(state, ref buffer, ref offset);
                    FastBitConverter.WriteInt(buffer, 0, len);
                    fs.Seek(0, SeekOrigin.Begin);
                    fs.Write(buffer, 0, len + 4);
                    fs.Flush();
                }
                else
                {
                    FastBitConverter.WriteInt(buffer, 0, 0);
                    fs.Seek(0, SeekOrigin.Begin);
                    fs.Write(buffer, 0, 4);
                    fs.Flush();
                }
            }
            catch
            {
                //too bad
            }
        }

        public void Dispose()
        {
            fs.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
