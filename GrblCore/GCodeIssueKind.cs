/*
 * Kinds of G-code program issue; Shortened, the first member, is the default value.
 */
namespace GrblCore;

public enum GCodeIssueKind
{
	Shortened,
	ProgramEndRemoved,
	UnsupportedRemoved,
	TooLong
}
