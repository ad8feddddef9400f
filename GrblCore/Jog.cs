using System.Collections.Generic;
using System.Globalization;

namespace GrblCore;

/// <summary>
/// Builds the Grbl commands for relative jogging.
/// </summary>
/// <remarks>
/// Each jog is a relative rapid move in millimetres, followed by a return to absolute positioning.
/// </remarks>
public static class Jog
{
    /// <summary>The step distances offered by the jog control, in millimetres.</summary>
    public static readonly IReadOnlyList<double> Steps = [0.1, 1, 10, 100];

    /// <summary>Commands: step along the axis, then switch back to absolute positioning.</summary>
    public static IReadOnlyList<string> Commands(Axis axis, double distance)
    {
        // Zero, NaN and infinity are rejected. Any other finite value, negative included, is a
        // valid relative step.
        if (distance == 0 || !double.IsFinite(distance))
            throw new ArgumentOutOfRangeException(
                nameof(distance), distance, "Jog distance must be a non-zero number.");

        // The G90 follows the jog, so later commands are read as absolute. The distance is rounded
        // to 3 decimals, so 0.0004 would be sent as 0.
        return
        [
            $"G91 G21 G0 {axis}{distance.ToString("0.###", CultureInfo.InvariantCulture)}",
            "G90",
       ];
    }
}
