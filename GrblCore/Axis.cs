/*
 * Lists the three machine axes, one member each.
 */
namespace GrblCore;

/// <summary>
/// Machine axes.
/// </summary>
public enum Axis
{
	X,
	Y,
	Z
}
