/*
 * Tests a compressor schedule anchored at 10:00 with a 15-minute period. The tests cover the next
 * window start, whether work must break before a window, when a break ends, and re-anchoring from
 * an observed banner time.
 */
using GrblCore;

namespace CncController.Tests;

public class CompressorScheduleTests
{
    static readonly DateTime Ten = new(2024, 1, 1, 10, 0, 0);
    static readonly CompressorSchedule Schedule = new(Ten, TimeSpan.FromMinutes(15));

    static DateTime At(int minutes, int seconds = 0) => Ten.AddMinutes(minutes).AddSeconds(seconds);

    [Fact]
    public void NextStartIsTheFirstStartAtOrAfterTheTime()
    {
        // Starts repeat in both directions, so 09:40 gives 09:45, and a time exactly on a start
        // returns that start.
        Assert.Equal(At(30), Schedule.NextStart(At(16)));
        Assert.Equal(At(30), Schedule.NextStart(At(30)));
        Assert.Equal(At(-15), Schedule.NextStart(At(-20)));
        Assert.Throws<InvalidOperationException>(() => (Schedule with { Period = TimeSpan.Zero }).NextStart(Ten));
    }

    [Fact]
    public void WorkBreaksIfItReachesTheLeadOfAWindowThatHasNotRunItsCourse()
    {
        // Work ending 10 s before the 10:30 window runs; at 9 s before it must break. Starting at
        // 10:30:05 is inside the window, while 10:30:10 is past it. The last case ends 5 s before
        // 10:45.
        Assert.False(Schedule.ShouldBreak(At(29), At(29, 50)));
        Assert.True(Schedule.ShouldBreak(At(29), At(29, 51)));
        Assert.True(Schedule.ShouldBreak(At(30, 5), At(30, 5)));
        Assert.False(Schedule.ShouldBreak(At(30, 10), At(31)));
        Assert.True(Schedule.ShouldBreak(At(30, 11), At(44, 55)));
    }

    [Fact]
    public void BreakEndsTenSecondsAfterTheWindowStart()
    {
        // The end is the window start plus 10 s, asked from before or inside the window.
        Assert.Equal(At(30, 10), Schedule.BreakEnd(At(29, 55)));
        Assert.Equal(At(30, 10), Schedule.BreakEnd(At(30, 5)));
    }

    [Fact]
    public void LearningAnchorsOneSecondBeforeTheBannerAndKeepsThePeriod()
    {
        // A banner seen at 11:00:01 anchors at 11:00:00. Without an earlier schedule the period is
        // 15 minutes; otherwise the old period is kept.
        Assert.Equal(new CompressorSchedule(At(60), TimeSpan.FromMinutes(15)), CompressorSchedule.Learn(null, At(60, 1)));
        var learned = CompressorSchedule.Learn(Schedule with { Period = TimeSpan.FromMinutes(20) }, At(60, 1));
        Assert.Equal(new CompressorSchedule(At(60), TimeSpan.FromMinutes(20)), learned);
    }
}
