/*
 * Holds one immutable picture of the controller at a moment: connection and machine state with
 * display tones, work and machine positions, laser, loaded file and job progress, which actions
 * are allowed, serial port choices, compressor pause settings, and any pending question or alert.
 * Every property is init-only, so a change means building a new instance, for example with a
 * `with` expression. String properties without an initializer and the nullable values default to
 * null, while the initialized strings and arrays start empty.
 */
namespace CncController.Remote;

/// <summary>
/// Being a record, two snapshots compare equal by their property values, but the array properties
/// compare by reference, so two snapshots holding equal but separate arrays are not equal.
/// </summary>
public sealed record MachineSnapshot
{
    public DateTime Time { get; init; }
    /// <summary>
    /// The default "bs" applies only when the creator sets no language.
    /// </summary>
    public string Language { get; init; } = "bs";
    public string ConnectionText { get; init; } = "";
    public Tone ConnectionTone { get; init; }
    public string StateText { get; init; } = "";
    public Tone StateTone { get; init; }
    public RemotePosition Work { get; init; }
    public RemotePosition Machine { get; init; }
    public bool PositionConfirmed { get; init; }
    public string RememberedText { get; init; } = "";
    public Tone RememberedTone { get; init; }
    public bool LaserOn { get; init; }
    /// <summary>
    /// Laser power and its maximum may be null, unlike Completed and Total, which fall back to
    /// zero.
    /// </summary>
    public int? LaserPower { get; init; }
    public int? LaserPowerMax { get; init; }
    public string FileName { get; init; }
    public string FileInfo { get; init; }
    public int Completed { get; init; }
    public int Total { get; init; }
    public bool JobActive { get; init; }
    public string JobState { get; init; }
    public string ProgressText { get; init; }
    public string RemainingText { get; init; }
    public string FinishText { get; init; }
    public string ElapsedText { get; init; }
    public DateTime? JobStart { get; init; }
    public DateTime? JobEnd { get; init; }
    public JobEventInfo[] JobEvents { get; init; } = Array.Empty<JobEventInfo>();
    public string CurrentLine { get; init; }
    /// <summary>
    /// All Can flags default to false, so a snapshot built without them allows no action.
    /// </summary>
    public bool CanPause { get; init; }
    public bool CanResume { get; init; }
    public bool CanStop { get; init; }
    public bool CanReset { get; init; }
    public bool Alarm { get; init; }
    public bool CanStart { get; init; }
    public bool CanFrame { get; init; }
    public bool CanResumeFrom { get; init; }
    public bool CanLoadFile { get; init; }
    public bool CanCloseFile { get; init; }
    public bool CanMove { get; init; }
    public bool CanSetPosition { get; init; }
    public bool CanRestorePosition { get; init; }
    public bool CanSendCommands { get; init; }
    public bool CanGrblSettings { get; init; }
    public bool CanConnect { get; init; }
    public bool CanDisconnect { get; init; }
    public string[] Ports { get; init; } = Array.Empty<string>();
    public string PortName { get; init; }
    public int Baud { get; init; }
    public int[] BaudRates { get; init; } = Array.Empty<int>();
    public double[] JogSteps { get; init; } = Array.Empty<double>();
    public bool AutoResume { get; init; }
    public bool CompressorPause { get; init; }
    public string CompressorText { get; init; } = "";
    public string CompressorStart { get; init; }
    public double CompressorPeriodMinutes { get; init; }
    /// <summary>
    /// The question id is nullable and is kept apart from its text.
    /// </summary>
    public int? QuestionId { get; init; }
    public string QuestionText { get; init; }
    public string AlertText { get; init; }
    public DateTime? AlertTime { get; init; }
}
