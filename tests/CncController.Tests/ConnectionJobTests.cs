/*
 * Drives a MachineSession through SessionHarness against the built-in simulator. The tests cover
 * baud choice, connecting and disconnecting, a pulled cable, live status including a garbled
 * report, an alarm from a reset with the unlock that follows, and the console. Each test sends
 * named commands and then waits until the session or its snapshot reaches the expected state,
 * because replies from the simulator arrive later.
 */
using CncController.App;
using CncController.Remote;
using GrblCore;

namespace CncController.Tests;

/// <summary>The connection, the live status, unlocking and the console.</summary>
public class ConnectionJobTests
{
    [Fact]
    public void ConnectsAtAChosenBaudDisconnectsAndReportsAPulledCable()
    {
        using var h = new SessionHarness();
        // An unsupported baud is refused and 115200 is accepted while disconnected.
        Assert.False(h.Command(new() { Name = "Baud", Number = 12345 }).Done);
        Assert.True(h.Command(new() { Name = "Baud", Number = 115200 }).Done);
        // An unknown port name fails, and "Simulator" connects. The connection counts only after
        // the Grbl 0.8c greeting.
        Assert.False(h.Command(new() { Name = "Connect", Text = "COM99" }).Done);
        Assert.True(h.Command(new() { Name = "Connect", Text = "Simulator" }).Done);
        h.WaitFor(() => h.Session.Connection == ConnectionStatus.Connected, "the greeting");
        var connected = h.Snapshot();
        Assert.Equal((115200, "Grbl 0.8c", Tone.Green, false), (connected.Baud, connected.ConnectionText, connected.ConnectionTone, connected.CanConnect));
        // The baud can't change while a connection is open.
        Assert.False(h.Command(new() { Name = "Baud", Number = 9600 }).Done);

        Assert.True(h.Command(new() { Name = "Disconnect" }).Done);
        Assert.Equal(("Not connected", true), (h.Snapshot().ConnectionText, h.Snapshot().CanConnect));

        h.Connect();
        // Unplugging makes the port disappear, which turns into Lost with a red tone, a
        // notification and a log line.
        h.Run(() => h.Session.Simulator.Unplug());
        h.WaitFor(() => h.Session.Connection == ConnectionStatus.Lost, "the lost connection");
        Assert.Equal(("Connection lost", Tone.Red), (h.Snapshot().ConnectionText, h.Snapshot().ConnectionTone));
        Assert.Contains("Connection to the CNC lost", h.Notifications);
        Assert.True(h.Logged("the port disappeared"));
    }

    [Fact]
    public void StatusShowsStatePositionsAndTheRememberedOneAndSurvivesAGarbledReport()
    {
        using var h = new SessionHarness();
        // Connects to the simulator that speaks Grbl 1.1 status reports.
        h.Connect(MachineSession.Simulator11PortName);
        Assert.True(h.Command(new() { Name = "Jog", Axis = "X", Distance = 10 }).Done);
        h.WaitFor(() => h.Session.LastStatus is { State: MachineState.Idle, MachinePosition.X: 10 }, "the jog");

        // The parser rejects the garbled report, so it reaches the log as a "<< <" line and the
        // shown position waits for the next valid report.
        h.Run(() => h.Session.Simulator.CorruptNextStatus());
        h.WaitFor(() => h.Logged("<< <"), "the garbled report in the log");
        h.WaitFor(() => h.Snapshot().Machine == new RemotePosition(10, 0, 0), "a later report");
        var snapshot = h.Snapshot();
        Assert.Equal(("IDLE", Tone.Green, true), (snapshot.StateText, snapshot.StateTone, snapshot.PositionConfirmed));
        Assert.Equal(new RemotePosition(10, 0, 0), snapshot.Work);
        // The position is remembered both in the snapshot text and in position.json inside the
        // harness folder.
        Assert.StartsWith("Remembered: Position { X = 10, Y = 0, Z = 0 }", snapshot.RememberedText);
        Assert.Equal(new Position(10, 0, 0), PositionMemory.Load(Path.Combine(h.Folder, "position.json")).WorkPosition);
    }

    [Fact]
    public void AResetDuringAMoveIsAnAlarmThatIsNotifiedAndUnlocked()
    {
        using var h = new SessionHarness();
        h.Connect();
        // At the simulator's own pace the move lasts 12 s, long enough for a status to see it run.
        h.Run(() => h.Session.Simulator.TimeScale = 1);
        Assert.True(h.Command(new() { Name = "Jog", Axis = "X", Distance = 100 }).Done);
        // Resetting only after a status shows Run makes the reset land mid-move, which Grbl
        // answers with an alarm.
        h.WaitFor(() => h.Session.LastStatus?.State == MachineState.Run, "the move");
        Assert.True(h.Command(new() { Name = "Reset" }).Done);
        h.WaitFor(() => h.Snapshot().Alarm, "the alarm");
        Assert.Equal(("ALARM", Tone.Red), (h.Snapshot().StateText, h.Snapshot().StateTone));
        Assert.Contains("Grbl is in an alarm", h.Notifications);

        // Unlock is sent to Grbl as $X.
        Assert.True(h.Command(new() { Name = "Unlock" }).Done);
        h.WaitFor(() => h.Session.LastStatus?.State == MachineState.Idle, "the unlock");
        Assert.True(h.Logged(">> $X"));
    }

    [Fact]
    public void TheConsoleSendsALineAndShowsGrblsRefusal()
    {
        using var h = new SessionHarness();
        // Sending is refused while disconnected.
        Assert.False(h.Command(new() { Name = "Send", Text = "G0 X5" }).Done);
        h.Connect();
        // The surrounding spaces are trimmed, as the later log line "command G0 X5" shows.
        Assert.True(h.Command(new() { Name = "Send", Text = " G0 X5 " }).Done);
        h.WaitFor(() => h.Session.LastStatus is { State: MachineState.Idle, MachinePosition.X: 5 }, "the move");
        Assert.True(h.Command(new() { Name = "Send", Text = "G5" }).Done);
        // Grbl's error for the unsupported G5 is logged together with the line that caused it.
        h.WaitFor(() => h.Logged("!! error: Unsupported statement  (line: G5)"), "the refusal");
        // Commands from the harness are logged as coming from the local network.
        Assert.True(h.Logged("From the local network: command G0 X5"));
    }
}
