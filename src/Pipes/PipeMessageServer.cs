/*
 * Serves requests on a named pipe, one client at a time, with the same framing as the client: a
 * 4-byte length, then the body, in both directions. ListenRoutine creates the pipe and reports
 * through createResult and hasCreateResult whether that worked. It then loops until cancellation
 * is requested, accepting a connection, reading one request, passing it to the handler, writing
 * the response and disconnecting. Errors within one exchange drop that client and never stop the
 * loop.
 */
using Braritro.Shared.Pipes.Details;
using System.IO.Pipes;

namespace Braritro.Shared.Pipes;


public class PipeMessageServer : MessageServer
{
    public PipeMessageServer(string pipeName, MessageServer.RequestHandler handler, object handlerParam = null) : base(handler, handlerParam)
    {
        // Set before Start is called, so the name is in place before listening begins.
        this.pipeName = pipeName;
        Start();
    }

    protected override void ListenRoutine(ManualResetEvent hasCreateResult, ref bool createResult, MessageServer.RequestHandler handler, object handlerParam)
    {
        NamedPipeServerStream pipeServer = null;
        try
        {
            // A single allowed instance means one client is served at a time; any exception here
            // leaves pipeServer null and createResult false.
            pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            createResult = true;
        }
        catch
        {
            createResult = false;
        }

        // Signalled on both outcomes so a waiter can read createResult; after a failure the
        // routine returns at once.
        hasCreateResult.Set();

        if (pipeServer == null)
            return;

        while (!IsCancellationRequired)
        {
            try
            {
                var ar = pipeServer.BeginWaitForConnection(null, pipeServer);

                // A wait that does not complete goes back round to the cancellation check.
                if (!WaitComplete(ar))
                    continue;

                pipeServer.EndWaitForConnection(ar);

                if (!pipeServer.IsConnected)
                    continue;

                var len = new byte[4];
                ar = pipeServer.BeginRead(len, 0, len.Length, null, pipeServer);
                if (!WaitComplete(ar))
                {
                    pipeServer.Disconnect();
                    continue;
                }
                pipeServer.EndRead(ar);


                var request = ReadBody(pipeServer, BitConverter.ToInt32(len, 0));
                if (request == null)
                {
                    pipeServer.Disconnect();
                    continue;
                }

                var response = new List<byte>();
                // With no handler the response stays empty, and the client receives a length of
                // zero.
                if (handler != null)
                    handler.Invoke(this, handlerParam, request, response);

                var responseBytes = response.ToArray();

                ar = pipeServer.BeginWrite(BitConverter.GetBytes(responseBytes.Length), 0, sizeof(int), null, pipeServer);
                if (!WaitComplete(ar))
                {
                    pipeServer.Disconnect();
                    continue;
                }
                pipeServer.EndWrite(ar);

                ar = pipeServer.BeginWrite(responseBytes, 0, responseBytes.Length, null, pipeServer);
                if (!WaitComplete(ar))
                {
                    pipeServer.Disconnect();
                    continue;
                }
                pipeServer.EndWrite(ar);
                pipeServer.Flush();
            }
            catch { }

            // Every pass that gets here drops the client, so the single instance can accept the
            // next one.
            pipeServer.Disconnect();
        }

        // Reached only after cancellation has been requested.
        pipeServer.Dispose();
    }

    /// <summary>
    /// Same chunked read as on the client: a negative length or an early zero-byte read gives null,
    /// and the request is dropped.
    /// </summary>
    private byte[] ReadBody(PipeStream pipe, int length)
    {
        if (length < 0)
            return null;
        using var body = new MemoryStream();
        var chunk = new byte[Math.Min(length, 81920)];
        while (body.Length < length)
        {
            var ar = pipe.BeginRead(chunk, 0, (int)Math.Min(chunk.Length, length - body.Length), null, pipe);
            if (!WaitComplete(ar))
                return null;
            int read = pipe.EndRead(ar);
            if (read == 0)
                return null;
            body.Write(chunk, 0, read);
        }
        return body.ToArray();
    }
    private readonly string pipeName;
}
