using GrblCore;
namespace CncController.App;

/// <summary>
/// What is asked when a restarted Grbl has lost its position: the work position it reports now,
/// the remembered work position to restore, when that was saved, and the job and line that were running.
/// </summary>
public sealed record PositionQuestion(
    Position Current,
    Position Target,
    DateTime? SavedAt,
    string? JobFile,
    int? JobLine);
