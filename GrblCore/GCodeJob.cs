namespace GrblCore;

/// <summary>
/// Streams a <see cref="GCodeProgram"/> to a connected Grbl, keeping up to <see cref="FeedAhead"/>
/// lines pending. While <see cref="State"/> is <see cref="JobState.Break"/> the laser is off and no
/// program lines are sent until <see cref="EndBreak"/> is called.
/// </summary>
public sealed class GCodeJob : IDisposable
{
	/// <summary>How many lines are kept pending with the connection at most.</summary>
	const int FeedAhead = 20;
	const string LaserOff = "M5";

	readonly object _sync = new();
	readonly GrblConnection _grbl;
	readonly ResumePlan? _resume;
	readonly IReadOnlyList<string> _preamble;
	/// <summary>
	/// Lines sent but not yet acknowledged, oldest first; the head is the line an acknowledgement
	/// is for.
	/// </summary>
	readonly Queue<(SentKind Kind, string Text)> _sent = new();
	/// <summary>Unsent lines that must precede the rest (the laser command restored after a break).</summary>
	readonly Queue<string> _extra = new();

	/// <summary>
	/// The last laser-on command sent in preamble or program lines (<c>M3</c> or <c>M4</c>), or
	/// <c>null</c> for off; sent again when a break ends.
	/// </summary>
	string? _laser;
	/// <summary>Whether every line sent for the break, laser off included, has been acknowledged.</summary>
	bool _breakSettled;
	/// <summary>Number of preamble lines already sent in the current run.</summary>
	int _preambleSent;
	/// <summary>Index of the next program line to send, ignoring queued preamble lines.</summary>
	int _nextToSend;
	/// <summary>Number of program lines acknowledged, after applying an optional resume skip.</summary>
	int _completed;

	public GCodeJob(GrblConnection grbl, GCodeProgram program, ResumePlan? resume = null,
		IReadOnlyList<string>? setup = null)
	{
		if (!program.CanRun) throw new ArgumentException(
			"Program contains lines that are too long for Grbl.", nameof(program));
		_grbl = grbl;
		Program = program;
		_resume = resume;
		// Setup lines first, then the resume preamble.
		_preamble = [.. setup ?? [], .. resume?.Preamble ?? []];
		// Sent and completed counts both begin at the resume index, so progress counts only this
		// run's lines.
		StartIndex = _nextToSend = _completed = resume?.StartIndex ?? 0;
		_grbl.Acknowledged += OnAcknowledged;
		_grbl.StatusReceived += OnStatus;
		_grbl.Disconnected += OnDisconnected;
		_grbl.Connected += OnGrblRestarted;
	}

	/// <summary>The loaded work.</summary>
	public GCodeProgram Program { get; }

	/// <summary>Where the work stands; <see cref="StateChanged"/> fires on every change of it.</summary>
	public JobState State { get; private set; } = JobState.Ready;

	/// <summary>True while the work could still be carried out; a job does not become live again.</summary>
	public bool IsActive => State is JobState.Running or JobState.Paused or JobState.Break;

	/// <summary>Why the work ended unsuccessfully, or <see cref="JobAbortReason.None"/> if it did not.</summary>
	public JobAbortReason AbortReason { get; private set; } = JobAbortReason.None;

	/// <summary>Zero-based index of the first source line that will be sent in this run.</summary>
	public int StartIndex { get; }

	/// <summary>How many program lines Grbl has acknowledged in this run.</summary>
	public int CompletedCount { get { lock (_sync) return _completed; } }

	/// <summary>How many program lines have been sent in this run.</summary>
	public int SentCount { get { lock (_sync) return _nextToSend; } }

	/// <summary>Total parsed program lines in the work.</summary>
	public int TotalCount => Program.Lines.Count;

	/// <summary>The last program line Grbl acknowledged in this run, or null before there is one.</summary>
	public GCodeLine? LastCompletedLine
	{ get { lock (_sync) return _completed == StartIndex ? null : Program.Lines[_completed - 1]; } }

	/// <summary>True once in a break and every line sent for it, laser off included, is acknowledged.</summary>
	public bool IsBreakSettled
	{ get { lock (_sync) return State == JobState.Break && _breakSettled; } }

	/// <summary>
	/// When set, consulted with the index of the next program line before it is sent; returning
	/// true sends laser off and enters <see cref="JobState.Break"/> instead.
	/// </summary>
	public Func<int, bool>? BreakBeforeLine { get; set; }

	/// <summary>Fires with the new state on every change of <see cref="State"/>.</summary>
	public event Action<JobState>? StateChanged;
	/// <summary>Fires with the new completed-line count for program lines only, not preamble or extra lines.</summary>
	public event Action<int>? ProgressChanged;
	/// <summary>
	/// Fires after a line is rejected. A rejected program line pauses the job; a rejected
	/// preamble or extra line stops it.
	/// </summary>
	public event Action<GCodeLine, string>? LineFailed;

	/// <summary>Which kind of line the next acknowledgement answers, in send order.</summary>
	enum SentKind { Preamble, Program, Extra }

	/// <summary>
	/// Sends the preamble and first program lines, then keeps up to <see cref="FeedAhead"/> lines pending.
	/// </summary>
	public void Start()
	{
		if (!_grbl.IsReady) throw new InvalidOperationException("Grbl is not ready.");
		if (!TryChangeState(JobState.Running, JobState.Ready)) throw new InvalidOperationException("Job was already started.");
		Feed();
	}

	public void Pause()
	{
		if (!TryChangeState(JobState.Paused, JobState.Running)) return;
		_grbl.FeedHold();
	}

	/// <summary>Resumes a paused job with cycle-start and continues feeding lines.</summary>
	public void Resume()
	{
		if (!TryChangeState(JobState.Running, JobState.Paused)) return;
		_grbl.CycleStart();
		Feed();
	}

	/// <summary>
	/// Ends a break: sends the last laser command again, if any, ahead of the remaining program and
	/// resumes feeding.
	/// </summary>
	public void EndBreak()
	{
		lock (_sync)
		{
			if (State != JobState.Break) return;
			State = JobState.Running;
			_breakSettled = false;
			// The restored laser command is queued ahead of everything, and Feed sends extra lines
			// before preamble or program lines.
			if (_laser is { } laser) _extra.Enqueue(laser);
		}
		StateChanged?.Invoke(JobState.Running);
		Feed();
	}

	/// <summary>Stops the job and clears the connection's pending lines.</summary>
	public void Stop()
	{
		if (TryChangeState(JobState.Stopped, JobState.Running, JobState.Paused, JobState.Break))
			_grbl.ClearPending();
	}

	public void Dispose()
	{
		_grbl.Acknowledged -= OnAcknowledged;
		_grbl.StatusReceived -= OnStatus;
		_grbl.Disconnected -= OnDisconnected;
		_grbl.Connected -= OnGrblRestarted;
	}

	/// <summary>Sends extra, preamble and program lines until <see cref="FeedAhead"/> lines are pending.</summary>
	void Feed()
	{
		var changed = false;
		lock (_sync)
		{
			try
			{
				while (IsActive && _extra.Count > 0 && _grbl.PendingCount < FeedAhead) Send(SentKind.Extra, _extra.Dequeue());
				if (State == JobState.Running)
				{
					while (_preambleSent < _preamble.Count && _grbl.PendingCount < FeedAhead)
						Send(SentKind.Preamble, _preamble[_preambleSent++]);
				}
				// Program lines wait until the whole preamble has been sent.
				while (State == JobState.Running && _preambleSent == _preamble.Count
					&& _nextToSend < Program.Lines.Count && _grbl.PendingCount < FeedAhead)
				{
					// A break due before this line switches the laser off instead of sending it.
					if (BreakBeforeLine?.Invoke(_nextToSend) == true)
					{
						State = JobState.Break;
						_breakSettled = false;
						changed = true;
						// Laser off goes out as an extra line so it does not change the remembered
						// laser command that EndBreak restores.
						Send(SentKind.Extra, LaserOff);
						// Stop feeding at once; the break line itself is not sent and is retried
						// after the break ends.
						break;
					}
					// The first resumed line is replaced by the plan's own version of it; every
					// other line is sent as parsed.
					Send(SentKind.Program, _resume != null && _nextToSend == _resume.StartIndex
						? _resume.FirstLine : Program.Lines[_nextToSend].Text);
					_nextToSend++;
				}
			}
			catch (InvalidOperationException) { }
		}
		if (changed) StateChanged?.Invoke(JobState.Break);
	}

	void Send(SentKind kind, string text)
	{
		_grbl.SendLine(text);
		_sent.Enqueue((kind, text));
		// Only preamble and program lines update the remembered laser state, so break and restore
		// lines leave it as it was.
		if (kind != SentKind.Extra) _laser = LaserAfter(text, _laser);
	}

	/// <summary>The laser command in effect after <paramref name="line"/>.</summary>
	static string? LaserAfter(string line, string? laser)
	{
		foreach (var word in GCodeWord.Parse(line))
		{
			if (word.Is('M', 3) || word.Is('M', 4)) laser = word.Is('M', 3) ? "M3" : "M4";
			else if (word.Is('M', 5)) laser = null;
		}
		return laser;
	}

	void OnAcknowledged(string sentText, string? error)
	{
		GCodeLine line;
		int completedCount;
		SentKind kind;
		lock (_sync)
		{
			// After stop or abort acknowledgements are ignored, so the sent queue is no longer
			// matched to them.
			if (!IsActive || !_sent.TryDequeue(out var head)) return;
			kind = head.Kind;
			if (kind == SentKind.Program)
			{
				// Acknowledgements arrive in send order, so the next program acknowledgement
				// belongs to line _completed.
				line = Program.Lines[_completed];
				completedCount = ++_completed;
			}
			else
			{
				line = new GCodeLine(0, head.Text);
				completedCount = _completed;
				// The break is settled only when the last outstanding line is acknowledged and
				// nothing extra is waiting.
				if (kind == SentKind.Extra && State == JobState.Break && _sent.Count == 0 && _extra.Count == 0)
					_breakSettled = true;
			}
		}

		if (kind != SentKind.Program)
		{
			// A failed preamble or extra line stops the job, since later lines would run without
			// it.
			if (error is null) Feed();
			else { Stop(); LineFailed?.Invoke(line, error); }
			return;
		}

		ProgressChanged?.Invoke(completedCount);
		if (error is not null)
		{
			LineFailed?.Invoke(line, error);
			// A rejected program line pauses rather than stops, so the job can be resumed after
			// it.
			Pause();
		}
		else Feed();
	}

	/// <summary>Completes the job once every program line is acknowledged and Grbl reports Idle.</summary>
	void OnStatus(GrblStatus status)
	{
		bool completed;
		lock (_sync)
		{
			// Completion also needs an empty sent queue and Idle, since the last acknowledgement
			// can come before motion finishes.
			completed = State == JobState.Running && _completed == Program.Lines.Count && _sent.Count == 0
				&& status.State == MachineState.Idle;
		}
		if (completed) TryChangeState(JobState.Completed, JobState.Running);
	}

	void OnDisconnected(DisconnectReason reason, string? detail) => Abort(JobAbortReason.ConnectionLost);

	/// <summary>
	/// A restart the connection itself requested counts as a program reset; any other is
	/// unexpected.
	/// </summary>
	void OnGrblRestarted(GrblVersion version) =>
		Abort(_grbl.LastStartRequested ? JobAbortReason.Reset : JobAbortReason.GrblRestarted);

	void Abort(JobAbortReason reason)
	{
		lock (_sync)
		{
			if (!IsActive) return;
			AbortReason = reason;
			State = JobState.Aborted;
		}
		StateChanged?.Invoke(JobState.Aborted);
	}

	/// <returns>
	/// Whether <see cref="State"/> was one of <paramref name="from"/> and is now <paramref name="to"/>.
	/// </returns>
	bool TryChangeState(JobState to, params JobState[] from)
	{
		lock (_sync)
		{
			if (!from.Contains(State)) return false;
			State = to;
		}
		// Events fire outside the lock so handlers can call back into the job.
		StateChanged?.Invoke(to);
		return true;
	}
}
