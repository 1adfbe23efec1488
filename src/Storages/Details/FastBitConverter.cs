/*
 * Converts 32- and 64-bit signed and unsigned integers to and from byte arrays in little-endian
 * order, with the least significant byte at offset. There are no checks beyond the array's own
 * index checks. The storage code uses it for record length prefixes and for the saved last id, so
 * the byte order written here must match what the Read methods expect.
 */
namespace Braritro.Shared.Storages.Details
{
    public static class FastBitConverter
    {
        /// <summary>
        /// Example: value 0x01020304 at offset 0 leaves the bytes 04 03 02 01; the caller must
        /// provide four bytes from offset.
        /// </summary>
        public static void WriteInt(byte[] buffer, int offset, int value)
        {
            buffer[offset + 3] = (byte)((value >> 0x18) & 0xff);
            buffer[offset + 2] = (byte)((value >> 0x10) & 0xff);
            buffer[offset + 1] = (byte)((value >> 8) & 0xff);
            buffer[offset] = (byte)(value & 0xff);
        }

        public static void WriteUInt(byte[] buffer, int offset, uint value)
        {
            buffer[offset + 3] = (byte)((value >> 0x18) & 0xff);
            buffer[offset + 2] = (byte)((value >> 0x10) & 0xff);
            buffer[offset + 1] = (byte)((value >> 8) & 0xff);
            buffer[offset] = (byte)(value & 0xff);
        }

        public static int ReadInt(byte[] buffer, int offset)
        {
            // Rebuilds the value from the highest byte down, shifting left eight bits per step;
            // the top byte lands in the sign bit, so negative values written by WriteInt read back
            // unchanged.
            return (((0 | buffer[offset + 3]) << 8 | buffer[offset + 2]) << 8 | buffer[offset + 1]) << 8 | buffer[offset];
        }

        public static uint ReadUInt(byte[] buffer, int offset)
        {
            return (((0U | buffer[offset + 3]) << 8 | buffer[offset + 2]) << 8 | buffer[offset + 1]) << 8 | buffer[offset];
        }

        /// <summary>
        /// Writes eight bytes from offset, lowest first; the arithmetic shift keeps the sign bits,
        /// but the 0xff mask cuts each step down to a single byte.
        /// </summary>
        public static void WriteLong(byte[] buffer, int offset, long value)
        {
            buffer[offset + 7] = (byte)((value >> 0x38) & 0xff);
            buffer[offset + 6] = (byte)((value >> 0x30) & 0xff);
            buffer[offset + 5] = (byte)((value >> 0x28) & 0xff);
            buffer[offset + 4] = (byte)((value >> 0x20) & 0xff);
            buffer[offset + 3] = (byte)((value >> 0x18) & 0xff);
            buffer[offset + 2] = (byte)((value >> 0x10) & 0xff);
            buffer[offset + 1] = (byte)((value >> 8) & 0xff);
            buffer[offset] = (byte)(value & 0xff);
        }

        public static void WriteULong(byte[] buffer, int offset, ulong value)
        {
            buffer[offset + 7] = (byte)((value >> 0x38) & 0xff);
            buffer[offset + 6] = (byte)((value >> 0x30) & 0xff);
            buffer[offset + 5] = (byte)((value >> 0x28) & 0xff);
            buffer[offset + 4] = (byte)((value >> 0x20) & 0xff);
            buffer[offset + 3] = (byte)((value >> 0x18) & 0xff);
            buffer[offset + 2] = (byte)((value >> 0x10) & 0xff);
            buffer[offset + 1] = (byte)((value >> 8) & 0xff);
            buffer[offset] = (byte)(value & 0xff);
        }

        public static long ReadLong(byte[] buffer, int offset)
        {
            // Builds the value in an unsigned accumulator so that no shift extends the sign, then
            // reads the 64 bits back as signed.
            return (long)((((((((0UL | buffer[offset + 7]) << 8 | buffer[offset + 6]) << 8 | buffer[offset + 5]) << 8 |
                        buffer[offset + 4]) << 8 | buffer[offset + 3]) << 8 | buffer[offset + 2]) << 8 |
                         buffer[offset + 1]) << 8 | buffer[offset]);
        }

        public static ulong ReadULong(byte[] buffer, int offset)
        {
            return (((((((0UL | buffer[offset + 7]) << 8 | buffer[offset + 6]) << 8 | buffer[offset + 5]) << 8 |
                        buffer[offset + 4]) << 8 | buffer[offset + 3]) << 8 | buffer[offset + 2]) << 8 |
                         buffer[offset + 1]) << 8 | buffer[offset];
        }
    }
}
