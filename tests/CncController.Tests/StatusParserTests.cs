/*
 * Checks StatusParser.TryParse on both status report layouts: the comma form carrying MPos and
 * WPos, and the bar form where the missing position comes from WCO. Raw state text is kept, and
 * unknown states map to Unknown. Malformed reports return false with a null result.
 */
using GrblCore;

namespace CncController.Tests;

public class StatusParserTests
{
    [Fact]
    public void Grbl08ReportsGiveBothPositions()
    {
        // A trailing CRLF is accepted.
        Assert.True(StatusParser.TryParse("<Idle,MPos:1.000,2.000,3.000,WPos:0.500,1.000,-1.500>\r\n", out var s));
        Assert.Equal(new GrblStatus(MachineState.Idle, "Idle", new Position(1, 2, 3), new Position(0.5, 1, -1.5)), s);

        // "Check Mode" maps to Check and "Cycle" to Run.
        Assert.True(StatusParser.TryParse("<Check Mode,MPos:0,0,0,WPos:0,0,0>", out s));
        Assert.Equal(MachineState.Check, s.State);
        Assert.True(StatusParser.TryParse("<Cycle,MPos:0,0,0,WPos:0,0,0>", out s));
        Assert.Equal(MachineState.Run, s.State);
    }

    [Fact]
    public void Grbl11ReportsFillInTheMissingPositionFromTheOffset()
    {
        // MPos = WPos + WCO: 1+10, 2+20, 3+30 gives 11, 22, 33; FS supplies feed and speed.
        Assert.True(StatusParser.TryParse("<Run|WPos:1,2,3|FS:500,1000|WCO:10,20,30>", out var s));
        Assert.Equal((new Position(11, 22, 33), new Position(1, 2, 3)), (s.MachinePosition, s.WorkPosition));
        Assert.Equal((500.0, 1000.0), (s.Feed, s.Speed));

        // Work = MPos − WCO: 11−10, 22−20, 33−30 gives 1, 2, 3; F alone leaves speed null.
        Assert.True(StatusParser.TryParse("<Jog|MPos:11,22,33|F:300|WCO:10,20,30>", out s));
        Assert.Equal(new Position(1, 2, 3), s.WorkPosition);
        Assert.Equal((300.0, (double?)null), (s.Feed, s.Speed));

        // Without WCO the work position stays unknown instead of copying MPos.
        Assert.True(StatusParser.TryParse("<Idle|MPos:1,2,3|FS:0,0>", out s));
        Assert.Null(s.WorkPosition);
    }

    [Fact]
    public void SubStatesAndUnknownStatesKeepTheirRawText()
    {
        // The ":0" suffix is kept in RawState while State is Hold.
        Assert.True(StatusParser.TryParse("<Hold:0|MPos:0,0,0>", out var s));
        Assert.Equal((MachineState.Hold, "Hold:0"), (s.State, s.RawState));
        Assert.True(StatusParser.TryParse("<Tool|MPos:0,0,0>", out s));
        Assert.Equal((MachineState.Unknown, "Tool"), (s.State, s.RawState));
    }

    /// <summary>
    /// In order: truncated, two axes, non-numeric axis, no colon, unlabelled numbers, empty state,
    /// no position, FS with one value.
    /// </summary>
    [Theory]
    [InlineData("<Idle,MPos:1.000,2.0")]
    [InlineData("<Idle|MPos:1,2>")]
    [InlineData("<Idle|MPos:1,2,x>")]
    [InlineData("<Idle|MPos1,2,3>")]
    [InlineData("<Idle,1,2,3>")]
    [InlineData("<|MPos:1,2,3>")]
    [InlineData("<Idle|FS:0,0>")]
    [InlineData("<Idle|MPos:1,2,3|FS:500>")]
    public void GarbledOrPartialReportsAreRejected(string line)
    {
        Assert.False(StatusParser.TryParse(line, out var s));
        Assert.Null(s);
    }
}
