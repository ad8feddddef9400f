using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace GrblCore;

/// <summary>
/// Identification of the controller's Grbl build, read from its startup banner.
/// </summary>
/// <param name="Major">Grbl major version, e.g. 1.</param>
/// <param name="Minor">Grbl minor version, e.g. 1.</param>
/// <param name="Letter">
/// The build letter in lower case, when present: the <c>f</c> of <c>1.1f</c>.
/// </param>
/// <param name="Banner">
/// The banner line as read, trimmed.
/// </param>
public sealed partial record GrblVersion(int Major, int Minor, char? Letter, string Banner)
{
    /// <summary>
    /// Recognises <c>Grbl 1.1c ['$' for help]</c> and grblHAL's <c>GrblHAL 1.1f
    /// ['$' for help]</c>.
    /// </summary>
    public static bool TryParseBanner(string line, [NotNullWhen(true)] out GrblVersion? version)
    {
        // The banner is trimmed first, so leading spaces or a trailing line end don't stop the
        // anchored pattern from matching.
        var match = BannerRegex().Match(line.Trim());
        if (!match.Success)
        {
            version = null;
            return false;
        }

        // The letter group may match nothing, as in "Grbl 1.1". The pattern ignores case, so an
        // upper-case letter is stored lowered: "1.1F" gives 'f'.
        char? letter = match.Groups[3].Length > 0 ? char.ToLowerInvariant(match.Groups[3].Value[0]) : null;
        version = new GrblVersion(
            int.Parse(match.Groups[1].Value),
            int.Parse(match.Groups[2].Value),
            letter,
            line.Trim());
        return true;
    }

    /// <summary>So callers can gate behaviour on capability rather than a version string.</summary>
    public bool IsAtLeast(int major, int minor) => Major > major || (Major == major && Minor >= minor);

    /// <summary>
    /// Whether the firmware takes the spindle's speed from an S word: true from Grbl 0.9 on.
    /// </summary>
    public bool UsesSpindleSpeed => IsAtLeast(0, 9);

    /// <summary>
    /// When there is no build letter, the text has none, so "Grbl 1.1" reads as "1.1".
    /// </summary>
    public override string ToString() => Letter is null ? $"{Major}.{Minor}" : $"{Major}.{Minor}{Letter}";

    /// <summary>
    /// Only the start of the line is checked. Whatever follows the version, such as the help hint,
    /// is ignored.
    /// </summary>
    [GeneratedRegex(@"^Grbl(?:HAL)?\s+(\d+)\.(\d+)([a-z]?)", RegexOptions.IgnoreCase)]
    private static partial Regex BannerRegex();
}
