namespace GrblCore;

/// <summary>
/// How long a job takes to run, so its arrival can be shown before the machine starts.
/// </summary>
/// <remarks>
/// Every move is planned as a trapezoid at the configured acceleration, with the speed at
/// each junction limited by the junction deviation and by what the moves on either side can
/// reach. No line is taken to run faster than it can be sent over the serial link.
/// </remarks>
public sealed class JobEstimate
{
    readonly double[] _secondsAfterLine;

    public TimeSpan Total { get; }

    JobEstimate(double[] secondsAfterLine)
    {
        _secondsAfterLine = secondsAfterLine;
        // Each entry is the running total of seconds up to and including that line, so the last
        // entry is the whole job.
        Total = TimeSpan.FromSeconds(secondsAfterLine.Length is 0 ? 0 : secondsAfterLine[^1]);
    }

    /// <summary>
    /// What's left once this many lines have been completed.
    /// </summary>
    public TimeSpan Remaining(int completedLines)
        => completedLines <= 0 ? Total
         : completedLines >= _secondsAfterLine.Length ? TimeSpan.Zero
         : Total - TimeSpan.FromSeconds(_secondsAfterLine[completedLines - 1]);

    /// <summary>
    /// Each line takes as long as its motion, but no less than sending it and its line end
    /// takes at 10 bits per byte.
    /// </summary>
    public static JobEstimate Calculate(GCodeProgram program, Toolpath toolpath, MachineLimits limits, int baudRate)
    {
        var moving = new double[program.Lines.Count];
        // Near-zero segments are dropped because the junction angle divides by both lengths. A
        // line with several segments adds up all of their times.
        foreach (var (index, seconds) in MoveTimes(toolpath.Segments.Where(s => s.Length > 1e-6).ToList(), limits))
            moving[index] += seconds;

        // Each byte takes 10 bits on the link. For example, 115200 baud gives 11520 bytes/s, so a
        // 20-character line plus its line end takes about 1.8 ms.
        double bytesPerSecond = baudRate / 10.0;
        var after = new double[moving.Length];
        double elapsed = 0;
        for (int i = 0; i < moving.Length; i++)
        {
            elapsed += Math.Max(moving[i], (program.Lines[i].Text.Length + 1) / bytesPerSecond);
            after[i] = elapsed;
        }
        return new JobEstimate(after);
    }

    static IEnumerable<(int Index, double Seconds)> MoveTimes(List<ToolpathSegment> moves, MachineLimits limits)
    {
        int n = moves.Count;
        double accel = limits.Acceleration;
        var speed = new double[n];
        var length = new double[n];
        var entry = new double[n];                                                   // speed at this move's start

        for (int i = 0; i < n; i++)
        {
            var move = moves[i];
            length[i] = move.Length;
            double rate = move.Kind == SegmentKind.Rapid ? limits.SeekRate
                        : move.Feed > 0 ? move.Feed : limits.DefaultFeed;
            // Feed rates are per minute, and the planner works per second.
            speed[i] = rate / 60.0;
            entry[i] = i == 0 ? 0 : JunctionSpeed(moves[i - 1], speed[i - 1], move, speed[i], limits);
        }

        double atEnd = 0;
        // Backward pass: each entry speed is capped so the move can still slow to the next move's
        // entry. atEnd starts at 0, so the job ends at rest.
        for (int i = n - 1; i >= 0; i--)
        {
            entry[i] = Math.Min(entry[i], Math.Sqrt(atEnd * atEnd + 2 * accel * length[i]));
            atEnd = entry[i];
        }

        // Forward pass: each entry speed is capped by what the previous move can reach
        // accelerating from its own entry.
        for (int i = 1; i < n; i++)
            entry[i] = Math.Min(entry[i], Math.Sqrt(entry[i - 1] * entry[i - 1] + 2 * accel * length[i - 1]));

        for (int i = 0; i < n; i++)
            yield return (moves[i].LineIndex,
                TrapezoidSeconds(length[i], entry[i], i + 1 < n ? entry[i + 1] : 0, speed[i], accel));
    }

    static double JunctionSpeed(
        ToolpathSegment previous, double previousSpeed, ToolpathSegment current, double currentSpeed, MachineLimits limits)
    {
        // The machine comes to a stop between a rapid and a cut.
        if ((previous.Kind == SegmentKind.Cut) != (current.Kind == SegmentKind.Cut)) return 0;
        double la = previous.Length, lb = current.Length;
        // The sign is flipped, so running straight on gives cos = -1 and doubling back gives +1.
        double cos = -((previous.X2 - previous.X1) * (current.X2 - current.X1)
                     + (previous.Y2 - previous.Y1) * (current.Y2 - current.Y1)) / (la * lb);
        if (cos >= 0.95) return 0;                                            // (near) a reversal

        double speed = Math.Min(previousSpeed, currentSpeed);
        // Near-straight junctions skip the deviation limit. As sin goes to 1, 1 - sin goes to 0
        // and that formula would divide by zero.
        if (cos > -0.95)
        {
            // This is sin of half the angle, from cos via the half-angle identity.
            double sin = Math.Sqrt(0.5 * (1 - cos));
            speed = Math.Min(speed, Math.Sqrt(limits.Acceleration * limits.JunctionDeviation * sin / (1 - sin)));
        }
        return speed;
    }

    /// <summary>Accelerate to the cruise speed, hold it, decelerate — or a triangle if that doesn't fit.</summary>
    static double TrapezoidSeconds(double length, double entry, double exit, double cruise, double accel)
    {
        double ramp = (cruise * cruise - entry * entry) / (2 * accel);
        double descent = (cruise * cruise - exit * exit) / (2 * accel);
        if (ramp + descent <= length)
            return (cruise - entry) / accel + (cruise - exit) / accel + (length - ramp - descent) / cruise;

        // The segment is too short to reach cruise speed, so the peak is where the acceleration
        // and deceleration ramps meet.
        double peak = Math.Sqrt((2 * accel * length + entry * entry + exit * exit) / 2);
        return (peak - entry) / accel + (peak - exit) / accel;
    }
}
