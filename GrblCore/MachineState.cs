/*
 * Machine states read from the firmware's status strings, covering idle, motion, holds, homing,
 * alarm, check mode, door, jog and sleep.
 */
namespace GrblCore;

/// <summary>
/// Top-level machine state as reported in the &lt;...|...&gt; status strings.
/// </summary>
public enum MachineState
{
	/// <summary>
	/// First member, so it is also the default value, for example in a freshly created field.
	/// </summary>
	Unknown,

	/// <summary>Ready for commands.</summary>
	Idle,

	Queue,

	/// <summary>Executing motion.</summary>
	Run,

	/// <summary>Decelerating to a held stop.</summary>
	Hold,

	/// <summary>The homing cycle is running.</summary>
	Home,

	/// <summary>The machine has stopped and must be homed, or reset, to continue.</summary>
	Alarm,

	/// <summary>Check mode: accepts and checks commands without motion.</summary>
	Check,

	/// <summary>Safety door ajar.</summary>
	Door,

	/// <summary>Executing a jog.</summary>
	Jog,

	/// <summary>Disabled; needs a reset to wake.</summary>
	Sleep
}
