namespace CncController.App;

/// <summary>
/// One entry of what happened to the program while it ran: when, what kind, at which line,
/// and optionally until when.
/// </summary>
public sealed record JobEvent(DateTime Time, JobEventKind Kind, int Line, DateTime? Until = null);
