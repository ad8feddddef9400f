using System.Globalization;
using GrblCore;

namespace CncController.App;

/// <summary>What to put back after Grbl started again: the work position, and whether the machine's own position went too.</summary>
public sealed record PositionRestore(Position Target, bool MachinePositionLost);

/// <summary>
/// Compares the remembered position with the one Grbl reports after a start, and builds the
/// commands that set or go to a work position.
/// </summary>
public static class PositionRecovery
{
    /// <summary>Reports carry three decimals; closer than half of that is the same point.</summary>
    const double Tolerance = 0.0005 + 1e-9;

    public static bool Same(Position a, Position b) =>
        Math.Abs(a.X - b.X) <= Tolerance && Math.Abs(a.Y - b.Y) <= Tolerance && Math.Abs(a.Z - b.Z) <= Tolerance;

    /// <summary>
    /// Null when the work position is what was remembered. Otherwise the remembered work position
    /// is the target; when the machine position changed as well, the board itself restarted,
    /// rather than only losing its zero.
    /// </summary>
    public static PositionRestore? Check(Position rememberedWork, Position rememberedMachine, Position work, Position machine) =>
        Same(rememberedWork, work) ? null : new PositionRestore(rememberedWork, !Same(rememberedMachine, machine));

    /// <summary>
    /// Makes the current point read <paramref name="work"/> without moving: the G92 offset is
    /// cleared and the G54 offset, which Grbl keeps through a reset, is set to machine less work.
    /// The last command is the one whose answer makes the position trusted.
    /// </summary>
    public static IReadOnlyList<string> SetWorkPositionCommands(Position work, Position machine)
    {
        var offset = machine - work;
        return ["G92.1", $"G10 L2 P1 X{N(offset.X)} Y{N(offset.Y)} Z{N(offset.Z)}", "G54"];
    }

    /// <summary>A rapid move to work 0,0,0 with the laser off: up before over, down after.</summary>
    public static IReadOnlyList<string> GoToZeroCommands(Position workPosition)
    {
        List<string> commands = ["M5"];
        if (workPosition.Z < -Tolerance) commands.Add("G90 G0 Z0");
        commands.Add("G90 G0 X0 Y0");
        if (workPosition.Z > Tolerance) commands.Add("G90 G0 Z0");
        return commands;
    }

    /// <summary>Three decimals with a dot, and no "-0".</summary>
    static string N(double value) => (Math.Round(value, 3) + 0.0).ToString("0.###", CultureInfo.InvariantCulture);
}
