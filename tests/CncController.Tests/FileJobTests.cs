/*
 * Tests loading files into the session through PageApi and the harness. Ordinary uploads are
 * cleaned, reported, drawn, measured, refused when a line is too long, and closed. ArtCAM uploads
 * are held back until feeds are chosen and are then converted. Framing traces the cut extents with
 * the laser off and returns to the start point.
 */
using System.Text;
using CncController.App;
using CncController.Remote;
using GrblCore;

namespace CncController.Tests;

/// <summary>Loading a file, the ArtCAM conversion and framing.</summary>
public class FileJobTests
{
    /// <summary>
    /// Builds an upload whose content is the given lines joined by newlines in UTF-8.
    /// </summary>
    static UploadedFile File(string name, params string[] lines) => new(name, Encoding.UTF8.GetBytes(string.Join("\n", lines)));

    [Fact]
    public void AnUploadIsCleanedReportedDrawnEstimatedAndClosed()
    {
        using var h = new SessionHarness();
        // Long decimals, M6 T1 and M30 each give one cleanup log line. The file keeps six lines.
        var reply = h.Run(() => h.Api.LoadUploaded(File("dir/part.nc", "(square) G21 G90 M6 T1", "G0 X0 Y0", "M3",
            "G1 X10.123456789 Y20.123456789 I0.123456789 F600.123456", "X0", "M5 M30"), LanServer.Origin));
        Assert.True(reply.Done, reply.Text);
        Assert.True(h.Logged("1 lines shortened"));
        Assert.True(h.Logged("Removed M2/M30 (1x)"));
        Assert.True(h.Logged("Removed commands Grbl 0.8 doesn't know (1 lines): M6, T1"));
        var snapshot = h.Snapshot();
        Assert.Equal(("part.nc", 6), (snapshot.FileName, snapshot.Total));
        // The size comes from X 0 to 10.123 and Y 0 to 20.123, shown to one decimal.
        Assert.Matches(@"^6 lines  ·  duration ≈ \d+ s  ·  10\.1 × 20\.1 mm$", snapshot.FileInfo);
        var toolpath = h.Run(h.Api.BuildToolpath)!;
        Assert.Equal([1, 3, 4], toolpath.Lines);
        Assert.Equal([0, 2, 2], toolpath.Kinds);
        // Each segment has four coordinates, rounded to three decimals. Skipping the first four
        // leaves the two cuts: (0,0) to (10.123,20.123) and then back to X 0.
        Assert.Equal([0, 0, 10.123, 20.123, 10.123, 20.123, 0, 20.123], toolpath.Coordinates[4..]);

        // A line over Grbl's 50 characters raises an alert, and starting stays impossible even
        // once connected.
        h.Run(() => h.Api.LoadUploaded(File("long.nc", "G1 X100.5 Y200.5 I300.5 J4000.5 F5000 X110.5 Y220.5 I330.5 F4400"), null));
        Assert.Contains("1 lines are too long for Grbl (50 characters) and this file can't run", h.Snapshot().AlertText);
        h.Connect();
        Assert.False(h.Snapshot().CanStart);

        Assert.True(h.Command(new() { Name = "CloseFile" }).Done);
        Assert.Equal((null, false), (h.Snapshot().FileName, h.Snapshot().CanCloseFile));
        // Once the file is closed there is no toolpath to build.
        Assert.Null(h.Run(h.Api.BuildToolpath));
    }

    [Fact]
    public void AnArtCamUploadAsksForFeedsAndTheConvertedFileIsLoaded()
    {
        using var h = new SessionHarness();
        var reply = h.Run(() => h.Api.LoadUploaded(File("art.tap", "G90 G21", "(Tool: End Mill 1)", "G0 Z5", "M3 S12000",
            "G0 X0 Y0", "G1 Z-1 F300", "G1 X10 Y0", "X10 Y10", "G0 Z5", "M3 S12000", "G1 Z-1", "X20 Y10", "G0 Z5", "M5"), LanServer.Origin));
        // A file with Z and S words is not loaded. The reply instead lists its two toolpaths with
        // suggested feeds so that the user can choose.
        Assert.False(reply.Done);
        Assert.Equal("art.tap", reply.FileName);
        Assert.Equal([new ArtCamToolpathInfo(1, "Tool: End Mill 1", 1, 1, 400), new ArtCamToolpathInfo(2, "Tool: End Mill 1", 1, 1, 80)], reply.Toolpaths!);
        Assert.Null(h.Snapshot().FileName);

        // The chosen feeds are applied one per toolpath, stored in the settings, and the result is
        // loaded under a new name.
        Assert.True(h.Command(new() { Name = "Convert", Text = "art.tap", Feeds = [500, 90] }).Done);
        Assert.Equal("art - laser.tap", h.Snapshot().FileName);
        var lines = h.Run(() => h.Session.Program!.Lines.Select(l => l.Text).ToList());
        Assert.Equal(["M5", "G90 G21", "F500", "G0 X0 Y0", "M3", "G1 X10 Y0", "X10 Y10", "M5", "F90", "M3", "X20 Y10", "M5"], lines);
        Assert.Equal((500, 90), (h.Session.Settings.FirstToolpathFeed, h.Session.Settings.OtherToolpathsFeed));
        // A second conversion, with one feed, of the converted file is refused.
        Assert.False(h.Command(new() { Name = "Convert", Text = "art - laser.tap", Feeds = [500] }).Done);
    }

    [Fact]
    public void FramingGoesAroundTheCutsWithTheLaserOffAndComesBack()
    {
        using var h = new SessionHarness();
        h.Connect();
        // Moving to (3, 4) first gives framing a point to return to.
        h.Run(() => h.Session.SendCommand("G0 X3 Y4"));
        h.WaitFor(() => h.Session.LastStatus is { State: MachineState.Idle, WorkPosition.X: 3 }, "the start point");
        // Framing is refused until a file is loaded.
        Assert.False(h.Command(new() { Name = "Frame" }).Done);
        var path = h.WriteFile("frame.nc", "G0 X20 Y20", "M3", "G1 X30 Y20 F600", "Y25", "M5", "G0 X50 Y50");
        Assert.True(h.Run(() => h.Session.LoadFile(path)));
        // Turning the laser on here shows that framing switches it off.
        h.Run(() => h.Session.ToggleLaser());

        Assert.True(h.Command(new() { Name = "Frame" }).Done);
        // The extents come from the G1 cuts only; the closing rapid to (50, 50) is not counted.
        Assert.True(h.Logged("Frame: X 20 to 30, Y 20 to 25 (laser off), then back."));
        Assert.False(h.Snapshot().LaserOn);
        h.WaitFor(() => h.Session.Grbl.PendingCount == 0 && h.Session.Simulator is { State: "Idle", WorkPosition: { X: 3, Y: 4 } }, "the way back");
        // Skip(2) leaves out the lines sent before framing. The sequence is M5, an absolute rapid
        // to the first corner, the four edges, and then the way back.
        Assert.Equal([">> M5", ">> G90 G0 X20 Y20", ">> G0 X30", ">> G0 Y25", ">> G0 X20", ">> G0 Y20", ">> G0 X3 Y4"],
            h.Log.Where(l => l.StartsWith(">> ")).Skip(2).ToArray());
        // The simulator itself confirms that the laser stayed off.
        Assert.False(h.Run(() => h.Session.Simulator.LaserOn));
    }
}
