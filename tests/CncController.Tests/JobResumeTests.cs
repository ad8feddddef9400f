/*
 * Checks JobResume. SuggestStart picks the line to resume from after a stop. TryPlan builds the
 * preamble that brings the machine to a line's start point with the modes in force there, or
 * reports why it cannot.
 */
using GrblCore;

namespace CncController.Tests;

public class JobResumeTests
{
    [Fact]
    public void SuggestStartFindsTheStopOnTheRecentPathElseTheWindowStart()
    {
        // line i cuts from (i,0) to (i+1,0)
        var t = Toolpath.Build(GCodeProgram.Parse(Enumerable.Range(1, 50).Select(x => $"G1 X{x}")));

        // Index 45 is "G1 X46", running from X45 to X46. A stop 0.04 off it still matches, while
        // 0.06 off falls back to 7, which is 47 - 40.
        Assert.Equal(45, JobResume.SuggestStart(t, 47, new Position(45.5, 0.04, 0)));
        Assert.Equal(45, JobResume.SuggestStart(t, 47, new Position(46, 0, 0)));
        Assert.Equal(7, JobResume.SuggestStart(t, 47, new Position(45.5, 0.06, 0)));
        // X3.5 lies on index 3, which is before the window starting at 7.
        Assert.Equal(7, JobResume.SuggestStart(t, 47, new Position(3.5, 0, 0)));
        // With 44 as the last line, index 45 lies after it, so the window start 44 - 40 = 4 is
        // returned.
        Assert.Equal(4, JobResume.SuggestStart(t, 44, new Position(45.5, 0, 0)));
        Assert.Equal(7, JobResume.SuggestStart(t, 47, null));
        // With 10 as the last line, the window start would be below zero and comes out as 0.
        Assert.Equal(0, JobResume.SuggestStart(t, 10, null));
    }

    [Fact]
    public void PlanGoesUpBeforeOverAndDownAfterThenRestoresTheModes()
    {
        // Index 4 is "M3 S500", which moves nothing. The plan starts at index 5 with its modal G1
        // written out, from the end point (10, 10, -1) of index 3.
        var p = GCodeProgram.Parse(["G21 G90", "G0 Z5", "G1 Z-1 F300", "G1 X10 Y10", "M3 S500", "X20 Y10"]);

        Assert.True(JobResume.TryPlan(p, 4, new Position(50, 50, 2), out var plan, out _));
        Assert.Equal(5, plan.StartIndex);
        Assert.Equal(new Position(10, 10, -1), plan.Start);
        // The current Z of 2 is above the start Z of -1, so XY moves first and Z drops after. The
        // modes and feed are set next, then the spindle.
        Assert.Equal(["M5", "G21 G90", "G0 X10 Y10", "G0 Z-1", "G17 G21 G90 G94 F300", "M3 S500"], plan.Preamble);
        Assert.Equal("G1 X20 Y10", plan.FirstLine);

        Assert.True(JobResume.TryPlan(p, 5, new Position(50, 50, -3), out plan, out _));
        // From Z -3, below the start, the tool rises to -1 before moving over.
        Assert.Equal(["M5", "G21 G90", "G0 Z-1", "G0 X10 Y10", "G17 G21 G90 G94 F300", "M3 S500"], plan.Preamble);
    }

    [Fact]
    public void PlanKeepsTheToolHeightWhenTheFileNeverSetZ()
    {
        // In G91 inches, X moves 1 then 1 and Y moves 2, reaching (2, 2). Times 25.4, that is
        // (50.8, 50.8) mm in the preamble's G21 G90.
        var p = GCodeProgram.Parse(["G20 G91 G93", "G1 X1 Y2 F10", "X1", "G3 X1 Y0 I1 J0"]);

        Assert.True(JobResume.TryPlan(p, 3, new Position(0, 0, 7), out var plan, out _));
        Assert.Equal(new Position(50.8, 50.8, 7), plan.Start);
        // The file never sets Z, so Z stays at the current 7 and there is no Z move. There is no
        // spindle command either.
        Assert.Equal(["M5", "G21 G90", "G0 X50.8 Y50.8", "G17 G20 G91 G93 F10"], plan.Preamble);
        Assert.Equal("G3 X1 Y0 I1 J0", plan.FirstLine);
    }

    [Fact]
    public void PlanReportsWhatItCannotResume()
    {
        var origin = new Position(0, 0, 0);

        // After index 1 (M5) nothing moves, so there is nothing left.
        Assert.False(JobResume.TryPlan(GCodeProgram.Parse(["G1 X1", "M5"]), 1, origin, out _, out var problem));
        Assert.Equal(new ResumeProblem(ResumeProblemKind.NothingLeft), problem);

        var offset = GCodeProgram.Parse(["G92 X0 Y0", "G1 X1"]);
        Assert.False(JobResume.TryPlan(offset, 1, origin, out _, out problem));
        // G92 before the start line makes the plan fail, and the problem names that line.
        Assert.Equal(new ResumeProblem(ResumeProblemKind.UnsupportedCommand, offset.Lines[0]), problem);

        // 50 counted characters, 52 once the modal G1 is written in front
        var full = GCodeProgram.Parse(["G1 X0", "X11.123 Y22.123 Z33.123 I44.123 J55.123 K6.123 F100 S1000"]);
        // The line passes Parse's own length check and fails only once resuming writes G1 in front
        // of it.
        Assert.Empty(full.Issues);
        Assert.False(JobResume.TryPlan(full, 1, origin, out _, out problem));
        Assert.Equal(new ResumeProblem(ResumeProblemKind.LineTooLong, full.Lines[1]), problem);
    }
}
