/*
 * Tests the conversion of ArtCAM output, where a Z plunge marks cutting, into laser code: which
 * files need it, how toolpaths are counted, and how each line is rewritten. The shared sample has
 * two tool blocks that both begin with a tool comment and an "M3 S" line. The first block cuts two
 * contours at two depths and the second cuts two contours at one depth.
 */
using GrblCore;

namespace CncController.Tests;

public class ArtCamLaserConverterTests
{
    static readonly string[] Sample =
    [
        "(Tool: Laser 0.2mm)", "G21 G90", "G0 Z5", "M3 S1000", "G0 X10 Y10", "G1 Z-0.5 F500", "G1 X20 Y10",
        "G0 Z5", "X10 Y20", "G1 Z-1", "X20", "G0 Z5",
        "(Tool: Laser 0.5mm)", "M3 S800", "G0 X0 Y0", "G1 Z-1", "G1 X5 F500", "G0 Z5", "G1 Z-1", "G1 X0",
    ];

    [Fact]
    public void OnlySOrZWordsOutsideCommentsNeedConversion()
    {
        Assert.True(ArtCamLaserConverter.NeedsConversion(["G1 X1", "G0 Z5"]));
        Assert.True(ArtCamLaserConverter.NeedsConversion(["M3 S1000"]));
        // Z and S inside a parenthesised comment don't count, and a bare M3 has no S word.
        Assert.False(ArtCamLaserConverter.NeedsConversion(["G0 X1 (Z up, S off)", "M3", "G1 Y2"]));
    }

    [Fact]
    public void ToolpathsAreNumberedWithTheirToolContoursAndDepths()
    {
        Assert.Equal([new ArtCamToolpath(1, "Tool: Laser 0.2mm", 2, 2), new ArtCamToolpath(2, "Tool: Laser 0.5mm", 2, 1)],
            ArtCamLaserConverter.FindToolpaths(Sample));

        // Without tool comments, each "M3 S" still opens a new toolpath, and the moves before it
        // form the first one.
        Assert.Equal([new ArtCamToolpath(1, null, 1, 1), new ArtCamToolpath(2, null, 1, 1)],
            ArtCamLaserConverter.FindToolpaths(["G0 X1 Y1", "G1 Z-1", "G0 Z1", "M3 S500", "G1 Z-1"]));
    }

    [Fact]
    public void ConvertTurnsZIntoLaserSwitchingWithAFeedPerToolpath()
    {
        // S words, Z moves and G1 feeds disappear. Each "M3 S" line becomes that toolpath's F,
        // each plunge becomes M3 and each retract becomes M5. The modal "X10 Y20" gains its G0.
        Assert.Equal(
        [
            "(Tool: Laser 0.2mm)", "M5", "G21 G90", "F1000", "G0 X10 Y10", "M3", "G1 X20 Y10",
            "M5", "G0 X10 Y20", "M3", "G1 X20", "M5",
            "(Tool: Laser 0.5mm)", "F600", "G0 X0 Y0", "M3", "G1 X5", "M5", "M3", "G1 X0", "M5",
        ], ArtCamLaserConverter.Convert(Sample, [1000, 600]));

        // With one feed for two toolpaths, both toolpaths get it.
        Assert.Equal(["F700", "F700"], ArtCamLaserConverter.Convert(Sample, [700]).Where(l => l.StartsWith('F')));
    }

    [Fact]
    public void MovesBeforeTheFirstToolpathTakeTheFirstFeed()
    {
        // "G1 Z-1 X2" keeps its X move after the M3 that replaces the plunge.
        Assert.Equal(["M5", "F1000", "G0 X1", "M3", "G1 X2", "F600", "G1 X3", "M5"],
            ArtCamLaserConverter.Convert(["G0 X1", "G1 Z-1 X2", "M3 S500", "G1 X3"], [1000, 600]));
    }
}
