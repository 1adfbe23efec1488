/*
 * Builds a byte stream of values in the machine's byte order for VDecoder to read back. Each Add
 * appends to one growing list and returns this, so calls can be chained. The decoder must read
 * values in the same order they were added. ToArray returns a copy, and Reset clears the list for
 * reuse.
 */
namespace Braritro.Shared.Serialization
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    public class VEncoder
    {
        private readonly List<byte> data = new List<byte>();

        public void Reset() => data.Clear();

        public VEncoder Add(string value)
        {
            // A null string is written like an empty one: a length of 1 followed by a single zero
            // byte.
            if (string.IsNullOrEmpty(value))
            {
                value = "";
            }

            var b = Encoding.UTF8.GetBytes(value);
            // The length counts the terminating zero, so "abc" gets a prefix of 4;
            // VDecoder.ReadString relies on this when it subtracts one.
            data.AddRange(BitConverter.GetBytes(b.Length + 1));
            data.AddRange(b);
            data.Add(0);

            return this;
        }

        /// <summary>
        /// Null or empty arrays write only a zero length, which reads back as an empty block.
        /// </summary>
        public VEncoder Add(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                this.data.AddRange(BitConverter.GetBytes(0));
                return this;
            }
            // Unlike strings, blocks carry no terminator, so the prefix is the exact byte count
            // that ReadData copies.
            var l = BitConverter.GetBytes(data.Length);
            this.data.AddRange(l);
            this.data.AddRange(data);
            return this;
        }

        public VEncoder Add(Int32 value)
        {
            data.AddRange(BitConverter.GetBytes(value));
            return this;
        }

        public VEncoder Add(UInt32 value)
        {
            data.AddRange(BitConverter.GetBytes(value));
            return this;
        }

        public VEncoder Add(UInt64 value)
        {
            data.AddRange(BitConverter.GetBytes(value));
            return this;
        }

        public VEncoder Add(Int64 value)
        {
            data.AddRange(BitConverter.GetBytes(value));
            return this;
        }

        public VEncoder Add(Double value)
        {
            data.AddRange(BitConverter.GetBytes(value));
            return this;
        }

        public VEncoder Add(byte value)
        {
            data.Add(value);
            return this;
        }

        /// <summary>
        /// Returns a new array, so later Add or Reset calls do not change an array already
        /// returned.
        /// </summary>
        public byte[] ToArray() => data.ToArray();
    }
}
