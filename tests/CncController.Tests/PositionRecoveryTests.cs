/*
 * Checks that a work zero survives a soft reset without a question. After a board restart, the
 * session asks whether to restore the remembered work position: Yes puts it back and No keeps the
 * new one. Each question has an id, later questions get higher ids, and an answer to a question
 * already answered is refused.
 */
using CncController.Remote;
using GrblCore;

namespace CncController.Tests;

public class PositionRecoveryTests
{
    /// <summary>
    /// Set zero survives a soft reset untouched; a board restart loses the machine position, asks,
    /// and a Yes puts the remembered work position back, a No keeps the new one.
    /// </summary>
    [Fact]
    public void SetZeroSurvivesAResetAndARestartAsksToRestoreIt()
    {
        using var h = new SessionHarness();
        h.Connect();
        h.Run(() => h.Session.Jog(Axis.X, 10));
        h.WaitFor(() => h.Session.LastStatus is { State: MachineState.Idle, MachinePosition.X: 10 }, "the jog");
        Assert.True(h.Run(() => h.Api.Execute(new RemoteCommand { Name = "SetZero" }, null)).Done);
        h.WaitFor(() => h.Session.PositionConfirmed && h.Session.LastStatus?.WorkPosition == new Position(0, 0, 0), "the zero");

        var greeting = h.Run(() => h.Session.Version);
        h.Run(h.Session.Reset);
        // The reset is done when Version is a new object from a new banner, a status has arrived
        // and the position is confirmed again.
        h.WaitFor(() => !ReferenceEquals(h.Session.Version, greeting) && h.Session.LastStatus != null && h.Session.PositionConfirmed, "the position after the reset");
        Assert.Equal(new Position(0, 0, 0), h.Run(() => h.Session.LastStatus!.WorkPosition));
        Assert.Null(h.Run(() => h.Session.PendingQuestion));

        h.Run(() => h.Session.Simulator.Restart());
        h.WaitFor(() => h.Session.PendingQuestion != null, "the position question");
        Assert.True(h.Logged("Grbl restarted by itself"));
        var snapshot = h.Run(h.Api.BuildSnapshot);
        // The restart has lost the machine position, which now reads 0.
        Assert.Equal(new RemotePosition(0, 0, 0), snapshot.Machine);
        var reply = h.Run(() => h.Api.Execute(new RemoteCommand { Name = "Answer", Id = snapshot.QuestionId, Value = true }, null));
        Assert.True(reply.Done, reply.Text);
        h.WaitFor(() => h.Session.PositionConfirmed && h.Session.LastStatus?.WorkPosition == new Position(0, 0, 0), "the restored position");
        // Answering the same question id again is refused because it has already been answered.
        Assert.False(h.Command(new RemoteCommand { Name = "Answer", Id = snapshot.QuestionId, Value = true }).Done);

        h.Run(() => h.Session.Jog(Axis.Y, 1));
        h.WaitFor(() => h.Session.LastStatus is { State: MachineState.Idle, WorkPosition.Y: 1 }, "the second jog");
        h.Run(() => h.Session.Simulator.Restart());
        // The new question has a higher id than the first.
        h.WaitFor(() => h.Snapshot().QuestionId > snapshot.QuestionId, "the second question");
        Assert.True(h.Command(new RemoteCommand { Name = "Answer", Id = h.Snapshot().QuestionId, Value = false }).Done);
        Assert.True(h.Logged("Remembered position discarded, the work position is now"));
        // After No, the new position counts as confirmed.
        Assert.True(h.Snapshot().PositionConfirmed);
    }
}
