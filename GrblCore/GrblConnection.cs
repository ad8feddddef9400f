using System.Text;

namespace GrblCore;

/// <summary>
/// Talks the classic three-wire Grbl serial protocol over a <see cref="IGrblTransport"/>: a
/// background reader thread, optimistic <c>ok</c>/<c>error</c> accounting, and periodic status
/// polling with <c>?</c>.
/// </summary>
public sealed class GrblConnection : IDisposable
{
    /// <summary>Grbl's receive buffer is 128 bytes on every AVR target.</summary>
    public const int RxBufferSize = 128;

    /// <summary>Grbl's planner block count.</summary>
    public const int PlannerSize = 17;

    /// <summary>Longest line accepted by <see cref="SendLine"/>.</summary>
    public const int MaxLineLength = 126;

    private const byte CtrlX = 0x18;

    /// <summary>The firmware version from the last banner; null until Grbl has announced itself.</summary>
    public GrblVersion? Version { get; private set; }

    public bool IsOpen => _port?.IsOpen ?? false;

    /// <summary>Open and the banner has been seen.</summary>
    public bool IsReady => IsOpen && Version != null;

    /// <summary>Interval between <c>?</c> status requests, in milliseconds.</summary>
    public int StatusIntervalMs
    {
        get => _statusIntervalMs;
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            _statusIntervalMs = value;
            try
            {
                // The timer may be disposed concurrently by Cleanup; the new interval is still
                // kept for the next polling start.
                _statusTimer?.Change(value, value);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>Whether the last banner followed a soft reset sent by this connection.</summary>
    public bool LastStartRequested { get; private set; }

    /// <summary>Lines queued or sent but not yet acknowledged.</summary>
    public int PendingCount
    {
        get
        {
            lock (_sync)
                return _pending.Count + _inFlight.Count;
        }
    }

    public event Action<GrblVersion>? Connected;
    public event Action<DisconnectReason, string?>? Disconnected;
    public event Action<string>? LineReceived;
    public event Action<string>? LineSent;
    public event Action<GrblStatus>? StatusReceived;
    public event Action<string, string?>? Acknowledged;

    /// <param name="portName">e.g. <c>COM3</c> or <c>/dev/ttyUSB0</c>.</param>
    public void Open(string portName, int baudRate)
    {
        if (_port != null)
            throw new InvalidOperationException("Connection is already open.");
        Open(SerialTransport.Open(portName, baudRate));
    }

    /// <summary>Opens against any transport — e.g. a paired Bluetooth device — then waits for the banner.</summary>
    public void Open(IGrblTransport transport)
    {
        if (_port != null)
            throw new InvalidOperationException("Connection is already open.");
        // Resets per-session state so a reopened connection does not inherit a stale version or
        // offset.
        _closing = false;
        Version = null;
        _workOffset = null;
        _softResetSent = false;
        ClearQueues();

        _port = transport;
        _readerThread = new Thread(ReadLoop) { IsBackground = true, Name = "Grbl reader" };
        _readerThread.Start();
        // Grbl prints its banner a few hundred ms after power-on; if we miss it, reset.
        _bannerTimer = new Timer(_ =>
        {
            if (IsOpen && Version == null)
                SoftReset();
        }, null, 2500, Timeout.Infinite);
    }

    public void Close()
    {
        _closing = true;
        Cleanup();
        _readerThread?.Join(1000);
        _readerThread = null;
    }

    public void Dispose() => Close();

    #region Outbound

    /// <summary>Queues a line (a single G/M code word sequence). Never buffers more than Grbl can hold.</summary>
    public void SendLine(string line)
    {
        line = line.Trim();
        if (line.Length == 0)
            return;
        // Capped at 126 so the line plus newline always fits in the 128-byte buffer and Pump can
        // eventually send it.
        if (line.Length > MaxLineLength)
            throw new ArgumentException($"Line is longer than {MaxLineLength} characters.", nameof(line));
        if (!IsReady)
            throw new InvalidOperationException("Grbl is not ready.");
        lock (_sync)
            _pending.Enqueue(line);
        Pump();
    }

    /// <summary>Drops queued-but-unsent lines (real-time overrides and in-flight lines still resolve).</summary>
    public void ClearPending()
    {
        lock (_sync)
            _pending.Clear();
    }

    /// <summary>Real-time <c>!</c>: decelerate all axes to a stop.</summary>
    public void FeedHold() => WriteRealtime((byte)'!');

    /// <summary>Real-time <c>~</c>: resume from hold, or finish a door/alarm-interrupted block.</summary>
    public void CycleStart() => WriteRealtime((byte)'~');

    /// <summary>Real-time <c>?</c>: request a status report (arrives on the normal data stream).</summary>
    public void RequestStatus() => WriteRealtime((byte)'?');

    /// <summary>Real-time ctrl-X: stop, flush buffers, and reboot back into the banner.</summary>
    public void SoftReset()
    {
        // Cleared before sending ctrl-X so neither Pump nor SendLine pushes lines that the reset
        // will discard anyway; IsReady stays false until the new banner.
        ClearQueues();
        Version = null;
        _softResetSent = true;
        WriteRealtime(CtrlX);
    }
    #endregion

    #region Inbound
    private void ReadLoop()
    {
        var port = _port!;
        var reason = DisconnectReason.ReadError;
        string? err = null;
        while (!_closing)
        {
            string? line;
            try
            {
                line = port.ReadLine();
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or OperationCanceledException)
            {
                err = ex.Message;
                break;
            }
            // A null line is treated as a read timeout; the loop only ends on it once the device
            // is gone.
            if (line == null)
            {
                if (!port.IsPresent)
                {
                    reason = DisconnectReason.PortRemoved;
                    break;
                }
                continue;
            }
            line = line.Trim();
            if (line.Length > 0)
                HandleLine(line);
        }

        // When Close is in progress it already runs Cleanup, so Disconnected is raised only for
        // unrequested drops.
        if (!_closing)
        {
            Cleanup();
            Disconnected?.Invoke(reason, err);
        }
    }

    private void HandleLine(string line)
    {
        // Status reports are checked first and never reach LineReceived or the ok/error
        // accounting.
        if (StatusParser.TryParse(line, out var status))
        {
            // Keep the last known work offset so later status lines without WCO still parse WPos.
            if (status.WorkOffset is { } offset)
                _workOffset = offset;
            else if (_workOffset is { } last)
                status = status.WithOffset(last);
            StatusReceived?.Invoke(status);
            return;
        }

        LineReceived?.Invoke(line);

        if (GrblVersion.TryParseBanner(line, out var version))
        {
            // Anything queued was thrown away by the reset.
            ClearQueues();
            _workOffset = null;
            Version = version;
            // Captured before clearing so subscribers can tell a requested reset from a power
            // cycle or spontaneous reboot.
            LastStartRequested = _softResetSent;
            _softResetSent = false;
            StartStatusPolling();
            Connected?.Invoke(version);
            return;
        }

        if (line == "ok" || line.StartsWith("error", StringComparison.OrdinalIgnoreCase))
        {
            string? acknowledged = null;
            lock (_sync)
            {
                // An ok with nothing in flight (e.g. the reply to a line sent before a reset
                // cleared the queues) is still reported, with an empty line.
                if (_inFlight.Count > 0)
                {
                    acknowledged = _inFlight.Dequeue();
                    // Must subtract exactly what Pump added (length + 1), or the byte count drifts
                    // and the buffer either stalls or overflows.
                    _inFlightBytes -= acknowledged.Length + 1;
                }
            }
            Acknowledged?.Invoke(acknowledged ?? "", line == "ok" ? null : line);
            Pump();
        }
    }
    #endregion

    #region Internals
    private readonly object _sync = new();
    private readonly object _writeLock = new();
    private readonly Queue<string> _pending = new();
    private readonly Queue<string> _inFlight = new();
    private int _inFlightBytes;
    private IGrblTransport? _port;
    private Position? _workOffset;
    private Thread? _readerThread;
    private Timer? _statusTimer;
    private Timer? _bannerTimer;
    private int _statusIntervalMs = 500;
    private volatile bool _closing;
    private volatile bool _softResetSent;

    /// <summary>
    /// Fills Grbl's RX buffer using the character-counting protocol: a line is sent only once the
    /// buffer has room for it, and every <c>ok</c>/<c>error</c> retires the oldest in-flight line.
    /// </summary>
    private void Pump()
    {
        var sent = new List<string>();
        lock (_sync)
        {
            // The limit is strict (< 128), so at most 127 bytes are ever outstanding; each line
            // costs its length plus the newline.
            while (Version != null && _pending.Count > 0
                && _inFlightBytes + _pending.Peek().Length + 1 < RxBufferSize)
            {
                var line = _pending.Peek();
                // A failed write leaves the line at the head of _pending so it is retried on the
                // next ok or SendLine rather than lost.
                if (!Write(Encoding.ASCII.GetBytes(line + "\n")))
                    break;
                _pending.Dequeue();
                _inFlight.Enqueue(line);
                _inFlightBytes += line.Length + 1;
                sent.Add(line);
            }
        }
        // Events fire outside the lock so a handler that calls SendLine or ClearPending cannot
        // deadlock or re-enter the pump mid-loop.
        foreach (var line in sent)
            LineSent?.Invoke(line);
    }

    private void WriteRealtime(byte command) => Write([command]);

    private bool Write(byte[] data)
    {
        lock (_writeLock)
        {
            var port = _port;
            if (port == null || !port.IsOpen)
                return false;
            try
            {
                port.Write(data);
                return true;
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException or UnauthorizedAccessException)
            {
                // The reader thread owns disconnect handling; do not race it with port disposal.
                return false;
            }
        }
    }

    private void StartStatusPolling()
    {
        _statusTimer?.Dispose();
        // A due time of zero requests status immediately after the banner, then every
        // StatusIntervalMs.
        _statusTimer = new Timer(_ => RequestStatus(), null, 0, _statusIntervalMs);
    }

    private void ClearQueues()
    {
        lock (_sync)
        {
            _pending.Clear();
            _inFlight.Clear();
            _inFlightBytes = 0;
        }
    }

    private void Cleanup()
    {
        // Exchange makes Cleanup safe to run from both Close and the reader thread without
        // disposing twice.
        Interlocked.Exchange(ref _statusTimer, null)?.Dispose();
        Interlocked.Exchange(ref _bannerTimer, null)?.Dispose();
        if (Interlocked.Exchange(ref _port, null) is { } port)
        {
            // Taking the write lock keeps a Write in progress from using the port while it is
            // disposed.
            lock (_writeLock)
                port.Dispose();
        }
        ClearQueues();
        Version = null;
    }
    #endregion
}
