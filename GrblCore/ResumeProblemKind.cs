/*
 * Reasons a program can't resume where the spindle stopped; NothingLeft is the default value.
 */
namespace GrblCore;

/// <summary>The reasons a program cannot be resumed where the spindle stopped.</summary>
public enum ResumeProblemKind
{
	/// <summary>Already where the program ends; nothing to do.</summary>
	NothingLeft,

	UnsupportedCommand,

	LineTooLong
}
