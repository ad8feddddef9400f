using System.Globalization;
using System.Text.RegularExpressions;

namespace GrblCore;

/// <summary>A cleaned, normalized line of G-code ready to stream.</summary>
public sealed record GCodeLine(int SourceLineNumber, string Text);

/// <summary>A warning discovered while parsing a G-code file.</summary>
public sealed record GCodeIssue(int SourceLineNumber, GCodeIssueKind Kind, string OriginalText, string? Detail = null);

/// <summary>A parsed program with issues such as unsupported codes or over-long lines.</summary>
public sealed partial class GCodeProgram
{
	/// <summary>Default limit on a line's non-whitespace characters.</summary>
	public const int DefaultMaxLineLength = 50;
	/// <summary>Parameter letters that are kept.</summary>
	const string SupportedParameters = "XYZIJKFLPRS";
	/// <summary>G words that are kept.</summary>
	static readonly HashSet<decimal> SupportedG =
	[0, 1, 2, 3, 4, 10, 17, 18, 19, 20, 21, 28, 28.1m, 30, 30.1m, 53, 54, 55, 56, 57, 58, 59,
	 80, 90, 91, 92, 92.1m, 93, 94];

	/// <summary>M words that are kept.</summary>
	static readonly HashSet<decimal> SupportedM = [0, 3, 4, 5, 8, 9];

	public string? FilePath { get; }

	public IReadOnlyList<GCodeLine> Lines { get; }

	public IReadOnlyList<GCodeIssue> Issues { get; }

	public bool CanRun => Issues.All(i => i.Kind != GCodeIssueKind.TooLong);

	GCodeProgram(string? filePath, IReadOnlyList<GCodeLine> lines, IReadOnlyList<GCodeIssue> issues)
	{
		FilePath = filePath;
		Lines = lines;
		Issues = issues;
	}

	public static GCodeProgram Load(string path, int maxLineLength = DefaultMaxLineLength) =>
		Parse(File.ReadLines(path), maxLineLength, path);

	public static GCodeProgram Parse(IEnumerable<string> sourceLines, int maxLineLength = DefaultMaxLineLength,
		string? filePath = null)
	{
		List<GCodeLine> lines = [];
		List<GCodeIssue> issues = [];
		var sourceNumber = 0;

		foreach (var sourceLine in sourceLines)
		{
			sourceNumber++;
			var text = Clean(sourceLine);

			// Program end words (M2/M30) are removed from the line.
			if (ProgramEndRegex().IsMatch(text))
			{
				// Removing the end word can leave double or edge spaces, which are collapsed again
				// here.
				text = Whitespace().Replace(ProgramEndRegex().Replace(text, ""), " ").Trim();
				issues.Add(new GCodeIssue(sourceNumber, GCodeIssueKind.ProgramEndRemoved, sourceLine));
			}

			List<string> removed = [];
			text = RemoveUnsupported(text, removed);
			if (removed.Count > 0) issues.Add(new GCodeIssue(sourceNumber, GCodeIssueKind.UnsupportedRemoved,
				sourceLine, string.Join(" ", removed)));
			// A line emptied by cleaning or removal is dropped but its issues are still recorded.
			if (text.Length == 0) continue;
			if (CountedLength(text) > maxLineLength)
			{
				// Round long decimals to three places before declaring the line too long.
				text = Decimals().Replace(text, m => double.Parse(m.Value, CultureInfo.InvariantCulture)
					.ToString("0.###", CultureInfo.InvariantCulture));
				issues.Add(new GCodeIssue(sourceNumber,
					CountedLength(text) > maxLineLength ? GCodeIssueKind.TooLong : GCodeIssueKind.Shortened,
					sourceLine));
			}
			// Very long lines lose all their spaces.
			if (text.Length > GrblConnection.MaxLineLength) text = Whitespace().Replace(text, "");
			lines.Add(new GCodeLine(sourceNumber, text));
		}

		return new GCodeProgram(filePath, lines, issues);
	}

	public static string Clean(string line)
	{
		// Parenthesized comments are removed; an unclosed one runs to the end of the line.
		line = ParenComment().Replace(line, " ");
		// Everything after a semicolon is a comment.
		var semi = line.IndexOf(';');
		if (semi >= 0) line = line[..semi];
		line = line.Replace("%", "").Trim().ToUpperInvariant();
		// Only a leading N block number is removed, after upper-casing so a lowercase n matches.
		line = BlockNumber().Replace(line, "");
		return Whitespace().Replace(line, " ").Trim();
	}

	static string RemoveUnsupported(string text, List<string> removed)
	{
		var words = GCodeWord.Parse(text);
		// Text with no parsed words is kept unchanged rather than reported.
		if (words.Count == 0) return text; // nothing the parser understood → leave the line alone
		var kept = new List<string>();
		foreach (var word in words)
		{
			var hasNumber = word.TryGetNumber(out var number);
			var supported = word.Letter switch
			{
				'G' => hasNumber && SupportedG.Contains(number),
				'M' => hasNumber && SupportedM.Contains(number),
				_ => SupportedParameters.Contains(word.Letter),
			};
			if (supported) kept.Add(word.Text);
			else
			{
				removed.Add(word.Text);
				// G43/G44 take the rest of the line with them.
				if (word.Letter == 'G' && number is 43 or 44)
				{
					removed.AddRange(words.Skip(kept.Count + removed.Count).Select(r => r.Text));
					break;
				}
			}
		}
		// Words are rejoined with spaces only if the input had spaces, keeping compact lines
		// compact.
		return removed.Count == 0 ? text : string.Join(text.Contains(' ') ? " " : "", kept);
	}

	/// <summary>Counts the characters of <paramref name="text"/> that are not whitespace.</summary>
	static int CountedLength(string text) => text.Count(c => !char.IsWhiteSpace(c));

	/// <summary>
	/// The closing parenthesis is optional, so an unclosed comment runs to the end of the line.
	/// </summary>
	[GeneratedRegex(@"\([^)]*\)?")]
	private static partial Regex ParenComment();

	[GeneratedRegex(@"^N\d+\s*")]
	private static partial Regex BlockNumber();

	[GeneratedRegex(@"\s+")]
	private static partial Regex Whitespace();

	/// <summary>
	/// The lookarounds keep M2 and M30 from matching inside other words or numbers such as M20 or
	/// M2.5; leading zeros as in M02 still match.
	/// </summary>
	[GeneratedRegex(@"(?<![A-Z])M0*(?:2|30)(?![0-9.])")]
	private static partial Regex ProgramEndRegex();

	[GeneratedRegex(@"-?\d*\.\d{4,}")]
	private static partial Regex Decimals();
}
