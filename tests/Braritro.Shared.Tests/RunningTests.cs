/*
 * Exercises the running helpers against live resources: a TaskPool whose looping handlers must
 * stop on Dispose, a WebSocketClient talking to an in-process HttpListener echo server, and
 * SystemMonitoring sampling the host. The socket test drives the client through a recording
 * Receiver, whose semaphore lets the test wait for named events in any order.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;

namespace Braritro.Shared.Tests;

public class RunningTests
{
    [Fact]
    public async Task TaskPool_DisposeCancelsLoopingHandlersAndWaits()
    {
        var pool = new TaskPool();
        var loops = 0;
        var returned = 0;
        // Released once per looping handler, so the two waits below guarantee both handlers are
        // inside their loops before Dispose runs.
        var started = new SemaphoreSlim(0);
        for (var i = 0; i < 2; i++)
        {
            pool.Run(async p =>
            {
                started.Release();
                while (p.Active)
                {
                    Interlocked.Increment(ref loops);
                    // The 60000 delay far exceeds the 5000 limit checked after Dispose, so the
                    // test passes only if Dispose cuts the delay short through cancellation.
                    await p.DelayAsync(60000);
                }
                Assert.True(p.IsCancellationRequested);
                Assert.True(p.CancellationToken.IsCancellationRequested);
                Interlocked.Increment(ref returned);
            });
        }
        // A handler that throws synchronously must not break the pool or stop Dispose from
        // finishing the other two.
        pool.Run(_ => throw new InvalidOperationException());
        Assert.True(await started.WaitAsync(5000));
        Assert.True(await started.WaitAsync(5000));

        var watch = System.Diagnostics.Stopwatch.StartNew();
        pool.Dispose();

        Assert.True(watch.ElapsedMilliseconds < 5000);
        // Both handlers reached their final increment, so Dispose returned only after they left
        // their loops and their asserts on cancellation held.
        Assert.Equal(2, returned);
        Assert.True(loops >= 2);
    }

    /// <summary>
    /// Records each client callback as a string in arrival order and releases one semaphore count
    /// per event.
    /// </summary>
    private class Receiver : IWebSocketClientEventsReceiver
    {
        public readonly ConcurrentQueue<string> Events = new();
        public readonly SemaphoreSlim Signal = new(0);
        private void Add(string e) { Events.Enqueue(e); Signal.Release(); }
        public void Connected() => Add("connected");
        public void Timer() => Add("timer");
        public void MessageReceived(string message) => Add("message " + message);
        public void Disconnected() => Add("disconnected");

        public async Task<bool> WaitFor(string e)
        {
            // Checks the queue before each wait, so an event already recorded returns at once;
            // every Add releases one count, and a 10-second gap with no new event yields false.
            while (!Events.Contains(e))
                if (!await Signal.WaitAsync(10000)) return false;
            return true;
        }
    }

    /// <summary>
    /// Binds port 0 so the system picks an unused loopback port, then frees it for the
    /// HttpListener.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task WebSocketClient_SendsCamelCaseJsonAndReportsServerEvents()
    {
        var port = FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var closeServer = new TaskCompletionSource();
        var server = Task.Run(async () =>
        {
            var context = await http.GetContextAsync();
            var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[4096];
            var received = await ws.ReceiveAsync(buffer, CancellationToken.None);
            // Echoes exactly the received bytes, so the client's own serialized JSON comes back as
            // its MessageReceived text.
            await ws.SendAsync(buffer.AsMemory(0, received.Count), WebSocketMessageType.Text, true, CancellationToken.None);
            await closeServer.Task;
            await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        });

        var receiver = new Receiver();
        using var client = new WebSocketClient($"ws://127.0.0.1:{port}/", receiver);
        // Sent right after construction; the expected echo shows the property names arrive
        // camel-cased and the null Missing member is left out.
        client.Send(new { UserName = "ann", ItemCount = 2, Missing = (string?)null });

        Assert.True(await receiver.WaitFor("connected"));
        Assert.True(await receiver.WaitFor("message {\"userName\":\"ann\",\"itemCount\":2}"));
        Assert.True(await receiver.WaitFor("timer"));
        // The server closes its output only after this, so the disconnected event follows the
        // server's normal closure.
        closeServer.SetResult();
        await server;
        Assert.True(await receiver.WaitFor("disconnected"));
        Assert.Equal("connected", receiver.Events.First());
    }

    [Fact]
    public async Task SystemMonitoring_SamplesLoadInPercentAndTicks()
    {
        Assert.True(SystemMonitoring.IsUnix());
        // The Tick handler below counts samples, and the test waits for the first one before
        // reading the figures.
        using var monitoring = new SystemMonitoring(50);
        var ticks = new SemaphoreSlim(0);
        monitoring.Tick += (_, _) => ticks.Release();

        Assert.True(await ticks.WaitAsync(10000));
        Assert.InRange(monitoring.CPUUsage, 0, 100);
        Assert.InRange(monitoring.DiskUsage, 0, 100);
        Assert.InRange(monitoring.MemoryUsage, 0, 100);
        // Memory use must be strictly positive on a running host, while the checks above allow CPU
        // and disk to read zero.
        Assert.True(monitoring.MemoryUsage > 0);
    }
}
