namespace GrblCore.Simulation;

/// <summary>The firmware generations the simulator can impersonate.</summary>
public enum SimulatedFirmware
{
	/// <summary>Grbl 0.8c.</summary>
	Grbl08c,

	/// <summary>Grbl 1.1.</summary>
	Grbl11
}
