using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace GrblCore;

/// <summary>
/// Reads the real-time status reports of both generations: Grbl 0.8c's
/// <c>&lt;Idle,MPos:x,y,z,WPos:x,y,z&gt;</c> and Grbl 1.1's
/// <c>&lt;Idle|WPos:x,y,z|FS:f,s|WCO:x,y,z&gt;</c>.
/// </summary>
public static class StatusParser
{
    /// <summary>
    /// False for anything that is not a whole report, a garbled one included, so the line goes on
    /// to the log instead of moving the shown position.
    /// </summary>
    public static bool TryParse(string line, [NotNullWhen(true)] out GrblStatus? status)
    {
        status = null;
        line = line.Trim();
        if (line.Length < 3 || line[0] != '<' || line[^1] != '>') return false;
        var inner = line[1..^1];

        // 1.1 separates fields with '|'; 0.8 uses commas for both fields and values, so a value
        // without a key belongs to the field before it.
        string state;
        var fields = new List<(string Key, List<string> Values)>();
        if (inner.Contains('|'))
        {
            var parts = inner.Split('|');
            state = parts[0];
            foreach (var part in parts.Skip(1))
            {
                var colon = part.IndexOf(':');
                if (colon <= 0) return false;
                fields.Add((part[..colon], [.. part[(colon + 1)..].Split(',')]));
            }
        }
        else
        {
            var parts = inner.Split(',');
            state = parts[0];
            foreach (var part in parts.Skip(1))
            {
                var colon = part.IndexOf(':');
                if (colon > 0) fields.Add((part[..colon], [part[(colon + 1)..]]));
                else if (fields.Count > 0) fields[^1].Values.Add(part);
                else return false;
            }
        }
        if (state.Length == 0) return false;

        Position? machine = null, work = null, offset = null;
        double? feed = null, speed = null;
        foreach (var (key, values) in fields)
        {
            switch (key)
            {
                case "MPos": if (!TryPosition(values, out machine)) return false; break;
                case "WPos": if (!TryPosition(values, out work)) return false; break;
                case "WCO": if (!TryPosition(values, out offset)) return false; break;
                case "FS":
                    if (values.Count != 2 || !TryNumber(values[0], out var f) || !TryNumber(values[1], out var s)) return false;
                    (feed, speed) = (f, s);
                    break;
                case "F":
                    if (values.Count != 1 || !TryNumber(values[0], out var onlyFeed)) return false;
                    feed = onlyFeed;
                    break;
            }
        }
        if (machine is null && work is null) return false;

        status = new GrblStatus(StateOf(state), state, machine, work) { WorkOffset = offset, Feed = feed, Speed = speed };
        if (offset is { } wco && (machine is null || work is null))
            status = status.WithOffset(wco);
        return true;
    }

    /// <summary>0.8 says Cycle and "Check Mode" where 1.1 says Run and Check; Hold and Door carry a sub-state.</summary>
    static MachineState StateOf(string state) => state.Split(':')[0] switch
    {
        "Idle" => MachineState.Idle,
        "Queue" => MachineState.Queue,
        "Run" or "Cycle" => MachineState.Run,
        "Hold" => MachineState.Hold,
        "Home" => MachineState.Home,
        "Alarm" => MachineState.Alarm,
        "Check" or "Check Mode" => MachineState.Check,
        "Door" => MachineState.Door,
        "Jog" => MachineState.Jog,
        "Sleep" => MachineState.Sleep,
        _ => MachineState.Unknown,
    };

    static bool TryPosition(List<string> values, out Position? position)
    {
        position = null;
        if (values.Count != 3 || !TryNumber(values[0], out var x) || !TryNumber(values[1], out var y) || !TryNumber(values[2], out var z))
            return false;
        position = new Position(x, y, z);
        return true;
    }

    static bool TryNumber(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
