using System.Globalization;
using System.Text.RegularExpressions;

namespace GrblCore;

/// <summary>A single G code word: a letter and its raw numeric value text.</summary>
public readonly partial record struct GCodeWord(char Letter, string Value)
{
    /// <summary>The letter followed by the value as written (e.g. <c>X1.5</c>).</summary>
    public string Text => $"{Letter}{Value}";

    /// <summary>Parses the value as a number; the parse is culture-invariant.</summary>
    public bool TryGetNumber(out decimal number) =>
        decimal.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);

    /// <summary>Whether this word is the given letter with exactly the given number (<c>G0</c> etc.).</summary>
    public bool Is(char letter, decimal number) => Letter == letter && TryGetNumber(out var n) && n == number;

    /// <summary>
    /// Normalized spelling when this word is a motion mode (<c>G0</c>/<c>G1</c>/<c>G00</c>/<c>G01</c> ->
    /// <c>"G0"</c>/<c>"G1"</c>, <c>G2</c>/<c>G3</c> -> themselves), otherwise false.
    /// </summary>
    public bool IsMotion(out string normalized)
    {
        // Only whole 0 to 3 match; G1.5 parses as 1.5 and is rejected by the pattern.
        if (Letter == 'G' && TryGetNumber(out var n) && n is (0 or 1 or 2 or 3))
        {
            // The cast drops leading zeros, so G00 and G01 become G0 and G1.
            normalized = "G" + (int)n;
            return true;
        }
        normalized = "";
        return false;
    }

    /// <summary>
    /// The number may have a sign, a trailing dot (X1.) or no leading digit (X.5); whitespace is
    /// allowed between letter and number.
    /// </summary>
    [GeneratedRegex(@"([A-Z])\s*([-+]?(?:\d+\.?\d*|\.\d+))")]
    private static partial Regex WordRegex();

    /// <summary>Tokenizes a cleaned line into its G code words.</summary>
    public static List<GCodeWord> Parse(string cleanedLine) =>
        WordRegex().Matches(cleanedLine).Select(m => new GCodeWord(m.Groups[1].Value[0], m.Groups[2].Value)).ToList();
}
