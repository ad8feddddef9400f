/*
 * Drives a MachineSession through SessionHarness and its remote command API, against the
 * simulator. It covers jogging and zeroing, the laser, reading and writing Grbl settings, the
 * language, log forwarding to a LocalPage and to a daily file, and what the harness folder keeps
 * for the next run. Each command returns a reply whose Done says whether it was accepted, and its
 * effects are checked by waiting on statuses or snapshots.
 */
using System.Text.Json;
using CncController.App;
using CncController.Remote;
using GrblCore;

namespace CncController.Tests;

/// <summary>Moving and positions, the laser, Grbl settings, language, log and what is kept across runs.</summary>
public class MachineJobTests
{
    [Fact]
    public void JogSetZeroGoToZeroAndRestoreTheRememberedPosition()
    {
        using var h = new SessionHarness();
        h.Connect();
        // In this session a distance of 3 and an axis named Q are refused, while 10 and -0.1 are
        // accepted.
        Assert.False(h.Command(new() { Name = "Jog", Axis = "X", Distance = 3 }).Done);
        Assert.False(h.Command(new() { Name = "Jog", Axis = "Q", Distance = 1 }).Done);
        Assert.True(h.Command(new() { Name = "Jog", Axis = "X", Distance = 10 }).Done);
        Assert.True(h.Command(new() { Name = "Jog", Axis = "Y", Distance = -0.1 }).Done);
        h.WaitFor(() => h.Session.LastStatus is { State: MachineState.Idle, MachinePosition: { X: 10, Y: -0.1 } }, "the jogs");
        Assert.True(h.Command(new() { Name = "SetZero" }).Done);
        // SetZero makes machine (10, -0.1) the work zero and confirms the position.
        h.WaitFor(() => h.Snapshot() is { PositionConfirmed: true, Work: { X: 0, Y: 0 } }, "the zero");
        Assert.True(h.Command(new() { Name = "Jog", Axis = "Z", Distance = 1 }).Done);
        Assert.True(h.Command(new() { Name = "Jog", Axis = "Y", Distance = 100 }).Done);
        // The work position now counts from that zero: Y 100 and Z 1.
        h.WaitFor(() => h.Session.LastStatus is { State: MachineState.Idle, WorkPosition: { Y: 100, Z: 1 } }, "the second jogs");

        Assert.True(h.Command(new() { Name = "GoToZero" }).Done);
        h.WaitFor(() => h.Session.LastStatus is { State: MachineState.Idle, WorkPosition: { X: 0, Y: 0, Z: 0 } }, "work zero");
        // GoToZero turns the laser off, then rapids in XY before Z.
        Assert.True(h.Logged(">> M5") && h.Logged(">> G90 G0 X0 Y0") && h.Logged(">> G90 G0 Z0"));

        // After a restart the machine position is back at 0. The stored offset (10, -0.1, 0) makes
        // the work position (-10, 0.1, 0), so the session asks whether to restore it.
        h.Run(() => h.Session.Simulator.Restart());
        h.WaitFor(() => h.Snapshot() is { QuestionId: not null, CanRestorePosition: true }, "the position question");
        Assert.Equal(new RemotePosition(-10, 0.1, 0), h.Snapshot().Work);
        Assert.True(h.Command(new() { Name = "RestorePosition" }).Done);
        // The remembered work zero is put back at the current point, with machine X still 0.
        h.WaitFor(() => h.Snapshot() is { PositionConfirmed: true, Work: { X: 0, Y: 0, Z: 0 }, Machine.X: 0 }, "the restored position");
    }

    [Theory]
    [InlineData(MachineSession.SimulatorPortName, false)]
    [InlineData(MachineSession.Simulator11PortName, true)]
    public void TheLaserSwitchesAndItsPowerIsSetOnlyOnGrbl11(string port, bool power)
    {
        using var h = new SessionHarness();
        h.Connect(port);
        // Laser power can be set only on the Grbl 1.1 simulator, and the snapshot shows null for
        // it otherwise.
        Assert.Equal(power, h.Command(new() { Name = "LaserPower", Number = 300 }).Done);
        Assert.Equal(power ? 300 : null, h.Snapshot().LaserPower);
        Assert.True(h.Command(new() { Name = "Laser", Value = true }).Done);
        Assert.True(h.Snapshot().LaserOn);
        h.WaitFor(() => h.Session.Simulator.LaserOn, "the laser");
        // On the 0.8 simulator, the laser runs without a power value, so it reads 0.
        Assert.Equal(power ? 300 : 0, h.Run(() => h.Session.Simulator.LaserPower));
        Assert.True(h.Command(new() { Name = "Laser", Value = false }).Done);
        h.WaitFor(() => !h.Session.Simulator.LaserOn, "the laser off");
        Assert.False(h.Snapshot().LaserOn);
    }

    [Fact]
    public void GrblSettingsAreReadAndAChangedValueIsWrittenAndReadBack()
    {
        using var h = new SessionHarness();
        // A read before Connect, passing no origin, is not done.
        Assert.False(h.Api.ReadGrblSettings(null).Result.Done);
        h.Connect();
        var read = h.Api.ReadGrblSettings(LanServer.Origin).Result;
        Assert.True(read.Done, read.Text);
        // The simulator reports 23 settings. Row 4 has the reported value, Grbl's own description,
        // the program's text for it, and false.
        Assert.Equal(23, read.Settings.Length);
        Assert.Equal(new GrblSettingRow(4, "250.000", "default feed, mm/min", "Feed when the G-code has no F (mm/min)", false), read.Settings[4]);

        Assert.False(h.Api.WriteGrblSettings([new(4, "-3")], null).Result.Done);
        // "300,5" is normalised to 300.5 and written as $4=300.5. It is read back as "300.500",
        // and the session's DefaultFeed follows it.
        var written = h.Api.WriteGrblSettings([new(4, "300,5"), new(8, "20")], LanServer.Origin).Result;
        Assert.True(written.Done, written.Text);
        Assert.Equal("300.500", written.Settings.Single(s => s.Number == 4).Value);
        Assert.True(h.Logged("Writing to Grbl: $4=300.5"));
        Assert.Equal(300.5, h.Session.Settings.DefaultFeed);
    }

    [Fact]
    public void TheLanguageSwitchesEveryTextOfTheSnapshotTheRepliesAndTheLog()
    {
        using var h = new SessionHarness();
        // "de" is refused and "bs" is accepted. The choice changes the snapshot, the replies and
        // the log text, and it is saved to settings.json in the harness folder.
        Assert.False(h.Command(new() { Name = "Language", Text = "de" }).Done);
        Assert.True(h.Command(new() { Name = "Language", Text = "bs" }).Done);
        var snapshot = h.Snapshot();
        Assert.Equal(("bs", "Nije spojeno", "NIJE SPOJENO"), (snapshot.Language, snapshot.ConnectionText, snapshot.StateText));
        Assert.Equal("Neispravna komanda.", h.Command(new() { Name = "Nothing" }).Text);
        Assert.True(h.Logged("Iz lokalne mreže: Jezik: bosanski."));
        Assert.Equal(Language.Bosnian, AppSettings.Load(Path.Combine(h.Folder, "settings.json")).Language);
    }

    [Fact]
    public void ThePageGetsTheRecentLogThenNewLinesAndEveryLineGoesToTheDaysFile()
    {
        using var h = new SessionHarness();
        h.Run(() => h.Session.Log("before the page"));
        var sent = new System.Collections.Concurrent.ConcurrentQueue<JsonElement>();
        // The page starts with the earlier log lines. Its sender parses each outgoing JSON message
        // into sent for checking.
        var page = h.Run(() => new LocalPage(h.Api, h.Post, json => sent.Enqueue(JsonDocument.Parse(json).RootElement), LanServer.Origin,
            h.Log.Select(l => new LogLine(DateTime.Now, l)).ToArray()));
        h.Run(() => page.Receive("""{"type":"ready"}"""));
        // Log messages carry their lines in args[0] and, in args[1], whether they replace the
        // page's whole log (true) or add to it (false).
        JsonElement[] Logs(bool replace) => sent.Where(m => m.TryGetProperty("name", out var name) && name.GetString() == "Log"
            && m.GetProperty("args")[1].GetBoolean() == replace).ToArray();
        Assert.Equal("before the page", Logs(true).Single().GetProperty("args")[0][0].GetProperty("text").GetString());

        // The reply keeps the invoke id 7. The call itself worked, so ok is true, but the command
        // is not done because sending is not allowed now.
        h.Run(() => page.Receive("""{"type":"invoke","id":7,"method":"Command","args":[{"name":"Send","text":"G0 X1"}]}"""));
        h.WaitFor(() => Logs(false).Length > 0, "the new lines");
        var reply = sent.Single(m => m.GetProperty("type").GetString() == "reply");
        Assert.Equal((7, true, false), (reply.GetProperty("id").GetInt32(), reply.GetProperty("ok").GetBoolean(), reply.GetProperty("result").GetProperty("done").GetBoolean()));
        Assert.Equal("From the local network: command \"G0 X1\" not done (not allowed now).",
            Logs(false)[0].GetProperty("args")[0][0].GetProperty("text").GetString());
        h.Run(page.Dispose);

        // Each log line goes to one file per day, named yyyy-MM-dd.txt, under logs.
        var file = Assert.Single(Directory.GetFiles(Path.Combine(h.Folder, "logs")));
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd") + ".txt", Path.GetFileName(file));
        Assert.Contains("before the page", File.ReadAllText(file));
    }

    [Fact]
    public void SettingsPositionAndTheInterruptedJobAreThereOnTheNextRun()
    {
        string folder, path;
        int line;
        // KeepFolder leaves the folder on disk after disposal, so the second harness can load what
        // the first one saved.
        using (var h = new SessionHarness { KeepFolder = true })
        {
            folder = h.Folder;
            h.Connect();
            h.Run(() => h.Session.Simulator.TimeScale = 2);
            Assert.True(h.Command(new() { Name = "AutoResume", Value = true }).Done);
            // The job is M3, then eight feed moves 10 mm apart, then M5.
            path = h.WriteFile("job.nc", ["M3", .. Enumerable.Range(1, 8).Select(i => $"G1 X{i * 10} F600"), "M5"]);
            h.Run(() => h.Session.LoadFile(path));
            Assert.True(h.Command(new() { Name = "Start" }).Done);
            h.WaitFor(() => h.Session.LastStatus?.WorkPosition?.X >= 20, "some progress");
            Assert.True(h.Command(new() { Name = "Pause" }).Done);
            h.WaitFor(() => h.Snapshot().JobState == "Paused", "the pause");
            // The last completed line is remembered, to match the message of the next run.
            line = h.Run(() => h.Session.Job!.LastCompletedLine!.SourceLineNumber);
        }

        // A fresh session on the same folder gets back the auto-resume flag, the position and the
        // interrupted job.
        using var next = new SessionHarness(folder: folder);
        Assert.True(next.Session.AutoResume);
        Assert.NotNull(next.Session.RememberedPosition);
        next.Run(next.Session.LoadInterruptedJob);
        Assert.Equal(path, next.Session.ProgramPath);
        Assert.True(next.Logged($"The previous job was interrupted at line {line}."));
    }
}
