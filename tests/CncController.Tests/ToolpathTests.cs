/*
 * Checks Toolpath.Build on parsed G-code. It covers how motion lines become segment kinds and how
 * modal state, inch units, relative mode and G92 move the tracked position. It also checks that
 * arcs become joined runs of short segments along their circle, and that arcs in another plane
 * stay straight.
 */
using GrblCore;

namespace CncController.Tests;

public class ToolpathTests
{
    static Toolpath Build(params string[] lines) => Toolpath.Build(GCodeProgram.Parse(lines));

    [Fact]
    public void KindsFollowMotionAndSpindleAndCutBoundsCoverCutsOnly()
    {
        var t = Build("G0 X-5 Y-5", "G1 X10 Y0 F600", "M3 S100", "G1 X20 Y5", "X30 Y10", "M5", "G1 X40", "G0 X0 Y0");

        Assert.Equal([SegmentKind.Rapid, SegmentKind.Move, SegmentKind.Cut, SegmentKind.Cut, SegmentKind.Move, SegmentKind.Rapid],
            t.Segments.Select(s => s.Kind));
        Assert.Equal([0, 1, 3, 4, 6, 7], t.Segments.Select(s => s.LineIndex));
        Assert.Equal(600, t.Segments[4].Feed);
        Assert.Equal(new Bounds(10, 0, 30, 10), t.CutBounds);
        // AllBounds adds the rapid to −5,−5 and the move to X40; a program with no motion still
        // gets zero bounds.
        Assert.Equal(new Bounds(-5, -5, 40, 10), t.AllBounds);

        var empty = Build("M3 S100");
        Assert.Null(empty.CutBounds);
        Assert.Equal(new Bounds(0, 0, 0, 0), empty.AllBounds);
    }

    [Fact]
    public void RelativeInchesG92AndSkippedLinesTrackThePosition()
    {
        // Trace: G92 sets 100,100, and relative X10 Y5 ends at 110,105. Then G90 G20 X1 Y1 is
        // 25.4,25.4, with F10 in/min = 254 mm/min. The G28 line adds no segment and leaves
        // 25.4,25.4. G0 goes to 5,5.
        var t = Build("G91", "G92 X100 Y100", "M3", "G1 X10 Y5", "G90 G20 G1 X1 Y1 F10", "G21 G28 X0 Y0", "G0 X5 Y5");

        Assert.Equal([(100, 100, 110, 105), (110, 105, 25.4, 25.4), (25.4, 25.4, 5, 5)],
            t.Segments.Select(s => (s.X1, s.Y1, s.X2, s.Y2)));
        Assert.Equal(254, t.Segments[1].Feed, 9);
        Assert.Equal(new Bounds(25.4, 25.4, 110, 105), t.CutBounds);
        // AllBounds reaches 0,0 though no segment touches it.
        Assert.Equal(new Bounds(0, 0, 110, 105), t.AllBounds);
    }

    /// <summary>
    /// The centre is 5,0 with radius 5. G2 bulges up to Y 5 and G3 down to −5. R10 takes the short
    /// arc, with sag 10 − √75 ≈ 1.34. R−10 takes the long arc around the centre 5,8.66, reaching
    /// 8.66 + 10. With no end point the arc is a full circle.
    /// </summary>
    [Theory]
    [InlineData("G2 X10 Y0 I5 J0", 10, 0, 0, 0, 10, 5)]
    [InlineData("G3 X10 Y0 I5 J0", 10, 0, 0, -5, 10, 0)]
    [InlineData("G2 X10 Y0 R10", 10, 0, 0, 0, 10, 1.339746)]
    [InlineData("G2 X10 Y0 R-10", 10, 0, -5, 0, 15, 18.660254)]
    [InlineData("G2 I5 J0", 0, 0, 0, -5, 10, 5)]
    public void ArcsAreDrawnAlongTheirCircle(string arc, double endX, double endY,
        double minX, double minY, double maxX, double maxY)
    {
        var t = Build(arc);

        Assert.True(t.Segments.Count > 10);
        Assert.Equal((endX, endY), (t.Segments[^1].X2, t.Segments[^1].Y2));
        for (int i = 1; i < t.Segments.Count; i++)
            Assert.Equal((t.Segments[i - 1].X2, t.Segments[i - 1].Y2), (t.Segments[i].X1, t.Segments[i].Y1));
        var b = t.AllBounds;
        // The tolerance allows for the extremes lying between sampled points.
        Assert.Equal(minX, b.MinX, 0.011);
        Assert.Equal(minY, b.MinY, 0.011);
        Assert.Equal(maxX, b.MaxX, 0.011);
        Assert.Equal(maxY, b.MaxY, 0.011);
    }

    [Fact]
    public void ArcsOutsideTheXYPlaneAreStraightLines()
    {
        var t = Build("G18", "G2 X10 Z0 I5 K0");

        // In G18 the arc becomes one straight segment from 0,0 to 10,0 in XY.
        Assert.Equal((0.0, 0.0, 10.0, 0.0), (Assert.Single(t.Segments).X1, t.Segments[0].Y1, t.Segments[0].X2, t.Segments[0].Y2));
    }
}
