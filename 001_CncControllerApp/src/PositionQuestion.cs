using GrblCore;
namespace CncController.App;

/// <summary>
/// What is known when a job is resumed: the machine position the head is in now, the one the
/// program starts from, and when and where in which file that start was saved.
/// </summary>
public sealed record PositionQuestion(
    Position Current,
    Position Target,
    DateTime? SavedAt,
    string? JobFile,
    int? JobLine);
