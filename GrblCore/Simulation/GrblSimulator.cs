using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace GrblCore.Simulation;

/// <summary>
/// An in-process implementation of the GRBL wire protocol, as spoken by V0.8c or V1.1.
/// </summary>
/// <remarks>
/// <para>
/// It implements the protocol state machine: the serial receive buffer, the 17-block planner,
/// <c>error:</c>/<c>ALARM</c> reports, the dollar commands, the real-time commands, and the startup
/// banner after a reset.
/// </para>
/// <para>
/// <b>Time is driven by the clock, not by the host.</b> A background thread advances a stopwatch
/// and moves the axes in proportion to it, scaled by <see cref="TimeScale"/>. Because motion advances
/// on its own, a feed hold decelerates to a stop without the host doing anything — exactly as it would
/// against hardware.
/// </para>
/// <para>
/// Commands are parsed when a complete line has arrived but are <i>executed</i> — planned and
/// reported — only as the machine reaches them. <c>ok</c> and <c>error</c> therefore come back at
/// the speed of the modelled machine.
/// </para>
/// </remarks>
public sealed class GrblSimulator : IDisposable
{
    /// <summary>The V0.8c greeting. A reset prints it after a blank line.</summary>
    public const string Banner = "Grbl 0.8c [\'$\' for help]";

    /// <summary>The V1.1 greeting.</summary>
    public const string Banner11 = "Grbl 1.1h [\'$\' for help]";

    /// <summary>How many blocks the planner holds.</summary>
    public const int PlannerSize = 17;

    private const int RxBufferSize = 127;
    /// <summary>
    /// This limit is counted after comments and whitespace are stripped.
    /// </summary>
    private const int LineBufferSize = 50;
    private const double BootSeconds = 1.0;

    /// <summary>The interval at which the clock thread advances simulated time, in milliseconds.</summary>
    private const int TickMs = 10;

    private const int Axes = 3;
    private const int StartupLines = 2;
    private const int WcoRefreshIdle = 10;
    /// <summary>
    /// These are status reads between WCO: fields, idle and busy respectively.
    /// </summary>
    private const int WcoRefreshBusy = 30;

    /// <summary>An error title meaning the reply has already been sent.</summary>
    private const string Answered = "";

    /// <summary>
    /// One move: a target and the speed to travel at.
    /// </summary>
    private readonly record struct Block(double[] Target, double Speed);

    /// <summary>
    /// One step of a line's execution: a move to plan, or an action (and dwell) run once motion
    /// has drained.
    /// </summary>
    private readonly record struct Step(double[]? Target, double Speed, Action? Apply = null, double Dwell = 0);

    private enum MachineMode
    {
        Idle,
        Queue,
        Cycle,
        Hold,
        Alarm,
        CheckMode,
    }

    private readonly bool _v11;
    private readonly (int Number, double Value, bool Integer, string Desc)[] _settingTable;
    private readonly Dictionary<int, double> _settings;

    private readonly double[][] _coordinates =
    [
        new double[Axes], new double[Axes], new double[Axes],
        new double[Axes], new double[Axes], new double[Axes],
    ];
    private readonly double[] _g28 = new double[Axes];
    private readonly double[] _g30 = new double[Axes];
    private readonly string[] _startupLines = ["", ""];

    // ---------------------------------------------------------------------------------------
    // The serial link — everything GRBL touches from the interrupt context, under one lock.
    // ---------------------------------------------------------------------------------------
    private readonly object _sync = new();
    private readonly StringBuilder _rx = new();

    // ---------------------------------------------------------------------------------------
    // Machine state
    // ---------------------------------------------------------------------------------------
    private MachineMode _mode;
    private double[] _machine;
    private readonly double[] _g92 = new double[Axes];
    private bool _laser;
    private bool _coolant;
    private double _spindle;
    private int _wcoCountdown;
    private double _holdSpeed;
    private bool _lineActive;
    private double _dwellRemaining;

    private readonly Queue<Block> _planner = [];
    private readonly Queue<Step> _steps = [];

    // Parser state.
    private int _motion;
    private bool _absolute = true;
    private bool _inches;
    private int _plane = 17;                   // the exact G17/G18/G19 code, stored verbatim as GRBL does
    private int _coordinateSystem;
    private double[] _parserPosition;          // the position as of the last queued move
    private double _feed;

    // ---------------------------------------------------------------------------------------
    // Port and lifetime
    // ---------------------------------------------------------------------------------------
    private SimulatorPort? _port;
    private bool _unplugged;
    private double _bootRemaining;
    private int _corruptStatuses;

    private double _time;
    private double _timeScale = 1.0;

    private TimeSpan? _restartInterval;
    private double _nextRestartAt;
    private int _restarts;

    private Thread? _clock;
    private volatile bool _running;

    /// <param name="firmware">Which controller to impersonate — GRBL V0.8c by default.</param>
    public GrblSimulator(SimulatedFirmware firmware = SimulatedFirmware.Grbl08c)
    {
        Firmware = firmware;
        _v11 = firmware == SimulatedFirmware.Grbl11;
        _settingTable = _v11 ? SettingTable11 : SettingTable;
        _settings = _settingTable.ToDictionary(s => s.Number, s => s.Value);
        _machine = new double[Axes];
        _parserPosition = new double[Axes];
        _feed = DefaultFeed;
    }

    /// <summary>The firmware being impersonated.</summary>
    public SimulatedFirmware Firmware { get; }

    /// <summary>The greeting of the impersonated firmware.</summary>
    public string BannerText => _v11 ? Banner11 : Banner;

    /// <summary>
    /// V0.8c keeps steps per millimetre in $0–$2, and V1.1 in $100–$102.
    /// </summary>
    private double StepsPerMm(int axis) => _settings[(_v11 ? 100 : 0) + axis];

    /// <summary>
    /// The travel rate of a <c>G0</c> from the parser position to <paramref name="target"/>, capped
    /// in V1.1 so that no axis moves faster than its own $110–$112.
    /// </summary>
    private double SeekRate(double[] target)
    {
        if (!_v11) return _settings[5];
        var length = Distance(_parserPosition, target);
        var rate = double.PositiveInfinity;
        for (var axis = 0; axis < Axes; axis++)
        {
            var share = Math.Abs(target[axis] - _parserPosition[axis]) / length;
            if (share > 0) rate = Math.Min(rate, _settings[110 + axis] / share);
        }
        return double.IsInfinity(rate) ? Math.Min(_settings[110], _settings[111]) : rate;
    }

    private double Acceleration => _v11 ? _settings[120] : _settings[8];
    private double DefaultFeed => _v11 ? 0 : _settings[4];
    private double ArcSegment => _v11 ? 0.1 : _settings[10];
    private bool HomingEnabled => _settings[_v11 ? 22 : 17] != 0;

    private bool AutoStart => _v11 || _settings[14] != 0;

    /// <summary>
    /// How fast machine time passes relative to the wall clock. <c>2.0</c> runs the simulated
    /// machine twice as fast as real time, which makes long fixtures cheap to exercise.
    /// </summary>
    public double TimeScale
    {
        get => Volatile.Read(ref _timeScale);
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
            Volatile.Write(ref _timeScale, value);
        }
    }

    /// <summary>Simulated time elapsed since power-up.</summary>
    public TimeSpan Time
    {
        get { lock (_sync) return TimeSpan.FromSeconds(_time); }
    }

    /// <summary>
    /// The position the machine reports in <c>MPos:</c>. Each axis is quantised to its own
    /// resolution in steps per millimetre.
    /// </summary>
    public Position MachinePosition
    {
        get { lock (_sync) return ToPosition(ReportedMachine()); }
    }

    /// <summary>
    /// The position the machine reports in <c>WPos:</c> — machine position less the active work
    /// coordinate system and <c>G92</c> offsets.
    /// </summary>
    public Position WorkPosition
    {
        get
        {
            lock (_sync) return ToPosition(WorkOf(ReportedMachine()));
        }
    }

    /// <summary>
    /// GRBL's state name as it would appear in the <c>&lt;…&gt;</c> status report —
    /// <c>Idle</c>, <c>Queue</c>, <c>Cycle</c>, <c>Hold</c>, <c>Alarm</c> or <c>Check Mode</c>.
    /// V1.1 spells cycle <c>Run</c> and check mode <c>Check</c>, and reports a hold as
    /// <c>Hold:1</c> while still decelerating and <c>Hold:0</c> once stopped.
    /// </summary>
    public string State
    {
        get { lock (_sync) return StateName; }
    }

    /// <summary>
    /// Whether the laser is actually on. In V0.8c, <c>M3</c>/<c>M4</c> is firing; in V1.1 it also
    /// takes a non-zero spindle speed.
    /// </summary>
    public bool LaserOn
    {
        get { lock (_sync) return _laser && (!_v11 || _spindle > 0); }
    }

    /// <summary>The commanded spindle speed (the <c>S</c> word).</summary>
    public double LaserPower
    {
        get { lock (_sync) return _spindle; }
    }

    /// <summary>True while the simulated controller is still in its post-reset greeting.</summary>
    public bool IsBooting
    {
        get { lock (_sync) return _bootRemaining > 0; }
    }

    /// <summary>Whether a port is currently attached.</summary>
    public bool IsConnected
    {
        get { lock (_sync) return _port != null; }
    }

    /// <summary>The number of restarts the simulator has taken, manual or scheduled.</summary>
    public int Restarts
    {
        get { lock (_sync) return _restarts; }
    }

    /// <summary>
    /// Schedules an automatic restart every interval, or disables it with null. Automatic restarts
    /// re-emit the same banner a manual restart does.
    /// </summary>
    public TimeSpan? RestartInterval
    {
        get { lock (_sync) return _restartInterval; }
        set
        {
            if (value.HasValue && value.Value <= TimeSpan.Zero)
                throw new ArgumentOutOfRangeException(nameof(value), value, "Restart interval must be positive.");

            lock (_sync)
            {
                _restartInterval = value;
                // The first restart falls one interval after the current simulated time. With
                // null, the value is never read.
                _nextRestartAt = _time + (value?.TotalSeconds ?? 0);
            }
        }
    }

    /// <summary>How long until the next scheduled restart, or null when none is scheduled.</summary>
    public TimeSpan? NextRestartIn
    {
        get
        {
            lock (_sync)
                return _restartInterval == null
                    ? null
                    : TimeSpan.FromSeconds(Math.Max(0, _nextRestartAt - _time));
        }
    }

    /// <summary>
    /// Attaches a port. A controller that had been disconnected via <see cref="Unplug"/> is powered
    /// up again first.
    /// </summary>
    /// <param name="resetOnOpen">
    /// Whether opening the port resets the controller, so that the connection is followed by the
    /// greeting after the boot delay. Defaults to <c>false</c>.
    /// </param>
    public SimulatorPort Connect(bool resetOnOpen = false)
    {
        lock (_sync)
        {
            if (_port != null)
                throw new InvalidOperationException("The simulator is already connected.");

            // A cable reconnect powers the machine up with no boot delay, so it is silent until a
            // reset.
            if (_unplugged)
            {
                _unplugged = false;
                PowerUp();
                _bootRemaining = 0;
            }

            _port = new SimulatorPort(this);

            // Opening with a reset powers up again and delays the greeting by one boot period.
            if (resetOnOpen)
            {
                PowerUp();
                _bootRemaining = BootSeconds;
            }

            return _port;
        }
    }

    /// <summary>
    /// Restarts the controller as a power cycle would: position and parser state are cleared,
    /// settings are kept, and the greeting is printed after the boot delay.
    /// </summary>
    public void Restart()
    {
        lock (_sync)
        {
            if (_unplugged)
                return;

            _restarts++;
            PowerUp();
            _bootRemaining = BootSeconds;
        }
    }

    /// <summary>
    /// Cuts power. Nothing is said and nothing is answered, exactly as with a controller whose
    /// cable is pulled; <see cref="Connect"/> restores it.
    /// </summary>
    public void Unplug()
    {
        lock (_sync)
        {
            // The port is told first, then the machine state is wiped with no boot pending, so no
            // banner is printed.
            _port?.Unplug();
            _unplugged = true;
            PowerUp();
            _bootRemaining = 0;
        }
    }

    /// <summary>Garbles the next status report.</summary>
    public void CorruptNextStatus()
    {
        lock (_sync) _corruptStatuses++;
    }

    /// <summary>
    /// Starts the clock. The simulated machine runs even with no port attached — a controller
    /// drains its planner whether or not anyone is reading it.
    /// </summary>
    public void Start()
    {
        lock (_sync)
        {
            if (_clock != null)
                return;

            _running = true;
            _clock = new Thread(ClockLoop) { IsBackground = true, Name = "Grbl simulator" };
            _clock.Start();
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // The flag is cleared before the join so the loop exits. The join waits at most a second.
        _running = false;
        _clock?.Join(1000);
        _clock = null;

        SimulatorPort? port;
        // The port is read under the lock but disposed outside it.
        lock (_sync) port = _port;
        port?.Dispose();
    }

    private void ClockLoop()
    {
        var stopwatch = Stopwatch.StartNew();
        var last = stopwatch.Elapsed;

        while (_running)
        {
            Thread.Sleep(TickMs);

            var now = stopwatch.Elapsed;
            // Real elapsed time is scaled, so at a scale of 2.0 each tick of about 10 ms advances
            // about 20 ms of machine time.
            Advance((now - last) * TimeScale);
            last = now;
        }
    }

    /// <summary>Advances simulated time directly, for deterministic use without the clock thread.</summary>
    public void Advance(TimeSpan elapsed)
    {
        var seconds = elapsed.TotalSeconds;
        if (seconds <= 0)
            return;

        lock (_sync)
        {
            if (_unplugged) return;

            _time += seconds;

            // During boot nothing else advances: no motion, dwell or scheduled restart. The
            // greeting is printed once the delay ends.
            if (_bootRemaining > 0)
            {
                _bootRemaining -= seconds;
                if (_bootRemaining <= 0)
                {
                    _bootRemaining = 0;
                    Announce();
                }
                return;
            }

            // A scheduled restart fires as time crosses the boundary — including one that arrives
            // mid-line.
            if (_restartInterval is { } interval && _time >= _nextRestartAt)
            {
                _nextRestartAt += interval.TotalSeconds;
                _restarts++;
                PowerUp();
                _bootRemaining = BootSeconds;
                return;
            }

            // A dwell counts down the whole elapsed interval before motion is advanced.
            if (_dwellRemaining > 0)
                _dwellRemaining = Math.Max(0, _dwellRemaining - seconds);

            Move(seconds);

            // Steps waiting for motion to drain run as soon as it has, not on the next host poll.
            ProcessInput();
        }
    }

    // ---------------------------------------------------------------------------------------
    // The wire
    // ---------------------------------------------------------------------------------------

    internal void Receive(SimulatorPort port, byte[] data)
    {
        lock (_sync)
        {
            // Bytes from a detached port, or sent while unplugged or booting, are dropped
            // entirely.
            if (port != _port || _unplugged || _bootRemaining > 0) return;

            foreach (var b in data)
            {
                switch (b)
                {
                    // Real-time characters act the moment they arrive, even in the middle of a
                    // line, and never enter the receive buffer.
                    case (byte)'?': ReportStatus(); break;
                    case (byte)'!': FeedHold(); break;
                    case (byte)'~': CycleStart(); break;
                    case 0x18: SoftReset(); break; // ctrl-x
                    default:
                        // Grbl keeps reading the current line while no earlier line waits to
                        // run, so bytes are silently dropped only once 127 wait behind such a line.
                        if (_rx.Length >= RxBufferSize) ProcessInput();
                        if (_rx.Length < RxBufferSize || !_lineActive)
                            _rx.Append((char)b);
                        break;
                }
            }

            // Parsing runs after the whole chunk is stored, so one write can complete several
            // lines.
            ProcessInput();
        }
    }

    internal void Detach(SimulatorPort port)
    {
        lock (_sync)
        {
            if (_port == port)
                _port = null;
        }
    }

    private void Output(string line)
    {
        // Nothing is transmitted while the controller is booting.
        if (_bootRemaining <= 0)
            _port?.Deliver(line);
    }

    /// <summary>
    /// The banner a reset prints: a blank line, the greeting, and the unlock hint when the machine
    /// is in alarm. On V1.1 the hint is a <c>[MSG:]</c>.
    /// </summary>
    private void Announce()
    {
        Output("");
        Output(BannerText);
        if (_mode == MachineMode.Alarm)
            Output(_v11 ? "[MSG:'$H'|'$X' to unlock]" : "['$H'|'$X' to unlock]");
    }

    private void PowerUp()
    {
        _machine = new double[Axes];
        ClearRam();
        // With homing enabled, a power-up starts in alarm until $H or $X.
        _mode = HomingEnabled ? MachineMode.Alarm : MachineMode.Idle;
    }

    private void SoftReset()
    {
        // The mode is read before the reset clears state.
        var wasInCycle = _mode is MachineMode.Cycle or MachineMode.Hold;

        ClearRam();

        // A reset during a cycle abandons work whose position is unknown.
        if (wasInCycle)
        {
            Output(_v11 ? "ALARM:3" : "ALARM: Abort during cycle");
            _mode = MachineMode.Alarm;
        }
        else if (_mode != MachineMode.Alarm)
        {
            _mode = MachineMode.Idle;
        }

        Announce();
    }

    private void ClearRam()
    {
        _rx.Clear();
        _planner.Clear();
        _steps.Clear();
        _lineActive = false;
        _dwellRemaining = 0;
        _holdSpeed = 0;
        _laser = _coolant = false;
        _spindle = 0;
        _wcoCountdown = 0;
        Array.Clear(_g92);
        _motion = 0;
        _absolute = true;
        _inches = false;
        _plane = 17;
        _coordinateSystem = 0;
        _feed = DefaultFeed;
        // The parser restarts from the machine's actual position, which may be partway along a
        // move.
        _parserPosition = (double[])_machine.Clone();
    }

    private void FeedHold()
    {
        if (_mode != MachineMode.Cycle) return;

        _mode = MachineMode.Hold;
        // A hold decelerates from the speed of the block currently being run, or from zero if none
        // is queued.
        _holdSpeed = _planner.Count > 0 ? _planner.Peek().Speed : 0;
    }

    private void CycleStart()
    {
        // Each of these modes starts a cycle only when the planner holds a block; a cycle start
        // with an empty planner changes nothing.
        if (_mode is MachineMode.Idle or MachineMode.Queue or MachineMode.Hold && _planner.Count > 0)
            _mode = MachineMode.Cycle;
    }

    private void ReportStatus()
    {
        var machine = ReportedMachine();
        var work = WorkOf(machine);

        var report = _v11 ? Status11(machine, work)
            : $"<{StateName},MPos:{N(machine[0])},{N(machine[1])},{N(machine[2])},WPos:{N(work[0])},{N(work[1])},{N(work[2])}>";

        if (_corruptStatuses > 0)
        {
            _corruptStatuses--;
            // A garbled report keeps its first third, skips the next six characters and resumes. A
            // 60-character report keeps characters 0–19 and continues from 26.
            report = report[..(report.Length / 3)] + report[(report.Length / 3 + 6)..];
        }

        Output(report);
    }

    /// <summary>
    /// V1.1's report: the machine or work position as selected by bit 0 of <b>$10</b>,
    /// <c>FS:</c> feed and spindle, and a periodic <c>WCO:</c> work offset.
    /// </summary>
    private string Status11(double[] machine, double[] work)
    {
        // Bit 0 of $10 selects machine position; otherwise work position is reported.
        var position = ((int)_settings[10] & 1) != 0
            ? "MPos:" + Triple(machine) : "WPos:" + Triple(work);

        var busy = _mode is MachineMode.Cycle or MachineMode.Hold;
        // Planner speeds are in mm/s; the report shows mm/min, and shows 0 when not running.
        var feed = _mode == MachineMode.Cycle && _planner.Count > 0 ? _planner.Peek().Speed * 60 : 0;
        var report = $"<{StateName}|{position}|FS:{feed:0},{(_laser ? _spindle : 0):0}";

        // GRBL reports the work offset on a countdown rather than every time — refreshing only every
        // ten idle status reads and every thirty while busy.
        if (_wcoCountdown <= 0)
        {
            var offsets = new double[Axes];
            for (var axis = 0; axis < Axes; axis++)
                offsets[axis] = machine[axis] - work[axis];

            report += "|WCO:" + Triple(offsets);
            _wcoCountdown = busy ? WcoRefreshBusy : WcoRefreshIdle;
        }
        _wcoCountdown--;

        return report + ">";
    }

    private string StateName => _mode switch
    {
        MachineMode.Idle => "Idle",
        MachineMode.Queue => "Queue",
        MachineMode.Cycle => _v11 ? "Run" : "Cycle",
        // V1.1 reports Hold:1 while still decelerating and Hold:0 once stopped.
        MachineMode.Hold => _v11 ? (_holdSpeed > 0 ? "Hold:1" : "Hold:0") : "Hold",
        MachineMode.Alarm => "Alarm",
        _ => _v11 ? "Check" : "Check Mode",
    };

    /// <summary>Machine position as GRBL reports it, quantised one axis at a time at that axis's own resolution.</summary>
    private double[] ReportedMachine()
    {
        var reported = new double[Axes];
        for (var axis = 0; axis < Axes; axis++)
        {
            var stepsPerMm = StepsPerMm(axis);
            // Reports show whole steps. At 250 steps/mm, 1.2345 mm becomes 308.625 steps, then
            // 309, which is reported as 1.236. A zero resolution reports the raw value.
            reported[axis] = stepsPerMm > 0
                ? Math.Round(_machine[axis] * stepsPerMm) / stepsPerMm
                : _machine[axis];
        }

        return reported;
    }

    /// <summary>
    /// Work position of a machine position — subtracting the active work coordinate system and
    /// the <c>G92</c> offset.
    /// </summary>
    private double[] WorkOf(double[] machine)
    {
        var work = new double[Axes];
        for (var axis = 0; axis < Axes; axis++)
            work[axis] = machine[axis] - _coordinates[_coordinateSystem][axis] - _g92[axis];

        return work;
    }

    // ---------------------------------------------------------------------------------------
    // Motion
    // ---------------------------------------------------------------------------------------

    private void Move(double seconds)
    {
        while (seconds > 1e-12 && _mode is MachineMode.Cycle or MachineMode.Hold && _planner.Count > 0)
        {
            var block = _planner.Peek();
            var distance = Distance(_machine, block.Target);

            // Zero-length or zero-speed blocks complete at once, so they consume no time and
            // cannot stall the loop.
            if (distance < 1e-9 || block.Speed <= 0)
            {
                FinishBlock(block);
                continue;
            }

            if (_mode == MachineMode.Cycle)
            {
                var travel = block.Speed * seconds;

                if (travel >= distance)
                {
                    // Leftover time carries into the next block within the same tick, so a tick
                    // never loses motion at a block boundary.
                    seconds -= distance / block.Speed;
                    FinishBlock(block);
                }
                else
                {
                    MoveToward(block.Target, travel / distance);
                    seconds = 0;
                }
            }
            else
            {
                // Once stopped, a V1.1 hold moves nothing further until a cycle start.
                if (_v11 && _holdSpeed <= 0) break; // a V1.1 "Hold:0" is stopped
                // The floor keeps a zero acceleration setting from dividing by zero.
                var acceleration = Math.Max(Acceleration, 0.001);
                var initial = _holdSpeed;
                // Deceleration never runs past the moment the speed reaches zero. From 10 mm/s at
                // 20 mm/s² that is 0.5 s, covering 2.5 mm.
                var elapsed = Math.Min(seconds, initial / acceleration);
                var travelled = initial * elapsed - acceleration * elapsed * elapsed / 2;

                if (travelled >= distance)
                {
                    // This is the smaller root of v·t − a·t²/2 = d, the moment the block's end is
                    // reached while slowing. With v = 10 mm/s, a = 20 mm/s² and d = 2 mm: √(100 −
                    // 80) ≈ 4.47, so t ≈ 0.276 s, and the speed carried into the next block is ≈
                    // 4.47 mm/s.
                    var time = (initial - Math.Sqrt(Math.Max(0, initial * initial - 2 * acceleration * distance))) / acceleration;
                    _holdSpeed = initial - acceleration * time;
                    seconds -= time;
                    FinishBlock(block);
                }
                else
                {
                    MoveToward(block.Target, travelled / distance);
                    _holdSpeed = initial - acceleration * elapsed;
                    seconds -= elapsed;
                }

                // The speed is zeroed below a tiny threshold so rounding cannot leave the axes
                // creeping forever.
                if (_holdSpeed <= 1e-9)
                {
                    _holdSpeed = 0;
                    // V1.1 keeps Hold with blocks still queued, while V0.8c drops to Queue, or to
                    // Idle when nothing is left.
                    if (_v11 && _planner.Count > 0) break; // stays in Hold:0 and waits to be restarted
                    _mode = _planner.Count > 0 ? MachineMode.Queue : MachineMode.Idle;
                }
            }
        }

        // Running out of blocks ends a cycle or hold, whichever it was.
        if (_mode is MachineMode.Cycle or MachineMode.Hold && _planner.Count == 0)
            _mode = MachineMode.Idle;
    }

    private void FinishBlock(Block block)
    {
        _machine = (double[])block.Target.Clone();
        _planner.Dequeue();

        // Everything that was waiting behind the finished move runs as soon as motion stops,
        // rather than at the next host poll.
        ProcessInput();
    }

    private void MoveToward(double[] target, double fraction)
    {
        for (var axis = 0; axis < Axes; axis++)
            _machine[axis] += (target[axis] - _machine[axis]) * fraction;
    }

    private static double Distance(double[] a, double[] b)
    {
        var sum = 0.0;
        for (var axis = 0; axis < Axes; axis++)
            sum += (b[axis] - a[axis]) * (b[axis] - a[axis]);

        return Math.Sqrt(sum);
    }

    // ---------------------------------------------------------------------------------------
    // Command interpretation
    // ---------------------------------------------------------------------------------------

    private void ProcessInput()
    {
        while (true)
        {
            // While a line is active, no later line is parsed; buffered input waits in the receive
            // buffer.
            if (_lineActive)
            {
                if (!RunSteps())
                    return;

                _lineActive = false;
                Output("ok");
                continue;
            }

            int end = -1;
            for (int i = 0; i < _rx.Length; i++)
            {
                // Either CR or LF ends a line. A CR LF pair therefore yields an extra empty line,
                // which is answered with its own ok.
                if (_rx[i] == '\n' || _rx[i] == '\r') { end = i; break; }
            }
            if (end < 0)
                return;

            var line = _rx.ToString(0, end);
            _rx.Remove(0, end + 1);
            ExecuteLine(line);
        }
    }

    private bool RunSteps()
    {
        while (_steps.Count > 0)
        {
            // A dwell blocks every later step, moves included.
            if (_dwellRemaining > 0) return false;

            var step = _steps.Peek();

            if (step.Target is { } target)
            {
                // A full planner holds the line back until a block finishes.
                if (_planner.Count >= PlannerSize)
                    return false;

                _planner.Enqueue(new Block(target, step.Speed));

                // Only the first move from Idle changes the mode. With V0.8c auto start off
                // ($14=0), moves wait in Queue for a cycle start.
                if (_mode == MachineMode.Idle)
                    _mode = AutoStart ? MachineMode.Cycle : MachineMode.Queue;
            }
            else
            {
                // Actions wait until all earlier motion has drained.
                if (_planner.Count > 0)
                    return false;

                step.Apply?.Invoke();
                _dwellRemaining = step.Dwell;
            }

            _steps.Dequeue();
        }

        // The line is complete only when its last dwell has also elapsed.
        return _dwellRemaining <= 0;
    }

    private void ExecuteLine(string raw)
    {
        var line = new StringBuilder();
        bool comment = false;
        foreach (var ch in raw)
        {
            if (comment) { if (ch == ')') comment = false; continue; }
            if (ch == '(') { comment = true; continue; }
            if (ch == ';') break;
            if (ch <= 32 || ch == '/') continue; // spaces and control characters, block delete
            line.Append(char.ToUpperInvariant(ch));
        }

        // The length is checked after comments, spaces and block deletes are removed, and before
        // anything else. Dollar commands bypass the alarm lock, which is how $X and $H stay
        // reachable.
        string? error = line.Length > LineBufferSize ? "Line overflow"
            : line.Length == 0 ? null
            : line[0] == '$' ? SystemCommand(line.ToString())
            : _mode == MachineMode.Alarm ? "Alarm lock"
            : GCode(line.ToString());

        if (error != null)
        {
            // A rejected line discards every step it had queued, so none of its moves or deferred
            // actions run.
            _steps.Clear();
            // Titles marked as answered produce no further reply.
            if (error.Length > 0)
                Output(_v11 ? $"error:{ErrorCodes11.GetValueOrDefault(error, 20)}" : "error: " + error);
            return;
        }

        // A line with queued steps gets its ok only after all of them have run. This is what paces
        // the host to the machine's speed.
        if (_steps.Count > 0)
        {
            _lineActive = true;
        }
        else
        {
            Output("ok");
        }
    }

    private string? SystemCommand(string line)
    {
        switch (line)
        {
            case "$$":
                foreach (var (settingNumber, _, integer, desc) in _settingTable)
                {
                    var settingValue = _settings[settingNumber];
                    var shown = integer ? ((int)settingValue).ToString(CultureInfo.InvariantCulture) : N(settingValue);
                    if (_v11)
                        Output($"${settingNumber}={shown}");
                    else
                        Output($"${settingNumber}={shown} ({string.Format(CultureInfo.InvariantCulture, desc, Convert.ToString((int)settingValue, 2).PadLeft(8, '0'))})");
                }
                break;

            case "$#":
                for (var system = 0; system < _coordinates.Length; system++)
                    Output($"[G{54 + system}:{Triple(_coordinates[system])}]");
                Output("[G28:" + Triple(_g28) + "]");
                Output("[G30:" + Triple(_g30) + "]");
                Output("[G92:" + Triple(_g92) + "]");
                break;

            case "$G":
                // A cancelled motion mode (−1) is shown as G80.
                var motion = _motion < 0 ? "G80" : $"G{_motion}";
                var scale = _inches ? 25.4 : 1.0;
                var parserLine = $"{motion} G{54 + _coordinateSystem} G{_plane} G{(_inches ? 20 : 21)} G{(_absolute ? 90 : 91)} "
                    + $"G94 M0 M{(_laser ? 3 : 5)} M{(_coolant ? 8 : 9)} T0 F{N(_feed / scale)}";
                Output(_v11 ? $"[GC:{parserLine} S{_spindle:0}]" : $"[{parserLine}]");
                break;

            case "$N":
                for (var profile = 0; profile < StartupLines; profile++)
                    Output($"$N{profile}={_startupLines[profile]}");
                break;

            case "$C":
                if (_mode != MachineMode.CheckMode)
                {
                    if (_mode != MachineMode.Idle)
                        return "Busy or queue not empty";

                    _mode = MachineMode.CheckMode;
                    Output("[Enabled]");
                }
                else
                {
                    Output("[Disabled]");
                    Output("ok");
                    // Leaving check mode answers ok itself and then soft-resets, which prints the
                    // banner after the ok.
                    SoftReset();
                    return Answered; // ok already sent
                }
                break;

            case "$X":
                if (_mode == MachineMode.Alarm)
                {
                    Output(_v11 ? "[MSG:Caution: Unlocked]" : "[Caution: Unlocked]");
                    _mode = MachineMode.Idle;
                }
                break;

            case "$H":
                if (!HomingEnabled)
                    return "Setting disabled";
                if (_mode is not (MachineMode.Idle or MachineMode.Alarm))
                    return "Busy or queue not empty";

                // Homing is modelled as an instant return to machine zero.
                _machine = new double[Axes];
                _parserPosition = new double[Axes];
                _mode = MachineMode.Idle;
                break;

            case "$":
                // V1.1 answers the bare dollar with a single HLP: line.
                if (_v11)
                {
                    Output("[HLP:$$ $# $G $I $N $x=val $Nx=line $J=line $SLP $C $X $H ~ ! ? ctrl-x]");
                }
                else
                {
                    for (var help = 0; help < HelpText.Length; help++)
                        Output(HelpText[help]);
                }
                break;

            default:
                // A dollar-number statement.
                var index = 1;
                // $N statements set startup lines; other $-number statements set settings.
                if (line[1] == 'N') index++;

                var equals = line.IndexOf('=');
                if (equals < 0)
                {
                    // A $ followed by an integer without '=' is a valid form but unsupported;
                    // anything else there is a bad number.
                    return int.TryParse(line[index..], NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                        ? "Unsupported statement" : "Bad number format";
                }

                if (!int.TryParse(line[index..equals], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                    return "Bad number format";

                var text = line[(equals + 1)..];

                if (line[1] == 'N')
                {
                    // Only startup line slots 0 and 1 exist.
                    if (number is < 0 or >= StartupLines)
                        return "Invalid statement";

                    _startupLines[number] = text;
                    break;
                }

                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    return "Bad number format";

                // Only numbers already in the table can be set; a new number is never added.
                if (!_settings.ContainsKey(number))
                    return "Invalid statement";
                if (value < 0)
                    return "Value < 0.0";
                // $3 in V0.8c and $0 in V1.1 hold the step pulse, which must be at least 3.
                if (number == (_v11 ? 0 : 3) && value < 3)
                    return "Value < 3 usec";   // the step pulse may not be under three microseconds

                _settings[number] = value;
                break;
        }

        return null;
    }

    private string? GCode(string line)
    {
        // Tokenise: a letter followed by a decimal number. Anything else is a hard error, as in GRBL.
        var tokens = new List<(char Letter, decimal Value)>();
        int i = 0;
        while (i < line.Length)
        {
            var letter = line[i++];
            if (letter is < 'A' or > 'Z') return "Expected command letter";

            var begin = i;
            while (i < line.Length && (char.IsAsciiDigit(line[i]) || line[i] is '+' or '-' or '.'))
                i++;

            // An empty number after a letter fails here, so a bare letter is a bad number format.
            if (!decimal.TryParse(line[begin..i], NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                return "Bad number format";

            tokens.Add((letter, number));
        }

        // ---- modal groups ----
        int? motion = null;
        decimal? nonModal = null;
        bool machineCoordinates = false;    // G53
        bool? laser = null;
        bool? coolant = null;
        bool programEnd = false;            // M2/M30
        var values = new Dictionary<char, double>();

        foreach (var (letter, amount) in tokens)
        {
            switch (letter)
            {
                case 'G':
                    switch (amount)
                    {
                        case 0:
                        case 1:
                        case 2:
                        case 3:
                            // In a word list with several motion words, the last one wins.
                            motion = (int)amount;
                            break;
                        case 4:
                        case 10:
                        case 28:
                        case 30:
                        case 28.1m:
                        case 30.1m:
                        case 92:
                        case 92.1m:
                            // Only one non-modal word is allowed per line.
                            if (nonModal != null) return "Modal group violation";
                            nonModal = amount;
                            break;
                        case 53:
                            machineCoordinates = true;
                            break;
                        case 17:
                        case 18:
                        case 19:
                            // The plane changes as soon as the word is parsed, even if a later
                            // word on the same line fails.
                            _plane = (int)amount;   // the exact word, for a round-trip through $G
                            break;
                        case 20:
                            _inches = true;
                            break;
                        case 21:
                            _inches = false;
                            break;
                        // The guard rejects fractional words such as 54.1, which fall through to
                        // unsupported.
                        case >= 54 and <= 59 when amount == decimal.Truncate(amount):
                            _coordinateSystem = (int)amount - 54;
                            // The offset has changed, so it is reported on the next status read.
                            _wcoCountdown = 0;   // the offset is now known — report it on the next status read
                            break;
                        case 80:
                            motion = -1;
                            break;
                        case 90:
                            _absolute = true;
                            break;
                        case 91:
                            _absolute = false;
                            break;
                        case 93:
                        case 94:
                            break;
                        default:
                            return "Unsupported statement";
                    }
                    break;

                case 'M':
                    switch (amount)
                    {
                        case 0 or 1:
                            // Program pause and optional stop are accepted and ignored.
                            break;
                        case 2 or 30: programEnd = true; break;
                        case 3 or 4: laser = true; break;
                        case 5: laser = false; break;
                        case 8: coolant = true; break;
                        case 9: coolant = false; break;
                        default: return "Unsupported statement";
                    }
                    break;

                case 'F':
                case 'S':
                case 'T':
                case 'X':
                case 'Y':
                case 'Z':
                case 'I':
                case 'J':
                case 'K':
                case 'L':
                case 'P':
                case 'R':
                    values[letter] = (double)amount;
                    break;

                case 'N':
                    break;

                default:
                    return "Unsupported statement";
            }
        }

        // G20/G21 are modal; this scale converts the line's lengths and rates to millimetres.
        var scale = _inches ? 25.4 : 1.0;

        // Feed is kept in millimetres per minute; under G20, F10 is stored as 254.
        if (values.TryGetValue('F', out var requestedFeed))
        {
            // A zero or negative F is rejected before anything from this line is applied.
            if (requestedFeed <= 0) return "Invalid statement";
            _feed = requestedFeed * scale;
        }
        if (values.TryGetValue('S', out var power))
        {
            if (power < 0) return "Value < 0.0";
            // S, M3/M4/M5 and M8/M9 take effect as queued actions, so they change only after
            // earlier motion has finished, and not at all in check mode.
            Sync(() => _spindle = power);
        }
        if (laser is { } on) Sync(() => _laser = on);
        if (coolant is { } cool) Sync(() => _coolant = cool);

        bool hasCoordinates = values.ContainsKey('X') || values.ContainsKey('Y') || values.ContainsKey('Z');
        bool axisWordsUsed = false;

        if (nonModal is { } word)
        {
            switch (word)
            {
                // P is in seconds. The dwell waits behind all earlier motion because action steps
                // only run on an empty planner.
                case 4: _steps.Enqueue(new Step(null, 0, null, values.GetValueOrDefault('P'))); break; // dwell seconds
                case 10:
                    if (values.GetValueOrDefault('L') != 2) return "Unsupported statement";
                    var system = (int)values.GetValueOrDefault('P');
                    if (system is < 0 or > 6) return "Invalid statement";
                    // P0 means the active system; P1 to P6 select G54 to G59.
                    var offsets = _coordinates[system == 0 ? _coordinateSystem : system - 1];
                    ForEachAxis(values, (axis, v) => offsets[axis] = v * scale);
                    // Marking the line as handled keeps its axis words from also being taken as a
                    // motion target.
                    axisWordsUsed = true;
                    _wcoCountdown = 0;   // the offset is now known — report it on the next status read
                    break;

                case 28:
                case 30:
                    // Seek through the optional intermediate point to the stored position.
                    if (hasCoordinates)
                    {
                        var via = Target(values, scale, false);
                        AddMove(via, SeekRate(via));
                    }
                    // The stored position is cloned so a later G28.1 or G30.1 cannot alter a move
                    // already queued.
                    var stored = (double[])(word == 28 ? _g28 : _g30).Clone();
                    AddMove(stored, SeekRate(stored));
                    axisWordsUsed = true;
                    break;

                case 28.1m:
                    Array.Copy(_parserPosition, _g28, Axes);
                    break;

                case 30.1m:
                    Array.Copy(_parserPosition, _g30, Axes);
                    break;

                case 92:
                    // Re-anchors the coordinate system at the current position.
                    ForEachAxis(values, (axis, v) => _g92[axis] = _parserPosition[axis] - _coordinates[_coordinateSystem][axis] - v * scale);
                    axisWordsUsed = true;
                    _wcoCountdown = 0;   // the offset is now known — report it on the next status read
                    break;

                case 92.1m:
                    Array.Clear(_g92);
                    _wcoCountdown = 0;   // the offset is now known — report it on the next status read
                    break;
            }
        }

        // The motion mode is modal: it persists to later lines that carry only axis words.
        if (motion != null)
            _motion = motion.Value;

        if (hasCoordinates && !axisWordsUsed)
        {
            // G80 cancels motion, so axis words with no motion mode are an error.
            if (_motion < 0)
                return "Invalid statement";

            // G0 needs no feed; G1, G2 and G3 need a positive feed, which V1.1 never has by
            // default.
            if (_motion is 1 or 2 or 3 && _feed <= 0)
                return "Undefined feed rate";

            var target = Target(values, scale, machineCoordinates);

            if (_motion is 2 or 3)
            {
                var arcError = AddArc(target, values, scale);
                if (arcError != null) return arcError;
            }
            else
            {
                AddMove(target, _motion == 0 ? SeekRate(target) : _feed);
            }
        }

        // Program end resets these modal states at once, while laser and coolant switch off only
        // after the motion queued before it.
        if (programEnd)
        {
            _absolute = true;
            _plane = 17;
            _coordinateSystem = 0;
            Sync(() => _laser = _coolant = false);
        }

        return null;
    }

    private void Sync(Action apply)
    {
        // In check mode nothing is switched, as nothing moves.
        if (_mode != MachineMode.CheckMode)
            _steps.Enqueue(new Step(null, 0, apply));
    }

    /// <summary>The absolute target for a line, or machine coordinates for <c>G53</c>.</summary>
    private double[] Target(Dictionary<char, double> values, double scale, bool machineCoordinates)
    {
        // Axes not named on the line keep the parser position; in G91 the named ones add to it.
        var target = (double[])_parserPosition.Clone();

        ForEachAxis(values, (axis, v) =>
        {
            v *= scale;
            // G53 targets are machine coordinates and ignore both the work offset and the G92
            // offset.
            if (machineCoordinates) target[axis] = v;
            else if (_absolute) target[axis] = v + _coordinates[_coordinateSystem][axis] + _g92[axis];
            else target[axis] += v;
        });

        return target;
    }

    private static void ForEachAxis(Dictionary<char, double> values, Action<int, double> action)
    {
        if (values.TryGetValue('X', out var x)) action(0, x);
        if (values.TryGetValue('Y', out var y)) action(1, y);
        if (values.TryGetValue('Z', out var z)) action(2, z);
    }

    /// <summary>Queues a move and records it as the parser's latest position.</summary>
    /// <param name="target">The move's end point.</param>
    /// <param name="mmPerMinute">The travel rate — GRBL's distinction between a seek and a cut.</param>
    private void AddMove(double[] target, double mmPerMinute)
    {
        // In check mode the parser position still advances, so later relative moves and arcs
        // validate correctly, but nothing is queued to move.
        if (_mode != MachineMode.CheckMode)
            _steps.Enqueue(new Step(target, mmPerMinute / 60));

        // The parser position runs ahead of the machine; later targets are computed from it, not
        // from where the axes currently are.
        _parserPosition = target;
    }

    /// <summary>
    /// Expands a G2/G3 into straight segments, as GRBL does.
    /// </summary>
    /// <returns>An error title, or null.</returns>
    private string? AddArc(double[] target, Dictionary<char, double> values, double scale)
    {
        // Each plane maps to its two arc axes, the axis for linear helix travel, and the offset
        // letters for the centre.
        var (axis0, axis1, axis2, off0, off1) = _plane switch
        {
            18 => (2, 0, 1, 'K', 'I'),
            19 => (1, 2, 0, 'J', 'K'),
            _ => (0, 1, 2, 'I', 'J'),
        };

        var start = _parserPosition;
        var clockwise = _motion == 2;
        double centreOffset0, centreOffset1;

        if (values.TryGetValue('R', out var rawRadius))
        {
            // R form: the sign of R and the direction select one of four circles.
            var radius = rawRadius * scale;
            var d0 = target[axis0] - start[axis0];
            var d1 = target[axis1] - start[axis1];
            var chord = Math.Sqrt(d0 * d0 + d1 * d1);
            var disc = 4 * radius * radius - d0 * d0 - d1 * d1;

            // A zero chord, or a radius shorter than half the chord, has no circle through both
            // points.
            if (chord == 0 || disc < 0)
                return "Invalid radius";

            // R form: the centre lies on the chord's perpendicular bisector, at ±√(4r² − d²)/d
            // half-chords from its midpoint. From (0,0) to (10,0) with R5 the discriminant is 0,
            // so the centre offset is (5,0). A negative R flips the side and picks the longer arc.
            var centerProjection = -Math.Sqrt(disc) / chord;
            if (!clockwise) centerProjection = -centerProjection;
            if (radius < 0) centerProjection = -centerProjection;

            centreOffset0 = 0.5 * (d0 - d1 * centerProjection);
            centreOffset1 = 0.5 * (d1 + d0 * centerProjection);
        }
        else
        {
            centreOffset0 = values.GetValueOrDefault(off0) * scale;
            centreOffset1 = values.GetValueOrDefault(off1) * scale;
        }

        var c0 = start[axis0] + centreOffset0;
        var c1 = start[axis1] + centreOffset1;
        var radiusOut = Math.Sqrt(centreOffset0 * centreOffset0 + centreOffset1 * centreOffset1);

        var from = Math.Atan2(start[axis1] - c1, start[axis0] - c0);
        var sweep = Math.Atan2(target[axis1] - c1, target[axis0] - c0) - from;

        // A target equal to the start in the arc's plane means a full circle, so the sweep becomes
        // a whole turn rather than zero.
        var fullCircle = Math.Abs(target[axis0] - start[axis0]) < 1e-9 && Math.Abs(target[axis1] - start[axis1]) < 1e-9;

        if (clockwise)
        {
            // Clockwise sweeps must be negative and counter-clockwise ones positive; atan2's
            // result is shifted by one turn to match.
            if (sweep >= 0 || fullCircle) sweep -= 2 * Math.PI;
        }
        else if (sweep <= 0 || fullCircle)
        {
            sweep += 2 * Math.PI;
        }

        var helix = target[axis2] - start[axis2];
        // The length includes the helical travel on the third axis, so a helix gets more segments
        // than its flat projection.
        var arcLength = Math.Sqrt(Math.Pow(Math.Abs(sweep) * radiusOut, 2) + helix * helix);

        // There is at least one segment, each about ArcSegment long. A quarter circle of radius 10 is ≈
        // 15.708 mm, which gives 157 segments at 0.1 mm.
        var segments = Math.Max(1, (int)Math.Floor(arcLength / Math.Max(ArcSegment, 1e-3)));
        var previous = (double[])start.Clone();

        // Only segments − 1 waypoints are computed; the final move goes to the exact target, so
        // the endpoint carries no trigonometric rounding.
        for (var i = 1; i < segments; i++)
        {
            var angle = from + sweep * i / segments;
            var waypoint = (double[])previous.Clone();
            waypoint[axis0] = c0 + radiusOut * Math.Cos(angle);
            waypoint[axis1] = c1 + radiusOut * Math.Sin(angle);
            waypoint[axis2] = start[axis2] + helix * i / segments;
            AddMove(waypoint, _feed);
        }

        AddMove(target, _feed);
        return null;
    }

    private static Position ToPosition(double[] p) => new(p[0], p[1], p[2]);

    private static string Triple(double[] p) => $"{N(p[0])},{N(p[1])},{N(p[2])}";

    /// <summary>Formats to three decimals with no negative zero, as the firmware does.</summary>
    private static string N(double value)
    {
        // Adding 0.0 turns a negative zero into positive zero, so −0.0004 prints as 0.000.
        var rounded = Math.Round(value, 3) + 0.0;
        return rounded.ToString("0.000", CultureInfo.InvariantCulture);
    }

    // ---------------------------------------------------------------------------------------
    // Tables
    // ---------------------------------------------------------------------------------------

    private static readonly (int Number, double Value, bool Integer, string Desc)[] SettingTable =
    [
        (0, 250, false, "x, step/mm"),
        (1, 250, false, "y, step/mm"),
        (2, 250, false, "z, step/mm"),
        (3, 10, true, "step pulse, usec"),
        (4, 250, false, "default feed, mm/min"),
        (5, 500, false, "default seek, mm/min"),
        (6, 0b_1100_0000, true, "step port invert mask, int:{0}"),
        (7, 25, true, "step idle delay, msec"),
        (8, 20, false, "acceleration, mm/sec^2"),
        (9, 0.05, false, "junction deviation, mm"),
        (10, 0.1, false, "arc, mm/segment"),
        (11, 25, true, "n-arc correction, int"),
        (12, 3, true, "n-decimals, int"),
        (13, 0, true, "report inches, bool"),
        (14, 1, true, "auto start, bool"),
        (15, 0, true, "invert step enable, bool"),
        (16, 0, true, "hard limits, bool"),
        (17, 0, true, "homing cycle, bool"),
        (18, 0, true, "homing dir invert mask, int:{0}"),
        (19, 25, false, "homing feed, mm/min"),
        (20, 250, false, "homing seek, mm/min"),
        (21, 100, true, "homing debounce, msec"),
        (22, 1, false, "homing pull-off, mm"),
    ];

    /// <summary>V1.1's table.</summary>
    private static readonly (int Number, double Value, bool Integer, string Desc)[] SettingTable11 =
    [
        (0, 10, true, ""),
        (1, 25, true, ""),
        (2, 0, true, ""),
        (3, 0, true, ""),
        (4, 0, true, ""),
        (5, 0, true, ""),
        (6, 0, true, ""),
        (10, 1, true, ""),
        (11, 0.01, false, ""),
        (12, 0.002, false, ""),
        (13, 0, true, ""),
        (20, 0, true, ""),
        (21, 0, true, ""),
        (22, 0, true, ""),
        (23, 0, true, ""),
        (24, 25, false, ""),
        (25, 500, false, ""),
        (26, 250, true, ""),
        (27, 1, false, ""),
        (30, 1000, true, ""),
        (31, 0, true, ""),
        (32, 1, true, ""),
        (100, 250, false, ""),
        (101, 250, false, ""),
        (102, 250, false, ""),
        (110, 500, false, ""),
        (111, 500, false, ""),
        (112, 500, false, ""),
        (120, 20, false, ""),
        (121, 20, false, ""),
        (122, 20, false, ""),
        (130, 300, false, ""),
        (131, 300, false, ""),
        (132, 50, false, ""),
    ];

    private static readonly Dictionary<string, int> ErrorCodes11 = new()
    {
        ["Expected command letter"] = 1, ["Bad number format"] = 2, ["Invalid statement"] = 3,
        ["Value < 0.0"] = 4, ["Setting disabled"] = 5, ["Value < 3 usec"] = 6, ["Busy or queue not empty"] = 8,
        ["Alarm lock"] = 9, ["Line overflow"] = 11, ["Unsupported statement"] = 20,
        ["Modal group violation"] = 21, ["Undefined feed rate"] = 22, ["Invalid radius"] = 33,
    };

    private static readonly string[] HelpText =
    [
        "$$ (view Grbl settings)",
        "$# (view # parameters)",
        "$G (view parser state)",
        "$N (view startup blocks)",
        "$x=value (save Grbl setting)",
        "$Nx=line (save startup block)",
        "$C (check gcode mode)",
        "$X (kill alarm lock)",
        "$H (run homing cycle)",
        "~ (cycle start)",
        "! (feed hold)",
        "? (current status)",
        "ctrl-x (reset Grbl)",
    ];
}
