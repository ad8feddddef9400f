/*
 * Checks the command lists of Frame and Jog under a German culture, whose decimal comma must not
 * reach the G-code.
 */
using System.Globalization;
using GrblCore;

namespace CncController.Tests;

public class MachineCommandsTests
{
    [Fact]
    public void FrameTracesTheBoundsLaserOffThenGoesBack()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The laser goes off first, then the rectangle is traced from the minimum corner, with
            // 1.23456 rounded to 1.235. The tool returns to X5 Y6, and the given Z is not used.
            Assert.Equal(["M5", "G90 G0 X1.235 Y-2", "G0 X30", "G0 Y40.5", "G0 X1.235", "G0 Y-2", "G0 X5 Y6"],
                Frame.Commands(new Bounds(1.23456, -2, 30, 40.5), new Position(5, 6, 7)));
            // The jog moves relative in millimetres, then switches back to absolute.
            Assert.Equal(["G91 G21 G0 Y-0.1", "G90"], Jog.Commands(Axis.Y, -0.1));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void JogRefusesAZeroOrNonFiniteStep()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => Jog.Commands(Axis.X, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => Jog.Commands(Axis.X, double.NaN));
    }
}
