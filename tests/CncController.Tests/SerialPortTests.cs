/*
 * Runs a MachineSession against a real serial device on Linux. openpty creates a pseudo-terminal
 * pair, and the session opens the slave side by its device name. A background thread on the master
 * side answers like a Grbl 0.8c board. The test checks the greeting, the reported position, and
 * that a sent line arrives on the wire.
 */
using System.Runtime.InteropServices;
using System.Text;
using CncController.App;
using Microsoft.Win32.SafeHandles;

namespace CncController.Tests;

/// <summary>A session on a serial port: a pseudo-terminal plays the board.</summary>
public class SerialPortTests
{
    [DllImport("libc", SetLastError = true)]
    static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termios, IntPtr size);

    [DllImport("libc")]
    static extern IntPtr ptsname(int fd);

    [Fact]
    public void ASessionTalksToABoardOnASerialPort()
    {
        // openpty and ptsname come from libc, so other systems skip the test.
        if (!OperatingSystem.IsLinux()) return;
        Assert.Equal(0, openpty(out var master, out var slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));
        var portName = Marshal.PtrToStringAnsi(ptsname(master))!;
        // Buffer size 1 keeps each byte from waiting in a buffer; the handle owns the master
        // descriptor and closes it on dispose.
        using var board = new FileStream(new SafeFileHandle(master, true), FileAccess.ReadWrite, 1);
        void Say(string line) { board.Write(Encoding.ASCII.GetBytes(line + "\r\n")); board.Flush(); }
        var received = new List<string>();
        var boardThread = new Thread(() =>
        {
            var line = new StringBuilder();
            try
            {
                for (int b; (b = board.ReadByte()) >= 0;)
                {
                    // '?' gets a status report, 0x18 (Ctrl-X, Grbl's soft reset) the greeting, and
                    // each newline-ended line is recorded and acknowledged with ok.
                    if (b == '?') Say("<Idle,MPos:1.000,2.000,3.000,WPos:1.000,2.000,3.000>");
                    else if (b == 0x18) Say("Grbl 0.8c ['$' for help]");
                    else if (b == '\n') { lock (received) received.Add(line.ToString()); line.Clear(); Say("ok"); }
                    else line.Append((char)b);
                }
            }
            catch (IOException) { }
        }) { IsBackground = true };
        boardThread.Start();

        using var h = new SessionHarness();
        Assert.True(h.Run(() => h.Session.Connect(portName)));
        h.WaitFor(() => h.Session.CanMove, "the board's greeting and status", 30);
        Assert.Equal(("Grbl 0.8c", Remote.Tone.Green), (h.Snapshot().ConnectionText, h.Snapshot().ConnectionTone));
        Assert.Equal(new Remote.RemotePosition(1, 2, 3), h.Snapshot().Work);
        Assert.True(h.Command(new() { Name = "Send", Text = "G0 X5" }).Done);
        h.WaitFor(() => { lock (received) return received.Contains("G0 X5"); }, "the line on the wire");
        h.Run(h.Session.Disconnect);
        // The slave descriptor from openpty stays open for the whole test and is closed only here.
        close(slave);
    }

    [DllImport("libc")]
    static extern int close(int fd);
}
