/*
 * Abstracts the link to the machine: blocking raw-byte writes out, and line reads in that return
 * null when nothing has arrived. Open and presence are separate flags, and disposing closes the
 * link.
 */
using System;

namespace GrblCore;

/// <summary>
/// The wire the controller talks over: a serial port, or
/// <see cref="Simulation.SimulatorPort"/> for demos and tests.
/// </summary>
public interface IGrblTransport : IDisposable
{
	bool IsOpen { get; }

	/// <summary>
	/// False once the device is known to be gone — the serial equivalent of a USB cable yanked out.
	///
	/// It is a separate question from <see cref="IsOpen"/>: the port can still be open while the device
	/// at the other end has disappeared.
	/// </summary>
	bool IsPresent { get; }

	/// <summary>
	/// The next line received, without its terminator, or null when nothing has arrived.
	/// </summary>
	string? ReadLine();

	/// <summary>Write raw bytes, blocking until they have been accepted by the transport.</summary>
	void Write(byte[] data);
}
