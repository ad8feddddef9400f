namespace GrblCore;

/// <summary>
/// How to restart a stopped job: the line to continue from, where it starts, the commands
/// that bring the machine there in the right state, and the first line to send.
/// </summary>
public sealed record ResumePlan(int StartIndex, Position Start, IReadOnlyList<string> Preamble, string FirstLine);
