/*
 * Checks the small helpers with known inputs and expected outputs: date and time-span conversion,
 * IP address comparison and normalization, path, cancellation and version extensions, and the
 * EventsSpeed, LevenshteinDistance, MovingAverage and concurrent primitives.
 */
using System.Net;
using Braritro.Shared.Concurrent;
using Braritro.Shared.Extensions;
using Braritro.Shared.Processors;

namespace Braritro.Shared.Tests;

public class ToolsTests
{
    [Fact]
    public void DateTimeExtensions_ConvertToUnixTimeAndSpans()
    {
        var time = new DateTime(2024, 1, 2, 3, 4, 5, 600, DateTimeKind.Utc);
        Assert.Equal(1704164645600, time.ConvertToUnixMilliseconds());
        // The 600 milliseconds round the seconds value up, to one more than the milliseconds
        // divided by 1000 and truncated.
        Assert.Equal(1704164646, time.ConvertToUnixSeconds());
        // Converting to local time first gives the same milliseconds, so the conversion goes by
        // the instant, not by the clock reading.
        Assert.Equal(1704164645600, time.ToLocalTime().ConvertToUnixMilliseconds());

        Assert.Equal(new TimeSpan(1, 2, 3), "01:02:03".ConvertSpan());
        // Two parts read as hours and minutes and one part as hours; a non-numeric part or an
        // empty string gives null.
        Assert.Equal(new TimeSpan(10, 0, 0), "10:00".ConvertSpan());
        Assert.Equal(new TimeSpan(7, 0, 0), "7".ConvertSpan());
        Assert.Null("1:x:3".ConvertSpan());
        Assert.Null("".ConvertSpan());
    }

    [Fact]
    public void IPAddressExtensions_CompareAndNormalizeAddresses()
    {
        Assert.True("::1".IsLocalIp());
        Assert.True("127.0.0.1".IsLocalIp());
        Assert.False("10.1.2.3".IsLocalIp());
        // IPv6 loopback and IPv4 loopback compare equal, and a null address never equals anything.
        Assert.True(IPAddressExtensions.IsIpEquals("::1", "127.0.0.1"));
        Assert.True(IPAddressExtensions.IsIpEquals("10.1.2.3", "10.1.2.3"));
        Assert.False(IPAddressExtensions.IsIpEquals("10.1.2.3", "10.1.2.4"));
        Assert.False(IPAddressExtensions.IsIpEquals(null, "10.1.2.3"));
        // An IPv4-mapped IPv6 address is reduced to its IPv4 form, as GetIpAddress does for mapped
        // addresses and for IPv6 loopback.
        Assert.Equal("10.1.2.3", "::ffff:10.1.2.3".NormalizeIpAddress());
        Assert.Equal("127.0.0.1", IPAddress.IPv6Loopback.GetIpAddress());
        Assert.Equal("10.1.2.3", IPAddress.Parse("10.1.2.3").MapToIPv6().GetIpAddress());
    }

    [Fact]
    public async Task PathTaskAndVersionExtensions()
    {
        Assert.Equal("a_b", "a/b".ReplaceInvalidChars('_'));

        using var cancel = new CancellationTokenSource();
        var delay = cancel.Token.DelayAsync(60000);
        cancel.Cancel();
        // The delay must finish within five seconds of cancellation and must not throw, since
        // either would fail the await.
        await delay.WaitAsync(TimeSpan.FromSeconds(5));

        var assembly = typeof(TaskPool).Assembly;
        var version = assembly.GetName().Version!;
        // VersionString gives major.minor.build, and a null assembly gives an empty string.
        Assert.Equal($"{version.Major}.{version.Minor}.{version.Build}", assembly.VersionString());
        Assert.Equal(string.Empty, ((System.Reflection.Assembly?)null).VersionString());
    }

    [Fact]
    public void EventsSpeed_MeasuresTicksPerSecondAndKeepsMaximum()
    {
        var speed = new EventsSpeed(1.0);
        var t0 = new DateTime(2024, 1, 1);
        // With a one-second window, a tick half a second after the heartbeat leaves Tps null, a
        // tick at one second yields 2, and a heartbeat at two seconds yields 1 while MaxTps keeps
        // the peak of 2.
        speed.Heartbeat(t0);
        speed.Tick(t0.AddSeconds(0.5));
        Assert.Null(speed.Tps);

        speed.Tick(t0.AddSeconds(1.0));
        Assert.Equal(2, speed.Tps);

        speed.Heartbeat(t0.AddSeconds(2.0));
        Assert.Equal(1, speed.Tps);
        Assert.Equal(2, speed.MaxTps);
    }

    [Fact]
    public void LevenshteinDistance_IgnoresCaseAndNulls()
    {
        // Case is ignored, so Kitten against SITTING costs three edits, and a null string counts
        // as empty, costing the other string's length.
        Assert.Equal(3, LevenshteinDistance.Calculate("Kitten", "SITTING"));
        Assert.Equal(0, LevenshteinDistance.Calculate("abc", "ABC"));
        Assert.Equal(3, LevenshteinDistance.Calculate(null!, "abc"));
    }

    [Fact]
    public void MovingAverage_AveragesOverFilledPeriod()
    {
        var average = new MovingAverage(3);
        // Until the period of 3 fills, the average covers the values so far: 1, (1+2)/2 = 1.5,
        // (1+2+3)/3 = 2; then only the last three, (2+3+4)/3 = 3.
        Assert.Equal(new[] { 1.0, 1.5, 2.0, 3.0 }, new[] { 1.0, 2, 3, 4 }.Select(average.Process));
        Assert.True(average.Filled);
    }

    [Fact]
    public async Task ConcurrentCounter_CountsAndWaitsForValue()
    {
        using var counter = new ConcurrentCounter();
        Assert.Equal(1, counter.Increment());
        Assert.Equal(2, counter.Increment());
        Assert.Equal(1, counter.Decrement());
        // The wait for value 0 is still pending while the counter is 1, and Reset to 0 completes
        // it.
        var wait = counter.WaitAsync(0, 5);
        Assert.False(wait.IsCompleted);
        counter.Reset();
        await wait.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(0, counter.Value);
    }

    [Fact]
    public async Task ConcurrentQueue_DequeuesBlockingAndFlushesAll()
    {
        using var queue = new Braritro.Shared.Concurrent.ConcurrentQueue<string>();
        // A timed dequeue returns null, and a timed flush an empty set, when nothing arrives in
        // time.
        Assert.Null(queue.TryDequeue(10));
        Assert.Empty(queue.TryFlush(10));

        // A dequeue blocked on another thread wakes when an item is enqueued.
        var waiting = Task.Run(() => queue.TryDequeue(5000));
        queue.Enqueue("a");
        Assert.Equal("a", await waiting);

        queue.Enqueue("b");
        queue.Enqueue("c");
        Assert.Equal(new[] { "b", "c" }, queue.TryFlush(1000));
        Assert.Equal(0, queue.Count());

        queue.Enqueue("d");
        Assert.Equal("d", await queue.TryDequeueAsync(1000));
        queue.Enqueue("e");
        queue.Enqueue("f");
        Assert.Equal(new[] { "e", "f" }, await queue.TryFlushAsync(1000));
        Assert.Null(await queue.TryDequeueAsync(10));
    }

    [Fact]
    public void ConcurrentVariable_ChangesByConditionOrTransform()
    {
        using var variable = new ConcurrentVariable<int>(1);
        // The conditional Change sets 10 only when the condition holds and reports whether it did;
        // the transform form returns the new value.
        Assert.False(variable.Change(v => v > 1, 10));
        Assert.Equal(1, variable.Value);
        Assert.True(variable.Change(v => v == 1, 10));
        Assert.Equal(15, variable.Change(v => v + 5));
        Assert.Equal(15, variable.Value);

        // A throwing condition reports false and a throwing transform returns the unchanged 15, so
        // exceptions leave the value as it was.
        Assert.False(variable.Change(_ => throw new InvalidOperationException(), 20));
        Assert.Equal(15, variable.Change(_ => throw new InvalidOperationException()));
        // The setter on another thread must finish within five seconds, showing the failed changes
        // left the variable writable.
        Assert.True(Task.Run(() => variable.Value = 30).Wait(5000));
        Assert.Equal(30, variable.Value);
    }
}
