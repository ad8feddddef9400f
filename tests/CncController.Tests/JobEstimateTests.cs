using GrblCore;

namespace CncController.Tests;

public class JobEstimateTests
{
    // 100 mm/s rapids, 10 mm/s default feed, 100 mm/s² acceleration
    static readonly MachineLimits Limits = new(6000, 600, 100, 0.01);

    static JobEstimate Estimate(int baud, params string[] lines)
    {
        var program = GCodeProgram.Parse(lines);
        return JobEstimate.Calculate(program, Toolpath.Build(program), Limits, baud);
    }

    [Fact]
    public void RapidsRunAtSeekRateFeedsAtTheirFeedAndRemainingCountsDown()
    {
        // 10 mm/s over 100 mm: 0.1 s ramps, 99 mm cruise; 100 mm/s over 200 mm: 1 s ramps, 100 mm cruise;
        // 5 mm/s over 100 mm: 0.05 s ramps, 99.75 mm cruise
        var e = Estimate(115200, "G1 X100", "G0 X-100", "G1 X0 F300");

        Assert.Equal(33.15, e.Total.TotalSeconds, 1e-6);
        Assert.Equal(33.15, e.Remaining(0).TotalSeconds, 1e-6);
        Assert.Equal(23.05, e.Remaining(1).TotalSeconds, 1e-6);
        Assert.Equal(20.05, e.Remaining(2).TotalSeconds, 1e-6);
        Assert.Equal(TimeSpan.Zero, e.Remaining(3));
        Assert.Equal(TimeSpan.Zero, e.Remaining(10));
    }

    [Fact]
    public void StraightJunctionsKeepSpeedAndCornersSlowDown()
    {
        Assert.Equal(10.1, Estimate(115200, "G1 X50", "G1 X100").Total.TotalSeconds, 1e-6);

        // a right angle: sin(45°) = 0.70711, corner speed sqrt(100 * 0.01 * sin / (1 - sin)) = 1.55377 mm/s
        double corner = Math.Sqrt(100 * 0.01 * Math.Sqrt(0.5) / (1 - Math.Sqrt(0.5)));
        double half = 0.1 + (10 - corner) / 100 + (50 - 0.5 - (100 - corner * corner) / 200) / 10;
        Assert.Equal(2 * half, Estimate(115200, "G1 X50", "G1 Y50").Total.TotalSeconds, 1e-6);
    }

    [Fact]
    public void NoLineRunsFasterThanTheSerialLinkSendsIt()
    {
        // 960 bytes/s at 9600 baud: "G1 X0.001 F600" and its line end take 15/960 s, longer than
        // its 0.0063 s move; "M5" moves nothing and takes 3/960 s
        var e = Estimate(9600, "G1 X0.001 F600", "M5");

        Assert.Equal(18 / 960.0, e.Total.TotalSeconds, 1e-6);
        Assert.Equal(3 / 960.0, e.Remaining(1).TotalSeconds, 1e-6);
    }
}
