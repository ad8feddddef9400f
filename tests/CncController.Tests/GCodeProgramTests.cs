/*
 * Checks GCodeProgram.Clean and GCodeProgram.Parse. Cleaning upper-cases the words and strips
 * comments, percent signs and a leading block number. Parsing removes program ends and unsupported
 * words, and records one issue for each. Lines over the length limit are shortened where possible,
 * otherwise marked too long. In these cases CanRun turns false only for a line that stays too
 * long.
 */
using GrblCore;

namespace CncController.Tests;

public class GCodeProgramTests
{
    [Fact]
    public void CleanDropsCommentsPercentAndLeadingBlockNumbers()
    {
        // The leading "n10" is dropped, but the "N5" in the third case survives because it does
        // not start the line. Text in parentheses and everything after ";" go, and the words left
        // are joined by single spaces.
        Assert.Equal("G1 X1 Y2", GCodeProgram.Clean("n10 g1 x1 (move) y2 ; end"));
        // A comment that is never closed runs to the end of the line.
        Assert.Equal("G0 X5", GCodeProgram.Clean("G0 X5 (unclosed comment"));
        Assert.Equal("G1 X1 N5", GCodeProgram.Clean("%G1  X1 N5"));
    }

    [Fact]
    public void ProgramEndsAreRemovedAndEmptiedLinesDropped()
    {
        var p = GCodeProgram.Parse(["(header)", "G1 X1 M2", "M30", "M20", "G0 Y1"]);

        // Line numbers are 1-based source numbers. "(header)" and "M30" leave nothing and are
        // dropped, while "G1 X1 M2" keeps its move.
        Assert.Equal([new GCodeLine(2, "G1 X1"), new GCodeLine(5, "G0 Y1")], p.Lines);
        // M2 and M30 count as program ends, but M20 is reported as an ordinary unsupported word.
        Assert.Equal([(2, GCodeIssueKind.ProgramEndRemoved), (3, GCodeIssueKind.ProgramEndRemoved),
            (4, GCodeIssueKind.UnsupportedRemoved)], p.Issues.Select(i => (i.SourceLineNumber, i.Kind)));
        Assert.True(p.CanRun);
    }

    [Fact]
    public void UnsupportedWordsAreRemovedAndG43TakesTheRestOfTheLine()
    {
        var p = GCodeProgram.Parse(["G1 X1 T2 Y2", "G0 G43 H1 Z5", "G1X1M7", "G64"]);

        // Words are found even without spaces, as in "G1X1M7". "G64" leaves an empty line, so only
        // three lines remain.
        Assert.Equal(["G1 X1 Y2", "G0", "G1X1"], p.Lines.Select(l => l.Text));
        Assert.All(p.Issues, i => Assert.Equal(GCodeIssueKind.UnsupportedRemoved, i.Kind));
        // Each issue's Detail holds the removed text. For G43, that is the rest of the line from
        // G43 on.
        Assert.Equal(["T2", "G43 H1 Z5", "M7", "G64"], p.Issues.Select(i => i.Detail));
    }

    [Fact]
    public void LongLinesAreShortenedOrMarkedTooLong()
    {
        var shortened = GCodeProgram.Parse(["G1 X10.98765 Y-3.00001 Z1"], maxLineLength: 20);
        // The 24 characters exceed 20, so numbers are rounded to three decimals and trailing zeros
        // are trimmed: 10.98765 becomes 10.988 and -3.00001 becomes -3, leaving 17 characters.
        Assert.Equal("G1 X10.988 Y-3 Z1", shortened.Lines[0].Text);
        Assert.Equal(GCodeIssueKind.Shortened, Assert.Single(shortened.Issues).Kind);
        Assert.True(shortened.CanRun);

        // No number has more than one decimal, so rounding gains nothing. The 27 characters stay
        // as they are, and the line blocks the run.
        var tooLong = GCodeProgram.Parse(["G1 X1.5 Y2.5 Z3.5 F100 S200"], maxLineLength: 20);
        Assert.Equal("G1 X1.5 Y2.5 Z3.5 F100 S200", tooLong.Lines[0].Text);
        Assert.Equal(GCodeIssueKind.TooLong, Assert.Single(tooLong.Issues).Kind);
        Assert.False(tooLong.CanRun);

        // The 43 words with spaces take 128 characters. The parsed line still comes back with its
        // spaces removed, and no issue is recorded for it.
        var spaced = string.Join(" ", Enumerable.Repeat("X1", 43));
        var packed = GCodeProgram.Parse([spaced], maxLineLength: 200);
        Assert.Equal(string.Concat(Enumerable.Repeat("X1", 43)), packed.Lines[0].Text);
        Assert.Empty(packed.Issues);
    }
}
