using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace GrblCore;

/// <summary>
/// Picks up a job that was stopped midway, rather than restarting the file from the top
/// and running the tool again over everything already done.
/// </summary>
public static class JobResume
{
    /// <summary>
    /// How many lines back of the last completed one to look for where the machine stopped;
    /// the start of that window is also where to restart when the stop isn't found on the path.
    /// </summary>
    public const int SearchLines = 40;

    /// <summary>How close the feed hold's stop has to be to the path to count as being on it.</summary>
    const double OnPathTolerance = 0.05;                                              // mm

    /// <summary>
    /// Where to restart: the first line within <see cref="SearchLines"/> of the last completed
    /// one whose path passes through where the machine stopped, or else the start of that window.
    /// </summary>
    /// <param name="stoppedAt">Work position after the feed hold settled, or <see langword="null"/> if it wasn't read.</param>
    public static int SuggestStart(Toolpath toolpath, int lastCompletedIndex, Position? stoppedAt)
    {
        // This is the earliest line considered, clamped at 0 for stops early in the file.
        int floor = Math.Max(0, lastCompletedIndex - SearchLines);
        if (stoppedAt is null) return floor;
        var here = stoppedAt.Value;

        foreach (var segment in toolpath.Segments)
        {
            // Segments are walked in order, and the loop ends at the first one past the last
            // completed line.
            if (segment.LineIndex > lastCompletedIndex) break;                        // nothing after it has started
            if (segment.LineIndex < floor) continue;
            if (Distance(here, segment) <= OnPathTolerance) return segment.LineIndex;
        }
        return floor;
    }

    /// <summary>
    /// Plans the restart at the first line from <paramref name="fromIndex"/> on that carries
    /// axis words: the spindle off, a move to where that line starts (up before over, down
    /// after), the modal state the file had built up by then, and the line itself.
    /// </summary>
    public static bool TryPlan(
        GCodeProgram program, int fromIndex, Position currentWork,
        [NotNullWhen(true)] out ResumePlan? plan, [NotNullWhen(false)] out ResumeProblem? problem)
    {
        plan = null;

        int index = Math.Max(0, fromIndex);
        while (index < program.Lines.Count && !HasAxisWords(GCodeWord.Parse(program.Lines[index].Text))) index++;
        if (index >= program.Lines.Count) { problem = new ResumeProblem(ResumeProblemKind.NothingLeft); return false; }

        // Every line before the restart is replayed. This rebuilds the modes and position, and
        // rejects commands whose effect can't be carried over.
        var modal = new ModalState();
        for (int i = 0; i < index; i++)
            if (!modal.Apply(GCodeWord.Parse(program.Lines[i].Text)))
            { problem = new ResumeProblem(ResumeProblemKind.UnsupportedCommand, program.Lines[i]); return false; }

        var line = program.Lines[index];
        string text = line.Text;
        var words = GCodeWord.Parse(text);

        // A line that omits its motion word would be read against the G0 the preamble
        // leaves in force, so write the file's modal motion in front of it.
        bool implicitMotion = !words.Any(w => w.IsMotion(out _)) && modal.Motion is "G1" or "G2" or "G3";
        if (implicitMotion)
            text = modal.Motion + (words.Count > 1 && !text.Contains(' ') ? "" : " ") + text;
        // More than 50 significant characters is reported rather than sent.
        if (text.Count(c => !char.IsWhiteSpace(c)) > GCodeProgram.DefaultMaxLineLength) { problem = new ResumeProblem(ResumeProblemKind.LineTooLong, line); return false; }
        // Dropping spaces keeps longer lines under 127 characters.
        if (text.Length > GrblConnection.MaxLineLength) text = text.Replace(" ", "");                         // space saving only; a word is still a word

        // If the file never set Z before this line, the tool stays at its current height.
        var start = new Position(modal.X, modal.Y, modal.ZUsed ? modal.Z : currentWork.Z);
        var preamble = new List<string> { "M5", "G21 G90" };
        // The 0.002 mm margin keeps rounding noise from adding a needless Z move.
        if (start.Z > currentWork.Z + 0.002) preamble.Add("G0 Z" + N(start.Z));       // up and clear before over
        preamble.Add("G0 X" + N(start.X) + " Y" + N(start.Y));
        if (start.Z < currentWork.Z - 0.002) preamble.Add("G0 Z" + N(start.Z));      // then down, the plunge the file would have done

        // These modes are restored after the positioning moves, because those moves are written in
        // absolute millimetres.
        preamble.Add($"{modal.Plane} {(modal.Inches ? "G20" : "G21")} {(modal.Absolute ? "G90" : "G91")} {(modal.InverseTime ? "G93" : "G94")}"
            + (modal.Feed is not null ? " F" + modal.Feed : ""));
        if (modal.Laser is not null)
            preamble.Add(modal.Laser + (modal.Power is not null ? " S" + modal.Power : ""));

        plan = new ResumePlan(index, start, preamble, text);
        problem = null;
        return true;
    }

    static bool HasAxisWords(List<GCodeWord> words) => words.Any(w => w.Letter is 'X' or 'Y' or 'Z' or 'I' or 'J' or 'K' or 'R');
    static double Distance(Position p, ToolpathSegment s)
    {
        double dx = s.X2 - s.X1, dy = s.Y2 - s.Y1, length2 = dx * dx + dy * dy;
        double t = length2 == 0 ? 0 : Math.Clamp(((p.X - s.X1) * dx + (p.Y - s.Y1) * dy) / length2, 0, 1);
        double x = s.X1 + t * dx - p.X, y = s.Y1 + t * dy - p.Y;
        return Math.Sqrt(x * x + y * y);
    }
    /// <summary>
    /// Adding 0.0 turns -0 into 0, so a tiny negative value prints as "0" rather than "-0".
    /// </summary>
    static string N(double value) => (Math.Round(value, 3) + 0.0).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// G codes whose effect the resume can't carry over (coordinate systems, stored positions,
    /// machine coordinates). A file that uses one before the restart line is reported as
    /// unsupported.
    /// </summary>
    static readonly HashSet<decimal> UnsupportedG = [10, 28, 28.1m, 30, 30.1m, 53, 55, 56, 57, 58, 59, 92, 92.1m];

    /// <summary>The modal state and position a file has built up by a given line.</summary>
    sealed class ModalState
    {
        public bool Inches, Absolute = true, InverseTime;
        public string Motion = "G0", Plane = "G17";
        public bool ZUsed;
        public string? Feed, Laser, Power;
        public double X, Y, Z;

        public bool Apply(List<GCodeWord> words)
        {
            double? x = null, y = null, z = null;
            bool dwell = false;
            foreach (var word in words)
            {
                word.TryGetNumber(out var value);
                switch (word.Letter)
                {
                    case 'G':
                        if (UnsupportedG.Contains(value)) return false;
                        if (word.IsMotion(out var motion)) Motion = motion;
                        else if (value == 80) Motion = "G80";                         // motion mode cancelled
                        else if (value == 4) dwell = true;                            // a dwell doesn't move
                        else if (value is 17 or 18 or 19) Plane = "G" + (int)value;
                        else if (value == 20) Inches = true;
                        else if (value == 21) Inches = false;
                        else if (value == 90) Absolute = true;
                        else if (value == 91) Absolute = false;
                        else if (value == 93) InverseTime = true;
                        else if (value == 94) InverseTime = false;
                        break;

                    case 'M':
                        if (value is 3 or 4) Laser = "M" + (int)value;
                        else if (value == 5) Laser = null;
                        break;

                    case 'F': Feed = word.Value; break;
                    case 'S': Power = word.Value; break;
                    case 'X': x = (double)value; break;
                    case 'Y': y = (double)value; break;
                    case 'Z': z = (double)value; break;
                }
            }

            // Dwells and cancelled motion leave the position unchanged, even when the line has
            // axis words.
            if (dwell || Motion == "G80") return true;

            // For example, X1 under G20 is stored as 25.4.
            double scale = Inches ? 25.4 : 1.0;                                       // positions are kept in millimetres
            X = Move(X, x, scale); Y = Move(Y, y, scale); Z = Move(Z, z, scale);
            ZUsed |= z is not null;
            return true;
        }

        /// <summary>
        /// An absent word keeps the axis where it is. Under G91 the value is added as an offset.
        /// </summary>
        double Move(double current, double? value, double scale)
            => value is null ? current : Absolute ? (double)value * scale : current + (double)value * scale;
    }
}
