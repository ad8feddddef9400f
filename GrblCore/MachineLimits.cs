namespace GrblCore;

/// <summary>
/// The machine's configured motion limits. The job estimate is no better than these: it
/// plans to the configured acceleration rather than measuring the machine.
/// </summary>
public sealed record MachineLimits(
    double SeekRate,
    double DefaultFeed,
    double Acceleration,
    double JunctionDeviation);
