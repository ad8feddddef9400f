namespace GrblCore;

/// <summary>A point in millimetres.</summary>
public readonly record struct Position(double X, double Y, double Z)
{
    public static Position operator +(Position a, Position b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Position operator -(Position a, Position b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
}

/// <summary>
/// A parsed real-time status report: <c>&lt;State|MPos:x,y,z|FS:feed,speed&gt;</c>.
/// Grbl 1.1 reports either MPos or WPos depending on the <c>$10</c> status-report mask; the
/// parser fills in whichever one is missing when the controller also reports its work offset.
/// </summary>
public sealed record GrblStatus(
    MachineState State,
    string RawState,
    Position? MachinePosition,
    Position? WorkPosition)
{
    public Position? WorkOffset { get; init; }           // WCO:, only in some reports
    public double? Feed { get; init; }                    // FS: or F:, mm/min
    public double? Speed { get; init; }                   // FS: second half, rpm

    /// <summary>Returns this status with whichever position is missing filled in from the offset.</summary>
    public GrblStatus WithOffset(Position offset) => this with
    {
        MachinePosition = MachinePosition ?? (WorkPosition is { } w ? w + offset : (Position?)null),
        WorkPosition = WorkPosition ?? (MachinePosition is { } m ? m - offset : (Position?)null),
    };
}
