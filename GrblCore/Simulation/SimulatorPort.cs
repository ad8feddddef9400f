/*
 * Queues lines that a GrblSimulator delivers, for ReadLine to take with a timeout, and hands
 * written bytes straight to the simulator's Receive. Dispose and Unplug set flags that Deliver and
 * Write check, so closing or unplugging stops all further delivery.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace GrblCore.Simulation;

/// <summary>
/// A <see cref="IGrblTransport"/> that talks to an in-process <see cref="GrblSimulator"/> instead of a
/// real serial port.
///
/// There is no way to tell "nothing has arrived yet" from "the device has gone away" by reading alone;
/// both are just a null read.
/// </summary>
public sealed class SimulatorPort : IGrblTransport
{
	private readonly GrblSimulator _simulator;
	private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();
	private volatile bool _closed;
	private volatile bool _unplugged;

	/// <summary>
	/// How long <see cref="ReadLine"/> blocks when nothing is queued, in milliseconds.
	/// </summary>
	public int ReadTimeout { get; set; } = 500;

	internal SimulatorPort(GrblSimulator simulator)
	{
		_simulator = simulator;
	}

	public bool IsOpen => !_closed;

	public bool IsPresent => !_unplugged;

	public string? ReadLine()
	{
		ObjectDisposedException.ThrowIf(_closed, this);

		try
		{
			// Waits up to ReadTimeout milliseconds, so with 500 an empty queue yields null after
			// half a second.
			return _lines.TryTake(out var line, ReadTimeout) ? line : null;
		}
		catch (InvalidOperationException)
		{
			throw new ObjectDisposedException(nameof(SimulatorPort));
		}
	}

	public void Write(byte[] data)
	{
		if (_closed)
			throw new InvalidOperationException("The port is closed.");
		// Closed is checked first, so a port that is both closed and unplugged throws
		// InvalidOperationException.
		if (_unplugged)
			throw new IOException("The device is not connected.");

		_simulator.Receive(this, data);
	}

	public void Dispose()
	{
		if (_closed)
			return;

		_closed = true;
		_simulator.Detach(this);
		// Any Add that raced past Deliver's flag check now throws, and Deliver catches it.
		_lines.CompleteAdding();
	}

	internal void Deliver(string line)
	{
		if (_closed || _unplugged)
			return;

		try
		{
			_lines.Add(line);
		}
		catch (InvalidOperationException)
		{
			// Lost a race with Dispose; the port is going away anyway.
		}
	}

	/// <summary>
	/// One-way: nothing clears it, so Write fails from then on and reads only time out.
	/// </summary>
	internal void Unplug() => _unplugged = true;
}
