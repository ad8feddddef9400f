using System.Collections.Concurrent;
using CncController.App;
using CncController.Remote;

namespace CncController.Tests;

/// <summary>
/// A MachineSession as the window holds it: every action runs on one thread of its own, and
/// settings, position and log live in a temporary folder.
/// </summary>
public sealed class SessionHarness : IDisposable
{
    readonly BlockingCollection<Action> _queue = new();
    readonly Thread _thread;
    readonly Timer _tick;
    int _threadId;

    public string Folder { get; }
    /// <summary>Leaves the folder in place on Dispose, for a second run of the program on it.</summary>
    public bool KeepFolder { get; set; }
    public MachineSession Session { get; }
    public PageApi Api { get; }
    public ConcurrentQueue<string> Log { get; } = new();
    public ConcurrentQueue<string> Notifications { get; } = new();

    public SessionHarness(Action<AppSettings>? configure = null, Func<DateTime>? clock = null, string? folder = null)
    {
        Folder = folder ?? Path.Combine(Path.GetTempPath(), "cnc-tests-" + Guid.NewGuid().ToString("N"));
        _thread = new Thread(() =>
        {
            _threadId = Environment.CurrentManagedThreadId;
            foreach (var action in _queue.GetConsumingEnumerable()) action();
        }) { IsBackground = true, Name = "session" };
        _thread.Start();
        Directory.CreateDirectory(Folder);
        var settings = AppSettings.Load(Path.Combine(Folder, "settings.json"));
        settings.Language = Language.English;
        configure?.Invoke(settings);
        Session = Run(() => new MachineSession(settings, PositionMemory.Load(Path.Combine(Folder, "position.json")),
            Path.Combine(Folder, "logs"), Post, clock!));
        Session.Logged += (_, text) => Log.Enqueue(text);
        Session.Notified += (title, _) => Notifications.Enqueue(title);
        Api = Run(() => new PageApi(Session, Post, Path.Combine(Folder, "web")));
        _tick = new Timer(_ => Post(Session.Tick), null, 250, 250);
    }

    public void Post(Action action)
    {
        if (!_queue.IsAddingCompleted) _queue.TryAdd(action);
    }

    /// <summary>Runs on the session's thread and waits for the answer.</summary>
    public T Run<T>(Func<T> func)
    {
        if (Environment.CurrentManagedThreadId == _threadId) return func();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() => { try { done.SetResult(func()); } catch (Exception e) { done.SetException(e); } });
        return done.Task.WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
    }

    public void Run(Action action) => Run(() => { action(); return true; });

    /// <summary>Waits, with a bound, until the condition holds on the session's thread.</summary>
    public void WaitFor(Func<bool> condition, string what, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!Run(condition))
        {
            if (DateTime.UtcNow > until)
                throw new TimeoutException($"Waited {seconds} s for {what}. Log:{Environment.NewLine}{string.Join(Environment.NewLine, Log)}");
            Thread.Sleep(20);
        }
    }

    /// <summary>A command as the LAN page sends it.</summary>
    public CommandReply Command(RemoteCommand command) => Run(() => Api.Execute(command, LanServer.Origin));

    public MachineSnapshot Snapshot() => Run(Api.BuildSnapshot);

    public bool Logged(string part) => Log.Any(l => l.Contains(part, StringComparison.Ordinal));

    /// <summary>Connects to a simulator port, fast-forwarded, and waits for a trusted, idle machine.</summary>
    public void Connect(string port = MachineSession.SimulatorPortName)
    {
        Assert.True(Run(() => Session.Connect(port)));
        Run(() => Session.Simulator.TimeScale = 20);
        WaitFor(() => Session.CanMove && Session.LastStatus?.State == GrblCore.MachineState.Idle, "a connected, trusted machine");
    }

    public string WriteFile(string name, params string[] lines)
    {
        var path = Path.Combine(Folder, name);
        File.WriteAllLines(path, lines);
        return path;
    }

    public void Dispose()
    {
        _tick.Dispose();
        try { Run(Session.Dispose); } catch (TimeoutException) { }
        _queue.CompleteAdding();
        if (KeepFolder) return;
        try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
