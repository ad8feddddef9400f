/*
 * Runs GrblConnection against GrblSimulator and against a scripted transport. The tests cover
 * status reports from both firmware forms, sending being blocked between a soft reset and the next
 * banner, and the simulator reading a line longer than its buffer. Connection events are pushed
 * into BlockingCollections, so the test thread can wait on them with timeouts while the connection
 * reads on its own.
 */
using System.Collections.Concurrent;
using System.Text;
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
        // Sending is refused until the banner has been read and IsReady turns true.
        Assert.True(SpinWait.SpinUntil(() => grbl.IsReady, 10_000));
        // G10 L2 P1 sets the G54 work offset to (-5, -6, 0). A move to work (10, 20) therefore
        // ends at machine (5, 14, 0): 10 + -5 = 5 and 20 + -6 = 14.
        grbl.SendLine("G10 L2 P1 X-5 Y-6 Z0");
        grbl.SendLine("G0 X10 Y20");
        Assert.True(SpinWait.SpinUntil(() => simulator.State == "Idle" && simulator.MachinePosition.X == 5, 10_000));

        // Reports from before the move may still be queued, so NextStatus skips them until machine
        // X reads 5.
        var status = NextStatus(statuses, s => s.MachinePosition?.X == 5);
        Assert.Equal(MachineState.Idle, status.State);
        Assert.Equal(new Position(5, 14, 0), status.MachinePosition);
        Assert.Equal(new Position(10, 20, 0), status.WorkPosition);

        // A garbled report never reaches StatusReceived. It shows up only as a raw line starting
        // with '<' through LineReceived.
        simulator.CorruptNextStatus();
        Assert.True(SpinWait.SpinUntil(() => lines.Any(l => l.StartsWith('<')), 5_000));
    }

    /// <summary>After a soft reset nothing is taken until the new banner, so every line sent is answered.</summary>
    [Fact]
    public void AfterASoftResetLinesWaitForTheNewBanner()
    {
        // Nothing is written back to the test, and every reply the connection sees is one the test
        // adds to wire.Lines.
        var wire = new Wire();
        using var grbl = new GrblConnection();
        var answered = new BlockingCollection<string>();
        grbl.Acknowledged += (line, _) => answered.Add(line);
        grbl.Open(wire);
        wire.Lines.Add(GrblSimulator.Banner11);
        Assert.True(SpinWait.SpinUntil(() => grbl.IsReady, 5_000));

        // SoftReset clears IsReady at once. SendLine then throws InvalidOperationException until a
        // banner arrives again.
        grbl.SoftReset();
        Assert.False(grbl.IsReady);
        Assert.Throws<InvalidOperationException>(() => grbl.SendLine("G0 X1"));

        wire.Lines.Add(GrblSimulator.Banner11);
        Assert.True(SpinWait.SpinUntil(() => grbl.IsReady, 5_000));
        grbl.SendLine("G0 X2");
        // This "ok" answers the only line outstanding, and Acknowledged passes that line's text.
        wire.Lines.Add("ok");
        Assert.True(answered.TryTake(out var line, 5_000));
        Assert.Equal("G0 X2", line);
    }

    /// <summary>A line that its comment makes longer than Grbl's receive buffer is still read to its end.</summary>
    [Fact]
    public void TheSimulatorAnswersALineLongerThanItsReceiveBuffer()
    {
        using var simulator = new GrblSimulator { TimeScale = 10 };
        simulator.Start();
        using var port = simulator.Connect();
        port.Write(Encoding.ASCII.GetBytes($"G0 X1 ({new string('c', 150)})\n"));
        Assert.Equal("ok", port.ReadLine());
    }

    /// <summary>A wire whose replies the test gives, line by line.</summary>
    sealed class Wire : IGrblTransport
    {
        /// <summary>
        /// The test adds reply lines here, and ReadLine hands them out in the order they were
        /// added.
        /// </summary>
        public readonly BlockingCollection<string> Lines = new();
        public bool IsOpen { get; private set; } = true;
        public bool IsPresent => true;
        /// <summary>
        /// When no line arrives within 100 ms, ReadLine returns null, as a read that found nothing.
        /// </summary>
        public string? ReadLine() => Lines.TryTake(out var line, 100) ? line : null;
        /// <summary>
        /// Written bytes are discarded, so only lines added to Lines drive the connection.
        /// </summary>
        public void Write(byte[] data) { }
        public void Dispose() => IsOpen = false;
    }

    /// <summary>
    /// Takes statuses in arrival order and discards any that fail the predicate. It throws
    /// TimeoutException when 5 s pass without another report.
    /// </summary>
    static GrblStatus NextStatus(BlockingCollection<GrblStatus> statuses, Func<GrblStatus, bool> wanted)
    {
        while (statuses.TryTake(out var status, 5_000))
            if (wanted(status)) return status;
        throw new TimeoutException("No status report.");
    }
}
