/*
 * Sends one request over a named pipe and returns the reply, framing each direction as a 4-byte
 * length in the machine's byte order followed by that many bytes. SendRoutine connects, writes the
 * length and the body, flushes, then reads the reply length and passes it to ReadBody. A failed
 * connect, an unfinished wait or a short read ends the exchange with false and leaves response
 * untouched.
 */
using Braritro.Shared.Pipes.Details;
using System.IO.Pipes;

namespace Braritro.Shared.Pipes;

public class PipeMessageClient(string serverName, string pipeName) : MessageClient
{
    private readonly string serverName = serverName;
    private readonly string pipeName = pipeName;

    protected override bool SendRoutine(byte[] request, List<byte> response)
    {
        // A new connection is opened for every request and disposed on every return path.
        using var pipeClient = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        while (!pipeClient.IsConnected)
        {
            try
            {
                // Connect throws when no server accepts within 500 ms, and that ends the send with
                // false instead of retrying.
                pipeClient.Connect(500);
            }
            catch
            {
                return false;
            }

            if (IsCancellationRequired)
                return false;
        }

        // The prefix carries request.Length so the server knows where the body ends.
        var ar = pipeClient.BeginWrite(BitConverter.GetBytes(request.Length), 0, sizeof(int), null, pipeClient);

        if (!WaitComplete(ar))
            return false;

        pipeClient.EndWrite(ar);

        ar = pipeClient.BeginWrite(request, 0, request.Length, null, pipeClient);

        if (!WaitComplete(ar))
            return false;

        pipeClient.EndWrite(ar);

        pipeClient.Flush();

        byte[] len = new byte[4];
        ar = pipeClient.BeginRead(len, 0, 4, null, pipeClient);

        if (!WaitComplete(ar))
            return false;

        pipeClient.EndRead(ar);

        var body = ReadBody(pipeClient, BitConverter.ToInt32(len, 0));

        if (body == null)
            return false;

        response.AddRange(body);

        return true;
    }

    /// <summary>
    /// Reads exactly length bytes in chunks of at most 81920; a zero-byte read means the peer
    /// closed early and gives null. Example: length 100000 takes reads of up to 81920 and then
    /// 18080 bytes, while length 0 returns an empty array without reading.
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
}
