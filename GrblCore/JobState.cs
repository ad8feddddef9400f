/*
 * Job lifecycle states; Ready, the first member, is the default value.
 */
namespace GrblCore;

public enum JobState
{
	Ready,
	Running,
	Paused,
	Break,
	Completed,

	/// <summary>
	/// The program ended short of its last line.
	/// </summary>
	Stopped,
	Aborted
}
