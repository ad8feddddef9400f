using System.Globalization;
using System.Text.RegularExpressions;

namespace GrblCore;

/// <summary>
/// A single <c>$&lt;number&gt;=&lt;value&gt;</c> settings line from <c>$$</c>. The value is kept
/// exactly as the controller reported it, so an unchanged setting can be written back unchanged —
/// notably values which are not plain floats (<c>$0=00A50ms</c>, <c>$100=0B6mm/min</c>).
/// </summary>
public sealed partial record GrblSetting(int Number, string Value, string? Description)
{
    /// <summary><c>$$</c>: print the current settings (and optionally startup blocks).</summary>
    public const string DumpCommand = "$$";

    /// <summary>
    /// Matches <c>$0=00A50ms (...)</c>, <c>$132=669.000</c>, <c>$0 = 10</c>.
    /// The value runs to the first whitespace or open paren; a trailing description is optional.
    /// </summary>
    [GeneratedRegex(@"^\$(\d+)\s*=\s*([^\s(]+)\s*(?:\((.*)\))?\s*$")]
    private static partial Regex LinePattern();

    /// <summary>Parses one <c>$$</c> output line; false for error replies and non-settings junk.</summary>
    public static bool TryParse(string line, out GrblSetting setting)
    {
        var m = LinePattern().Match(line.Trim());
        if (!m.Success)
        {
            setting = null!;
            return false;
        }
        // A missing description gives null, not an empty string.
        string? description = m.Groups[3].Success ? m.Groups[3].Value.Trim() : null;
        setting = new GrblSetting(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
            m.Groups[2].Value, description);
        return true;
    }

    /// <summary>True when <see cref="Value"/> is a whole number (a flag or native), not a decimal.</summary>
    public bool IsInteger => !Value.Contains('.');

    /// <summary>
    /// Normalizes user input for this setting's representation: integers must parse as one
    /// (<c>$0=1.5</c> is rejected), decimals parse and are re-emitted invariantly.
    /// Returns null when the input is not a valid number for this setting.
    /// </summary>
    public string? Normalize(string value)
    {
        // A comma is taken as the decimal point, so 1,5 is read as 1.5; thousands separators are
        // not accepted.
        value = value.Trim().Replace(',', '.');
        // AllowDecimalPoint without AllowLeadingSign makes negative input return null.
        if (!decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var d))
            return null;
        // Whole-number settings are capped at 65535; a value such as 2.0 passes because it equals
        // its truncation.
        if (IsInteger && (d != decimal.Truncate(d) || d > ushort.MaxValue))
            return null;
        // Decimals are written with one to six fractional digits, e.g. 675.25 stays 675.25 and 10
        // becomes 10.0.
        return IsInteger
            ? ((int)d).ToString(CultureInfo.InvariantCulture)
            : d.ToString("0.0#####", CultureInfo.InvariantCulture);
    }

    /// <summary>The setter command for a (validated) value, e.g. <c>$132=675.25</c>.</summary>
    public string SetCommand(string value) => $"${Number}={value}";
}
