/*
 * JSON WebSocket client. Send only queues an object. A background sender task connects, serializes
 * queued objects to UTF-8 text frames and calls Timer about once a second while idle. After a
 * successful connect it starts a receiver task that hands each text frame to MessageReceived as a
 * string. Both tasks run on one TaskPool, and Dispose cancels and waits for them before it
 * releases the queue and socket.
 */
using System.Buffers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Braritro.Shared.Concurrent;

namespace Braritro.Shared;

public class WebSocketClient : IDisposable
{
    private readonly string url;
    private readonly int bufferSizeInKBytes;
    private readonly JsonSerializerOptions jsonOptions;
    private readonly IWebSocketClientEventsReceiver eventsReceiver;
    private readonly TaskPool backgroundProcessors = new();
    /// <summary>
    /// Filled by Send from any thread and drained only by SenderTask, so requests go out in queue
    /// order.
    /// </summary>
    private readonly ConcurrentQueue<object> requests = new();
    private readonly ClientWebSocket ws = new();

    /// <summary>
    /// configure runs before the sender task starts, so options set there apply to ConnectAsync.
    /// </summary>
    public WebSocketClient(string url,
        IWebSocketClientEventsReceiver eventsReceiver,
        JsonSerializerOptions? jsonOptions = null,
        int bufferSizeInKBytes = 64,
        Action<ClientWebSocketOptions>? configure = null)
    {
        this.url = url;
        this.eventsReceiver = eventsReceiver;
        this.jsonOptions = jsonOptions ?? DefaultJsonOptions;
        this.bufferSizeInKBytes = bufferSizeInKBytes;

        configure?.Invoke(ws.Options);
        this.backgroundProcessors.Run(SenderTask);
    }

    public void Dispose()
    {
        this.backgroundProcessors.Dispose();
        this.requests.Dispose();
        this.ws.Dispose();
        GC.SuppressFinalize(this);
    }

    public void Send(object request)
    {
        this.requests.Enqueue(request);
    }

    public static JsonSerializerOptions DefaultJsonOptions { get; } = new JsonSerializerOptions
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// The fixed 65536-byte buffer limits each serialized request. A larger request makes GetBytes
    /// throw, the catch swallows it, and that request is dropped.
    /// </summary>
    private async Task SenderTask(ITaskPool pool)
    {
        var memory = MemoryPool<byte>.Shared.Rent(65536);
        try
        {
            try
            {
                // On a failed connect the exception is swallowed, the socket is not Open, the loop
                // is skipped and Disconnected is raised; Connected and the receiver never start.
                await this.ws.ConnectAsync(new Uri(this.url), pool.CancellationToken);
                this.backgroundProcessors.Run(this.ReceiverTask);
                this.eventsReceiver.Connected();
            }
            catch { }

            var lastTimerMessage = DateTime.UtcNow;
            while (pool.Active && ws.State == WebSocketState.Open)
            {
                // A null result means no request was taken, and control falls through to the timer
                // check.
                var request = this.requests.TryDequeue(250);
                if (request != null)
                {
                    try
                    {
                        var s = JsonSerializer.Serialize(request, this.jsonOptions);
                        var bytes = Encoding.UTF8.GetBytes(s, memory.Memory.Span);
                        await ws.SendAsync(memory.Memory[..bytes], WebSocketMessageType.Text, true, pool.CancellationToken).ConfigureAwait(false);
                    }
                    catch { }
                    // Skipping the timer check here means Timer fires only on passes where nothing
                    // was sent.
                    continue;
                }

                var time = DateTime.UtcNow;
                if ((time - lastTimerMessage).TotalSeconds >= 1.0)
                {
                    lastTimerMessage = time;
                    this.eventsReceiver.Timer();
                }
            }

            // Disconnected is skipped when the loop ended because the pool was cancelled, as
            // during Dispose.
            if (pool.Active)
            {
                this.eventsReceiver.Disconnected();
            }
        }
        finally
        {
            memory?.Dispose();
        }
    }

    private async Task ReceiverTask(ITaskPool pool)
    {
        var memory = MemoryPool<byte>.Shared.Rent(1024 * this.bufferSizeInKBytes);
        try
        {
            while (pool.Active && ws.State == WebSocketState.Open)
            {
                try
                {
                    // Each result is decoded and delivered on its own, with at most 1024 ×
                    // bufferSizeInKBytes bytes per call. Binary and close frames are ignored.
                    // Exceptions are swallowed and the loop runs again while the socket stays
                    // Open.
                    var result = await ws.ReceiveAsync(memory.Memory, pool.CancellationToken).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        var bytes = memory.Memory[..result.Count].ToArray();
                        var s = Encoding.UTF8.GetString(bytes);
                        this.eventsReceiver.MessageReceived(s);
                    }
                }
                catch { }
            }
        }
        finally
        {
            memory?.Dispose();
        }
    }
}
