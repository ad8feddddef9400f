namespace GrblCore;

/// <summary>Frames a job: a rectangle of <see cref="Bounds"/>, laser off, at rapid speed.</summary>
public static class Frame
{
	/// <returns>
	/// Lines to send in order: laser off, the rectangle, then the move back to <paramref name="returnTo"/>.
	/// </returns>
	public static IReadOnlyList<string> Commands(Bounds bounds, Position returnTo) => [
		"M5",
		$"G90 G0 X{N(bounds.MinX)} Y{N(bounds.MinY)}",
		$"G0 X{N(bounds.MaxX)}",
		$"G0 Y{N(bounds.MaxY)}",
		$"G0 X{N(bounds.MinX)}",
		$"G0 Y{N(bounds.MinY)}",
		$"G0 X{N(returnTo.X)} Y{N(returnTo.Y)}",
	];

	/// <summary>
	/// Invariant culture keeps a dot as the decimal separator whatever the machine's locale;
	/// 12.34567 becomes 12.346 and 5.0 becomes 5.
	/// </summary>
	static string N(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
