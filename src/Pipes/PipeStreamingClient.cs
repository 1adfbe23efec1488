/*
 * Sends length-prefixed messages over a named pipe. Each message is copied into one reused buffer
 * as a 4-byte length followed by the payload, and written in a single call. The constructor waits
 * up to 500 ms to connect. If that fails, the stream is null and Send quietly drops data.
 */
using System;
using System.IO.Pipes;
using Braritro.Shared.Storages.Details;

namespace Braritro.Shared.Pipes
{
    public class PipeStreamingClient : IDisposable
    {
        private readonly NamedPipeClientStream? stream;
        private readonly byte[] buffer;

        public PipeStreamingClient(string name, int maximumMessageSize)
        {
            // The extra 4 bytes hold the length prefix.
            this.buffer = new byte[4 + maximumMessageSize];
            try
            {
                stream = new NamedPipeClientStream(name);
                stream.Connect(500);
            }
            catch
            {
                stream?.Dispose();
                stream = null;
            }

        }

        public void Send(byte[] data, int offset, int length)
        {
            FastBitConverter.WriteInt(buffer, 0, length);
            // A length above maximumMessageSize overflows the buffer, and Array.Copy throws.
            Array.Copy(data, offset, buffer, 4, length);
            if (stream != null)
            {
                stream.Write(buffer, 0, length + 4);
                stream.Flush();
            }
        }

        public void Dispose()
        {
            stream?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
