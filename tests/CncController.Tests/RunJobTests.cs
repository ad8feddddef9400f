/*
 * Drives whole jobs through a SessionHarness connected to a simulator. Each test loads a G-code
 * file, sends commands the way the LAN page does, and waits on the session's thread for a state.
 * It then checks the snapshot, the log and the notifications. Zigzag(n) yields n + 3 lines, so
 * line counts and totals are known in advance. Two tests lower the simulator to TimeScale 2, below
 * the 20 that Connect sets, so the job can be caught part-way. Two tests hand the session a clock
 * they control.
 */
using CncController.App;
using GrblCore;

namespace CncController.Tests;

/// <summary>Running a job, resuming it from a line, after a restart, and around breaks.</summary>
public class RunJobTests
{
    /// <summary>A zigzag of <paramref name="moves"/> feed moves of 10 mm at F600, laser on.</summary>
    static string[] Zigzag(int moves) =>
        ["G21 G90", "M3", .. Enumerable.Range(1, moves).Select(i => $"G1 X{i * 10} Y{i % 2 * 10} F600"), "M5"];

    /// <summary>
    /// Writes the lines to job.nc in the harness folder and loads it on the session's thread; a
    /// false return fails the test here rather than later at Start.
    /// </summary>
    static void Load(SessionHarness h, string[] lines) =>
        Assert.True(h.Run(() => h.Session.LoadFile(h.WriteFile("job.nc", lines))));

    [Fact]
    public void AJobStartsPausesResumesAndFinishesShowingItsProgress()
    {
        using var h = new SessionHarness();
        h.Connect();
        Load(h, Zigzag(8));
        Assert.True(h.Command(new() { Name = "Start" }).Done);
        Assert.True(h.Command(new() { Name = "Pause" }).Done);
        // Either Queue or Idle counts as the hold having taken effect.
        h.WaitFor(() => h.Session.LastStatus?.State is MachineState.Queue or MachineState.Idle, "the hold");
        var paused = h.Snapshot();
        // Zigzag(8) is G21 G90, M3, eight G1 moves and M5, hence a total of 11.
        Assert.Equal(("Paused", true, 11), (paused.JobState, paused.JobActive, paused.Total));
        // For example "4 / 11 (36%), left ≈ 12 s"; the finish time is two-digit hours and minutes.
        Assert.Matches(@"^\d+ / 11 \(\d+%\), left ≈ \d+ s$", paused.ProgressText);
        Assert.NotNull(paused.RemainingText);
        Assert.Matches(@"^\d\d:\d\d$", paused.FinishText);

        Assert.True(h.Command(new() { Name = "Resume" }).Done);
        h.WaitFor(() => h.Session.Job?.State == JobState.Completed, "the end of the job");
        var done = h.Snapshot();
        Assert.Equal(("Finished", 11, false), (done.JobState, done.Completed, done.JobActive));
        // A log line may go on with a " Last…" part, so only the text before it is compared, and
        // only for the first three lines starting with "Job ".
        Assert.Equal(["Job started.", "Job paused.", "Job resumed."], h.Log.Where(l => l.StartsWith("Job ")).Take(3).Select(l => l.Split(" Last")[0]));
        Assert.True(h.Logged("Job finished in"));
        Assert.Contains("Job finished", h.Notifications);
    }

    [Fact]
    public void ARefusedLinePausesWithAnAlertAndStopAndResetEndTheJob()
    {
        using var h = new SessionHarness();
        h.Connect(MachineSession.Simulator11PortName);
        Load(h, ["G1 X10", "G1 X20 F600", "X0", "X20", "X0"]);
        Assert.True(h.Command(new() { Name = "Start" }).Done);
        h.WaitFor(() => h.Snapshot().JobState == "Paused", "the refusal");
        var alert = h.Snapshot().AlertText;
        Assert.StartsWith("Grbl refused line 1:", alert);
        Assert.Contains("error:22 (feed rate (F) missing)", alert);
        Assert.Contains("Job paused: error", h.Notifications);
        Assert.True(h.Command(new() { Name = "Stop" }).Done);
        h.WaitFor(() => h.Snapshot().JobState == "Stopped", "the stop");

        // A fresh start followed at once by Reset ends as Aborted, not Stopped.
        Assert.True(h.Command(new() { Name = "Start" }).Done);
        Assert.True(h.Command(new() { Name = "Reset" }).Done);
        h.WaitFor(() => h.Snapshot().JobState == "Aborted", "the reset");
        Assert.True(h.Logged("Job aborted by a reset."));
    }

    [Fact]
    public void AJobInterruptedByAResetResumesFromThePreviewedLine()
    {
        using var h = new SessionHarness();
        h.Connect();
        h.Run(() => h.Session.Simulator.TimeScale = 2);
        Load(h, Zigzag(12));
        // Before any interruption the preview says there is nothing to resume.
        Assert.StartsWith("No interruption remembered for this file", h.Run(() => h.Api.PreviewResume(null))!.StoppedText);
        Assert.True(h.Command(new() { Name = "Start" }).Done);
        h.WaitFor(() => h.Session.LastStatus?.WorkPosition?.X >= 30, "some progress");
        Assert.True(h.Command(new() { Name = "Pause" }).Done);
        h.WaitFor(() => h.Session.LastStatus?.State == MachineState.Queue, "the hold");
        // Holding the greeting object lets the wait below see a new Version reference, that is,
        // Grbl greeting again after the reset.
        var greeting = h.Run(() => h.Session.Version);
        Assert.True(h.Command(new() { Name = "Reset" }).Done);
        h.WaitFor(() => !ReferenceEquals(h.Session.Version, greeting) && h.Snapshot() is { JobState: "Aborted", CanResumeFrom: true }, "a trusted position after the reset");

        var preview = h.Run(() => h.Api.PreviewResume(null))!;
        Assert.StartsWith("The job stopped: the last line Grbl accepted was ", preview.StoppedText);
        Assert.Equal(15, preview.MaxLine);
        Assert.Contains($"Starts at line {preview.Line} ", preview.Text);
        Assert.InRange(preview.Line, 5, 14);

        Assert.True(h.Command(new() { Name = "ResumeFrom", Line = preview.Line }).Done);
        // The job started from the chosen line keeps the StartIndex the preview computed for it.
        Assert.Equal(preview.StartIndex, h.Run(() => h.Session.Job!.StartIndex));
        h.WaitFor(() => h.Session.Job?.State == JobState.Completed, "the resumed job");
        Assert.True(h.Logged($"Job resumed from line {preview.Line}."));
    }

    [Fact]
    public void AfterGrblRestartsByItselfTheJobResumesAutomatically()
    {
        var start = DateTime.Now;
        // The session's clock runs ten times faster than wall time, counted from the test's start.
        using var h = new SessionHarness(clock: () => start + (DateTime.Now - start) * 10);
        h.Connect();
        h.Run(() => h.Session.Simulator.TimeScale = 2);
        Assert.True(h.Command(new() { Name = "AutoResume", Value = true }).Done);
        Load(h, Zigzag(12));
        Assert.True(h.Command(new() { Name = "Start" }).Done);
        h.WaitFor(() => h.Session.LastStatus?.WorkPosition?.X >= 30, "some progress");
        // The simulator restarts on its own, without any command from the session.
        h.Run(() => h.Session.Simulator.Restart());

        h.WaitFor(() => h.Logged("Automatic resume 1/10"), "the automatic resume");
        h.WaitFor(() => h.Session.Job?.State == JobState.Completed, "the resumed job", 40);
        Assert.True(h.Logged("Grbl restarted by itself") && h.Logged("Automatic resume: work position restored to"));
        // Exactly one job event is recorded, of kind restart.
        Assert.Equal("restart", Assert.Single(h.Snapshot().JobEvents).Kind);
        Assert.Contains("Job finished", h.Notifications);
    }

    [Fact]
    public void AJobBreaksBeforeAScheduledBreakAndContinuesAfterIt()
    {
        var now = DateTime.Today.AddHours(12);
        // The lambda captures now, so the session's clock stands at noon today and moves only when
        // the test reassigns now.
        using var h = new SessionHarness(clock: () => now);
        h.Connect();
        Assert.True(h.Command(new() { Name = "CompressorPause", Value = true }).Done);
        // A period of 0.1 minutes is refused.
        Assert.False(h.Command(new() { Name = "Compressors", Text = "12:00", Number = 0.1 }).Done);
        // The break is due 15 s after the frozen time, so the job must halt ahead of it.
        Assert.True(h.Command(new() { Name = "Compressors", Text = "12:00:15", Number = 60 }).Done);
        Assert.Equal(("12:00:15", 60), (h.Snapshot().CompressorStart, h.Snapshot().CompressorPeriodMinutes));
        Load(h, Zigzag(12));
        Assert.True(h.Command(new() { Name = "Start" }).Done);
        h.WaitFor(() => h.Logged("The CNC stands still, laser off."), "the settled break");
        Assert.Equal("Scheduled break", h.Snapshot().JobState);
        Assert.False(h.Run(() => h.Session.Simulator.LaserOn));
        // The bounds only show the job did some moves before halting and did not run to its end.
        Assert.InRange(h.Run(() => h.Session.Job!.CompletedCount), 3, 9);

        // Moving the clock 30 s on, to 12:00:30, lets the job continue.
        now = now.AddSeconds(30);
        h.WaitFor(() => h.Session.Job?.State == JobState.Completed, "the rest of the job");
        Assert.True(h.Logged("The scheduled break is over, continuing the job."));
        Assert.Equal("break", Assert.Single(h.Snapshot().JobEvents).Kind);

        h.Run(() => h.Session.Simulator.Restart());
        h.WaitFor(() => h.Snapshot().CompressorStart == "12:00:29", "the schedule learned from the restart");
        // Turning the schedule off leaves no known rhythm.
        Assert.True(h.Command(new() { Name = "Compressors", Value = false }).Done);
        Assert.Equal("rhythm unknown", h.Snapshot().CompressorText);
    }
}
