using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

#region ArtCam laser conversion

namespace GrblCore;

/// <summary>One toolpath section of an ArtCam laser program.</summary>
/// <param name="Number">1-based toolpath number, in program order.</param>
/// <param name="Tool">The tool the toolpath is cut with (its tool comment).</param>
/// <param name="Contours">How many contours the toolpath cuts.</param>
/// <param name="Passes">How many distinct depths the toolpath cuts at.</param>
public sealed record ArtCamToolpath(int Number, string? Tool, int Contours, int Passes);

/// <summary>Finds, and rewrites, ArtCam's laser output so that it runs as a laser on GRBL.</summary>
public static partial class ArtCamLaserConverter
{
	/// <summary>Does the source still need converting? True if it carries any S or Z word.</summary>
	public static bool NeedsConversion(IEnumerable<string> lines) =>
		lines.Any(l => GCodeWord.Parse(GCodeProgram.Clean(l)).Any(w =>
			w.Letter is 'S' or 'Z'));

	/// <summary>Scans a program for the toolpaths it contains, in order.</summary>
	public static IReadOnlyList<ArtCamToolpath> FindToolpaths(IEnumerable<string> lines)
	{
		// Materialised once because the lines are scanned twice, here and by
		// MovesBeforeFirstToolpath.
		IReadOnlyList<string> all = lines as IReadOnlyList<string> ?? [..lines];
		List<ArtCamToolpath> result = [];
		string? comment = null;
		string? tool = null;
		int contours = 0;
		HashSet<decimal> depths = [];
		// Moves before any laser-on with power count as toolpath 1, even if it later cuts no
		// contour.
		bool inToolpath = MovesBeforeFirstToolpath(all);

		void Finish()
		{
			// A section is recorded only once a toolpath is open or a contour was counted.
			if (inToolpath || contours > 0)
				result.Add(new(result.Count + 1, tool, contours, depths.Count));
		}

		bool beam = false;

		foreach (string raw in all)
		{
			// ArtCam names a tool in a comment on its own line, before the move that uses it.
			string? name = ToolComment(raw);
			if (name != null)
				(comment, tool) = (name, tool ?? name);

			List<GCodeWord> words = GCodeWord.Parse(GCodeProgram.Clean(raw));

			if (IsToolpathStart(words))
			{
				Finish();
				inToolpath = true;
				// A start line takes the most recent tool comment, not one seen after it.
				tool = comment;
				contours = 0;
				depths.Clear();
			}
			else if (words.Any(IsLaserOn))
			{
				// Repeated laser-on words while the beam is already on count as one contour.
				if (!beam) contours++;
				beam = true;
			}
			else if (words.Any(w => w.Is('M', 5m)))
			{
				beam = false;
			}

			// A Z drop into the material starts a contour even if beam state is unknown.
			if (TryGetZ(words, out decimal z))
			{
				// Only Z values at or below zero count as depths, and the set keeps them distinct.
				// For example, Z-0.5, Z-1, Z-0.5 gives Passes = 2. Any Z above zero lifts the beam
				// and ends the contour.
				if (z <= 0m) { if (!beam) contours++; beam = true; depths.Add(z); }
				else beam = false;
			}
		}

		Finish();
		return result;
	}

	/// <summary>Rewrites ArtCam's end user program so the laser behaves as one.</summary>
	/// <param name="feedRates">
	/// One feed rate, applied to every toolpath, or one per toolpath; toolpaths past the last
	/// rate use the last one.
	/// </param>
	public static List<string> Convert(IReadOnlyList<string> lines, IReadOnlyList<int> feedRates)
	{
		if (feedRates.Count == 0)
			throw new ArgumentException("At least one feed rate is required.", nameof(feedRates));

		// The toolpath index starts at -1, so the first start line uses rate 0. If moves come
		// first, the opening toolpath takes rate 0 and the first start takes rate 1. With rates
		// [1000, 600], every toolpath from the second on runs at 600.
		bool implicitToolpath = MovesBeforeFirstToolpath(lines);
		List<string> result = [];

		bool run = false;
		bool on = false;
		int toolpath = -1;
		string Feed() => "F" + feedRates[Math.Min(toolpath, feedRates.Count - 1)]
			.ToString(CultureInfo.InvariantCulture);

		// The last motion command seen, and the last one written out.
		string? motion = null;
		string? writtenMotion = null;

		foreach (string raw in lines)
		{
			List<GCodeWord> words = GCodeWord.Parse(GCodeProgram.Clean(raw));

			if (words.Count == 0)
			{
				result.Add(raw.TrimEnd());
				continue;
			}

			if (!run)
			{
				// M5 leads the run, so the laser starts off.
				run = true;
				result.Add("M5");
				if (implicitToolpath) { toolpath = 0; result.Add(Feed()); }
			}

			List<GCodeWord> kept = [];
			decimal? drop = null;
			bool rewrote = false;
			bool leftMotion = false;

			bool starts = IsToolpathStart(words);

			foreach (GCodeWord w in words)
			{
				// A toolpath start only writes its feed rate. The laser itself follows the Z drop
				// or a later M3.
				if (IsLaserOn(w) && starts)
				{
					toolpath++;
					result.Add(Feed());
					rewrote = true;
				}
				else if (IsLaserOn(w))
				{
					// Write M3 only when the laser is not already on.
					if (!on) result.Add("M3");
					on = true;
					rewrote = true;
				}
				else if (w.Is('M', 5m))
				{
					// Write M5 only when the laser is on.
					if (on) result.Add("M5");
					on = false;
					rewrote = true;
				}
				else if (w.Letter is 'F' or 'S')
				{
					// Feed and power words are dropped; each toolpath gets its own feed rate.
					rewrote = true;
				}
				else if (w.Letter == 'Z')
				{
					if (w.TryGetNumber(out decimal z)) drop = z;
					rewrote = true;
				}
				else
				{
					if (w.IsMotion(out string? command)) { motion = command; leftMotion = true; }
					kept.Add(w);
				}
			}

			// Z words are removed from the output. Their sign becomes laser on (Z <= 0) or laser
			// off (Z > 0).
			if (drop is decimal depth)
			{
				if (depth <= 0m && !on) { result.Add("M3"); on = true; }
				else if (depth > 0m && on) { result.Add("M5"); on = false; }
			}

			bool moves = kept.Any(w => w.Letter is 'I' or 'J' or 'K' or 'R' or 'X' or 'Y');
			// A line dropped for holding only a motion word leaves the modal command unwritten.
			// The next bare move must then restate it.
			bool restore = moves && !leftMotion
				&& motion != null && motion != writtenMotion;

			if (!rewrote && !restore)
			{
				result.Add(raw.TrimEnd());
			}
			else
			{
				// A rewritten line left with no move of its own is dropped.
				if (!moves && kept.All(w => w.IsMotion(out _)))
					continue;

				// Restate the motion command on a section's first move, so the line still
				// performs the move it carried.
				string text = string.Join(" ", kept.Select(w => w.Text));
				result.Add(restore ? motion + " " + text : text);
			}

			// writtenMotion tracks the motion command now modal in the output, not in the source.
			if (leftMotion || restore) writtenMotion = motion;
		}

		// The output always ends with the laser off.
		if (on) result.Add("M5");
		return result;
	}

	// M3 and M4 both switch the laser on.
	static bool IsLaserOn(GCodeWord w) => w.Is('M', 3m) || w.Is('M', 4m);

	// A laser-on together with a power word starts a new toolpath.
	static bool IsToolpathStart(List<GCodeWord> words) =>
		words.Any(IsLaserOn) && words.Any(w => w.Letter == 'S');

	/// <summary>
	/// Whether there are moves before the first toolpath start, which means the program opens
	/// with a toolpath of its own.
	/// </summary>
	static bool MovesBeforeFirstToolpath(IReadOnlyList<string> lines)
	{
		foreach (string raw in lines)
		{
			List<GCodeWord> words = GCodeWord.Parse(GCodeProgram.Clean(raw));
			// With no toolpath start at all, the whole program counts as one implicit toolpath.
			if (IsToolpathStart(words)) return false;
			if (words.Any(w => w.Letter is 'X' or 'Y')) return true;
		}
		return true;
	}

	static bool TryGetZ(List<GCodeWord> words, out decimal z)
	{
		foreach (GCodeWord w in words)
		{
			if (w.Letter == 'Z' && w.TryGetNumber(out z)) return true;
		}
		z = 0;
		return false;
	}

	/// <summary>The tool an ArtCam comment refers to, if the line is one.</summary>
	static string? ToolComment(string line)
	{
		if (!line.Contains("(Tool", StringComparison.OrdinalIgnoreCase)) return null;

		// Parentheses and runs of whitespace collapse to single spaces, so the result is the bare
		// comment text.
		return Whitespace().Replace(line.Replace('(', ' ').Replace(')', ' '), " ").Trim();
	}

	[GeneratedRegex(@"\s+")]
	private static partial Regex Whitespace();
}

#endregion
