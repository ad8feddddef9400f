/*
 * Turns what a remote page sends into calls on the machine session and turns the session's state
 * into what the page shows. Each command in Execute is checked against the session's matching Can
 * flag at the moment it arrives, noted in the session log through Note, and answered with a
 * CommandReply. BuildSnapshot reports those same flags, so the page offers only what Execute would
 * accept at that moment. Grbl settings requests and OnSessionThread queue their work with the post
 * delegate and hand the result back through a TaskCompletionSource. Uploads are saved in the
 * upload folder, and an ArtCAM original waits there until Convert is called with its feeds.
 */
using System.Globalization;
using CncController.Remote;
using GrblCore;

namespace CncController.App;

/// <summary>
/// Everything the phone can see and do. Every member reads or writes the
/// <see cref="MachineSession"/>, so it has to run where the session runs.
/// </summary>
public sealed class PageApi
{
    /// <summary>
    /// Longer names keep only their last 100 characters, so the extension survives.
    /// </summary>
    const int MaxUploadNameLength = 100;
    /// <summary>
    /// Upper bound for each feed Convert accepts; the lower bound is 1.
    /// </summary>
    const int MaxFeed = 10000;
    /// <summary>
    /// Bounds in minutes for the break period SetCompressors accepts, inclusive at both ends.
    /// </summary>
    const double MinCompressorPeriod = 0.5, MaxCompressorPeriod = 240;

    /// <summary>How long a scan of the serial ports is reused; the list itself is read again after that.</summary>
    static readonly TimeSpan PortListAge = TimeSpan.FromSeconds(5);

    /// <summary>The baud rates Grbl knows; anything else is refused rather than passed to the port.</summary>
    static readonly int[] Bauds = { 9600, 19200, 38400, 57600, 115200 };
    readonly MachineSession _session;
    /// <summary>
    /// Queues an action to run on the session's thread; OnSessionThread and GrblSettingsRequest
    /// reach the session only through it.
    /// </summary>
    readonly Action<Action> _post;
    readonly string _uploadFolder;
    /// <summary>
    /// The last question seen and a counter that grows by one for each new one; the page echoes the
    /// counter back in Answer.
    /// </summary>
    PositionQuestion? _question;
    int _questionId;

    /// <summary>
    /// Subscribing here makes the question counter and the alert follow the session from
    /// construction on.
    /// </summary>
    public PageApi(MachineSession session, Action<Action> post, string uploadFolder)
    {
        _session = session;
        _post = post;
        _uploadFolder = uploadFolder;
        _session.QuestionChanged += OnQuestionChanged;
        _session.Alerted += OnAlerted;
    }

    /// <summary>The page's session; its current state is what gets shown.</summary>
    public MachineSession Session => _session;

    /// <summary>Raised when something the page shows has changed.</summary>
    public event Action? Changed;

    void OnQuestionChanged()
    {
        // The id goes only with a new question: replies to an old one are refused, and
        // the page keeps asking until it is answered.
        var question = _session.PendingQuestion;
        // The stored question is kept when the pending one clears, so the id only moves on for a
        // different question. Example: question A gets id 1, it is answered and the snapshot's
        // QuestionId goes to null, then question B gets id 2, and a late reply carrying 1 is
        // refused.
        if (question is not null && question != _question)
        {
            _question = question;
            _questionId++;
        }

        // Raised even when the id did not change, because the question may have gone away.
        Changed?.Invoke();
    }

    /// <summary>
    /// Keeps only the newest alert, with the local time it came, for every later snapshot.
    /// </summary>
    void OnAlerted(string text)
    {
        _alertText = text;
        _alertTime = DateTime.Now;
        Changed?.Invoke();
    }

    /// <summary>Runs <paramref name="func"/> on the session's own thread; the returned task carries its result.</summary>
    /// <remarks>
    /// Everything a request reads - the log, the serial-port state, the ports that are
    /// open - belongs to that thread. This is the only way such a read gets there.
    /// </remarks>
    public Task<T> OnSessionThread<T>(Func<T> func)
    {
        // With RunContinuationsAsynchronously, whoever awaits the task does not go on running
        // inside SetResult on the session's thread.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _post(() =>
        {
            try
            {
                done.SetResult(func());
            }
            catch (Exception e)
            {
                // An exception from func goes to whoever awaits the task instead of escaping into
                // the code that runs posted actions.
                done.SetException(e);
            }
        });
        return done.Task;
    }

    /// <summary>
    /// Does one of the commands the page sends, if the session allows it now, and notes it in the log.
    /// </summary>
    public CommandReply Execute(RemoteCommand command, string? origin)
    {
        // Each case passes the log text, the permission flag read now and the action to Do. A case
        // whose when guard fails falls through to the invalid-command branch at the end.
        switch (command.Name)
        {
            case "Pause":
                return Do(origin, T("Pauza", "Pause"), _session.IsOpen, _session.Pause);
            case "Resume":
                return Do(origin, T("Nastavi", "Resume"), _session.IsOpen, _session.Resume);
            case "Stop":
                return Do(origin, "Stop", _session.JobActive, _session.Stop);
            case "Reset":
                return Do(origin, "Reset", _session.IsOpen, _session.Reset);
            case "Start":
                return Do(origin, "Start", _session.CanStart, () => _session.StartJob());
            case "Frame":
                return Do(origin, T("Okvir", "Frame"), _session.CanFrame, _session.Frame);
            case "ResumeFrom":
                return ResumeFrom(origin, command.Line);
            case "Jog":
                return Jog(origin, command.Axis, command.Distance);
            case "Unlock":
                return Do(origin, T("Otključaj", "Unlock"), _session.CanSendCommands, _session.Unlock);
            case "SetZero":
                return Do(origin, T("Postavi nulu", "Set zero"), _session.CanSetPosition, _session.SetZero);
            case "RestorePosition":
                return Do(origin, T("Vrati zapamćenu poziciju", "Restore the remembered position"), _session.CanRestorePosition, _session.RestoreRememberedPosition);
            case "GoToZero":
                return Do(origin, T("Idi na 0,0,0", "Go to 0,0,0"), _session.CanMove, _session.GoToZero);
            // The laser is toggled only when its state differs from the one asked for, so sending
            // "on" twice leaves it on.
            case "Laser" when command.Value is { } laser:
                return Do(origin, laser ? T("Upali laser", "Laser on") : T("Ugasi laser", "Laser off"), _session.CanSendCommands,
                    () => { if (_session.LaserOn != laser) _session.ToggleLaser(); });
            case "AutoResume" when command.Value is { } auto:
                return Do(origin, T("Sam nastavi nakon restarta " + (auto ? "uključeno" : "isključeno"), "Resume by itself after a restart " + (auto ? "on" : "off")), true,
                    () => { _session.AutoResume = auto; });
            case "CompressorPause" when command.Value is { } pause:
                return Do(origin, T("Planirana pauza " + (pause ? "uključena" : "isključena"), "Scheduled break " + (pause ? "on" : "off")), true,
                    () => { _session.CompressorPause = pause; });
            case "Answer" when command.Id is { } id && command.Value is { } restore:
                return Answer(origin, id, restore);
            case "Send" when command.Text is { } line && line.Trim().Length > 0:
                return Send(origin, line.Trim());
            // The port must be in the list Ports returns, which may rescan the ports first.
            case "Connect" when command.Text is { } port && Ports().Contains(port):
                return Do(origin, T("Spoji " + port, "Connect " + port), !_session.IsOpen, () => _session.Connect(port));
            case "CloseFile":
                return Do(origin, T("Zatvori fajl", "Close file"), _session.CanCloseFile, _session.CloseFile);
            case "Disconnect":
                return Do(origin, T("Odspoji", "Disconnect"), _session.IsOpen, _session.Disconnect);
            // The number must be one of the five listed rates once it is cast to int.
            case "Baud" when command.Number is { } baud && Bauds.Contains((int)baud):
                return Do(origin, T($"Brzina porta {(int)baud}", $"Port speed {(int)baud}"), !_session.IsOpen, () => _session.Baud = (int)baud);
            // Only a whole number passes: 255 does, while 255.5 falls through to the invalid
            // branch.
            case "LaserPower" when command.Number is { } power && power == Math.Floor(power):
                return Do(origin, T($"Snaga lasera S{power}", $"Laser power S{power}"), _session.UsesLaserPower, () => _session.SetLaserPower((int)power));
            case "Language" when Languages.FromCode(command.Text) is { } language:
                // The language changes before Do runs, so the log note that follows is already in
                // the new language.
                _session.Language = language;
                // The empty action makes Do only log and reply success.
                return Do(origin, T("Jezik: bosanski", "Language: English"), true, () => { });
            case "Compressors":
                return SetCompressors(origin, command.Value, command.Text, command.Number);
            // At least one feed is needed; the range of each feed is checked in Convert.
            case "Convert" when command.Text is { } fileName && command.Feeds is { Length: > 0 } feeds:
                return Convert(origin, fileName, feeds);
        }

        // Reached for an unknown name and for every case whose guard failed.
        Note(origin, T("neispravna komanda \"" + command.Name + "\", nije izvršena.", "invalid command \"" + command.Name + "\", not done."));
        return new CommandReply(false, T("Neispravna komanda.", "Invalid command."));
    }

    /// <summary>The text in the shown language.</summary>
    string T(string bosnian, string english) => Texts.T(_session.Language, bosnian, english);

    /// <summary>
    /// A null origin writes nothing to the log. The two known origins get a readable label, and any
    /// other origin string is used as it stands.
    /// </summary>
    void Note(string? origin, string text)
    {
        if (origin == null)
            return;

        var from = origin switch
        {
            RemoteLink.Origin => T("Sa weba", "From the web"),
            LanServer.Origin => T("Iz lokalne mreže", "From the local network"),
            _ => origin,
        };

        _session.Log(from + ": " + text);
    }

    /// <summary>
    /// Wraps an action as one that always succeeds, for the many commands that cannot report
    /// failure.
    /// </summary>
    CommandReply Do(string? origin, string what, bool allowed, Action action) =>
        Do(origin, what, allowed, () =>
        {
            action();
            return true;
        });

    /// <summary>
    /// The note is written before the action, so the log shows the command first and then any
    /// reason the session logs for a failure.
    /// </summary>
    CommandReply Do(string? origin, string what, bool allowed, Func<bool> action)
    {
        if (!allowed)
            return Refused(origin, what);

        Note(origin, what + ".");

        if (!action())
            return new CommandReply(false, T("„" + what + "“ nije urađeno, razlog je u logu.", "\"" + what + "\" was not done, the reason is in the log."));

        return new CommandReply(true, null);
    }

    /// <summary>
    /// The page enabled the control from an earlier snapshot, so the reply says the state changed
    /// in the meantime.
    /// </summary>
    CommandReply Refused(string? origin, string what)
    {
        Note(origin, T("komanda \"" + what + "\" nije izvršena (nije dozvoljena sada).", "command \"" + what + "\" not done (not allowed now)."));
        return new CommandReply(false, T("„" + what + "“ sada nije dozvoljeno; stanje se u međuvremenu promijenilo.", "\"" + what + "\" isn't allowed now; the state has changed in the meantime."));
    }

    /// <summary>
    /// The axis name is case-sensitive. TryParse also accepts a numeric string such as "7", which
    /// IsDefined then rejects unless it names an Axis. The size of the distance must match one of
    /// Jog.Steps within 1e-9, and its sign gives the direction.
    /// </summary>
    CommandReply Jog(string? origin, string? axisName, double? distance)
    {
        // The names the control panel sends, and only a step size it offers.
        if (!Enum.TryParse(axisName, ignoreCase: false, out Axis axis) || !Enum.IsDefined(axis) || distance is not { } d ||
            !GrblCore.Jog.Steps.Any(step => Math.Abs(Math.Abs(d) - step) < 1e-9))
        {
            Note(origin, T($"neispravan jog ({axisName} {distance}), nije izvršen.", $"invalid jog ({axisName} {distance}), not done."));
            return new CommandReply(false, T("Neispravna komanda.", "Invalid command."));
        }

        // The format shows the sign every time: d = -0.1 becomes "Jog X-0.1" and d = 10 becomes
        // "Jog X+10".
        return Do(origin, FormattableString.Invariant($"Jog {axis}{d:+0.###;-0.###}"), _session.CanMove, () =>
            _session.Jog(axis, d));
    }

    CommandReply ResumeFrom(string? origin, int? line)
    {
        var text = T("Nastavi od...", "Resume from...");

        // A missing line number is refused without a log entry.
        if (line is not int sourceLine)
            return new CommandReply(false, T("Neispravna komanda.", "Invalid command."));

        if (!_session.CanResumeFrom)
            return Refused(origin, text);

        // PlanResume gives either a plan or the problem text, and that text goes back to the page
        // as the reply.
        var (plan, problem) = _session.PlanResume(sourceLine);
        if (plan is null)
        {
            Note(origin, T($"Nastavi od linije {sourceLine} nije moguće. {problem}", $"Resume from line {sourceLine} not possible. {problem}"));
            return new CommandReply(false, problem);
        }

        Note(origin, T($"Nastavi od linije {sourceLine}.", $"Resume from line {sourceLine}."));
        // The plan is started only after the success note, so the log names the line before the
        // job's own entries.
        _session.StartJob(plan);
        return new CommandReply(true, null);
    }

    CommandReply Answer(string? origin, int id, bool restore)
    {
        // The question may have passed in the time since the page caught it, and another
        // may already be in its place - in either case the reply is about a question that
        // is no longer the one asked, and is refused rather than applied to another one.
        if (_session.PendingQuestion is not { } question || id != _questionId)
            return new CommandReply(false, T("Na ovo pitanje je već odgovoreno.", "This question was already answered."));

        Note(origin, T("vratiti zapamćenu poziciju? " + (restore ? "Da" : "Ne") + ".", "restore the remembered position? " + (restore ? "Yes" : "No") + "."));
        // The session gets the question object that was checked, not the id, so the answer goes to
        // exactly that question.
        _session.AnswerPositionQuestion(question, restore);
        return new CommandReply(true, null);
    }

    CommandReply Send(string? origin, string line)
    {
        // The trimmed line itself is used as the log text when the command is refused.
        if (!_session.CanSendCommands)
            return Refused(origin, line);

        Note(origin, T("komanda " + line, "command " + line));

        if (!_session.SendCommand(line))
            return new CommandReply(false, T("Nije poslano, razlog je u logu.", "Not sent, the reason is in the log."));

        return new CommandReply(true, null);
    }

    CommandReply SetCompressors(string? origin, bool? set, string? time, double? minutes)
    {
        // Only an explicit false clears the schedule; null or true goes on to parse the time and
        // period.
        if (set is false)
            return Do(origin, T("Obriši raspored pauze", "Clear the break schedule"), true, () => _session.SetCompressors(null));

        // Takes "14:05:30" or "14:05", and the hours must be two digits. A result of a day or more
        // is refused, and so is a period outside 0.5 to 240 minutes.
        if (!TimeSpan.TryParseExact(time, new[] { @"hh\:mm\:ss", @"hh\:mm" }, CultureInfo.InvariantCulture, out var since)
            || since >= TimeSpan.FromDays(1)
            || minutes is not { } period
            || period < MinCompressorPeriod || period > MaxCompressorPeriod)
        {
            Note(origin, T($"neispravan raspored pauze ({time}, {minutes} min), nije upisan.", $"invalid break schedule ({time}, {minutes} min), not set."));
            return new CommandReply(false, T($"Upiši vrijeme (npr. 14:05:30) i period od {MinCompressorPeriod} do {MaxCompressorPeriod} min.", $"Enter a time (e.g. 14:05:30) and a period of {MinCompressorPeriod} to {MaxCompressorPeriod} min."));
        }

        Note(origin, T("raspored pauze.", "break schedule."));
        // The time is taken as today's local date: "14:05:30" with 30 gives a start today at
        // 14:05:30 and a period of 30 minutes.
        _session.SetCompressors(new CompressorSchedule(DateTime.Today + since, TimeSpan.FromMinutes(period)));
        return new CommandReply(true, null);
    }

    /// <summary>
    /// Reads the upload that LoadUploaded left waiting, converts it with the chosen feeds, saves
    /// the result as a new upload, keeps the feeds as the next defaults and loads the result.
    /// Example: "part.tap" becomes "part - laser.tap", or "part - laser (2).tap" if a different
    /// file already has that name.
    /// </summary>
    CommandReply Convert(string? origin, string fileName, int[] feeds)
    {
        // The name is sanitised again in the same way as when the file was saved, so it points
        // into the upload folder.
        var name = UploadName(fileName);
        var text = T("Konverzija za laser", "Conversion for the laser");

        if (!_session.CanLoadFile)
            return Refused(origin, text);

        // Checked before any file is touched: a single feed of 0 or 10001 rejects the whole
        // request.
        if (feeds.Any(f => f < 1 || f > MaxFeed))
            return new CommandReply(false, T($"Feed mora biti cijeli broj od 1 do {MaxFeed}.", $"The feed must be a whole number from 1 to {MaxFeed}."));

        var path = Path.Combine(_uploadFolder, name);
        string saved;

        try
        {
            if (!File.Exists(path))
                return new CommandReply(false, T("Fajl više nije na računaru uz CNC; učitaj ga ponovo.", "The file is no longer on the CNC's computer; upload it again."));

            var original = File.ReadAllLines(path);
            // A file that is already converted, or was never an ArtCAM original, is not converted
            // a second time.
            if (!ArtCamLaserConverter.NeedsConversion(original))
                return new CommandReply(false, T("Ovaj fajl ne treba konverziju.", "This file doesn't need converting."));

            var converted = ArtCamLaserConverter.Convert(original, feeds);
            // Lines are joined with the platform's newline, a newline is added after the last one,
            // and the text is encoded as UTF-8.
            var content = System.Text.Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, converted) + Environment.NewLine);
            saved = SaveUpload(Path.GetFileNameWithoutExtension(name) + " - laser" + Path.GetExtension(name), content);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Note(origin, T("konverzija fajla " + name + " nije uspjela: " + e.Message, "converting file " + name + " failed: " + e.Message));
            return new CommandReply(false, T("Konverzija nije uspjela: ", "Conversion failed: ") + e.Message);
        }

        // The defaults change only after the converted file is saved. The first feed becomes the
        // first toolpath's default, and a second feed, if given, becomes the default for the other
        // toolpaths.
        _session.Settings.FirstToolpathFeed = feeds[0];
        if (feeds.Length > 1)
            _session.Settings.OtherToolpathsFeed = feeds[1];
        _session.SaveSettings();

        Note(origin, T($"konvertovano za laser ({feeds.Length} putanja, feed {string.Join(" / ", feeds)}) i spremljeno: {saved}", $"converted for the laser ({feeds.Length} toolpaths, feed {string.Join(" / ", feeds)}) and saved: {saved}"));
        if (!_session.LoadFile(saved))
            return new CommandReply(false, T("Fajl nije učitan, razlog je u logu.", "File not loaded, the reason is in the log."));

        return new CommandReply(true, null);
    }

    /// <summary>
    /// A cached port list and the UTC time it was read; Ports fills both.
    /// </summary>
    string[] _ports = Array.Empty<string>();
    DateTime _portsRead;

    /// <summary>
    /// Rescans at most once every PortListAge and otherwise returns the cached array. Real ports
    /// are sorted and come first, followed by the simulator names. Because BuildSnapshot calls
    /// this, building a snapshot can itself raise Changed when ports appear or disappear.
    /// </summary>
    public string[] Ports()
    {
        if (DateTime.UtcNow - _portsRead > PortListAge)
        {
            var ports = new List<string>();
            ports.AddRange(System.IO.Ports.SerialPort.GetPortNames().Order());
            ports.AddRange(MachineSession.SimulatorPortNames);

            var fresh = ports.ToArray();
            _portsRead = DateTime.UtcNow;

            // Changed is raised only when the list really differs, not on every rescan.
            var changed = !fresh.SequenceEqual(_ports);
            _ports = fresh;

            if (changed)
                Changed?.Invoke();
        }

        return _ports;
    }

    /// <summary>What a Resume from a line would do, for the page to list before it is chosen.</summary>
    public ResumePreview? PreviewResume(int? line)
    {
        // Returns null when no program is loaded or the program has no lines.
        if (_session.Program is not { } program || program.Lines.Count == 0)
            return null;

        var (index, problem) = _session.SuggestResume();
        // Without a chosen line, the suggested index is clamped into range and turned into its
        // source line number. For example, an index of 500 in a 300-line program picks the last
        // line.
        var chosen = line ?? program.Lines[Math.Clamp(index, 0, program.Lines.Count - 1)].SourceLineNumber;

        // The preview plans the resume but never starts it. A StartIndex of -1 means no plan, and
        // reason says why.
        var (plan, reason) = _session.PlanResume(chosen);

        return new ResumePreview(
            chosen,
            program.Lines[^1].SourceLineNumber,
            problem ?? T("Nema zapamćenog prekida za ovaj fajl - izaberi liniju sam.", "No interruption remembered for this file - choose the line yourself."),
            plan?.StartIndex ?? -1,
            reason);
    }

    /// <summary>
    /// How long a settings read or write may take before the page is told Grbl didn't answer.
    /// </summary>
    static readonly TimeSpan GrblSettingsTimeout = TimeSpan.FromSeconds(20);

    /// <summary>Reads the connected Grbl's settings: waits for every line of the reply.</summary>
    public Task<GrblSettingsReply> ReadGrblSettings(string? origin) =>
        GrblSettingsRequest(origin, T("čitam Grbl postavke.", "reading Grbl settings."), _session.ReadGrblSettings);

    /// <summary>Writes the changed lines and waits for the reply to the verification read-back.</summary>
    public Task<GrblSettingsReply> WriteGrblSettings(GrblSettingValue[] values, string? origin) =>
        GrblSettingsRequest(origin, T("upis Grbl postavki.", "writing Grbl settings."), () =>
            _session.WriteGrblSettings(values.DistinctBy(v => v.Number).ToDictionary(v => v.Number, v => v.Value)));

    /// <summary>
    /// Gets to the session's thread, subscribes to GrblSettingsDone before calling start, and
    /// completes when the settings arrive, when start refuses, or after the timeout. start returns
    /// a refusal text or null. WriteGrblSettings passes its values keyed by number, and DistinctBy
    /// keeps the first of any duplicates, so ToDictionary cannot throw on them.
    /// </summary>
    async Task<GrblSettingsReply> GrblSettingsRequest(string? origin, string logText, Func<string?> start)
    {
        var done = new TaskCompletionSource<GrblSettingsReply>(TaskCreationOptions.RunContinuationsAsynchronously);

        // The handler removes itself on its first call and builds the rows while still on the
        // session's thread, in the session's current language.
        void OnDone(IReadOnlyList<GrblSetting>? settings, string? error)
        {
            _session.GrblSettingsDone -= OnDone;
            // TrySetResult is used because the refusal path also completes the same source and
            // must not throw.
            done.TrySetResult(settings is null ? new GrblSettingsReply(false, error, Array.Empty<GrblSettingRow>()) : SettingsReply(settings));
        }

        _post(() =>
        {
            Note(origin, logText);
            // Subscribing before start means a reply that comes straight away is not missed.
            _session.GrblSettingsDone += OnDone;
            if (start() is { } refusal)
            {
                _session.GrblSettingsDone -= OnDone;
                Note(origin, T("  nije urađeno: ", "  not done: ") + refusal);
                done.TrySetResult(new GrblSettingsReply(false, refusal, Array.Empty<GrblSettingRow>()));
            }
        });
        try
        {
            return await done.Task.WaitAsync(GrblSettingsTimeout);
        }
        catch (TimeoutException)
        {
            // After a timeout the handler is removed on the session's thread, so a late reply
            // completes nothing.
            _post(() => _session.GrblSettingsDone -= OnDone);
            return new GrblSettingsReply(false, T("Grbl nije odgovorio na vrijeme.", "Grbl didn't answer in time."), Array.Empty<GrblSettingRow>());
        }
    }

    /// <summary>The settings as rows for the page, each with its meaning in the shown language.</summary>
    GrblSettingsReply SettingsReply(IReadOnlyList<GrblSetting> settings) => new(
        true,
        null,
        settings.Select(s => new GrblSettingRow(s.Number, s.Value, s.Description, Texts.GrblSettingMeaning(_session.Version, s.Number, _session.Language), s.IsInteger)).ToArray());

    /// <summary>Saves an upload and loads it, or asks for the feeds when it is an original ArtCAM file.</summary>
    public UploadReply LoadUploaded(UploadedFile file, string? origin)
    {
        // Saves the upload, reads it back from disk and either loads it or, for an ArtCAM
        // original, returns its toolpaths with default feeds so the page can ask. The file name
        // returned in that case is the name on disk, which may carry a " (2)" suffix, and Convert
        // later receives it.
        var name = UploadName(file.Name);

        if (!_session.CanLoadFile)
            return new UploadReply(false, Refused(origin, T("Učitaj " + name, "Upload " + name)).Text, null, null);

        string path;
        string[] lines;
        try
        {
            path = SaveUpload(name, file.Content);
            lines = File.ReadAllLines(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Note(origin, T("fajl " + name + " nije spremljen: " + e.Message, "file " + name + " not saved: " + e.Message));
            return new UploadReply(false, T("Fajl nije spremljen na računaru uz CNC: ", "The file wasn't saved on the CNC's computer: ") + e.Message, null, null);
        }

        if (ArtCamLaserConverter.NeedsConversion(lines))
        {
            Note(origin, T("fajl " + name + " je originalni ArtCAM fajl, čeka izbor feeda za konverziju.", "file " + name + " is an original ArtCAM file, waiting for the feeds to convert it."));
            // When no toolpaths are found, a single toolpath numbered 1 is offered, so the page
            // always has at least one feed to ask for.
            var toolpaths = ArtCamLaserConverter.FindToolpaths(lines) is { Count: > 0 } found ? found : new[] { new ArtCamToolpath(1, null, 0, 0) };
            var settings = _session.Settings;
            return new UploadReply(false, T("Originalni ArtCAM fajl: izaberi feed za svaku putanju pa konvertuj.", "Original ArtCAM file: choose a feed for each toolpath, then convert."), Path.GetFileName(path),
                toolpaths.Select(t => new ArtCamToolpathInfo(t.Number, t.Tool, t.Contours, t.Passes,
                    t.Number == 1 ? settings.FirstToolpathFeed : settings.OtherToolpathsFeed)).ToArray());
        }

        // The size is whole KB rounded down but at least 1: 500 bytes shows 1 KB and 3000 bytes
        // shows 2 KB.
        Note(origin, T($"učitavam fajl {name} ({Math.Max(1, file.Content.Length / 1024)} KB), spremljen u {path}.", $"loading file {name} ({Math.Max(1, file.Content.Length / 1024)} KB), saved in {path}."));

        if (!_session.LoadFile(path))
            return new UploadReply(false, T("Fajl nije učitan, razlog je u logu.", "File not loaded, the reason is in the log."), null, null);

        return new UploadReply(true, null, null, null);
    }

    /// <summary>What an uploaded file's name becomes as a file name in the upload folder.</summary>
    static string UploadName(string name)
    {
        // A path from the browser is not trusted: only the file's own name is used, without any folders.
        name = Path.GetFileName(name.Replace('\\', '/').Split('/')[^1]).Trim();
        // Every character the platform forbids in a file name becomes an underscore.
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');

        // Keeps the end of the name, so "…long name.tap" keeps ".tap".
        if (name.Length > MaxUploadNameLength)
            name = name[^MaxUploadNameLength..];

        // An empty name, or one made only of dots and spaces such as "..", becomes "web.tap".
        return name.Trim('.', ' ').Length == 0 ? "web.tap" : name;
    }

    /// <summary>Writes the file into the upload folder, under a free name if another file of that name is already there.</summary>
    string SaveUpload(string name, byte[] content)
    {
        // Creates the upload folder if it is missing; an existing folder is left as it is.
        Directory.CreateDirectory(_uploadFolder);

        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);

        // Tries the name itself, then "stem (2).ext", "stem (3).ext" and so on. It stops at the
        // first name that is free, where it writes, or that already holds the same bytes, where it
        // reuses that file. Example: if a.tap exists with other bytes and a (2).tap is free, the
        // file is written as a (2).tap.
        for (var copy = 1; ; copy++)
        {
            var path = Path.Combine(_uploadFolder, copy == 1 ? name : $"{stem} ({copy}){extension}");

            if (!File.Exists(path))
            {
                File.WriteAllBytes(path, content);
                return path;
            }

            // The same content is already there, so that file is used instead of a new copy.
            if (File.ReadAllBytes(path).AsSpan().SequenceEqual(content))
                return path;
        }
    }

    /// <summary>
    /// Reads the whole session into one snapshot. The Can values mirror the flags that Execute
    /// checks for the same commands, for example CanStop uses JobActive like the Stop case.
    /// </summary>
    public MachineSnapshot BuildSnapshot()
    {
        var s = _session;
        var (connectionText, connectionTone) = Texts.Connection(s);
        var (rememberedText, rememberedTone) = Texts.Remembered(s);

        var status = s.LastStatus;
        var job = s.Job;
        var now = DateTime.Now;

        // Time left is estimated only while a job is active, so the finish time and JobEnd are
        // null otherwise; both are now plus that time.
        var remaining = job?.IsActive == true ? s.Estimate?.Remaining(job.CompletedCount) : null;

        return new MachineSnapshot
        {
            Time = DateTime.Now,
            Language = Languages.Code(s.Language),

            ConnectionText = connectionText,
            ConnectionTone = connectionTone,
            StateText = s.StateText,
            StateTone = Texts.StateTone(s),
            Work = ToRemote(status?.WorkPosition),
            Machine = ToRemote(status?.MachinePosition),
            PositionConfirmed = !s.PositionWaiting,
            RememberedText = rememberedText,
            RememberedTone = rememberedTone,
            LaserOn = s.LaserOn,
            LaserPower = s.UsesLaserPower ? s.Settings.LaserPower : null,
            LaserPowerMax = s.UsesLaserPower ? s.LaserPowerMax : null,
            FileName = s.ProgramPath is { } path ? Path.GetFileName(path) : null,
            FileInfo = Texts.FileInfo(s),
            Completed = job?.CompletedCount ?? 0,
            Total = job?.TotalCount ?? s.Program?.Lines.Count ?? 0,
            JobActive = s.JobActive,
            JobState = job is null ? null : Texts.JobState(job.State, s.Language),
            ProgressText = Texts.Progress(s),
            RemainingText = remaining is { } left ? Texts.Duration(left) : null,
            FinishText = remaining is { } end ? (now + end).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : null,
            ElapsedText = s.JobStartedAt is { } started && job is not null ? Texts.Duration(now - started) : null,
            JobStart = job is null ? null : s.JobStartedAt,
            JobEnd = remaining is { } until ? now + until : null,
            JobEvents = job is null ? Array.Empty<JobEventInfo>() : s.JobEvents.Select(e =>
                new JobEventInfo(e.Time, e.Kind == JobEventKind.CompressorBreak ? "break" : "restart", e.Line, e.Until)).ToArray(),
            CurrentLine = Texts.CurrentLine(s),

            CanPause = s.IsOpen,
            CanResume = s.IsOpen,
            CanStop = s.JobActive,
            CanReset = s.IsOpen,
            Alarm = s.IsOpen && s.InAlarm,
            CanStart = s.CanStart,
            CanFrame = s.CanFrame,
            CanResumeFrom = s.CanResumeFrom,
            CanLoadFile = s.CanLoadFile,
            CanCloseFile = s.CanCloseFile,
            CanMove = s.CanMove,
            CanSetPosition = s.CanSetPosition,
            CanRestorePosition = s.CanRestorePosition,
            CanSendCommands = s.CanSendCommands,
            CanGrblSettings = s.CanGrblSettings,
            CanConnect = !s.IsOpen,
            CanDisconnect = s.IsOpen,

            Ports = Ports(),
            PortName = s.PortName,
            Baud = s.Baud,
            BaudRates = Bauds,

            CompressorStart = s.Compressors?.KnownStart.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            CompressorPeriodMinutes = (s.Compressors?.Period ?? CompressorSchedule.DefaultPeriod).TotalMinutes,

            JogSteps = GrblCore.Jog.Steps.ToArray(),
            AutoResume = s.AutoResume,
            CompressorPause = s.CompressorPause,
            CompressorText = Texts.Compressors(s, DateTime.Now),

            QuestionId = s.PendingQuestion is not null ? _questionId : null,
            QuestionText = s.PendingQuestion is { } pending ? Texts.Question(pending, s.Language) : null,
            AlertText = _alertText,
            AlertTime = _alertTime,
        };
    }

    /// <summary>
    /// Only OnAlerted writes these, so the last alert stays in every snapshot until another one
    /// replaces it.
    /// </summary>
    string? _alertText;
    DateTime? _alertTime;

    /// <summary>The position as the page gets it; null when there is none.</summary>
    static RemotePosition? ToRemote(Position? position) => position is { } p
        ? new RemotePosition(p.X, p.Y, p.Z)
        : null;

    /// <summary>The loaded program's toolpath for the live picture; null when there's nothing to show.</summary>
    public ToolpathData? BuildToolpath()
    {
        // Returns null when the session has no toolpath.
        if (_session.Toolpath is not { } toolpath)
            return null;

        var segments = toolpath.Segments;
        // Each segment takes four numbers, X1, Y1, X2 and Y2, rounded to three decimals; the kind
        // is 0 for a rapid move, 1 for a feed move with the laser off and 2 for a cut.
        var coordinates = new double[segments.Count * 4];
        // Lets the page match each segment to the program line it comes from.
        var lineIndex = new int[segments.Count];
        var kinds = new int[segments.Count];

        for (var i = 0; i < segments.Count; i++)
        {
            var s = segments[i];
            coordinates[4 * i] = Math.Round(s.X1, 3);
            coordinates[4 * i + 1] = Math.Round(s.Y1, 3);
            coordinates[4 * i + 2] = Math.Round(s.X2, 3);
            coordinates[4 * i + 3] = Math.Round(s.Y2, 3);
            lineIndex[i] = s.LineIndex;
            // Any kind other than Rapid or Move is sent as 2.
            kinds[i] = s.Kind switch { SegmentKind.Rapid => 0, SegmentKind.Move => 1, _ => 2 };
        }

        // When there is no program path, the name is an empty string.
        return new ToolpathData(Path.GetFileName(_session.ProgramPath ?? ""), coordinates, lineIndex, kinds);
    }
}
