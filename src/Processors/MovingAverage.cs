/*
 * Averages the last period values using a circular buffer and a running sum; until the buffer
 * fills, the average covers only the values seen so far.
 */
namespace Braritro.Shared.Processors;


public class MovingAverage
{
    public MovingAverage(int period)
    {
        if (period < 1)
            period = 1;
        buffer = new double[period];
    }
    public double Process(double value)
    {
        // The slot being overwritten still holds the oldest value, or 0 before the first wrap.
        // Example with period 3: inputs 3, 6, 9, 12 give 3, 4.5, 6, 9.
        sum += value - buffer[pos];
        buffer[pos++] = value;
        if (pos == buffer.Length)
        {
            pos = 0;
            Filled = true;
        }
        if (Filled)
            Output = sum / buffer.Length;
        else
            Output = sum / pos;
        return Output;
    }
    public double Output { get; private set; }
    public bool Filled { get; private set; }
    private readonly double[] buffer;
    private int pos = 0;
    private double sum = 0;
}
