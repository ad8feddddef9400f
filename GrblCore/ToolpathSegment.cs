namespace GrblCore;

/// <summary>
/// One straight piece of the drawn path, from (X1, Y1) to (X2, Y2). An arc is several of them.
/// </summary>
/// <param name="LineIndex">Index into <see cref="GCodeProgram.Lines"/> of the line that moves it.</param>
/// <param name="Feed">The feed rate in force, in millimetres per minute.</param>
public sealed record ToolpathSegment(int LineIndex, SegmentKind Kind, double X1, double Y1, double X2, double Y2, double Feed)
{
    /// <summary>The straight distance from start to end, in millimetres.</summary>
    public double Length => Math.Sqrt((X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1));
}

/// <summary>An axis-aligned rectangle in the XY plane, in millimetres.</summary>
public sealed record Bounds(double MinX, double MinY, double MaxX, double MaxY)
{
    public double Width => MaxX - MinX;

    public double Height => MaxY - MinY;
}
