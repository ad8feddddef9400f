using System;
using System.Collections.Generic;
using CncController.Remote;
using GrblCore;

namespace CncController.App;

/// <summary>
/// Sends what the remote site displays to the browser: a snapshot of the
/// machine, the machining log and, when a new program is loaded, its picture.
/// From its creation until <see cref="Dispose"/> it notices what the session
/// reports.
/// </summary>
public sealed class PagePublisher : IDisposable
{
    /// <summary>
    /// The most machining-log lines the page is sent on connecting: a few
    /// screens of it. There is no point sending a whole job's log - most of it
    /// scrolled away long ago - and the kilobytes are paid on every reconnect.
    /// </summary>
    public const int LogBufferSize = 300;

    /// <summary>
    /// Only ever touched through the session's events and the flush that posts to the session's
    /// thread, so there is no lock.
    /// </summary>
    private readonly MachineSession _session;
    private readonly PageApi _api;

    /// <summary>
    /// Dirty flags, not copies: any number of changes between flushes cost one snapshot or toolpath
    /// send.
    /// </summary>
    private bool _snapshotDirty;
    private bool _toolpathDirty;
    /// <summary>
    /// Lines not yet sent; cleared on every send, full send or skip, so a line is never sent twice
    /// to the same page.
    /// </summary>
    private readonly List<LogLine> _newLog = new();

    /// <summary>
    /// The reconnect buffer, kept whether or not anything is connected, trimmed to the newest
    /// LogBufferSize lines.
    /// </summary>
    private readonly Queue<LogLine> _recentLog = new();

    /// <param name="api">The page's access to the session.</param>
    /// <param name="recentLog">
    /// Log lines emitted before this publisher was created: the page is sent
    /// this buffer in full on <see cref="SendAll"/>.
    /// </param>
    public PagePublisher(PageApi api, IEnumerable<LogLine> recentLog = null)
    {
        _api = api;
        _session = api.Session;
        foreach (LogLine line in recentLog ?? System.Array.Empty<LogLine>())
            _recentLog.Enqueue(line);
        // Each handler added here is removed in Dispose; a pair missing there would keep this
        // publisher alive and writing after disposal.
        _session.Changed += MarkDirty;
        _session.StatusReceived += OnStatus;
        _session.ProgressChanged += MarkDirty;
        _session.ProgramChanged += OnProgramChanged;
        _session.Logged += OnLogged;
        _api.Changed += MarkDirty;
    }

    private void MarkDirty() => _snapshotDirty = true;

    private void OnStatus(GrblStatus status) => _snapshotDirty = true;

    // A new program: shape, name and length all change.
    private void OnProgramChanged() => _toolpathDirty = _snapshotDirty = true;

    private void OnLogged(System.DateTime time, string text)
    {
        LogLine line = new(time, text);
        _newLog.Add(line);
        _recentLog.Enqueue(line);
        // Trimmed after each line, so the queue holds at most LogBufferSize lines: with 300 kept,
        // line 301 drops the oldest.
        while (_recentLog.Count > LogBufferSize)
            _recentLog.Dequeue();
    }

    /// <summary>
    /// What the browser needs on connecting, whatever its state was: the
    /// picture, the recent machining log and the snapshot. After the whole
    /// picture has been sent, what happens on the machine is sent as it
    /// happens, lines appended and the snapshot replaced.
    /// </summary>
    public void SendAll(System.Action<string, object[]> send)
    {
        // Cleared before sending, because the full buffer already holds these lines; the true flag
        // tells the page to replace its log rather than append.
        _newLog.Clear();
        _toolpathDirty = _snapshotDirty = false;
        send("Toolpath", new object[] { _api.BuildToolpath() });
        send("Log", new object[] { _recentLog.ToArray(), true });
        send("Snapshot", new object[] { _api.BuildSnapshot() });
    }

    /// <summary>What changed since the last call, for the browser to catch up.</summary>
    public void SendChanges(System.Action<string, object[]> send)
    {
        // Called first on every flush, before anything is decided about what to send.
        _api.Ports();
        if (_toolpathDirty)
        {
            _toolpathDirty = false;
            send("Toolpath", new object[] { _api.BuildToolpath() });
        }
        if (_newLog.Count > 0)
        {
            // ToArray copies before Clear, so the queued message keeps its lines after the list is
            // emptied.
            send("Log", new object[] { _newLog.ToArray(), false });
            _newLog.Clear();
        }
        if (_snapshotDirty)
        {
            _snapshotDirty = false;
            send("Snapshot", new object[] { _api.BuildSnapshot() });
        }
    }

    /// <summary>
    /// Drops the new log lines that could not be sent; the page gets the
    /// recent log in full when it next connects.
    /// </summary>
    public void Skip() => _newLog.Clear();

    public void Dispose()
    {
        _session.Changed -= MarkDirty;
        _session.StatusReceived -= OnStatus;
        _session.ProgressChanged -= MarkDirty;
        _session.ProgramChanged -= OnProgramChanged;
        _session.Logged -= OnLogged;
        _api.Changed -= MarkDirty;
    }
}
