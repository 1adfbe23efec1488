/*
 * Reads values from a byte buffer in the same order and layout that VEncoder writes them. A cursor
 * advances through the buffer, and every read reserves its bytes through ReadDataSrv. A read that
 * would pass the end moves the cursor to the end and returns 0 or an empty value, so every later
 * read also returns defaults instead of throwing. BitConverter uses the machine's byte order, the
 * same as the encoder.
 */
namespace Braritro.Shared.Serialization
{
    using System;
    using System.Text;

    public class VDecoder
    {
        private byte[] data;
        private int pos;
        private int dataSize;


        public VDecoder(byte[] data)
        {
            this.data = data;
            pos = 0;
            // With null data, dataSize stays 0, so every read fails softly and returns its
            // default.
            if (data != null)
            {
                dataSize = data.Length;
            }
        }

        /// <summary>
        /// Lets the decoder be reused and read only the first dataSize bytes of a possibly larger
        /// buffer.
        /// </summary>
        public void Reset(byte[] data, int dataSize)
        {
            this.data = data;
            this.dataSize = dataSize;
            pos = 0;
        }

        public string ReadString()
        {
            // A string is a 4-byte length that counts a trailing zero byte, followed by that many
            // bytes.
            var p1 = ReadDataSrv(4);
            if (p1 >= 0)
            {
                var sz = BitConverter.ToInt32(data, p1);
                var p2 = ReadDataSrv(sz);
                if (p2 >= 0 && sz > 0)
                {
                    // Drops the trailing zero: "abc" is stored with length 4, and 3 bytes are
                    // decoded. A length of 0 yields an empty string.
                    return Encoding.UTF8.GetString(data, p2, sz - 1);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the start offset of the reserved bytes and advances past them. Comparing against
        /// dataSize - pos avoids overflow in pos + length; with dataSize 10, pos 8 and length 4, 4
        /// &gt; 2 gives -1 and pos becomes 10. Negative lengths also fail.
        /// </summary>
        private int ReadDataSrv(int length)
        {
            int result = pos;
            if (length >= 0 && length <= dataSize - pos)
            {
                pos += length;
            }
            else
            {
                result = -1;
                pos = dataSize;
            }

            return result;
        }

        public byte[] ReadData()
        {
            var p1 = ReadDataSrv(4);
            if (p1 >= 0)
            {
                int sz = BitConverter.ToInt32(data, p1);
                int p2 = ReadDataSrv(sz);
                // A stored length of 0 returns a new empty array.
                if (p2 >= 0)
                {
                    var result = new byte[sz];
                    Array.Copy(data, p2, result, 0, sz);
                    return result;
                }
            }

            return Array.Empty<byte>();
        }

        public Int64 ReadInt64()
        {
            var p = ReadDataSrv(8);
            if (p >= 0)
            {
                return BitConverter.ToInt64(data, p);
            }

            return 0;
        }

        public UInt64 ReadUInt64()
        {
            var p = ReadDataSrv(8);
            if (p >= 0)
            {
                return BitConverter.ToUInt64(data, p);
            }

            return 0;
        }

        public Double ReadDouble()
        {
            var p = ReadDataSrv(8);
            if (p >= 0)
            {
                return BitConverter.ToDouble(data, p);
            }

            return 0;
        }

        public UInt32 ReadUInt()
        {
            var p = ReadDataSrv(4);
            if (p >= 0)
            {
                return BitConverter.ToUInt32(data, p);
            }

            return 0;
        }

        public Int32 ReadInt()
        {
            var p = ReadDataSrv(4);
            if (p >= 0)
            {
                return BitConverter.ToInt32(data, p);
            }

            return 0;
        }

        public byte ReadByte()
        {
            var p = ReadDataSrv(1);
            if (p >= 0)
            {
                return data[p];
            }

            return 0;
        }
    }
}
