/*
 * STAND-IN for the desktop window (CncController.WinForms, WinForms + WebView2), which runs
 * only on Windows. It joins the program's own classes as MainForm does - MachineSession, PageApi,
 * RemoteLink, LanServer - with every session action on one thread of its own, and does the
 * window's part and no more: the terms gate, the simulator panel as console lines, and what
 * closing saves. Its window is the LAN page, served on loopback and opened in a browser.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using CncController.App;

var queue = new BlockingCollection<Action>();
// The window's OnUi: every action runs later, on the one thread that empties the queue.
void Post(Action action)
{
    try { queue.Add(action); } catch (InvalidOperationException) { /* closed */ }
}

var session = new MachineSession(
    AppSettings.Load(AppData.SettingsFile), PositionMemory.Load(AppData.PositionFile),
    AppData.LogFolder, Post);
var settings = session.Settings;
string T(string bosnian, string english) => Texts.T(session.Language, bosnian, english);
session.Logged += (time, text) => Console.WriteLine($"{time:HH:mm:ss}  {text}");
var api = new PageApi(session, Post, AppData.UploadFolder);
var remote = new RemoteLink(api, Post);
remote.StateChanged += () => Console.WriteLine(remote.StateText);
var lan = new LanServer(api, Post, Path.Combine(AppContext.BaseDirectory, "ui"));
using var tick = new Timer(_ => Post(session.Tick), null, 250, 250);
session.Log(T("Program pokrenut.", "Program started."));

// The terms gate, as MainForm.AcceptTerms: nothing else starts until they are accepted.
if (settings.AcceptedTerms < 2)
{
    Console.WriteLine(T("Uslovi korištenja i sigurnost lasera (cijeli tekst je u desktop prozoru).",
        "Terms of use and laser safety (the whole text is in the desktop window)."));
    if (!Ask(T("Prihvataš uslove korištenja i sigurnost lasera? (d/n) ", "Do you accept the terms of use and laser safety? (y/n) ")))
    {
        session.Dispose();
        return;
    }
    settings.AcceptedTerms = 2;
    settings.CheckForUpdates = Ask(T("Provjeravati nove verzije? (d/n) ", "Check for new versions? (y/n) "));
    session.SaveSettings();
}

Post(session.LoadInterruptedJob);
// As MainForm.StartRemote: only with the link switched on and both an address and a key.
if (settings.RemoteEnabled && settings.RemoteUrl is { Length: > 0 } && settings.RemoteKey is { Length: > 0 })
    Post(() => remote.Start(settings.RemoteUrl, settings.RemoteKey));
// As MainForm.StartLanAsync, but bound to loopback: this page is the stand-in's window.
if (settings.LanCode is not { Length: 6 })
{
    settings.LanCode = LanServer.NewCode();
    session.SaveSettings();
}
lan.StartAsync(settings.LanPort, settings.LanCode, IPAddress.Loopback).GetAwaiter().GetResult();
if (lan.State == LanState.Running)
    Console.WriteLine(T($"Stranica: http://127.0.0.1:{lan.Port}/  kod: {settings.LanCode}", $"Page: http://127.0.0.1:{lan.Port}/  code: {settings.LanCode}"));
Console.WriteLine(T("Simulator: speed <n>, autorestart on|off, restart, garble, unplug; kraj: quit",
    "Simulator: speed <n>, autorestart on|off, restart, garble, unplug; end: quit"));

// Ctrl-C and SIGTERM close at once, without the question `quit` asks while a job runs (the LAN
// server's host listens to them too, so Console.CancelKeyPress would not be reached).
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
new Thread(ReadCommands) { IsBackground = true }.Start();
foreach (var action in queue.GetConsumingEnumerable())
    action();
return;

void OnSignal(PosixSignalContext context)
{
    context.Cancel = true;
    Post(Close);
}

// What MainForm.SaveOnExit and Dispose do that is not the window's. Like them, it does not
// disconnect, so a job that is still running is remembered as interrupted for the next start.
void Close()
{
    session.Log(T("Program zatvoren.", "Program closed."));
    Task.Run(lan.StopAsync).Wait(TimeSpan.FromSeconds(3));
    session.SaveSettings();
    remote.Dispose();
    session.Dispose();
    queue.CompleteAdding();
}

// The simulator panel (SimulatorForm): each line does what one of its controls does.
void ReadCommands()
{
    while (Console.ReadLine() is { } line)
    {
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) continue;
        if (words[0] == "quit")
        {
            // As MainForm_FormClosing: asks only while a job is active, and a No keeps the program running.
            var jobActive = new TaskCompletionSource<bool>();
            Post(() => jobActive.SetResult(session.JobActive));
            if (jobActive.Task.Result && !Ask(T("Posao je u toku. Zatvoriti program i prekinuti slanje? (d/n) ", "A job is running. Close the program and stop sending? (y/n) ")))
                continue;
            Post(Close);
            return;
        }
        Post(() => Simulator(words));
    }
}

void Simulator(string[] words)
{
    if (session.Simulator is not { } simulator || !session.IsOpen || !MachineSession.IsSimulatorPort(session.PortName))
    {
        Console.WriteLine(T("Nije spojeno na simulator.", "Not connected to the simulator."));
        return;
    }
    switch (words)
    {
        case ["speed", var text] when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var speed) && speed > 0:
            simulator.TimeScale = speed;
            break;
        case ["autorestart", "on" or "off"]:
            simulator.RestartInterval = words[1] == "on" ? TimeSpan.FromMinutes(15) : null;
            break;
        case ["restart"]: simulator.Restart(); break;
        case ["garble"]: simulator.CorruptNextStatus(); break;
        case ["unplug"]: simulator.Unplug(); break;
        default:
            Console.WriteLine(T("Nepoznata komanda.", "Unknown command."));
            return;
    }
    Console.WriteLine($"Simulator: {simulator.State}, x{simulator.TimeScale}, " + T("restarta: ", "restarts: ") + simulator.Restarts);
}

bool Ask(string question)
{
    Console.Write(question);
    return Console.ReadLine()?.Trim().ToLowerInvariant() is "y" or "yes" or "d" or "da";
}
