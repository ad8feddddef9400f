/*
 * Turns the state of a machine session into short texts for the screen, each in Bosnian or English
 * through the T extension. Most methods read a MachineSession and return either a string or a
 * string paired with a Tone for its colour. Several return null when the session has no program,
 * job or estimate, so the caller can leave that field out. The Grbl lookups map numeric setting,
 * error and alarm codes to a pair of translations. When a code isn't found, they fall back to the
 * raw text, or to an empty string for settings. The only state shared between the methods is the
 * static lookup tables.
 */
using System.Text;
using CncController.Remote;
using GrblCore;

namespace CncController.App;

/// <summary>Every string shown to the user, in the language they chose.</summary>
public static class Texts
{
    /// <summary>
    /// Any value other than English, including Bosnian, gets the first text, so every call passes
    /// the Bosnian wording first and the English second.
    /// </summary>
    public static string T(this Language language, string bosnian, string english) =>
        language == Language.English ? english : bosnian;

    /// <summary>
    /// Under a minute it rounds to whole seconds, with a floor of 1, so 0.2 s shows "1 s". Under an
    /// hour it rounds minutes, so 90 s gives TotalMinutes 1.5 and shows "2 min". From an hour up it
    /// truncates the hours and adds the minutes component, so 1 h 59 min 50 s shows "1 h 59 min".
    /// </summary>
    public static string Duration(TimeSpan time)
    {
        if (time.TotalMinutes < 1) return $"{Math.Max(1, (int)Math.Round(time.TotalSeconds))} s";
        if (time.TotalMinutes < 60) return $"{(int)Math.Round(time.TotalMinutes)} min";
        return $"{(int)time.TotalHours} h {time.Minutes} min";
    }

    /// <summary>
    /// Homing and Alarm read the same in both languages. A state outside the listed ones shows the
    /// raw state text in upper case, or "?" when that text is empty.
    /// </summary>
    public static string State(GrblStatus status, Language l) => status.State switch
    {
        MachineState.Idle => T(l, "MIRUJE", "IDLE"),
        MachineState.Run => T(l, "RADI", "RUNNING"),
        MachineState.Jog => T(l, "POMJERA", "JOGGING"),
        MachineState.Home => "HOMING",
        MachineState.Hold => T(l, "PAUZA", "PAUSED"),
        MachineState.Queue => T(l, "ČEKA", "QUEUED"),
        MachineState.Door => T(l, "VRATA", "DOOR"),
        MachineState.Alarm => "ALARM",
        MachineState.Check => T(l, "PROVJERA", "CHECK"),
        MachineState.Sleep => T(l, "SPAVA", "SLEEP"),
        _ when status.RawState.Length > 0 => status.RawState.ToUpperInvariant(),
        _ => "?"
    };

    /// <summary>What the status line should say.</summary>
    public static string StateText(MachineSession session) =>
        !session.IsOpen
            ? session.Language.T("NIJE SPOJENO", "NOT CONNECTED")
            : session.Connection == ConnectionStatus.WaitingForGrbl
                ? session.Language.T("ČEKAM GRBL", "WAITING FOR GRBL")
                : session.LastStatus is { } status
                    ? State(status, session.Language)
                    : session.Language.T("ČEKAM STATUS", "WAITING FOR STATUS");

    /// <summary>How the state should be coloured.</summary>
    public static Tone StateTone(MachineSession session)
    {
        // These checks run in the same order as StateText, so a closed port or a link still
        // waiting for Grbl outranks any LastStatus left over from earlier.
        if (!session.IsOpen) return Tone.Muted;
        if (session.Connection == ConnectionStatus.WaitingForGrbl) return Tone.Orange;

        // A null LastStatus gives a null state and falls to Muted, as do Check, Sleep and any
        // unlisted state.
        return session.LastStatus?.State switch
        {
            MachineState.Idle => Tone.Green,
            MachineState.Run or MachineState.Jog or MachineState.Home => Tone.Blue,
            MachineState.Hold or MachineState.Queue or MachineState.Door => Tone.Orange,
            MachineState.Alarm => Tone.Red,
            _ => Tone.Muted,
        };
    }

    /// <summary>
    /// Only Connected shows the firmware version. Disconnected and any other value fall to the grey
    /// "Not connected" label.
    /// </summary>
    public static (string Text, Tone Tone) Connection(MachineSession session)
    {
        var l = session.Language;
        return session.Connection switch
        {
            ConnectionStatus.WaitingForGrbl => (l.T("Čekam Grbl...", "Waiting for Grbl..."), Tone.Orange),
            ConnectionStatus.Connected => ($"Grbl {session.Version}", Tone.Green),
            ConnectionStatus.Lost => (l.T("Veza prekinuta", "Connection lost"), Tone.Red),
            _ => (l.T("Nije spojeno", "Not connected"), Tone.Grey)
        };
    }

    /// <summary>
    /// Shows the remembered position with its time, or a note in the Orange tone while the
    /// position still waits to be confirmed; in that case the time is left out.
    /// </summary>
    public static (string Text, Tone Tone) Remembered(MachineSession session)
    {
        var l = session.Language;
        // With no remembered position there is only a grey placeholder dash, and PositionWaiting
        // is never consulted.
        if (session.RememberedPosition is not { } p) return (l.T("Zapamćeno: -", "Remembered: -"), Tone.Grey);

        // While the position waits, the note takes the place of the timestamp and the tone turns
        // Orange. Otherwise the time is shown as day, month and clock time, with no year.
        var waiting = session.PositionWaiting;
        return (
            l.T("Zapamćeno: ", "Remembered: ") + p +
            (waiting ? l.T("  - pozicija čeka potvrdu", "  - position waits for confirmation") : $"  ({session.RememberedAt:dd.MM. HH:mm})"),
            waiting ? Tone.Orange : Tone.Grey);
    }

    /// <summary>The question asked when restarted Grbl wants its old position back.</summary>
    public static string Question(PositionQuestion q, Language l)
    {
        var nl = Environment.NewLine;
        // The job sentence is added only when the question carries a stopped line.
        // Path.GetFileName drops the directory, so only the file's own name appears.
        var jobLine = q.JobLine is { } line
            ? nl + nl + l.T($"Posao {Path.GetFileName(q.JobFile)} je stao na liniji {line}.", $"Job {Path.GetFileName(q.JobFile)} stopped at line {line}.")
            : "";

        // The labels are padded to twelve characters in each language, so Current and Target start
        // in the same column when the text is shown in a monospaced font.
        return l.T("Grbl je ponovo pokrenut (USB ili struja) i izgubio je poziciju.", "Grbl restarted (USB or power) and lost its position.") +
            nl + nl + l.T($"Sada:       {q.Current}", $"Now:        {q.Current}") +
            nl + l.T($"Vratiti na: {q.Target}", $"Restore to: {q.Target}") +
            nl + l.T($"(zapamćeno {q.SavedAt:dd.MM.yyyy HH:mm:ss})", $"(remembered {q.SavedAt:dd.MM.yyyy HH:mm:ss})") +
            jobLine + nl + nl +
            l.T("Vratiti zapamćenu poziciju? Odgovori Da samo ako CNC u međuvremenu nije ručno pomjeran.", "Restore the remembered position? Answer Yes only if the CNC wasn't moved by hand in the meantime.");
    }

    public static string? FileInfo(MachineSession session)
    {
        // Null when either the loaded program or its time estimate is missing, so the caller can
        // hide the line.
        if (session.Program is not { } program || session.Estimate is not { } estimate) return null;
        var l = session.Language;
        // The size is added only when the toolpath has cut bounds. It is formatted with the
        // invariant culture, so the decimal point is a dot whatever the system culture. The 0.#
        // format keeps at most one decimal, so 120.04 shows as "120".
        var size = session.Toolpath?.CutBounds is { } b ? FormattableString.Invariant($"  ·  {b.Width:0.#} × {b.Height:0.#} mm") : "";
        return l.T($"{program.Lines.Count} linija  ·  trajanje ≈ {Duration(estimate.Total)}", $"{program.Lines.Count} lines  ·  duration ≈ {Duration(estimate.Total)}") + size;
    }

    /// <summary>How far the job is, in lines and, when known, by time left.</summary>
    public static string? Progress(MachineSession session)
    {
        // Null unless there is both a running job and an estimate.
        if (session.Job is not { } job || session.Estimate is not { } estimate) return null;
        var done = job.CompletedCount;
        // Math.Max(1, …) keeps an empty job from dividing by zero, so 0 of 0 reads 0%; 50 of 200
        // reads 25%. The time left is asked of the estimate by the count of completed lines.
        return $"{done} / {job.TotalCount} ({100.0 * done / Math.Max(1, job.TotalCount):0}%), " +
               session.Language.T("još", "left") + " ≈ " + Duration(estimate.Remaining(done));
    }

    public static string? CurrentLine(MachineSession session)
    {
        // Null both when there is no job and when the job has no completed line yet. The number
        // shown is the line's number in the source file, not its place in the send list.
        var line = session.Job?.LastCompletedLine;
        return line is null ? null : $"{line.SourceLineNumber}: {line.Text}";
    }

    public static string Compressors(MachineSession session, DateTime now)
    {
        var l = session.Language;
        // The next start comes from the schedule against the now passed in, so the caller decides
        // which clock is used.
        return session.Compressors is not { } schedule
            ? l.T("ritam nepoznat", "rhythm unknown")
            : l.T("sljedeće", "next") + $" ≈ {schedule.NextStart(now):HH:mm:ss}";
    }

    /// <summary>
    /// Any kind other than the two named ones gets the message about a line grown too long once its
    /// motion mode is added.
    /// </summary>
    public static string ResumeProblem(ResumeProblem problem, Language l) => problem.Kind switch
    {
        ResumeProblemKind.NothingLeft => l.T("Od ove linije do kraja fajla nema više pokreta.", "There are no more moves from this line to the end of the file."),
        ResumeProblemKind.UnsupportedCommand => l.T($"Ne može se nastaviti: linija {problem.Line.SourceLineNumber} ({problem.Line.Text}) mijenja koordinatni sistem, pa se ne zna gdje bi laser trebao biti.", $"Can't resume: line {problem.Line.SourceLineNumber} ({problem.Line.Text}) changes the coordinate system, so where the laser should be is unknown."),
        _ => l.T($"Ne može se nastaviti: linija {problem.Line.SourceLineNumber} je predugačka kad joj se doda način kretanja.", $"Can't resume: line {problem.Line.SourceLineNumber} is too long once its motion mode is added.")
    };

    /// <summary>The listing of what a resume would send, before anything is sent.</summary>
    public static string ResumePlan(GCodeProgram program, ResumePlan plan, JobEstimate? estimate, Language l)
    {
        var lines = program.Lines;
        var text = new StringBuilder();
        // The time left is counted from StartIndex, as if every line before the resume point were
        // already done. Without an estimate the suffix is simply empty.
        var left = estimate is null ? "" : l.T(", ostaje", ", left") + " ≈ " + Duration(estimate.Remaining(plan.StartIndex));
        // The header gives the source line number and also the 1-based place among the lines to
        // send. StartIndex 0 of 40 reads "1 of 40".
        text.AppendLine(l.T($"Počinje od linije {lines[plan.StartIndex].SourceLineNumber} ({plan.StartIndex + 1}. od {lines.Count} za slanje{left}):", $"Starts at line {lines[plan.StartIndex].SourceLineNumber} ({plan.StartIndex + 1} of {lines.Count} to send{left}):"));
        // Lists up to two lines on each side of the start, clamped to the file. StartIndex 0 in a
        // 10-line program shows indexes 0 to 2 only. The start line is marked with ">", and the
        // source numbers are right-aligned in six characters.
        for (var i = Math.Max(0, plan.StartIndex - 2); i <= Math.Min(lines.Count - 1, plan.StartIndex + 2); i++)
            text.AppendLine($"{(i == plan.StartIndex ? ">" : " ")} {lines[i].SourceLineNumber,6}: {lines[i].Text}");
        text.AppendLine();
        text.AppendLine(l.T("Prvo se šalje (laser ugašen, odlazak na početak linije):", "Sent first (laser off, moving to the start of the line):"));
        // Each preamble command is shown on its own indented line, before the line the resume
        // starts from.
        foreach (var command in plan.Preamble) text.AppendLine("  " + command);
        text.AppendLine(l.T("pa ostatak fajla:", "then the rest of the file:"));
        // Only the plan's first line is printed to stand for the rest of the file, not every
        // remaining line.
        text.AppendLine("  " + plan.FirstLine);
        return text.ToString();
    }

    /// <summary>
    /// Any state other than the six listed, including one added later to the enum, shows as
    /// "Aborted".
    /// </summary>
    public static string JobState(GrblCore.JobState state, Language l) => state switch
    {
        GrblCore.JobState.Ready => l.T("Spreman", "Ready"),
        GrblCore.JobState.Running => l.T("Radi", "Running"),
        GrblCore.JobState.Paused => l.T("Pauziran", "Paused"),
        GrblCore.JobState.Break => l.T("Planirana pauza", "Scheduled break"),
        GrblCore.JobState.Completed => l.T("Završen", "Finished"),
        GrblCore.JobState.Stopped => l.T("Zaustavljen", "Stopped"),
        _ => l.T("Prekinut", "Aborted")
    };

    /// <summary>
    /// Meanings of the Grbl 1.1 $N settings, keyed by N. Numbers without an entry, such as $7 or
    /// $33, make GrblSettingMeaning return an empty string.
    /// </summary>
    private static readonly Dictionary<int, (string Bs, string En)> Grbl11Settings = new()
    {
        [0] = ("Dužina step impulsa (µs)", "Step pulse length (µs)"),
        [1] = ("Koliko motori drže nakon kretanja (ms); 255 = drže stalno", "How long the motors hold after a move (ms); 255 = always"),
        [2] = ("Invertovanje step pinova (maska bitova)", "Step pins inverted (bit mask)"),
        [3] = ("Invertovanje smjera (maska bitova) - osa ide na krivu stranu", "Direction inverted (bit mask) - an axis moves the wrong way"),
        [4] = ("Invertovanje enable pina motora (0/1)", "Motor enable pin inverted (0/1)"),
        [5] = ("Invertovanje limit pinova (0/1)", "Limit pins inverted (0/1)"),
        [6] = ("Invertovanje probe pina (0/1)", "Probe pin inverted (0/1)"),
        [10] = ("Šta status prijavljuje (maska): 1 = apsolutna pozicija, 0 = radna", "What the status reports (mask): 1 = absolute position, 0 = work"),
        [11] = ("Odstupanje u ćoškovima (mm) - veće = brže kroz uglove, manje = preciznije", "Junction deviation (mm) - larger = faster through corners, smaller = more precise"),
        [12] = ("Tačnost luka G2/G3 (mm)", "Arc tolerance G2/G3 (mm)"),
        [13] = ("Izvještaj u inčima (0/1) - ostavi 0, ovaj program računa u mm", "Report in inches (0/1) - leave 0, this program works in mm"),
        [20] = ("Soft limiti (0/1) - traže homing", "Soft limits (0/1) - need homing"),
        [21] = ("Hard limit prekidači (0/1)", "Hard limit switches (0/1)"),
        [22] = ("Homing ciklus (0/1) - kad je 1, Grbl kreće u Alarm dok ne uradiš homing ili $X", "Homing cycle (0/1) - when 1, Grbl starts in Alarm until you home or $X"),
        [23] = ("Smjer hominga (maska bitova)", "Homing direction (bit mask)"),
        [24] = ("Homing: sporo, precizno (mm/min)", "Homing: slow, precise (mm/min)"),
        [25] = ("Homing: brzo traženje prekidača (mm/min)", "Homing: fast search for the switch (mm/min)"),
        [26] = ("Homing: debounce prekidača (ms)", "Homing: switch debounce (ms)"),
        [27] = ("Homing: odmicanje od prekidača (mm)", "Homing: pull-off from the switch (mm)"),
        [30] = ("Najveća snaga lasera / brzina vretena (S za punu snagu)", "Maximum laser power / spindle speed (S for full power)"),
        [31] = ("Najmanja snaga lasera / brzina vretena", "Minimum laser power / spindle speed"),
        [32] = ("Laserski način (0/1) - kad je 1, laser svijetli samo dok se kreće", "Laser mode (0/1) - when 1, the laser is lit only while moving"),
        [100] = ("Koraka po mm, osa X", "Steps per mm, X axis"),
        [101] = ("Koraka po mm, osa Y", "Steps per mm, Y axis"),
        [102] = ("Koraka po mm, osa Z", "Steps per mm, Z axis"),
        [110] = ("Najveća brzina X (mm/min) - i za prazni hod G0", "Maximum rate X (mm/min) - also for G0 rapids"),
        [111] = ("Najveća brzina Y (mm/min) - i za prazni hod G0", "Maximum rate Y (mm/min) - also for G0 rapids"),
        [112] = ("Najveća brzina Z (mm/min)", "Maximum rate Z (mm/min)"),
        [120] = ("Ubrzanje X (mm/s²)", "Acceleration X (mm/s²)"),
        [121] = ("Ubrzanje Y (mm/s²)", "Acceleration Y (mm/s²)"),
        [122] = ("Ubrzanje Z (mm/s²)", "Acceleration Z (mm/s²)"),
        [130] = ("Najveći hod X (mm), za soft limite", "Maximum travel X (mm), for soft limits"),
        [131] = ("Najveći hod Y (mm), za soft limite", "Maximum travel Y (mm), for soft limits"),
        [132] = ("Najveći hod Z (mm), za soft limite", "Maximum travel Z (mm), for soft limits"),
    };

    /// <summary>What a GRBL 1.1 error code ($… error:N) means, instead of just the number.</summary>
    private static readonly Dictionary<int, (string Bs, string En)> Grbl11Errors = new()
    {
        [1] = ("linija ne počinje slovom komande", "the line doesn't start with a command letter"),
        [2] = ("broj nije ispravno napisan", "a number is badly written"),
        [3] = ("nepoznata $ komanda", "unknown $ command"),
        [4] = ("negativna vrijednost", "negative value"),
        [5] = ("homing nije uključen ($22)", "homing isn't enabled ($22)"),
        [6] = ("step impuls mora biti bar 3 µs", "the step pulse must be at least 3 µs"),
        [7] = ("EEPROM se ne može pročitati, vraćene su osnovne postavke", "EEPROM can't be read, default settings restored"),
        [8] = ("$ komanda radi samo kad CNC miruje", "$ commands work only while the CNC is idle"),
        [9] = ("G-code je zaključan zbog alarma ili ručnog pomjeranja", "G-code is locked by an alarm or jogging"),
        [10] = ("soft limiti traže uključen homing", "soft limits need homing enabled"),
        [11] = ("linija je predugačka", "the line is too long"),
        [12] = ("prebrzo za ove korake po mm", "too fast for these steps per mm"),
        [13] = ("vrata su otvorena", "the door is open"),
        [14] = ("startna linija je predugačka", "the startup line is too long"),
        [15] = ("pomak bi izašao van radnog područja", "the move would leave the work area"),
        [16] = ("neispravna komanda za ručno pomjeranje", "invalid jog command"),
        [17] = ("laserski način traži PWM izlaz", "laser mode needs a PWM output"),
        [20] = ("komanda koju Grbl ne podržava", "a command Grbl doesn't support"),
        [21] = ("dvije komande iz iste grupe u liniji", "two commands of the same group in one line"),
        [22] = ("nedostaje brzina (F)", "feed rate (F) missing"),
        [23] = ("vrijednost mora biti cijeli broj", "the value must be a whole number"),
        [24] = ("dvije komande koriste ose u istoj liniji", "two commands use axes in the same line"),
        [25] = ("ista riječ dvaput u liniji", "the same word twice in a line"),
        [26] = ("komanda traži ose, a nema ih", "the command needs axes and has none"),
        [27] = ("broj linije (N) je prevelik", "line number (N) too large"),
        [28] = ("nedostaje vrijednost koju komanda traži", "a value the command needs is missing"),
        [29] = ("G59.x koordinatni sistemi nisu podržani", "G59.x coordinate systems aren't supported"),
        [30] = ("G53 radi samo sa G0 i G1", "G53 works only with G0 and G1"),
        [31] = ("ose u liniji koja ih ne koristi", "axes in a line that doesn't use them"),
        [32] = ("luk nema osa u svojoj ravni", "the arc has no axes in its plane"),
        [33] = ("luk ili pomak ne može doći do cilja", "the arc or move can't reach its target"),
        [34] = ("luk: radijus se ne slaže sa centrom", "arc: the radius doesn't match the centre"),
        [35] = ("luk nema I/J/K u svojoj ravni", "the arc has no I/J/K in its plane"),
        [36] = ("višak vrijednosti u liniji", "unused values in the line"),
        [37] = ("korekcija alata (G43.1) nije na osi Z", "tool offset (G43.1) isn't on the Z axis"),
        [38] = ("broj alata je prevelik", "tool number too large"),
    };

    /// <summary>What an ALARM:N means.</summary>
    private static readonly Dictionary<int, (string Bs, string En)> Grbl11Alarms = new()
    {
        [1] = ("udaren limit prekidač, pozicija je izgubljena", "a limit switch was hit, the position is lost"),
        [2] = ("pomak bi izašao van radnog područja (soft limit)", "the move would leave the work area (soft limit)"),
        [3] = ("reset dok se CNC kretao, pozicija je možda izgubljena", "reset while the CNC was moving, the position may be lost"),
        [4] = ("sonda je već bila dodirnuta prije početka", "the probe was already touching before the start"),
        [5] = ("sonda nije dodirnula ništa", "the probe didn't touch anything"),
        [6] = ("homing prekinut resetom", "homing aborted by a reset"),
        [7] = ("homing prekinut otvaranjem vrata", "homing aborted by the door opening"),
        [8] = ("homing: prekidač i dalje pritisnut nakon odmicanja", "homing: the switch is still pressed after the pull-off"),
        [9] = ("homing: prekidač nije nađen", "homing: the switch wasn't found"),
    };

    /// <summary>What a $N setting means on the connected firmware; empty when it isn't known.</summary>
    public static string GrblSettingMeaning(GrblVersion? version, int number, Language l)
    {
        // A version that uses spindle speed gets the 1.1 table. Only a version reported as 0.8
        // gets the 0.8 table. Any other version, or no version at all, gets no table.
        var names = version is null ? null
            : version.UsesSpindleSpeed ? Grbl11Settings
            : version.Major == 0 && version.Minor == 8 ? Grbl08Settings
            : null;
        // Either the setting isn't in the chosen table or there is no table; both end in the same
        // empty string.
        return names is not null && names.TryGetValue(number, out var name) ? l.T(name.Bs, name.En) : "";
    }

    /// <summary>
    /// The meaning is appended in parentheses only when an error code can be read from the text and
    /// the 1.1 table has it. If 22 is read, the result ends in "(feed rate (F) missing)". Otherwise
    /// the response is returned unchanged. The 1.1 table is used whatever firmware version is
    /// connected.
    /// </summary>
    public static string GrblError(string error, Language l) =>
        GrblResponse.TryGetErrorCode(error, out var code) && Grbl11Errors.TryGetValue(code, out var name)
            ? error + " (" + l.T(name.Bs, name.En) + ")"
            : error;

    /// <summary>
    /// Works like GrblError, but on the alarm table. An alarm number missing from the table, or a
    /// line with no readable code, returns the line as it came.
    /// </summary>
    public static string GrblAlarm(string line, Language l) =>
        GrblResponse.TryGetAlarmCode(line, out var code) && Grbl11Alarms.TryGetValue(code, out var name)
            ? line + " (" + l.T(name.Bs, name.En) + ")"
            : line;

    /// <summary>What the $… numbers of a Grbl 0.8 controller ($0-$22) mean.</summary>
    private static readonly Dictionary<int, (string Bs, string En)> Grbl08Settings = new()
    {
        [0] = ("Koraka po mm, osa X", "Steps per mm, X axis"),
        [1] = ("Koraka po mm, osa Y", "Steps per mm, Y axis"),
        [2] = ("Koraka po mm, osa Z", "Steps per mm, Z axis"),
        [3] = ("Dužina step impulsa (µs)", "Step pulse length (µs)"),
        [4] = ("Feed kad G-code nema F (mm/min)", "Feed when the G-code has no F (mm/min)"),
        [5] = ("Brzina praznog hoda G0 (mm/min) - i za ručno pomjeranje", "G0 rapid rate (mm/min) - also for jogging"),
        [6] = ("Invertovanje step/dir pinova (maska bitova)", "Step/dir pins inverted (bit mask)"),
        [7] = ("Koliko motori drže nakon kretanja (ms); 255 = drže stalno", "How long the motors hold after a move (ms); 255 = always"),
        [8] = ("Ubrzanje (mm/s²)", "Acceleration (mm/s²)"),
        [9] = ("Odstupanje u ćoškovima (mm) - veće = brže kroz uglove, manje = preciznije", "Junction deviation (mm) - larger = faster through corners, smaller = more precise"),
        [10] = ("Dužina segmenta luka G2/G3 (mm)", "Arc segment length G2/G3 (mm)"),
        [11] = ("Korekcija luka (svaki N-ti segment tačno)", "Arc correction (every Nth segment exact)"),
        [12] = ("Broj decimala u izvještajima", "Decimal places in reports"),
        [13] = ("Izvještaj u inčima (0/1) - ostavi 0, ovaj program računa u mm", "Report in inches (0/1) - leave 0, this program works in mm"),
        [14] = ("Automatski start (0/1) - ostavi 1, inače svaki posao čeka Nastavak", "Auto start (0/1) - leave 1, otherwise every job waits for Resume"),
        [15] = ("Invertovanje enable pina motora (0/1)", "Motor enable pin inverted (0/1)"),
        [16] = ("Hard limit prekidači (0/1)", "Hard limit switches (0/1)"),
        [17] = ("Homing ciklus (0/1) - kad je 1, Grbl kreće u Alarm dok ne uradiš homing ili $X", "Homing cycle (0/1) - when 1, Grbl starts in Alarm until you home or $X"),
        [18] = ("Smjer hominga (maska bitova)", "Homing direction (bit mask)"),
        [19] = ("Homing: sporo, precizno (mm/min)", "Homing: slow, precise (mm/min)"),
        [20] = ("Homing: brzo traženje prekidača (mm/min)", "Homing: fast search for the switch (mm/min)"),
        [21] = ("Homing: debounce prekidača (ms)", "Homing: switch debounce (ms)"),
        [22] = ("Homing: odmicanje od prekidača (mm)", "Homing: pull-off from the switch (mm)"),
    };
}
