using System.Globalization;

namespace GrblCore;

/// <summary>Parsing helpers for the less common Grbl protocol lines (alarms, errors).</summary>
public static class GrblResponse
{
    /// <summary>
    /// Parses an <c>error:&lt;n&gt;</c> line; false when the line is not one or the code is malformed.
    /// A bare <c>error</c> gives false here because it has no code.
    /// </summary>
    public static bool TryGetErrorCode(string line, out int code) => TryGetCode(line, "error:", out code);

    /// <summary>Parses an <c>ALARM:&lt;n&gt;</c> line; false when the line is not one or the code is malformed.</summary>
    public static bool TryGetAlarmCode(string line, out int code) => TryGetCode(line, "ALARM:", out code);

    private static bool TryGetCode(string line, string prefix, out int code)
    {
        // Trimmed here because callers may pass raw lines including a trailing carriage return.
        line = line.Trim();
        code = 0;
        // NumberStyles.None rejects signs and spaces, so error:-1 or error: 5 give false.
        return line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && int.TryParse(line[prefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out code);
    }
}
