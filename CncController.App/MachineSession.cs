/*
 * Sits between a Grbl connection and a GUI. It opens a serial port or a built-in simulator, tracks
 * Grbl's status and whether the work position can be trusted, and loads G-code programs and runs
 * them as jobs. It also reads and writes Grbl settings and pauses jobs at scheduled compressor
 * breaks. Every callback from GrblConnection and GCodeJob goes through the post delegate, so the
 * handlers share these fields without locks. Send counts unanswered lines, OnAcknowledged counts
 * them down, and OnStatus only marks a status current when none are outstanding, which
 * SetWorkPosition requires. The GUI must call Tick regularly, because automatic resume and the end
 * of compressor breaks advance only there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using GrblCore;
using GrblCore.Simulation;

namespace CncController.App;

/// <summary>
/// The machine as the GUI sees it: the connection, the last status, the loaded file and
/// the running job. Holds no GUI types, so everything here is testable.
///
/// The transports reader thread must never touch the session. It wraps everything in the
/// post delegate (the window's BeginInvoke in the GUI) and all state is only changed there.
/// </summary>
public sealed partial class MachineSession : IDisposable
{
    /// <summary>
    /// The simulator transports: Grbl 0.8 and Grbl 1.1. Besides these the session accepts
    /// any port name the system recognises, e.g. /dev/tty.usbserial-0001 on macOS or
    /// /dev/ttyUSB0 on Linux.
    /// </summary>
    public const string SimulatorPortName = "Simulator";
    /// <summary>
    /// Selects the Grbl 1.1 simulated firmware in Connect; the other simulator name gets
    /// SimulatedFirmware.Grbl08c.
    /// </summary>
    public const string Simulator11PortName = "Simulator 1.1";
    /// <summary>
    /// The names IsSimulatorPort matches with exact, case-sensitive string equality; any other name
    /// is opened as a serial port.
    /// </summary>
    public static readonly IReadOnlyList<string> SimulatorPortNames = [SimulatorPortName, Simulator11PortName];

    /// <summary>
    /// The starting baud rate for serial ports. The same value also feeds the duration estimate,
    /// even when the simulator is in use.
    /// </summary>
    public const int DefaultBaud = 9600;

    /// <summary>
    /// A null name gives false instead of throwing, so callers can pass an unselected port straight
    /// through.
    /// </summary>
    public static bool IsSimulatorPort(string port) => port != null && SimulatorPortNames.Contains(port);

    /// <summary>
    /// Every handler subscribed in the constructor wraps its work in this delegate, so session
    /// state is only changed where the delegate runs its actions.
    /// </summary>
    private readonly Action<Action> _post;
    /// <summary>
    /// The time source for log stamps, the break schedule and the auto-resume timers. It defaults
    /// to local wall time, and tests can pass a fixed clock.
    /// </summary>
    private readonly Func<DateTime> _clock;
    private readonly PositionMemory _memory;
    private readonly LogFile _logFile;
    private readonly string _logFolder;

    /// <summary>
    /// A null logFolder turns off file logging, and Log then only raises Logged. The clock defaults
    /// to DateTime.Now when none is given.
    /// </summary>
    public MachineSession(AppSettings settings, PositionMemory memory, string logFolder, Action<Action> post, Func<DateTime> clock = null)
    {
        Settings = settings;
        _memory = memory;
        _logFolder = logFolder;
        _logFile = logFolder == null ? null : new LogFile(logFolder);
        _post = post;
        _clock = clock ?? (() => DateTime.Now);

        // LastStartRequested and the clock are read on the reader thread, before posting, so they
        // describe the moment the greeting arrived rather than the later moment the posted action
        // runs.
        _grbl.Connected += version =>
        {
            var requested = _grbl.LastStartRequested;
            var time = _clock();
            _post(() => OnGrblConnected(version, requested, time));
        };
        _grbl.Disconnected += (reason, detail) => _post(() => OnGrblDisconnected(reason, detail));
        _grbl.StatusReceived += status => _post(() => OnStatus(status));
        _grbl.LineReceived += line => _post(() => OnLineReceived(line));
        // Sent lines are logged only while no job is active, so a running job does not write every
        // program line to the log. JobActive is checked when the posted action runs.
        _grbl.LineSent += line => _post(() => { if (!JobActive) Log(">> " + line); });
        _grbl.Acknowledged += (line, error) => _post(() => OnAcknowledged(line, error));
        // Initialises _activeCompressors from the saved settings. The Changed it raises has no
        // subscribers yet at this point.
        UpdateCompressors();
    }

    public AppSettings Settings { get; }

    /// <summary>
    /// The language of every message the session writes (the log, alerts, warnings) and of
    /// the texts renderers like Texts.StateText build from the session. Changing it re-renders
    /// everything that talks to the user.
    /// </summary>
    public Language Language
    {
        // Reads and writes straight through to Settings, so the choice survives a restart. An
        // unchanged value returns before saving or raising Changed.
        get => Settings.Language;
        set
        {
            if (Settings.Language == value) return;
            Settings.Language = value;
            SaveSettings();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Picks one of the two texts according to the current Language through Texts.T. Every
    /// user-facing message in the class goes through it.
    /// </summary>
    private string T(string bosnian, string english) => Texts.T(Language, bosnian, english);
    private readonly GrblConnection _grbl = new();
    /// <summary>
    /// Restarted on every StartJob, automatic resumes included, and stopped only when a job
    /// completes.
    /// </summary>
    private readonly Stopwatch _jobClock = new();
    /// <summary>
    /// Backing field for Baud; used by Connect for serial ports and by UpdateEstimate.
    /// </summary>
    private int _baud = DefaultBaud;

    /// <summary>Restarts of the Grbl board and compressor breaks during the current job (memory only).</summary>
    private readonly List<JobEvent> _jobEvents = new();

    /// <summary>
    /// Caps how many too-long lines the alert in ReportIssues lists. For example, 13 such lines
    /// show the first 10 followed by "and 3 more".
    /// </summary>
    private const int MaxIssuesShown = 10;
    /// <summary>
    /// The status poll interval while a job runs. OnJobStateChanged switches back to
    /// IdleStatusIntervalMs as soon as no job is active.
    /// </summary>
    private const int JobStatusIntervalMs = 200;
    private const int IdleStatusIntervalMs = 500;

    /// <summary>
    /// Automatic continuation after a Grbl restart. The CNC keeps moving while Grbl is down,
    /// the position after a reset can't be trusted and the remembered one is minutes old, so
    /// the program restarts from the last known-good line, a bit earlier, and maybe more than
    /// once before a human looks at it.
    /// </summary>
    private static readonly TimeSpan AutoResumeSettle = TimeSpan.FromSeconds(5);
    /// <summary>
    /// If the conditions for resuming have not held by this long after BeginAutoResume (or after
    /// the last greeting during it), AutoResumeTick cancels the resume and notifies the operator.
    /// </summary>
    private static readonly TimeSpan AutoResumeGiveUp = TimeSpan.FromSeconds(60);
    /// <summary>
    /// The cap on automatic resumes in one job. The count is reset only by a manual StartJob, so it
    /// spans all automatic restarts of that job.
    /// </summary>
    public const int MaxAutoResumes = 10;

    /// <summary>
    /// Kept across connections and replaced only when the requested firmware differs from the
    /// running one.
    /// </summary>
    private GrblSimulator _simulator;
    private GCodeJob _job;
    /// <summary>
    /// Set only after the position is confirmed: nothing remembered, the remembered position
    /// matches, the operator answered, or Grbl acknowledged the last position command.
    /// </summary>
    private bool _positionTrusted;
    /// <summary>
    /// Set by each greeting and consumed by the first Idle status that carries both positions while
    /// no question is open.
    /// </summary>
    private bool _positionCheckPending;
    /// <summary>
    /// The last command sent by SetWorkPosition, held until Grbl answers it. While it is non-null,
    /// CanSetPosition and everything built on it stay false.
    /// </summary>
    private string _positionCommand;
    /// <summary>
    /// Counts greetings that arrive while a PositionQuestion is open. It is reset when a new
    /// question is asked and reported when the question is answered.
    /// </summary>
    private int _restartsWhileAsking;
    /// <summary>Grbl prints its greeting after opening the port and again after every reset.</summary>
    private bool _grblStarted;

    /// <summary>
    /// Lines sent that Grbl has not answered yet. While any are outstanding the last status
    /// may predate them, so it isn't taken as current.
    /// </summary>
    private int _linesUnanswered;
    /// <summary>
    /// True only after a status arrived while no lines were unanswered. Send clears it, so any
    /// command makes the next status the first one that can count.
    /// </summary>
    private bool _statusCurrent;
    /// <summary>Timers; read and written only on the UI thread.</summary>
    private DateTime? _autoResumeSince;
    /// <summary>
    /// When all the conditions for resuming were first seen together. Any tick where one fails
    /// resets it, so the settle time must be uninterrupted.
    /// </summary>
    private DateTime? _autoResumeIdleSince;
    /// <summary>
    /// Incremented only when an automatic resume actually starts a job.
    /// </summary>
    private int _autoResumes;
    /// <summary>Grbl restarts during the current job (UI thread only).</summary>
    private int _restartsThisJob;

    /// <summary>
    /// Setting commands waiting to be written. They are sent one at a time, each after the previous
    /// one is acknowledged.
    /// </summary>
    private readonly Queue<string> _settingsToWrite = new();

    /// <summary>The break schedule in effect; null while breaks are off.</summary>
    private volatile CompressorSchedule _activeCompressors;

    /// <summary>
    /// Both are set in OnCompressorBreak and are null outside a break. CompressorTick does nothing
    /// while either is null.
    /// </summary>
    private DateTime? _breakStart;
    private DateTime? _breakUntil;
    /// <summary>
    /// These keep CompressorTick from logging the same message more than once per break;
    /// OnCompressorBreak clears them.
    /// </summary>
    private bool _breakSettledLogged;
    private bool _breakLateLogged;

    /// <summary>
    /// The upper bound SetLaserPower accepts; the lower bound is 1.
    /// </summary>
    public const int MaxLaserPower = 100000;

    public GrblConnection Grbl => _grbl;
    public GrblSimulator Simulator => _simulator;
    public ConnectionStatus Connection { get; private set; }
    public string PortName { get; private set; }
    public GrblVersion Version { get; private set; }
    public bool IsOpen => _grbl.IsOpen;
    public bool IsReady => _grbl.IsReady;
    public GrblStatus LastStatus { get; private set; }
    /// <summary>
    /// Rendered by Texts from this session, so it follows Language and the latest status.
    /// </summary>
    public string StateText => Texts.StateText(this);
    /// <summary>
    /// False while no status has arrived yet.
    /// </summary>
    public bool InAlarm => LastStatus?.State == MachineState.Alarm;

    // Working position

    /// <summary>True once the current working position is known to be a real work position (zero or set).</summary>
    public bool PositionConfirmed => _positionTrusted;
    /// <summary>True when connected but the working position has not been set after the last start.</summary>
    public bool PositionWaiting => IsOpen && !_positionTrusted;
    /// <summary>Last working position remembered for this board.</summary>
    public Position? RememberedPosition => _memory.WorkPosition;
    public DateTime? RememberedAt => _memory.SavedAt;
    /// <summary>
    /// Reflects only what this session sent: ToggleLaser sets it, moves and Frame clear it, and
    /// every greeting resets it to false.
    /// </summary>
    public bool LaserOn { get; private set; }
    public PositionQuestion PendingQuestion { get; private set; }

    // File and job

    public GCodeProgram Program { get; private set; }
    public string ProgramPath { get; private set; }
    public Toolpath Toolpath { get; private set; }
    public JobEstimate Estimate { get; private set; }
    public GCodeJob Job => _job;
    /// <summary>
    /// False both when no job exists and when the job has reached a final state.
    /// </summary>
    public bool JobActive => _job?.IsActive == true;
    public TimeSpan JobElapsed => _jobClock.Elapsed;
    /// <summary>When the operator started the current job; null before the first one.</summary>
    public DateTime? JobStartedAt { get; private set; }
    public IReadOnlyList<JobEvent> JobEvents => _jobEvents;

    /// <summary>
    /// Changing the rate recalculates the estimate, because the estimate is calculated with _baud.
    /// </summary>
    public int Baud
    {
        get => _baud;
        set
        {
            if (_baud == value) return;
            _baud = value;
            UpdateEstimate();
            Changed?.Invoke();
        }
    }

    // What the UI should allow right now

    public bool CanSendCommands => IsOpen && !JobActive;
    public bool CanSetPosition => CanSendCommands && _positionCommand == null;
    public bool CanMove => CanSetPosition && _positionTrusted;
    public bool CanLoadFile => !JobActive;
    public bool CanCloseFile => Program != null && !JobActive;
    public bool CanStart => CanSendCommands && Program?.CanRun == true;
    public bool CanResumeFrom => CanStart && CanMove;
    public bool CanFrame => CanMove && Toolpath?.CutBounds != null;
    public bool CanRestorePosition => CanSetPosition && RememberedPosition != null;

    /// <summary>When on, the job is paused by default at the known break times.</summary>
    public bool CompressorPause
    {
        // Saved at once and applied to _activeCompressors through UpdateCompressors.
        get => Settings.CompressorPause;
        set
        {
            if (Settings.CompressorPause == value) return;
            Settings.CompressorPause = value;
            SaveSettings();
            UpdateCompressors();
            // Switching breaks off during a break ends the break immediately instead of waiting
            // for the scheduled end.
            if (!value && _job?.State == JobState.Break)
            {
                Log(T("Planirana pauza isključena, nastavljam posao.", "Scheduled break switched off, continuing the job."));
                _job.EndBreak();
            }
        }
    }

    /// <summary>The break schedule in use (the learned one unless one was typed over it); null without one.</summary>
    public CompressorSchedule Compressors => Settings.Compressors;

    public bool AutoResume
    {
        get => Settings.AutoResume;
        set
        {
            if (Settings.AutoResume == value) return;
            Settings.AutoResume = value;
            SaveSettings();
            // Switching off while an automatic resume is waiting cancels it and logs the reason.
            if (!value) CancelAutoResume(T("isključen", "switched off"));
            Changed?.Invoke();
        }
    }

    // Connection

    public bool Connect(string port)
    {
        // An already open connection counts as success and is not reopened.
        if (IsOpen) return true;
        try
        {
            // Cleared so the next greeting counts as the first start rather than a spontaneous
            // restart.
            _grblStarted = false;
            if (IsSimulatorPort(port))
            {
                var firmware = port == Simulator11PortName ? SimulatedFirmware.Grbl11 : SimulatedFirmware.Grbl08c;
                // The running simulator is reused when its firmware matches; otherwise it is
                // disposed and replaced.
                if (_simulator == null || _simulator.Firmware != firmware)
                {
                    _simulator?.Dispose();
                    _simulator = new GrblSimulator(firmware);
                }
                _simulator.Start();
                _grbl.Open(_simulator.Connect());
            }
            else
            {
                _grbl.Open(port, _baud);
            }
            // The connection stays waiting until Grbl's greeting arrives; OnGrblConnected then
            // marks it Connected.
            Connection = ConnectionStatus.WaitingForGrbl;
            PortName = port;
            Log(T($"Otvoren {port}, čekam pozdrav od Grbl-a...", $"Opened {port}, waiting for Grbl's greeting..."));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            Log(T($"Ne mogu otvoriti {port}: {e.Message}", $"Can't open {port}: {e.Message}"));
            Alert($"{T($"Ne mogu otvoriti {port}:", $"Can't open {port}:")}{Environment.NewLine}{e.Message}");
            return false;
        }
        finally { Changed?.Invoke(); }
    }

    /// <summary>
    /// A closed connection returns at once. Closing comes first; then the job is stopped, a pending
    /// auto-resume is cancelled, and any settings read or write is aborted, which reports an error
    /// through GrblSettingsDone.
    /// </summary>
    public void Disconnect()
    {
        if (!IsOpen) return;
        _grbl.Close();
        _job?.Stop();
        CancelAutoResume(T("odspojeno", "disconnected"));
        AbortGrblSettings(T("odspojeno", "disconnected"));
        Connection = ConnectionStatus.Disconnected;
        ClearStatus();
        Log(T("Odspojeno.", "Disconnected."));
        Changed?.Invoke();
    }

    /// <summary>
    /// The first greeting after Connect is never treated as a restart. A later greeting counts as a
    /// spontaneous restart only when LastStartRequested was false at the moment it arrived.
    /// </summary>
    private void OnGrblConnected(GrblVersion version, bool requested, DateTime time)
    {
        var firstStart = !_grblStarted;
        _grblStarted = true;
        if (!requested && !firstStart) OnGrblRestartedByItself(time);
        // During a pending auto-resume the give-up timer restarts from this greeting, and the
        // settle timer clears.
        if (_autoResumeSince != null) { _autoResumeSince = time; _autoResumeIdleSince = null; }
        LaserOn = false;
        Connection = ConnectionStatus.Connected;
        Version = version;
        // A greeting wipes everything known about position and outstanding lines.
        // _positionCheckPending makes the first Idle status compare Grbl's position with the
        // remembered one.
        LastStatus = null;
        _positionTrusted = false;
        _positionCheckPending = true;
        _positionCommand = null;
        _linesUnanswered = 0;
        _statusCurrent = false;
        // Grbl is reset, so a settings read or write in progress can't finish and is reported as
        // aborted.
        AbortGrblSettings(T("Grbl je resetovan", "Grbl was reset"));
        Changed?.Invoke();
    }

    /// <summary>
    /// Grbl greeted a port that was already open and nobody asked it to start again:
    /// it rebooted on its own (EMI, a power dip). Its position and motion state are
    /// gone, and so may be the zero it was holding. A job that was on it stops at the
    /// last line it confirmed, and from there the remembered position decides between
    /// "restore what it had" and "ask". Either way the machine is told: a half-finished
    /// burn quietly becomes a different picture.
    /// </summary>
    private void OnGrblRestartedByItself(DateTime time)
    {
        // With a question already open, the restart is only counted, and the same question stays
        // in place.
        if (PendingQuestion != null)
        {
            _restartsWhileAsking++;
            Log(T($"Grbl se ponovo sam restartovao dok čeka odgovor o poziciji ({_restartsWhileAsking}. put). CNC stoji, pitanje ostaje isto.",
                $"Grbl restarted by itself again while waiting for the answer about the position (time {_restartsWhileAsking}). The CNC stands still, the question stays the same."));
        }
        else
        {
            Log(T("Grbl se sam restartovao (smetnja u napajanju ili USB).", "Grbl restarted by itself (power glitch or USB)."));
        }
        // Counted even without a job; StartJob resets the count only on a manual start.
        _restartsThisJob++;
        var job = _job;
        // A restart is recorded in the job's events only while the job hasn't completed or been
        // stopped. It stores how many lines had been confirmed.
        if (job is { State: not (JobState.Completed or JobState.Stopped) })
            _jobEvents.Add(new JobEvent(time, JobEventKind.Restart, job.CompletedCount));
        // The restart tells when the breaks come, so the schedule that drives the pauses
        // is relearned from it.
        var learned = CompressorSchedule.Learn(Settings.Compressors, time);
        Settings.Compressors = learned;
        SaveSettings();
        UpdateCompressors();
        Log(T($"  Raspored pauze naučen iz restarta: oko {learned.KnownStart:HH:mm:ss}, svakih {learned.Period.TotalMinutes:0.#} min; sljedeća ≈ {learned.NextStart(_clock()):HH:mm:ss}.",
            $"  Break schedule learned from the restart: around {learned.KnownStart:HH:mm:ss}, every {learned.Period.TotalMinutes:0.#} min; next ≈ {learned.NextStart(_clock()):HH:mm:ss}."));
    }

    /// <summary>
    /// PortRemoved gets its own message; any other reason reports a read error and appends the
    /// detail.
    /// </summary>
    private void OnGrblDisconnected(DisconnectReason reason, string detail)
    {
        var why = reason == DisconnectReason.PortRemoved
            ? T("Veza prekinuta: port je nestao (USB isključen?).", "Connection lost: the port disappeared (USB unplugged?).")
            : T("Veza prekinuta: greška pri čitanju porta. ", "Connection lost: error reading the port. ") + detail;
        Log(why);
        // The note about the aborted job is added only when a job is still active at the time the
        // posted handler runs.
        Notify(T("Veza sa CNC-om prekinuta", "Connection to the CNC lost"),
            why + (JobActive ? T(" Posao je prekinut.", " The job was aborted.") : ""));
        Connection = ConnectionStatus.Lost;
        CancelAutoResume(T("veza je prekinuta", "the connection was lost"));
        AbortGrblSettings(T("veza je prekinuta", "the connection was lost"));
        ClearStatus();
        Changed?.Invoke();
    }

    /// <summary>
    /// Used on disconnect and connection loss. An open question is dropped as well, because it
    /// can't be answered without a connection.
    /// </summary>
    private void ClearStatus()
    {
        LastStatus = null;
        _positionTrusted = false;
        _positionCheckPending = false;
        _positionCommand = null;
        SetQuestion(null);
    }

    /// <summary>
    /// While a $$ read is collecting, setting lines are taken by OnGrblSettingLine and not logged.
    /// During a job, plain "ok" lines are hidden.
    /// </summary>
    private void OnLineReceived(string line)
    {
        if (OnGrblSettingLine(line)) return;
        if (!JobActive || line != "ok") Log("<< " + Texts.GrblAlarm(line, Language));
    }

    /// <summary>
    /// Job lines are acknowledged through the same connection, so the count never goes below zero.
    /// Setting acknowledgements are handled before the position command is checked.
    /// </summary>
    private void OnAcknowledged(string line, string error)
    {
        if (_linesUnanswered > 0) _linesUnanswered--;
        if (error != null) error = Texts.GrblError(error, Language);
        if (error != null && !JobActive) Log($"!! {error}  ({T("linija", "line")}: {line})");

        if (OnGrblSettingsAcknowledged(line, error)) return;
        // The optimistic confirmation waited on this answer; a refusal can't be waited out.
        if (line != _positionCommand) return;
        // Cleared on both outcomes; only success makes the position trusted, and an error also
        // cancels a pending auto-resume with a notification.
        _positionCommand = null;
        if (error == null)
        {
            _positionTrusted = true;
        }
        else
        {
            Log(T("Pozicija nije postavljena. Probaj ponovo (ako je Alarm, prvo Otključaj).", "Position not set. Try again (in an Alarm, Unlock first)."));
            CancelAutoResume(T("Grbl nije prihvatio poziciju", "Grbl didn't accept the position"), notify: true);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Statuses posted after the port closed are ignored.
    /// </summary>
    private void OnStatus(GrblStatus status)
    {
        if (!IsOpen) return;
        // The operator is notified only on entering Alarm, not on every Alarm status that follows.
        if (status.State == MachineState.Alarm && LastStatus?.State != MachineState.Alarm)
        {
            Notify(T("Grbl je u alarmu", "Grbl is in an alarm"),
                T("CNC stoji. Provjeri ga, pa klikni Otključaj ($X).", "The CNC stands still. Check it, then click Unlock ($X).")
                + (JobActive ? T(" Posao je u toku.", " A job is running.") : ""));
        }
        LastStatus = status;
        // Only current once every line sent has been answered.
        if (_linesUnanswered == 0) _statusCurrent = true;
        TrackPosition(status);
        StatusReceived?.Invoke(status);
    }

    // Position

    private void TrackPosition(GrblStatus status)
    {
        // A status without both work and machine positions changes nothing here, not even the
        // alarm cancellation.
        if (status.WorkPosition is not { } work || status.MachinePosition is not { } machine) return;
        if (_autoResumeSince != null && status.State == MachineState.Alarm)
            CancelAutoResume(T("Grbl je u alarmu", "Grbl is in an alarm"));

        // The check waits for Idle, so positions read while the machine still moves are not
        // compared.
        if (_positionCheckPending && status.State == MachineState.Idle && PendingQuestion == null)
        {
            _positionCheckPending = false;
            CheckPositionAfterStart(work, machine);
            return;
        }

        // An untrusted position is never written into the remembered position.
        if (!_positionTrusted) return;
        // While a job runs, the last trusted position is where it can be resumed from.
        if (JobActive)
            _memory.JobPosition = work;

        try
        {
            // Changed is raised only when Update reports a change.
            if (_memory.Update(work, machine)) Changed?.Invoke();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A read-only folder doesn't stop work; the next save retries.
        }
    }

    /// <summary>
    /// There are three outcomes. With nothing remembered, or when PositionRecovery.Check finds the
    /// positions consistent, the current position is trusted. When the machine position survived,
    /// the remembered work position is put back silently. Otherwise the position is restored during
    /// an auto-resume, or the operator is asked.
    /// </summary>
    private void CheckPositionAfterStart(Position work, Position machine)
    {
        if (_memory.WorkPosition is not { } remembered || _memory.MachinePosition is not { } oldMachine)
        {
            _positionTrusted = true; // nothing remembered to compare with
            Changed?.Invoke();
            return;
        }
        var restore = PositionRecovery.Check(remembered, oldMachine, work, machine);
        if (restore == null)
        {
            _positionTrusted = true; // unchanged, it is a real work position
            Changed?.Invoke();
            return;
        }
        var target = restore.Target;
        if (!restore.MachinePositionLost)
        {
            // Grbl kept its zero (e.g. after Ctrl-X): put back the position the user had.
            SetWorkPosition(target, T($"Grbl je izgubio nulu pri resetu; radna pozicija automatski vraćena na {target}.", $"Grbl lost the zero in the reset; work position restored automatically to {target}."));
            return;
        }
        // Grbl restarted on its own while the job was running.
        if (_autoResumeSince != null)
        {
            SetWorkPosition(target, T($"Automatski nastavak: radna pozicija vraćena na {target} (zadnja javljena prije restarta).", $"Automatic resume: work position restored to {target} (the last one reported before the restart)."));
            return;
        }
        // A new question starts the count of restarts-while-asking from zero.
        _restartsWhileAsking = 0;
        SetQuestion(new PositionQuestion(work, target, _memory.SavedAt, _memory.JobFile, _memory.JobLine));
        // The extra notification is sent only when a job line is remembered, that is, when an
        // interrupted job is waiting on the answer.
        if (_memory.JobLine is { } line)
            Notify(T("Posao čeka odgovor", "The job waits for an answer"),
                T($"Grbl je restartovan i izgubio poziciju; posao {Path.GetFileName(_memory.JobFile)} je stao na liniji {line}. Odgovori na pitanje o poziciji.", $"Grbl restarted and lost its position; job {Path.GetFileName(_memory.JobFile)} stopped at line {line}. Answer the question about the position."));
    }

    /// <summary>
    /// An answer to a question that is no longer pending is ignored. If the connection closed in
    /// the meantime, the question is cleared but nothing is sent or trusted.
    /// </summary>
    public void AnswerPositionQuestion(PositionQuestion question, bool restore)
    {
        if (PendingQuestion != question) return;
        SetQuestion(null);
        _positionCheckPending = false;
        if (_restartsWhileAsking > 0)
            Log(T($"Dok je pitanje bilo otvoreno, Grbl se restartovao još {_restartsWhileAsking} put(a).", $"While the question was open, Grbl restarted {_restartsWhileAsking} more time(s)."));
        if (!IsOpen) return;
        if (restore)
            SetWorkPosition(question.Target, T($"Radna pozicija vraćena na {question.Target}.", $"Work position restored to {question.Target}."));
        else
        {
            // Declining trusts whatever work position Grbl reports now, or the one in the question
            // if no status is at hand.
            Log(T($"Zapamćena pozicija odbačena, radna pozicija je sada {LastStatus?.WorkPosition ?? question.Current}.", $"Remembered position discarded, the work position is now {LastStatus?.WorkPosition ?? question.Current}."));
            _positionTrusted = true;
            Changed?.Invoke();
        }
    }

    private void SetQuestion(PositionQuestion question)
    {
        if (PendingQuestion == question) return;
        PendingQuestion = question;
        QuestionChanged?.Invoke();
    }

    /// <summary>Sets the work position without moving the machine (G10 L2, see PositionRecovery). Always saves the result.</summary>
    private bool SetWorkPosition(Position work, string logText)
    {
        // Needs a current status, meaning every line sent has been answered and a status has
        // arrived since. Right after a jog command this fails until its "ok" and a newer status
        // arrive.
        if (!_statusCurrent)
        {
            Log(T("Pozicija nije postavljena: čekam svjež status od Grbl-a (CNC se možda još pomjera). Probaj ponovo za trenutak.",
                "Position not set: waiting for a fresh status from Grbl (the CNC may still be moving). Try again in a moment."));
            return false;
        }
        // The commands are computed from the machine position, so the machine must be Idle with a
        // known machine position.
        if (LastStatus is not { State: MachineState.Idle } || LastStatus.MachinePosition is not { } machine)
        {
            Log(T("Pozicija nije postavljena: CNC mora mirovati (Idle). Sačekaj ili Otključaj pa probaj ponovo.",
                "Position not set: the CNC must be idle. Wait, or Unlock, then try again."));
            return false;
        }
        var commands = PositionRecovery.SetWorkPositionCommands(work, machine);
        // If a later command fails to send, the method returns false without tracking the ones
        // already sent.
        foreach (var command in commands)
            if (!Send(command)) return false;
        // Trust is withdrawn until Grbl acknowledges the last command; OnAcknowledged restores it
        // on success or logs the refusal.
        _positionTrusted = false;
        _positionCheckPending = false;
        _positionCommand = commands[^1];
        Log(logText);
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// CanSetPosition is checked first, so during a job or with a position command pending nothing
    /// is sent.
    /// </summary>
    public bool SetZero() => CanSetPosition
        && SetWorkPosition(new Position(0, 0, 0), T("Trenutna pozicija postavljena kao nula (0,0,0), Grbl je pamti i nakon reseta.", "The current position set as zero (0,0,0); Grbl keeps it after a reset too."));

    public bool RestoreRememberedPosition()
    {
        // Requires a remembered work position as well as CanSetPosition; otherwise returns false
        // without logging.
        if (CanRestorePosition && _memory.WorkPosition is { } position)
            return SetWorkPosition(position, T($"Radna pozicija vraćena na {position}.", $"Work position restored to {position}."));
        return false;
    }

    /// <summary>Moves to the work zero.</summary>
    public void GoToZero()
    {
        // Uses the last reported work position to build the moves, so it needs a status with a
        // work position as well as CanMove.
        if (!CanMove || LastStatus?.WorkPosition is not { } position) return;
        foreach (var command in PositionRecovery.GoToZeroCommands(position))
            if (!Send(command)) return;
        // Reached only when every command was sent.
        SetLaser(false); // every move turns it off
    }

    public void Jog(Axis axis, double distance)
    {
        if (!CanMove) return;
        foreach (var command in GrblCore.Jog.Commands(axis, distance))
            if (!Send(command)) return;
    }

    // Controls

    public void Pause()
    {
        // With a job running, pausing goes through the job; otherwise a feed hold is sent directly
        // when the port is open.
        if (JobActive) _job.Pause();
        else if (IsOpen) _grbl.FeedHold();
    }

    public void Resume()
    {
        // The counterpart of Pause: the job resumes itself, otherwise a cycle start is sent.
        if (JobActive) _job.Resume();
        else if (IsOpen) _grbl.CycleStart();
    }

    public void ToggleLaser()
    {
        // The flag changes only when the command was actually sent.
        var on = !LaserOn;
        if (!CanSendCommands || !Send(on ? LaserOnCommand : "M5")) return;
        SetLaser(on);
        // In Grbl's laser mode the laser stays dark while standing still.
        if (on && GrblSettingValue(32) == 1)
            Log(T("Grbl je u laserskom načinu ($32=1): laser svijetli samo dok se kreće sa G1/G2/G3, ne dok stoji.",
                "Grbl is in laser mode ($32=1): the laser is lit only while moving with G1/G2/G3, not while standing still."));
    }

    /// <summary>Grbl 1.1 reads the program's S words; 0.8 needs an explicit spindle command.</summary>
    public bool UsesLaserPower => IsOpen && Version?.UsesSpindleSpeed == true;

    /// <summary>The highest S Grbl reports in its settings ($30); null when unknown.</summary>
    public int? LaserPowerMax
    {
        get
        {
            // The negated comparison also rejects NaN as well as zero and negative values.
            if (GrblSettingValue(30) is not { } max || !(max > 0)) return null;
            return (int)max;
        }
    }

    /// <summary>
    /// On Grbl 1.1 the saved power rides on M3 as an S word; on 0.8 a bare M3 is sent.
    /// </summary>
    private string LaserOnCommand => UsesLaserPower ? $"M3 S{Settings.LaserPower}" : "M3";

    /// <summary>The power setup sent ahead of a job; null when Grbl doesn't use S words.</summary>
    private IReadOnlyList<string> LaserPowerSetup() => UsesLaserPower ? [$"S{Settings.LaserPower}"] : null;

    /// <summary>Sets the power the next laser-on and the next job use.</summary>
    public bool SetLaserPower(int power)
    {
        // Out-of-range values are logged and refused; an unchanged value succeeds without saving
        // or logging.
        if (power is < 1 or > MaxLaserPower)
        {
            Log(T($"Snaga lasera mora biti između 1 i {MaxLaserPower}.", $"The laser power must be between 1 and {MaxLaserPower}."));
            return false;
        }
        if (power == Settings.LaserPower) return true;
        Settings.LaserPower = power;
        SaveSettings();
        // The "of max ($30)" part is added only when $30 has been read.
        var of = GrblSettingValue(30) is { } max ? T(" od ", " of ") + $"{max} ($30)" : "";
        Log(T($"Snaga lasera: S{power}{of}. Važi od sljedećeg paljenja lasera ili posla.",
            $"Laser power: S{power}{of}. Applies from the next time the laser is switched on, or the next job."));
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Null when the settings were never read, the number is missing, or the value doesn't parse as
    /// an invariant-culture number.
    /// </summary>
    private double? GrblSettingValue(int number)
    {
        var setting = GrblSettings?.FirstOrDefault(s => s.Number == number);
        return setting != null && double.TryParse(setting.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value : null;
    }

    public void Unlock()
    {
        // $X is sent only when commands are allowed, so never during a job.
        if (CanSendCommands) Send("$X");
    }

    public void Reset()
    {
        if (!IsOpen) return;
        // A manual reset first cancels any pending automatic resume, so the reset doesn't lead to
        // an unattended restart.
        CancelAutoResume(T("klikom na Reset", "by clicking Reset"));
        _grbl.SoftReset();
        Log(T("Reset poslan (Ctrl-X).", "Reset sent (Ctrl-X)."));
    }

    /// <summary>Live console: one command line. Motion commands turn the laser light off.</summary>
    public bool SendCommand(string line) => CanSendCommands && Send(line);

    /// <summary>
    /// The single path for commands outside jobs. It trims the line, refuses empty lines, a running
    /// job, lines over GrblConnection.MaxLineLength and a connection that isn't ready, logging the
    /// reason for all but the empty line.
    /// </summary>
    private bool Send(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return false;
        if (JobActive)
        {
            Log(T("Nije poslano: posao je u toku.", "Not sent: a job is running."));
            return false;
        }
        if (line.Length > GrblConnection.MaxLineLength)
        {
            Log(T($"Nije poslano: linija je duža od {GrblConnection.MaxLineLength} znakova.", $"Not sent: the line is longer than {GrblConnection.MaxLineLength} characters."));
            return false;
        }
        if (!_grbl.IsReady)
        {
            Log(T("Nije poslano: Grbl još nije spreman.", "Not sent: Grbl isn't ready yet."));
            return false;
        }
        // Each line sent here must be answered before a status can be current again.
        _linesUnanswered++;
        _statusCurrent = false;
        _grbl.SendLine(line);
        return true;
    }

    private void SetLaser(bool on)
    {
        // Changed is raised only on a real change.
        if (on == LaserOn) return;
        LaserOn = on;
        Changed?.Invoke();
    }

    // Grbl settings

    private List<GrblSetting> _settingsReading;
    private string _settingWriting;

    /// <summary>
    /// Takes the machine's speeds and acceleration from Grbl's own settings for the duration
    /// estimate; whatever Grbl doesn't report keeps the value it had.
    /// </summary>
    public void RememberLimits(IReadOnlyList<GrblSetting> settings)
    {
        // Values of zero or less, and unparsable ones, count as unreported, so the saved setting
        // is kept for them.
        double? Get(int number)
        {
            var setting = settings.FirstOrDefault(s => s.Number == number);
            return setting != null && double.TryParse(setting.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0
                ? value : null;
        }
        // Takes the slower of two axes when both are reported, otherwise whichever is present. For
        // example, $110=5000 and $111=3000 give 3000.
        double? Slower(int first, int second) =>
            Get(first) is { } a && Get(second) is { } b ? Math.Min(a, b) : Get(first) ?? Get(second);

        var grbl11 = Version?.UsesSpindleSpeed == true;
        // Grbl 1.1 uses $110/$111, $120/$121 and $11, and has no default-feed setting here, so
        // DefaultFeed keeps its saved value. Grbl 0.8 uses $5, $4, $8 and $9.
        var limits = new MachineLimits(
            (grbl11 ? Slower(110, 111) : Get(5)) ?? Settings.SeekRate,
            (grbl11 ? null : Get(4)) ?? Settings.DefaultFeed,
            (grbl11 ? Slower(120, 121) : Get(8)) ?? Settings.Acceleration,
            Get(grbl11 ? 11 : 9) ?? Settings.JunctionDeviation);
        // When the limits compare equal to Settings.Limits, nothing is saved, logged or
        // re-estimated.
        if (limits == Settings.Limits) return;
        Settings.SeekRate = limits.SeekRate;
        Settings.DefaultFeed = limits.DefaultFeed;
        Settings.Acceleration = limits.Acceleration;
        Settings.JunctionDeviation = limits.JunctionDeviation;
        SaveSettings();
        Log(T($"Procjena trajanja sada računa sa: prazni hod {limits.SeekRate} mm/min, ubrzanje {limits.Acceleration} mm/s², ćoškovi {limits.JunctionDeviation} mm.",
            $"The duration estimate now uses: rapids {limits.SeekRate} mm/min, acceleration {limits.Acceleration} mm/s², corners {limits.JunctionDeviation} mm."));
        UpdateEstimate();
        Changed?.Invoke();
    }

    public IReadOnlyList<GrblSetting> GrblSettings { get; private set; }
    public event Action<IReadOnlyList<GrblSetting>, string> GrblSettingsDone;
    /// <summary>
    /// True while a $$ read is collecting lines or a setting write waits for its acknowledgement.
    /// </summary>
    public bool GrblSettingsBusy => _settingsReading != null || _settingWriting != null;

    /// <summary>
    /// Reading and particularly writing Grbl settings is only safe with the machine idle:
    /// a reset or a value changed under the moving machine is exactly what causes the
    /// surprises this console exists to avoid.
    /// </summary>
    public bool CanGrblSettings =>
        _grbl.IsReady && CanSendCommands && !GrblSettingsBusy
        && LastStatus?.State is MachineState.Idle or MachineState.Alarm;

    /// <summary>
    /// Returns null when the read was started and a message when it couldn't be; the result arrives
    /// later through GrblSettingsDone.
    /// </summary>
    public string ReadGrblSettings()
    {
        if (!CanGrblSettings)
            return T("Postavke se mogu čitati samo kad je Grbl spojen i CNC miruje.", "The settings can be read only while Grbl is connected and the CNC is idle.");
        if (!Send("$$")) return T("Grbl nije spreman.", "Grbl isn't ready.");
        return StartReading();
    }

    /// <summary>
    /// Always returns null. Replies are posted to the same thread, so setting up the list right
    /// after Send can't miss the first line.
    /// </summary>
    private string StartReading()
    {
        _settingsReading = new List<GrblSetting>();
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Writes the changed settings; each is acknowledged on its own and the set is read
    /// back at the end, so the displayed table is what Grbl actually has.
    /// </summary>
    public string WriteGrblSettings(IReadOnlyDictionary<int, string> values)
    {
        // Every value is validated against the last read settings before anything is sent, so one
        // invalid value rejects the whole set. Values equal to the current one after Normalize are
        // skipped.
        if (!CanGrblSettings)
            return T("Postavke se mogu upisati samo kad je Grbl spojen i CNC miruje.", "The settings can be written only while Grbl is connected and the CNC is idle.");
        var current = GrblSettings;
        if (current == null) return T("Prvo učitaj postavke.", "Read the settings first.");

        var commands = new List<string>();
        foreach (var (number, text) in values)
        {
            var setting = current.FirstOrDefault(s => s.Number == number);
            if (setting == null || setting.Normalize(text) is not { } value)
                return T($"Neispravna vrijednost za ${number}: {text}", $"Invalid value for ${number}: {text}");
            if (value == setting.Normalize(setting.Value)) continue;
            commands.Add(setting.SetCommand(value));
        }
        if (commands.Count == 0) return T("Nema izmjena.", "No changes.");

        Log(T("Upisujem u Grbl: ", "Writing to Grbl: ") + string.Join(", ", commands));
        // Only the first command is sent here; each acknowledgement sends the next.
        foreach (var command in commands) _settingsToWrite.Enqueue(command);
        WriteNextSetting();
        return null;
    }

    private void WriteNextSetting()
    {
        // An empty queue means every write was accepted, and $$ is sent to read the settings back.
        // StartReading never fails, so the error branch depends only on Send.
        if (!_settingsToWrite.TryDequeue(out var command))
        {
            _settingWriting = null;
            if (!Send("$$") || StartReading() != null)
                FinishGrblSettings(null, T("Postavke su upisane, ali ih ne mogu ponovo pročitati.", "The settings were written, but can't be read back."));
            return;
        }
        // A send failure drops the remaining writes and reports the failed command; Send has
        // already logged the reason.
        if (!Send(command))
        {
            _settingsToWrite.Clear();
            _settingWriting = null;
            FinishGrblSettings(null, T($"{command} nije poslano, razlog je u logu.", $"{command} was not sent, the reason is in the log."));
            return;
        }
        _settingWriting = command;
        Changed?.Invoke();
    }

    /// <summary>Grbl answers $$ with "$n=value" lines followed by a plain "ok".</summary>
    private bool OnGrblSettingLine(string line)
    {
        // Only lines that parse as settings while a read is in progress are taken; anything else
        // goes on to the normal log.
        if (_settingsReading == null || !GrblSetting.TryParse(line, out var setting)) return false;
        _settingsReading.Add(setting);
        return true;
    }

    private bool OnGrblSettingsAcknowledged(string line, string error)
    {
        // The "ok" to $$ ends the read. A successful read replaces GrblSettings and also updates
        // the estimate limits through RememberLimits.
        if (_settingsReading is { } read && line == "$$")
        {
            _settingsReading = null;
            if (error != null)
            {
                FinishGrblSettings(null, T("Grbl je odbio čitanje postavki: " + error, "Grbl refused to read the settings: " + error));
                return true;
            }
            GrblSettings = read;
            Log(T($"Grbl postavke pročitane ({read.Count}).", $"Grbl settings read ({read.Count})."));
            RememberLimits(read);
            FinishGrblSettings(read, null);
            return true;
        }
        // Only the acknowledgement of the command being written counts; a refusal drops the rest
        // of the queue.
        if (_settingWriting == null || line != _settingWriting) return false;
        _settingWriting = null;
        if (error != null)
        {
            _settingsToWrite.Clear();
            FinishGrblSettings(null, T($"Grbl je odbio {line}: " + error, $"Grbl refused {line}: " + error));
            return true;
        }
        WriteNextSetting();
        return true;
    }

    /// <summary>
    /// Does nothing unless a read or write is in progress; otherwise it clears all settings state
    /// and reports the reason.
    /// </summary>
    private void AbortGrblSettings(string reason)
    {
        if (!GrblSettingsBusy) return;
        _settingsReading = null;
        _settingWriting = null;
        _settingsToWrite.Clear();
        FinishGrblSettings(null, T("Čitanje/upis postavki prekinut: " + reason + ".", "Reading/writing the settings aborted: " + reason + "."));
    }

    /// <summary>
    /// Callers pass either the settings or an error, never both. Changed comes before
    /// GrblSettingsDone so the GUI's state is up to date when the result arrives.
    /// </summary>
    private void FinishGrblSettings(IReadOnlyList<GrblSetting> settings, string error)
    {
        if (error != null) Log(error);
        Changed?.Invoke();
        GrblSettingsDone?.Invoke(settings, error);
    }

    // File

    public bool LoadFile(string path)
    {
        // A file that can't be read leaves the previous program, path and job in place.
        if (!CanLoadFile) return false;
        GCodeProgram program;
        // The program is checked against the line length limit that the too-long alert names.
        try { program = GCodeProgram.Load(path, GCodeProgram.DefaultMaxLineLength); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Alert($"{T("Greška s fajlom:", "File error:")}{Environment.NewLine}{e.Message}");
            return false;
        }
        // The old job is disposed only after the new file loaded successfully.
        _job?.Dispose();
        _job = null;
        Program = program;
        ProgramPath = path;
        // The toolpath must exist before UpdateEstimate, which needs both the program and the
        // toolpath.
        Toolpath = Toolpath.Build(program);
        UpdateEstimate();
        ProgramChanged?.Invoke();
        Log(T($"Učitan fajl {Path.GetFileName(path)}: {program.Lines.Count} linija za slanje, trajanje ≈ {Texts.Duration(Estimate.Total)}.", $"Loaded file {Path.GetFileName(path)}: {program.Lines.Count} lines to send, duration ≈ {Texts.Duration(Estimate.Total)}."));
        ReportIssues(program);
        Changed?.Invoke();
        return true;
    }

    public void CloseFile()
    {
        // Refused during a job or with no program loaded.
        if (!CanCloseFile) return;
        var name = Path.GetFileName(ProgramPath);
        _job?.Dispose();
        _job = null;
        Program = null;
        ProgramPath = null;
        Toolpath = null;
        Estimate = null;
        ProgramChanged?.Invoke();
        Log(T("Fajl " + name + " zatvoren.", "File " + name + " closed."));
        Changed?.Invoke();
    }

    /// <summary>Offers the file that was being run when the program stopped, if there was one.</summary>
    public void LoadInterruptedJob()
    {
        // Loads the remembered file only when nothing is loaded, a job line is remembered and the
        // file still exists. The hint is logged only if loading succeeds.
        if (Program == null && _memory.JobLine is { } line && File.Exists(_memory.JobFile)
            && LoadFile(_memory.JobFile))
            Log(T($"Prethodni posao je prekinut kod linije {line}. Spoji se, potvrdi poziciju pa klikni \"Nastavi od...\".", $"The previous job was interrupted at line {line}. Connect, confirm the position, then click \"Resume from...\"."));
    }

    private void UpdateEstimate()
    {
        // Without a program and toolpath the old Estimate stays; CloseFile clears it separately.
        if (Program == null || Toolpath == null) return;
        Estimate = JobEstimate.Calculate(Program, Toolpath, Settings.Limits, _baud);
    }

    private void ReportIssues(GCodeProgram program)
    {
        // Shortened lines and removed commands are only logged, while too-long lines raise an
        // alert, because those make the program unable to run.
        var shortened = program.Issues.Count(i => i.Kind == GCodeIssueKind.Shortened);
        if (shortened > 0) Log(T($"  {shortened} linija skraćeno (decimale zaokružene na 3 mjesta) da stanu u Grbl bafer.", $"  {shortened} lines shortened (decimals rounded to 3 places) to fit Grbl's buffer."));
        var endings = program.Issues.Count(i => i.Kind == GCodeIssueKind.ProgramEndRemoved);
        if (endings > 0) Log(T($"  Uklonjeno M2/M30 ({endings}x) - Grbl 0.8 se zna zablokirati na njima.", $"  Removed M2/M30 ({endings}x) - Grbl 0.8 can lock up on them."));
        var unknownCommands = program.Issues.Where(i => i.Kind == GCodeIssueKind.UnsupportedRemoved).ToList();
        if (unknownCommands.Count > 0)
        {
            // The details are split on spaces, de-duplicated and sorted, so each removed command
            // is named once.
            var commands = string.Join(", ", unknownCommands.SelectMany(i => i.Detail.Split(' ')).Distinct().Order());
            Log(T($"  Uklonjene komande koje Grbl 0.8 ne poznaje ({unknownCommands.Count} linija): {commands}", $"  Removed commands Grbl 0.8 doesn't know ({unknownCommands.Count} lines): {commands}"));
        }
        var tooLong = program.Issues.Where(i => i.Kind == GCodeIssueKind.TooLong).ToList();
        if (tooLong.Count == 0) return;
        var listed = string.Join(Environment.NewLine, tooLong.Take(MaxIssuesShown)
            .Select(i => $"  {i.SourceLineNumber}: {i.OriginalText.Trim()}"));
        var more = tooLong.Count > MaxIssuesShown
            ? $"{Environment.NewLine}  ... {T("i još", "and")} {tooLong.Count - MaxIssuesShown}{T("", " more")}" : "";
        Alert($"{T($"{tooLong.Count} linija je predugo za Grbl ({GCodeProgram.DefaultMaxLineLength} znakova) i ovaj fajl se ne može pokrenuti:", $"{tooLong.Count} lines are too long for Grbl ({GCodeProgram.DefaultMaxLineLength} characters) and this file can't run:")}{Environment.NewLine}{listed}{more}");
    }

    // Frame

    public void Frame()
    {
        // CanFrame already needs CutBounds; the following checks also bind the values used below.
        if (!CanFrame) return;
        if (Toolpath?.CutBounds is not { } bounds) return;
        if (LastStatus?.WorkPosition is not { } start) return;
        // The frame starts and ends at the current work position; the laser flag is cleared only
        // when every command was sent.
        foreach (var command in GrblCore.Frame.Commands(bounds, start))
            if (!Send(command)) return;
        SetLaser(false);
        Log(T(FormattableString.Invariant($"Okvir: X {bounds.MinX:0.##} do {bounds.MaxX:0.##}, Y {bounds.MinY:0.##} do {bounds.MaxY:0.##} (laser ugašen), pa nazad."),
            FormattableString.Invariant($"Frame: X {bounds.MinX:0.##} to {bounds.MaxX:0.##}, Y {bounds.MinY:0.##} to {bounds.MaxY:0.##} (laser off), then back.")));
    }

    // Resuming

    public (int line, string suggestion) SuggestResume()
    {
        if (Toolpath == null || _memory.JobLine is not { } acceptedLine || !IsRememberedJob(ProgramPath))
            return default;
        // The suggestion can come before the accepted line, because lines accepted into Grbl's
        // buffer may not have run; the last seen JobPosition lets JobResume find where the laser
        // actually was.
        var index = JobResume.SuggestStart(Toolpath, IndexOfSourceLine(acceptedLine), _memory.JobPosition);
        var suggestion = T($"Posao je stao: Grbl je zadnju prihvatio liniju {acceptedLine}",
            $"The job stopped: the last line Grbl accepted was {acceptedLine}")
            + (_memory.JobPosition == null ? "." : T($", laser je zadnji put viđen na {_memory.JobPosition}.", $", the laser was last seen at {_memory.JobPosition}."))
            + T(" Predložena je linija na kojoj je laser stao (Grbl unaprijed prihvata pokrete koji se možda nisu izvršili).",
            " The line where the laser stopped is suggested (Grbl accepts moves ahead, which may not have run).");
        return (index, suggestion);
    }

    /// <summary>The plan for resuming from a source line, or why it can't be done.</summary>
    public (ResumePlan plan, string problem) PlanResume(int sourceLine)
    {
        // The plan starts from the current work position, so a status with a work position is
        // needed.
        if (Program == null || LastStatus?.WorkPosition is not { } position)
            return (null, T("Nema učitanog fajla ili pozicije CNC-a.", "No file loaded, or no position of the CNC."));
        if (!JobResume.TryPlan(Program, IndexOfSourceLine(sourceLine), position, out var plan, out var problem))
            return (null, Texts.ResumeProblem(problem, Language));
        return (plan, Texts.ResumePlan(Program, plan, Estimate, Language));
    }

    /// <summary>
    /// Both paths are made full and compared case-insensitively, so relative and differently cased
    /// spellings of the same file match.
    /// </summary>
    private bool IsRememberedJob(string path) =>
        path != null && _memory.JobFile is { } file
        && string.Equals(Path.GetFullPath(file), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);

    private int IndexOfSourceLine(int sourceLine)
    {
        var index = 0;
        while (index < Program.Lines.Count - 1 && Program.Lines[index].SourceLineNumber < sourceLine) index++;
        return index;
    }

    public void StartJob(ResumePlan resume = null)
    {
        // A fresh start needs CanStart; a resume plan also needs a trusted position through
        // CanResumeFrom.
        if (resume == null ? CanStart : CanResumeFrom) StartJob(resume, automatic: false);
    }

    private void StartJob(ResumePlan resume, bool automatic)
    {
        if (Program == null) return;
        if (!_grbl.IsReady)
        {
            Log(T("Nije pokrenuto: Grbl još nije spreman.", "Not started: Grbl isn't ready yet."));
            return;
        }
        // Only a manual start resets the auto-resume count, the restart count and the job events,
        // so automatic restarts of one job keep accumulating toward MaxAutoResumes.
        if (!automatic)
        {
            CancelAutoResume(null);
            _autoResumes = 0;
            _restartsThisJob = 0;
            _jobEvents.Clear();
            JobStartedAt = _clock();
        }
        _job?.Dispose();
        // The previous job is disposed before the new one replaces it.
        var job = _job = new GCodeJob(_grbl, Program, resume, LaserPowerSetup());
        // Each handler checks job == _job because a replaced job's events may still be queued in
        // the post delegate; without the check a disposed job could drive the state of the new
        // one.
        // The count is read when the state changes, not when the posted handler runs, by which
        // time the first lines of a fresh start may already be answered.
        job.StateChanged += state => { var completed = job.CompletedCount; _post(() => { if (job == _job) OnJobStateChanged(job, state, completed); }); };
        job.ProgressChanged += _ => _post(() => { if (job == _job) OnProgress(job); });
        job.LineFailed += (line, error) => _post(() => { if (job == _job) OnJobLineFailed(line, error); });
        var estimate = Estimate;
        // The break check uses the estimate captured at start, so a later baud or limits change
        // doesn't shift the break timing of a running job.
        job.BreakBeforeLine = index => BreakForCompressors(job, estimate, index);
        _breakUntil = _breakStart = null;

        // The file and the line before the start are saved before the job starts, so an
        // interruption before the first acknowledgement can still be resumed. A fresh start leaves
        // JobLine null.
        _grbl.StatusIntervalMs = JobStatusIntervalMs;
        _memory.JobFile = ProgramPath;
        _memory.JobLine = job.StartIndex <= 0 ? null : Program.Lines[job.StartIndex - 1].SourceLineNumber;
        _memory.JobPosition = null;
        SavePositionMemory();
        _jobClock.Restart();
        ProgressChanged?.Invoke();
        job.Start();
    }

    public void Stop()
    {
        if (JobActive) _job.Stop();
    }

    private void OnProgress(GCodeJob job)
    {
        // Only the in-memory value changes here; SavePositionMemory writes it on pause, abort and
        // when the job is forgotten.
        if (job.LastCompletedLine is { } line)
            _memory.JobLine = line.SourceLineNumber;
        ProgressChanged?.Invoke();
    }

    private void OnJobStateChanged(GCodeJob job, JobState state, int completed)
    {
        // The last accepted line is read when the handler runs; completed was captured when the
        // state changed.
        var last = job.LastCompletedLine;
        var where = last == null ? "" : T($" Zadnja prihvaćena linija: ", $" Last accepted line: ") + $"{last.SourceLineNumber} ({last.Text}).";
        switch (state)
        {
            case JobState.Running:
                if (_breakStart != null) { _breakUntil = _breakStart = null; }
                else Log(completed != job.StartIndex ? T("Posao nastavljen.", "Job resumed.")
                    : job.StartIndex == 0 ? T("Posao pokrenut.", "Job started.")
                    : T("Posao nastavljen od linije ", "Job resumed from line ") +
                        $"{job.Program.Lines[job.StartIndex].SourceLineNumber}.");
                break;
            case JobState.Break:
                OnCompressorBreak();
                break;
            case JobState.Paused:
                Log(T("Posao pauziran.", "Job paused.") + where);
                SavePositionMemory();  // so a crash can still be resumed from here
                break;
            case JobState.Completed:
                // The estimate quoted covers the lines from StartIndex, so a resumed job is
                // compared with its own remainder.
                _jobClock.Stop();
                var duration = Texts.Duration(_jobClock.Elapsed);
                Log(T($"Posao završen za {duration} (procjena {Texts.Duration(Estimate.Remaining(job.StartIndex))}, pauze uračunate).", $"Job finished in {duration} (estimate {Texts.Duration(Estimate.Remaining(job.StartIndex))}, breaks included)."));
                Notify(T("Posao završen", "Job finished"), T($"{JobName} za {duration}.", $"{JobName} in {duration}.")
                    + (_restartsThisJob > 0 ? T($" Grbl se restartovao {_restartsThisJob} put(a), automatskih nastavaka: {_autoResumes}.", $" Grbl restarted {_restartsThisJob} time(s), automatic resumes: {_autoResumes}.") : ""));
                ForgetJob();
                break;
            case JobState.Stopped:
                Log(T("Posao zaustavljen.", "Job stopped.") + where);
                Notify(T("Posao zaustavljen", "Job stopped"), JobName + "." + where);
                // A resumed job stopped before it accepted any line keeps the memory of the
                // earlier interruption; any other stop forgets it.
                if (job.StartIndex == 0 || last != null) ForgetJob();
                break;
            case JobState.Aborted:
                _breakUntil = _breakStart = null;
                // Only a restart abort with AutoResume on starts an automatic resume; the memory
                // is saved first, so the resume can find the line and position.
                if (job.AbortReason == JobAbortReason.GrblRestarted && Settings.AutoResume)
                {
                    Log(T("Posao prekinut jer se Grbl restartovao.", "Job aborted because Grbl restarted.") + where);
                    SavePositionMemory();
                    BeginAutoResume();
                    break;
                }
                // Any abort reason other than Reset or GrblRestarted is reported as a lost
                // connection.
                var why = job.AbortReason switch
                {
                    JobAbortReason.Reset => T("Posao prekinut resetom.", "Job aborted by a reset."),
                    JobAbortReason.GrblRestarted => T("Posao prekinut jer se Grbl restartovao.", "Job aborted because Grbl restarted."),
                    _ => T("Posao prekinut: veza je prekinuta.", "Job aborted: the connection was lost."),
                };
                Log(why + where + T(" Kad pozicija bude potvrđena, klikni \"Nastavi od...\".", " Once the position is confirmed, click \"Resume from...\"."));
                Notify(T("Posao prekinut", "Job aborted"), JobName + ": " + why + where);
                SavePositionMemory();  // so a crash can still be resumed from here
                break;
        }
        // Once no job is active, status polling slows down and the line counter resets, because
        // the job's own lines no longer affect whether a status is current.
        if (!JobActive)
        {
            _grbl.StatusIntervalMs = IdleStatusIntervalMs;
            _linesUnanswered = 0;
            _statusCurrent = false;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// A real Grbl refusal is the rare, important case (alarm, controller gave up): say which
    /// line and what it means, on the operator's screen, not roll past in the log.
    /// </summary>
    private void OnJobLineFailed(GCodeLine line, string error)
    {
        var newline = Environment.NewLine;
        error = Texts.GrblError(error, Language);
        // A source line number of zero is treated as a preparation command sent ahead of the file,
        // reported as stopping the job before the first file line.
        if (line.SourceLineNumber == 0)
        {
            Log($"!! {error}  {T("pri pripremi posla", "while preparing the job")}: {line.Text}");
            Alert(T("Grbl je odbio pripremnu komandu:", "Grbl refused a preparation command:") + $"{newline}{line.Text}{newline}{error}{newline}{newline}" + T("Posao je zaustavljen prije prve linije fajla.", "The job was stopped before the file's first line."));
            return;
        }
        Log($"!! {error}  {T("na liniji", "at line")} {line.SourceLineNumber}: {line.Text}");
        // A refused file line is both notified and alerted, and described as pausing the job.
        Notify(T("Posao pauziran: greška", "Job paused: error"), T($"Grbl je odbio liniju {line.SourceLineNumber} ({line.Text}): {error}. Nastavi ili zaustavi.", $"Grbl refused line {line.SourceLineNumber} ({line.Text}): {error}. Resume or stop."));
        Alert(T($"Grbl je odbio liniju {line.SourceLineNumber}:", $"Grbl refused line {line.SourceLineNumber}:") + $"{newline}{line.Text}{newline}{error}{newline}{newline}" + T("Posao je pauziran. Nastavi ili zaustavi.", "The job is paused. Resume or stop."));
    }

    private void ForgetJob()
    {
        // Clears the interrupted-job memory and saves it, so nothing is offered for resuming
        // afterwards.
        _memory.JobFile = null;
        _memory.JobLine = null;
        _memory.JobPosition = null;
        SavePositionMemory();
    }

    // Automatic resume after a Grbl restart

    private void BeginAutoResume()
    {
        // At the cap the restart is reported and left to the operator; _autoResumeSince stays
        // null, so AutoResumeTick does nothing.
        if (_autoResumes >= MaxAutoResumes)
        {
            Log(T($"Automatski nastavak: već {MaxAutoResumes} puta u ovom poslu, više ne nastavljam sam. Provjeri CNC pa klikni \"Nastavi od...\".",
                $"Automatic resume: already {MaxAutoResumes} times in this job, not resuming by myself any more. Check the CNC, then click \"Resume from...\"."));
            Notify(T("Automatski nastavak odustao", "Automatic resume gave up"), T($"{JobName}: Grbl se restartovao već {MaxAutoResumes} puta u ovom poslu. Provjeri CNC pa nastavi ručno.", $"{JobName}: Grbl restarted {MaxAutoResumes} times in this job already. Check the CNC, then resume by hand."));
            return;
        }
        // Arms AutoResumeTick; the give-up timer starts now, and each greeting moves it forward.
        _autoResumeSince = _clock();
        _autoResumeIdleSince = null;
        Log(T("Automatski nastavak: čekam da Grbl bude spreman, vraćam poziciju pa nastavljam...", "Automatic resume: waiting for Grbl to be ready, restoring the position, then resuming..."));
    }

    private void CancelAutoResume(string reason, bool notify = false)
    {
        // Does nothing when no resume is pending; a null reason cancels silently, as a manual
        // StartJob does.
        if (_autoResumeSince == null) return;
        _autoResumeSince = null;
        _autoResumeIdleSince = null;
        if (reason != null)
            Log(T("Automatski nastavak otkazan: " + reason + ". Klikni \"Nastavi od...\" kad budeš spreman.", "Automatic resume cancelled: " + reason + ". Click \"Resume from...\" when you are ready."));
        if (notify)
            Notify(T("Automatski nastavak odustao", "Automatic resume gave up"), JobName + ": " + reason + ". " + T("Nastavi ručno.", "Resume by hand."));
    }

    private void GiveUpAutoResume(string why)
    {
        Log(T("Automatski nastavak nije moguć: ", "Automatic resume not possible: ") + why);
        Notify(T("Automatski nastavak nije moguć", "Automatic resume not possible"), JobName + ": " + why + " " + T("Nastavi ručno.", "Resume by hand."));
    }

    private string JobName => Path.GetFileName(ProgramPath) ?? T("Posao", "Job");

    private void Notify(string title, string text) => Notified?.Invoke(title, text);

    private void AutoResumeTick(DateTime now)
    {
        if (_autoResumeSince is not { } startedAt) return;
        // Resuming needs a ready connection, a trusted position, no pending position command and
        // an Idle machine. With a settle time of 5 s, conditions first met at 10:00:00 lead to a
        // start at the first tick from 10:00:05, if they held at every tick in between.
        if (_grbl.IsReady && _positionTrusted && _positionCommand == null && LastStatus?.State == MachineState.Idle)
        {
            _autoResumeIdleSince ??= now;
            if (now - _autoResumeIdleSince < AutoResumeSettle) return;
            // The pending state is cleared before checking, so a failure below gives up for good
            // instead of retrying on the next tick.
            _autoResumeSince = null;
            _autoResumeIdleSince = null;
            if (Program == null || Toolpath == null
                || LastStatus?.WorkPosition is not { } position
                || _memory.JobLine is not { } acceptedLine || !IsRememberedJob(ProgramPath))
            { GiveUpAutoResume(T("nema zapamćenog prekinutog posla za učitani fajl.", "no interrupted job remembered for the loaded file.")); return; }
            // The plan starts from where the CNC stands now.
            var index = JobResume.SuggestStart(Toolpath, IndexOfSourceLine(acceptedLine), _memory.JobPosition);
            if (!JobResume.TryPlan(Program, index, position, out var plan, out var problem))
            {
                var because = problem.Kind switch
                {
                    ResumeProblemKind.NothingLeft => T("do kraja fajla nema više pokreta.", "there are no more moves to the end of the file."),
                    ResumeProblemKind.UnsupportedCommand => T($"linija {problem.Line.SourceLineNumber} mijenja koordinatni sistem.", $"line {problem.Line.SourceLineNumber} changes the coordinate system."),
                    _ => T($"linija {problem.Line.SourceLineNumber} je predugačka kad joj se doda način kretanja.", $"line {problem.Line.SourceLineNumber} is too long once its motion mode is added."),
                };
                GiveUpAutoResume(because);
                return;
            }
            // Counted only once a plan exists, so failed attempts don't use up the allowed
            // resumes.
            _autoResumes++;
            Log(T($"Automatski nastavak {_autoResumes}/{MaxAutoResumes}: od linije {Program.Lines[plan.StartIndex].SourceLineNumber} (stao na liniji {acceptedLine}).",
                $"Automatic resume {_autoResumes}/{MaxAutoResumes}: from line {Program.Lines[plan.StartIndex].SourceLineNumber} (stopped at line {acceptedLine})."));
            StartJob(plan, automatic: true);
        }
        else
        {
            _autoResumeIdleSince = null;
            // The timer runs from BeginAutoResume or the last greeting, not from when conditions
            // were last met.
            if (now - startedAt > AutoResumeGiveUp)
                CancelAutoResume(T($"pozicija nije potvrđena ni nakon {AutoResumeGiveUp.TotalSeconds:0} s", $"the position wasn't confirmed even after {AutoResumeGiveUp.TotalSeconds:0} s"), notify: true);
        }
    }

    // Compressor protection

    /// <summary>
    /// Set the break schedule in use; a null schedule removes it. Takes effect at once and is
    /// remembered: the machine keeps its compressors' timing between runs.
    /// </summary>
    public void SetCompressors(CompressorSchedule schedule)
    {
        // Writes the schedule into Settings, saves it and updates _activeCompressors, which stays
        // null if breaks are switched off.
        Settings.Compressors = schedule;
        SaveSettings();
        UpdateCompressors();
        Log(schedule == null
            ? T("Raspored pauze obrisan.", "Break schedule cleared.")
            : T($"Raspored pauze upisan: u {schedule.KnownStart:HH:mm:ss}, svakih {schedule.Period.TotalMinutes:0.#} min.",
                $"Break schedule set: at {schedule.KnownStart:HH:mm:ss}, every {schedule.Period.TotalMinutes:0.#} min."));
    }

    /// <summary>
    /// Asked before line <c>index</c> of the job is sent: true pauses the job for a
    /// scheduled break.
    /// </summary>
    private bool BreakForCompressors(GCodeJob job, JobEstimate estimate, int index)
    {
        // The schedule is read once from the volatile field; with breaks off, no line ever waits.
        var schedule = _activeCompressors;
        if (schedule == null) return false;
        var now = _clock();
        // How long the lines Grbl still has to run, up to this one, take.
        var tail = estimate.Remaining(Math.Max(job.StartIndex, job.CompletedCount - GrblConnection.PlannerSize))
            - estimate.Remaining(index + 1);
        return schedule.ShouldBreak(now, now + tail);
    }

    private void OnCompressorBreak()
    {
        var now = _clock();
        _breakSettledLogged = _breakLateLogged = false;
        // If breaks were switched off between the decision and this handler, the job goes straight
        // back to running.
        if (_activeCompressors is not { } schedule)
        {
            _job?.EndBreak(); // nothing to wait for: back at once
            return;
        }
        // The break runs from the upcoming scheduled start to the break end, both relative to now.
        _breakStart = schedule.UpcomingStart(now);
        _breakUntil = schedule.BreakEnd(now);
        if (_job is { } job)
            _jobEvents.Add(new JobEvent(now, JobEventKind.CompressorBreak, job.CompletedCount, _breakUntil));
        Log(T($"Planirana pauza (≈ {_breakStart:HH:mm:ss}): laser se gasi nakon već poslanih linija, nastavak u {_breakUntil:HH:mm:ss}.",
            $"Scheduled break (≈ {_breakStart:HH:mm:ss}): the laser goes off after the lines already sent, resuming at {_breakUntil:HH:mm:ss}."));
    }

    private void CompressorTick(DateTime now)
    {
        // Acts only during a job break with both break times set.
        if (_job is not { State: JobState.Break } || _breakUntil is not { } until || _breakStart is not { } start) return;
        if (!_breakSettledLogged && _job.IsBreakSettled)
        {
            _breakSettledLogged = true;
            Log(T("  CNC stoji, laser ugašen.", "  The CNC stands still, laser off."));
        }
        // The warning is given once when the scheduled start has passed and the machine still
        // hasn't settled.
        if (!_breakLateLogged && now >= start && !_job.IsBreakSettled)
        {
            _breakLateLogged = true;
            Log(T("  Upozorenje: planirana pauza je počela, a CNC još nije stao (posao sporiji od procjene).", "  Warning: the scheduled break has started and the CNC hasn't stopped yet (the job is slower than estimated)."));
        }
        // The job continues at the scheduled end even if the machine never reported settled; the
        // log line then doesn't claim the break happened.
        if (now < until) return;
        Log(_breakSettledLogged ? T("Planirana pauza je gotova, nastavljam posao.", "The scheduled break is over, continuing the job.") : T("Nastavljam posao.", "Continuing the job."));
        _job.EndBreak();
    }

    private void UpdateCompressors()
    {
        // Null while breaks are switched off, which makes BreakForCompressors never pause.
        _activeCompressors = Settings.CompressorPause ? Settings.Compressors : null;
        Changed?.Invoke();
    }

    /// <summary>Called from the GUI's UI timer.</summary>
    public void Tick()
    {
        // One time value is used for both checks, so they agree within a tick.
        var now = _clock();
        AutoResumeTick(now);
        CompressorTick(now);
    }

    // Settings and log persistence: never crash, just tell the operator.

    public void SaveSettings()
    {
        // Only I/O and permission errors are caught and logged; the settings stay in memory.
        try { Settings.Save(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Log(T("Postavke nisu spremljene: ", "Settings not saved: ") + e.Message); }
    }

    private void SavePositionMemory()
    {
        // Same pattern as SaveSettings, for the remembered position and job.
        try { _memory.Save(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Log(T("Pozicija nije spremljena: ", "Position not saved: ") + e.Message); }
    }

    public void Log(string text)
    {
        // Subscribers receive the line before the file write. A write failure is reported through
        // Logged only, not written to the file.
        var time = _clock();
        Logged?.Invoke(time, text);
        var failure = _logFile?.Write(time, text);
        if (failure != null) Logged?.Invoke(time, T("Log se ne može upisati u fajl (" + _logFolder + "): " + failure, "The log can't be written to a file (" + _logFolder + "): " + failure));
    }

    private void Alert(string text) => Alerted?.Invoke(text);

    public void Dispose()
    {
        // The job is disposed before the connection it sends through, and the simulator behind the
        // connection last.
        _job?.Dispose();
        _grbl.Dispose();
        _simulator?.Dispose();
    }

    /// <summary>Everything the GUI must show or react to.</summary>
    public event Action<DateTime, string> Logged;
    /// <summary>
    /// Alerted carries text for a dialog; Notified carries a title and text.
    /// </summary>
    public event Action<string> Alerted;
    /// <summary>
    /// Raised after most state changes; the GUI re-reads the properties it shows.
    /// </summary>
    public event Action Changed;
    /// <summary>
    /// Raised after the status has been stored and position tracking has run.
    /// </summary>
    public event Action<GrblStatus> StatusReceived;
    public event Action ProgramChanged;
    public event Action ProgressChanged;
    /// <summary>
    /// Raised when PendingQuestion changes, whether set or cleared.
    /// </summary>
    public event Action QuestionChanged;
    public event Action<string, string> Notified;
}
