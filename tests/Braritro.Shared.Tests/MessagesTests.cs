/*
 * Covers the message layer: the value encoder and decoder, including how the decoder behaves past
 * the end of its data. It also tests the request-response and streaming named-pipe pairs and the
 * start, wait and stop cycle of AsyncOperation. The last tests cover XML setting descriptions
 * built from an object's public members, which are read back and written onto another object.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text;
using Braritro.Shared.Pipes;
using AsyncOperation = Braritro.Shared.Pipes.Details.AsyncOperation;
using Braritro.Shared.Serialization;
using Braritro.Shared.Serialization.Details;

namespace Braritro.Shared.Tests;

public class MessagesTests
{
    [Fact]
    public void VEncoder_BuildsMessageThatVDecoderReadsBack()
    {
        var message = new VEncoder()
            .Add("héllo").Add((string)null!).Add(new byte[] { 1, 2, 3 }).Add(Array.Empty<byte>()).Add(-7).Add(7u)
            .Add(-8L).Add(8ul).Add(2.5).Add((byte)9)
            .ToArray();

        var decoder = new VDecoder(message);
        Assert.Equal("héllo", decoder.ReadString());
        // The null string written second reads back as an empty string, and values must be read in
        // the order they were added.
        Assert.Equal("", decoder.ReadString());
        Assert.Equal(new byte[] { 1, 2, 3 }, decoder.ReadData());
        Assert.Empty(decoder.ReadData());
        Assert.Equal(-7, decoder.ReadInt());
        Assert.Equal(7u, decoder.ReadUInt());
        Assert.Equal(-8L, decoder.ReadInt64());
        Assert.Equal(8ul, decoder.ReadUInt64());
        Assert.Equal(2.5, decoder.ReadDouble());
        Assert.Equal(9, decoder.ReadByte());
    }

    [Fact]
    public void VDecoder_OverrunReadsZeroFromThereOn()
    {
        // ReadData meets 100 where it expects a length, which is more than remains, so it returns
        // empty and every later read gives zero or empty.
        var decoder = new VDecoder(new VEncoder().Add(100).Add(5).ToArray());
        Assert.Empty(decoder.ReadData());
        Assert.Equal(0, decoder.ReadInt());
        Assert.Equal("", decoder.ReadString());

        // With 4 passed to Reset, the test expects only the first int to be read, and the second
        // read gives 0.
        decoder.Reset(new VEncoder().Add(1).Add(2).ToArray(), 4);
        Assert.Equal(1, decoder.ReadInt());
        Assert.Equal(0, decoder.ReadInt());
    }

    private static string PipeName() => "braritro-test-" + Guid.NewGuid().ToString("N");

    [Fact]
    public void PipeMessage_ServerHandlerFillsTheClientsResponse()
    {
        var name = PipeName();
        // The handler appends its reply to the response list, and the last constructor argument
        // reaches it as param.
        var server = new PipeMessageServer(name, (source, param, request, response) =>
        {
            response.AddRange(Encoding.UTF8.GetBytes($"{param}:{Encoding.UTF8.GetString(request)}"));
        }, "p");
        try
        {
            Assert.True(server.WaitCreate(5000));
            var client = new PipeMessageClient(".", name);
            Assert.True(client.Send(Encoding.UTF8.GetBytes("one"), 10000));
            Assert.Equal("p:one", Encoding.UTF8.GetString(client.Response!));
            Assert.True(client.Send(new byte[100000], 10000));
            // 100000 zero bytes decode to 100000 one-byte characters, and adding the two bytes of
            // p: makes the reply 100002 bytes.
            Assert.Equal(100002, client.Response!.Length);
        }
        finally
        {
            server.Stop();
        }
        Assert.True(server.IsCompleted);
        // With the server stopped nothing answers, so Send returns false rather than throwing.
        Assert.False(new PipeMessageClient(".", name).Send(new byte[] { 1 }, 10000));
    }

    [Fact]
    public void PipeStreaming_DeliversLengthPrefixedMessagesToTheHandler()
    {
        var name = PipeName();
        // A blocking collection hands strings from the server's handler to the test thread, which
        // waits up to 10 s for each.
        var received = new System.Collections.Concurrent.BlockingCollection<string>();
        using var server = new PipeStreamingServer(name, 16, (buffer, offset, length) =>
            received.Add(Encoding.UTF8.GetString(buffer, offset, length)));
        var client = new PipeStreamingClient(name, 16);

        var data = Encoding.UTF8.GetBytes("xxhelloworld");
        // Offset 2 with length 5 picks hello out of the buffer and offset 7 picks world, and each
        // arrives as its own message.
        client.Send(data, 2, 5);
        client.Send(data, 7, 5);

        Assert.True(received.TryTake(out var first, 10000));
        Assert.True(received.TryTake(out var second, 10000));
        Assert.Equal(("hello", "world"), (first, second));

        client.Dispose();
        Assert.Throws<ObjectDisposedException>(() => client.Send(data, 2, 5));
        using var unconnected = new PipeStreamingClient(PipeName(), 16);
        // Sending to a name that no server listens on is expected to return without an exception.
        unconnected.Send(data, 2, 5);
    }

    private class Loop : AsyncOperation
    {
        /// <summary>
        /// The routine polls IsCancellationRequired every 5 ms, so Stop can end it.
        /// </summary>
        public void Run() => Start(() => { while (!IsCancellationRequired) Thread.Sleep(5); });
    }

    [Fact]
    public void AsyncOperation_RunsUntilDoneOrStopped()
    {
        var operation = new AsyncOperation();
        using var gate = new ManualResetEventSlim();
        using var completed = new ManualResetEventSlim();
        operation.Completed += (_, _) => completed.Set();

        operation.Start(() => gate.Wait());
        Assert.False(operation.IsCompleted);
        // A second Start while the first routine still blocks on gate must throw.
        Assert.Throws<InvalidOperationException>(() => operation.Start(() => { }));
        gate.Set();
        operation.Wait();
        Assert.True(operation.IsCompleted);
        // The timed wait keeps the test from hanging if Completed is never raised.
        Assert.True(completed.Wait(5000));

        var loop = new Loop();
        loop.Run();
        loop.Stop();
        Assert.True(loop.IsCompleted);
    }

    public enum Mode { Slow, Fast }

    public class Nested
    {
        public int Depth { get; set; } = 1;
        public Settings? Owner { get; set; }
    }

    public class Settings
    {
        public bool Enabled { get; set; } = true;
        [Display(Name = "Count label", Order = 2)] public int Count { get; set; } = 3;
        [DisplayFormat(DataFormatString = "F2")] public double Ratio { get; set; } = 1.25;
        public string Title { get; set; } = "t";
        public DateTime Day { get; set; } = new DateTime(2024, 3, 5);
        public TimeSpan Time { get; set; } = new TimeSpan(1, 2, 3);
        public Mode Mode { get; set; } = Mode.Fast;
        /// <summary>
        /// This member is hidden from display, yet it is still written and filled, as the round
        /// trip checks through Depth.
        /// </summary>
        [Browsable(false)] public Nested Nested { get; set; } = new Nested();
        public string Field = "f";
        public List<int> Ignored { get; set; } = new();
        public Dictionary<string, int> Map { get; set; } = new() { ["a"] = 1 };
    }

    [Fact]
    public void PropertyGridObjectSettingDescription_RoundTripsThroughXmlOntoAnObject()
    {
        var source = new Settings { Enabled = false, Count = 9, Ratio = 2.5, Title = "x", Day = new DateTime(2023, 12, 31), Time = new TimeSpan(23, 59, 58), Mode = Mode.Slow, Field = "g" };
        source.Nested.Depth = 4;
        // Creating the description must still finish with this back-reference cycle in place.
        source.Nested.Owner = source;

        var xml = PropertyGridObjectSettingDescription.Create(source).Serialize();
        var description = PropertyGridObjectSettingDescription.Deserialize(xml)!;

        var count = (PropertyGridIntSettingDescription)description.Children["Count"];
        Assert.Equal(("Count label", 2, true), (count.DisplayName, count.Order, count.Browsable));
        Assert.False(description.Children["Nested"].Browsable);
        Assert.Equal("F2", ((PropertyGridDoubleSettingDescription)description.Children["Ratio"]).Format);
        Assert.Equal(new[] { "Slow", "Fast" }, ((PropertyGridEnumSettingDescription)description.Children["Mode"]).Values);
        // A List property gets no entry.
        Assert.False(description.Children.ContainsKey("Ignored"));

        var target = new Settings();
        description.FillObject(target);
        // The public field Field round-trips as well as the properties.
        Assert.Equal((false, 9, 2.5, "x", new DateTime(2023, 12, 31), new TimeSpan(23, 59, 58), Mode.Slow, 4, "g"),
            (target.Enabled, target.Count, target.Ratio, target.Title, target.Day, target.Time, target.Mode, target.Nested.Depth, target.Field));
    }

    [Fact]
    public void PropertyGridObjectSettingDescription_BadXmlAndMissingSettings()
    {
        Assert.Null(PropertyGridObjectSettingDescription.Deserialize("<root><unclosed></root>"));

        var description = PropertyGridObjectSettingDescription.Deserialize(
            "<root><Count type=\"int\" value=\"5\" /><Mode type=\"enum\" value=\"Gone\" values=\"Gone\" /><Title type=\"int\" value=\"1\" /></root>")!;
        var target = new Settings();
        description.FillObject(target);
        // Count is filled from the XML, while an unknown enum name, a type that does not match the
        // property and a missing entry all leave the target's defaults.
        Assert.Equal((5, Mode.Fast, "t", true), (target.Count, target.Mode, target.Title, target.Enabled));
        // An entry read from XML without display data is not browsable.
        Assert.False(description.Children["Count"].Browsable);
    }
}
