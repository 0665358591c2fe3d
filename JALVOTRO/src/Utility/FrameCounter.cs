/*
 * Keeps the last few frame times in a ring buffer and exposes their average as milliseconds and
 * frames per second. Times come either from Start/End around a frame or from Update with a
 * measured value. The average always divides by the full sample count, so until the buffer fills
 * it is lower than the real frame time.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace JALVOTRO.Utility;

public class FrameCounter
{
    private Stopwatch watch;
    private int step = 0;
    private double[] buffer;

    private double average;

    /// <summary>
    /// average is in milliseconds, and the result is truncated to one decimal. For example, 16 ms
    /// gives 1/16 * 10000 = 625, shown as 62.5. Averages of 0.1 ms or less show 10000.
    /// </summary>
    public float Frames_per_second => average > 0.1f ? (int)(1d / average * 1e4) / 10f : 10000;
    /// <summary>
    /// Truncates to one decimal, so 16.67 shows as 16.6.
    /// </summary>
    public float Average_ms => (int)(average * 1e1) / 10f;
    /// <summary>
    /// step already points at the next slot to write, so the last sample is one before it, wrapping
    /// to the end when step is 0.
    /// </summary>
    public double Last => buffer[step == 0 ? buffer.Length - 1 : step - 1];

    public FrameCounter(int samples = 24)
    {
        watch = new Stopwatch();
        buffer = new double[samples];
    }

    public void Start()
    {
        watch.Start();
    }

    /// <summary>
    /// Does nothing unless Start was called; otherwise it stores the elapsed time, moves to the
    /// next slot and resets the stopwatch for the next Start.
    /// </summary>
    public void End()
    {
        if (!watch.IsRunning)
            return;

        watch.Stop();

        buffer[step] = watch.Elapsed.TotalMilliseconds;
        step = (step + 1) % buffer.Length;

        watch.Reset();

        average = 0;

        for (int i = 0; i < buffer.Length; i++)
            average += buffer[i];

        average /= buffer.Length;
    }

    public void Update(double ms)
    {
        buffer[step] = ms;
        step = (step + 1) % buffer.Length;

        average = 0;

        for (int i = 0; i < buffer.Length; i++)
            average += buffer[i];

        average /= buffer.Length;
    }

    public override string ToString() => $"FPS:{Frames_per_second}  {Average_ms}ms";
}
