/*
 * Starts RemoteSite in process on a free loopback port with a desktop key, and points a RemoteLink
 * from the harness session at it. A SignalR client then joins as a browser, and its invocations
 * pass through the site and the link to the machine session. Snapshots, log lines, the toolpath
 * and the desktop status come back to it.
 */
using System.Collections.Concurrent;
using System.Text;
using CncController.App;
using CncController.Remote;
using Microsoft.AspNetCore.SignalR.Client;

namespace CncController.Tests;

public class RemoteLinkTests
{
    /// <summary>
    /// RemoteLink with the website stand-in in-process: a wrong key is said in words; with the
    /// right one it connects, and a browser that joins gets the desktop's status and snapshot, and
    /// its Jog, settings read and upload are done on the machine and answered, with snapshots, log
    /// lines and the toolpath following.
    /// </summary>
    [Fact]
    public async Task TheWebsiteCommandsTheMachineThroughTheLink()
    {
        using var h = new SessionHarness();
        h.Connect();
        // Port 0 lets the system pick the port, and site.Urls gives the address actually bound.
        await using var site = RemoteSite.Site.Build(["--urls=http://127.0.0.1:0", "--Remote:DesktopKey=right-key"]);
        await site.StartAsync();
        var url = site.Urls.Single();
        var link = h.Run(() => new RemoteLink(h.Api, h.Post));
        try
        {
            // The same link is started again after the refused key, this time with the right one.
            h.Run(() => link.Start(url, "wrong-key"));
            h.WaitFor(() => link.State == RemoteState.Failed, "the refused key");
            Assert.Contains("the website doesn't accept the key", h.Run(() => link.StateText));
            h.Run(() => link.Start(url, "right-key"));
            h.WaitFor(() => link.State == RemoteState.Connected, "the connection");

            var snapshots = new ConcurrentQueue<MachineSnapshot>();
            var log = new ConcurrentQueue<string>();
            ToolpathData? toolpath = null;
            DesktopStatus? status = null;
            // All handlers are registered before StartAsync, so the messages sent on joining are
            // not missed.
            await using var browser = new HubConnectionBuilder().WithUrl(new Uri(new Uri(url), RemoteContract.BrowserHub)).Build();
            browser.On<MachineSnapshot>(RemoteContract.SendSnapshot, snapshots.Enqueue);
            browser.On<LogLine[], bool>(RemoteContract.SendLog, (lines, _) => { foreach (var l in lines) log.Enqueue(l.Text); });
            browser.On<ToolpathData?>(RemoteContract.SendToolpath, t => toolpath = t);
            browser.On<DesktopStatus>(RemoteContract.DesktopStatus, s => status = s);
            await browser.StartAsync();
            h.WaitFor(() => status is { Online: true } && !snapshots.IsEmpty, "the desktop's status and snapshot on joining");

            // The jog shows up as machine X 1 in a snapshot and as a log line with the web prefix.
            var jog = await browser.InvokeAsync<CommandReply>(RemoteContract.Command, new RemoteCommand { Name = RemoteCommands.Jog, Axis = "X", Distance = 1 });
            Assert.True(jog.Done, jog.Text);
            h.WaitFor(() => snapshots.Any(s => s.Machine.X == 1) && log.Contains("From the web: Jog X+1."), "the jog's snapshot and log line");

            var settings = await browser.InvokeAsync<GrblSettingsReply>(RemoteContract.ReadGrblSettings);
            Assert.True(settings.Done, settings.Text);
            Assert.NotEmpty(settings.Settings);

            // The upload is loaded as the session's program, and its toolpath is pushed with the
            // file's name.
            var file = new UploadedFile("part.nc", Encoding.ASCII.GetBytes("G21\nG90\nG1 X5 Y5 F1000\nG0 X0 Y0\n"));
            var upload = await browser.InvokeAsync<UploadReply>(RemoteContract.Upload, file);
            Assert.True(upload.Done, upload.Text);
            h.WaitFor(() => h.Session.Program != null && toolpath?.FileName == "part.nc", "the uploaded file loaded and its toolpath");
        }
        finally
        {
            // The link is disposed through h.Run like its other calls, even when an assertion has
            // failed.
            h.Run(link.Dispose);
        }
    }
}
