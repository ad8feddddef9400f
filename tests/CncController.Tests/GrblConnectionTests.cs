using System.Collections.Concurrent;
using GrblCore;
using GrblCore.Simulation;

namespace CncController.Tests;

public class GrblConnectionTests
{
    /// <summary>Status reports of both firmware forms reach StatusReceived; a garbled one reaches the log instead.</summary>
    [Theory]
    [InlineData(SimulatedFirmware.Grbl08c)]
    [InlineData(SimulatedFirmware.Grbl11)]
    public void StatusReportsOfBothFirmwaresAreParsedAndAGarbledOneIsLogged(SimulatedFirmware firmware)
    {
        using var simulator = new GrblSimulator(firmware) { TimeScale = 10 };
        simulator.Start();
        using var grbl = new GrblConnection();
        var statuses = new BlockingCollection<GrblStatus>();
        var lines = new BlockingCollection<string>();
        grbl.StatusReceived += statuses.Add;
        grbl.LineReceived += lines.Add;
        grbl.Open(simulator.Connect(resetOnOpen: true));
        Assert.True(SpinWait.SpinUntil(() => grbl.IsReady, 10_000));
        grbl.SendLine("G10 L2 P1 X-5 Y-6 Z0");
        grbl.SendLine("G0 X10 Y20");
        Assert.True(SpinWait.SpinUntil(() => simulator.State == "Idle" && simulator.MachinePosition.X == 5, 10_000));

        var status = NextStatus(statuses, s => s.MachinePosition?.X == 5);
        Assert.Equal(MachineState.Idle, status.State);
        Assert.Equal(new Position(5, 14, 0), status.MachinePosition);
        Assert.Equal(new Position(10, 20, 0), status.WorkPosition);

        simulator.CorruptNextStatus();
        Assert.True(SpinWait.SpinUntil(() => lines.Any(l => l.StartsWith('<')), 5_000));
    }

    static GrblStatus NextStatus(BlockingCollection<GrblStatus> statuses, Func<GrblStatus, bool> wanted)
    {
        while (statuses.TryTake(out var status, 5_000))
            if (wanted(status)) return status;
        throw new TimeoutException("No status report.");
    }
}
