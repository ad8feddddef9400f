/*
 * Why a job was aborted: a lost connection, a reset, or a firmware restart this controller did not
 * order.
 */
namespace GrblCore;

public enum JobAbortReason
{
	/// <summary>The port or the device failed.</summary>
	ConnectionLost,

	Reset,

	/// <summary>
	/// The firmware restarted under us, although the link is up and this controller ordered no reset.
	/// </summary>
	GrblRestarted,

	/// <summary>The job was not aborted.</summary>
	None
}
