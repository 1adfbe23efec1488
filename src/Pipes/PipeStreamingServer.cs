/*
 * Receives length-prefixed messages from one client on a named pipe and hands each payload to a
 * handler. The constructor creates a single-instance, byte-mode pipe server, with an access list
 * on Windows. If that succeeds, it starts Listener on a TaskPool. Listener waits for a connection,
 * then loops: it reads exactly 4 bytes, decodes the length, reads exactly that many bytes into the
 * same buffer, and calls the handler. A short read, an out-of-range length or an inactive pool
 * ends the loop, and no further connection is accepted. The buffer is overwritten by the next
 * message, so handlers must copy anything they keep.
 */
using System;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using Braritro.Shared.Storages.Details;

namespace Braritro.Shared.Pipes
{
    public class PipeStreamingServer : IDisposable
    {
        private readonly TaskPool pool = new TaskPool();
        private readonly NamedPipeServerStream? stream;
        private readonly RequestHandler handler;
        private readonly byte[] buffer;
        public delegate void RequestHandler(byte[] buffer, int offset, int length);

        public PipeStreamingServer(string name, int maximumMessageSize, RequestHandler handler)
        {
            // The same buffer receives both the prefix and the payload.
            this.buffer = new byte[maximumMessageSize + 4];
            this.handler = handler;
            try
            {
                if (SystemMonitoring.IsUnix())
                {
                    // Linux system
                    stream = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte);
                }
                else
                {
                    // Windows system
                    var pipeSecurity = new PipeSecurity();
                    pipeSecurity.AddAccessRule(
                        new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                            PipeAccessRights.FullControl, AccessControlType.Allow));
                    pipeSecurity.AddAccessRule(
                        new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null),
                            PipeAccessRights.FullControl, AccessControlType.Allow));
                    pipeSecurity.AddAccessRule(
                        new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null),
                            PipeAccessRights.FullControl, AccessControlType.Allow));
                    pipeSecurity.AddAccessRule(
                        new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                            PipeAccessRights.ReadWrite, AccessControlType.Allow));

                    stream = NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.None, 0, 0, pipeSecurity);
                }
            }
            catch
            {
            }


            // If creation threw, the stream stays null, no listener runs, and the instance
            // receives nothing.
            if (stream != null)
                pool.Run(Listener);
        }

        /// <summary>
        /// ReadAsync may return fewer bytes than asked, so this loops until len bytes have arrived.
        /// A read of 0 means the client closed the pipe. The result is true only for a complete
        /// read, so 3 bytes and then 1 byte still succeeds for len 4.
        /// </summary>
        static async Task<bool> ReadMessage(ITaskPool pool, byte[] buffer, PipeStream s, int len)
        {
            var offset = 0;
            while (offset < len && pool.Active)
            {
                var b = await s.ReadAsync(buffer.AsMemory(offset, len - offset), pool.CancellationToken);
                if (b == 0)
                    break;
                offset += b;
            }

            return offset == len;
        }

        private async Task Listener(ITaskPool pool)
        {
            if (stream != null)
            {
                await stream.WaitForConnectionAsync(pool.CancellationToken);
                while (pool.Active)
                {
                    if (!await ReadMessage(pool, buffer, stream, 4))
                        break;

                    var len = FastBitConverter.ReadInt(buffer, 0);
                    // A negative length, or one larger than the buffer, ends the session. A zero
                    // length reads nothing and calls the handler with length 0.
                    if (len < 0 || len > buffer.Length)
                        break;

                    if (!await ReadMessage(pool, buffer, stream, len))
                        break;

                    // The handler runs on the listener task, so the next message is not read until
                    // it returns.
                    handler(buffer, 0, len);
                }
            }
        }

        public void Dispose()
        {
            if (stream != null)
                stream.Dispose();

            pool.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
