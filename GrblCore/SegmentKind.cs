namespace GrblCore;

/// <summary>How a segment moves, independently of what it is geometrically.</summary>
public enum SegmentKind
{
	/// <summary>
	/// A traverse.
	/// </summary>
	Rapid,

	/// <summary>
	/// At the program's feed rate, cutting material.
	/// </summary>
	Cut,

	/// <summary>
	/// A feed-rate move with the spindle off.
	/// </summary>
	Move
}
