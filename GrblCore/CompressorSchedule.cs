namespace GrblCore;

/// <summary>
/// A timetable for an actor that is busy for about <see cref="After"/> from each start, with starts
/// every <see cref="Period"/> anchored on <see cref="KnownStart"/>. Work is not to run into the
/// <see cref="Lead"/> in front of a start. Immutable: the caller judges whether it is busy and how
/// long to wait, so the same type can serve any actor.
/// </summary>
public sealed record CompressorSchedule(DateTime KnownStart, TimeSpan Period)
{
	/// <summary>Period used when nothing has been learned yet.</summary>
	public static readonly TimeSpan DefaultPeriod = TimeSpan.FromMinutes(15);
	/// <summary>Time from the banner back to the anchored start.</summary>
	public static readonly TimeSpan BootDelay = TimeSpan.FromSeconds(1);

	/// <summary>How long before a window the actor is to be left alone.</summary>
	public static readonly TimeSpan Lead = TimeSpan.FromSeconds(10);
	/// <summary>How long after a start the window is still to be respected.</summary>
	public static readonly TimeSpan After = TimeSpan.FromSeconds(10);

	/// <summary>First window to start at or after <paramref name="time"/>.</summary>
	public DateTime NextStart(DateTime time)
	{
		// A zero or negative period would make the division meaningless, so it is refused before
		// dividing.
		if (Period <= TimeSpan.Zero) throw new InvalidOperationException("Period must be positive.");
		// Ceiling rounds up so a time exactly on a start returns that start; with a 15-minute
		// period, 16 minutes after the anchor gives 2 periods, the start at 30 minutes.
		var periods = (long)Math.Ceiling((time - KnownStart) / Period);
		return KnownStart + periods * Period;
	}

	/// <summary>The window to respect at <paramref name="now"/>: the one in progress if any, else next.</summary>
	public DateTime UpcomingStart(DateTime now) => NextStart(now - After);

	/// <summary>Whether sending something at <paramref name="now"/> risks the actor's window.</summary>
	public bool ShouldBreak(DateTime now, DateTime busyUntil)
	{
		// Looking back by After keeps a window that began up to 10 seconds ago as the one to
		// respect.
		var start = UpcomingStart(now);
		// Busy if the work would reach into the 10 seconds before the start, unless that window
		// has already run its 10 seconds after the start.
		return busyUntil > start - Lead && now < start + After;
	}

	/// <summary>The moment outside which the current window no longer matters.</summary>
	public DateTime BreakEnd(DateTime breakStarted) => UpcomingStart(breakStarted) + After;

	/// <summary>
	/// A fresh reading, for a banner at <paramref name="bannerTime"/>: the start is placed
	/// <see cref="BootDelay"/> before it, keeping the current period or else <see cref="DefaultPeriod"/>.
	/// </summary>
	public static CompressorSchedule Learn(CompressorSchedule? current, DateTime bannerTime)
	{
		// Only the anchor moves on a new banner; a learned period survives relearning.
		var period = current is { Period: var observed } ? observed : DefaultPeriod;
		return new CompressorSchedule(bannerTime - BootDelay, period);
	}
}
