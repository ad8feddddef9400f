namespace GrblCore;

/// <summary>
/// Why a stopped job can't be restarted, and the line responsible when there is one.
/// </summary>
public sealed record ResumeProblem(ResumeProblemKind Kind, GCodeLine? Line = null);
