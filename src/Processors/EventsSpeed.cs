/*
 * Turns timestamped tick and heartbeat events into a rate of ticks per second over a sliding
 * window of periodInSeconds. Tick and Heartbeat both enqueue an Input and call Process with the
 * same time. Process drops inputs older than the window, always keeping at least one, and
 * recomputes Tps from the ticks still queued. MaxTps keeps the highest Tps seen.
 */
namespace Braritro.Shared.Processors;

using System;
using System.Collections.Generic;


// Система, позволяющая получить стабильно обновляемое значение TPS.
// Стоит иметь в виду, что значение будет обновляться только по мере получения новых событий. Соответственно, сначала
// указанное в конструкторе время необходимо дождаться получения двух событий (либо heartbeat, либо tick). А если
// события перестанут поступать, то не будут меняться и значения.
public class EventsSpeed(double periodInSeconds)
{
    private readonly double periodInSeconds = periodInSeconds;
    private readonly Queue<Input> queue = [];
    /// <summary>
    /// Number of Tick inputs currently in queue, kept in step by Tick and by the removal loop in
    /// Process.
    /// </summary>
    private long ticksCount = 0;

    public void Tick(DateTime time)
    {
        ++ticksCount;

        queue.Enqueue(new Input(InputType.Tick, time));
        Process(time);
    }

    public void Heartbeat(DateTime time)
    {
        queue.Enqueue(new Input(InputType.Heartbeat, time));
        Process(time);
    }

    public double? Tps { get; private set; } = null;
    public double? MaxTps { get; private set; } = null;

    protected void Process(DateTime time)
    {
        Input input = null;
        // The last input removed becomes the start of the window; when nothing is old enough, Tps
        // is left unchanged.
        while (queue.Count > 1 && (time - queue.Peek().Time).TotalSeconds >= periodInSeconds)
        {
            input = queue.Dequeue();

            if (input?.Type == InputType.Tick)
                --ticksCount;
        }

        if (input != null)
        {
            var totalSeconds = (time - input.Time).TotalSeconds;
            // A removed tick is counted back in as the tick at the window start. Example with a 1
            // s period and ticks at 0, 0.5 and 1.0: at 1.0 the tick at 0 is removed, ticksCount
            // drops to 2, and Tps = (2 + 1) / 1.0 = 3.
            if (input.Type == InputType.Tick)
                Tps = (ticksCount + 1) / totalSeconds;
            else
                Tps = ticksCount / totalSeconds;

            if (!MaxTps.HasValue)
                MaxTps = Tps;
            else if (Tps.Value > MaxTps.Value)
                MaxTps = Tps;
        }
    }

    private class Input(EventsSpeed.InputType type, DateTime time)
    {
        public InputType Type { get; } = type;
        public DateTime Time { get; } = time;
    }

    private enum InputType
    {
        Tick,
        Heartbeat
    }
}
