/*
 * Turns a parsed G-code program into straight XY segments for drawing. Build reads each line's
 * words and updates modal state: motion mode, absolute or relative coordinates, inch or millimetre
 * units, spindle, plane and feed. Each line that moves yields segments tagged with its line index
 * and a kind. AddArc breaks XY-plane arcs into chords. The private constructor then computes
 * bounds from the finished list.
 */
namespace GrblCore;

/// <summary>The XY motion of a program expanded into drawable segments, used to
/// draw the toolpath before the machine moves.</summary>
public sealed class Toolpath {
    /// <summary>
    /// Largest allowed gap, in millimetres, between a chord and the true arc. It sets how finely
    /// AddArc divides an arc.
    /// </summary>
    private const double ArcTolerance = 0.01;
    /// <summary>
    /// Upper limit on chords per arc, so a large arc cannot produce an unbounded number of
    /// segments.
    /// </summary>
    private const int MaxArcSegments = 360;

    /// <summary>
    /// Segments appear in program order. One arc line produces several consecutive segments that
    /// share its line index.
    /// </summary>
    public IReadOnlyList<ToolpathSegment> Segments { get; }
    /// <summary>Bounds of the cutting moves only.</summary>
    public Bounds? CutBounds { get; }
    /// <summary>Bounds covering every move, rapids included.</summary>
    public Bounds AllBounds { get; }

    private Toolpath(List<ToolpathSegment> segments) {
        Segments = segments;
        // Null when the program has no cutting segment.
        CutBounds = BoundsOf(segments.Where(s => s.Kind == SegmentKind.Cut));
        // A zero-length rapid at the origin, with index -1, is added only for this calculation. It
        // makes AllBounds always include (0,0).
        AllBounds = BoundsOf(segments.Append(new ToolpathSegment(-1, SegmentKind.Rapid, 0, 0, 0, 0, 0))) ?? new Bounds(0, 0, 0, 0);
    }

    // ----- build --------------------------------------------------------------

    public static Toolpath Build(GCodeProgram program) {
        var segments = new List<ToolpathSegment>();

        // X and Y are kept in millimetres and start at the origin. Later moves are measured from
        // this tracked position.
        double x = 0, y = 0;            // current position, millimetres
        string motion = "G0";           // G0, G1, G2, G3
        bool absolute = true;           // G90 / G91
        bool spindle = false;           // M3 / M4
        bool xyPlane = true;            // G17
        double unitScale = 1;           // G21 = 1, G20 = 25.4
        double feed = 0;                // millimetres per minute

        for (int i = 0; i < program.Lines.Count; i++) {
            var words = GCodeWord.Parse(program.Lines[i].Text);

            double? nx = null, ny = null, ni = null, nj = null, nr = null, nf = null;
            bool targetAbsolute = false;
            bool skipLine = false;

            foreach (var word in words) {
                // Letters not matched below, such as Z, are ignored, so only the XY projection is
                // drawn.
                word.TryGetNumber(out decimal dec);
                double value = (double)dec;

                switch (word.Letter) {
                    case 'G':
                        // A motion word such as G1 only changes the current mode. It stops further
                        // checks on this word.
                        if (word.IsMotion(out var kind)) { motion = kind; break; }
                        if (dec == 90) { absolute = true; break; }
                        if (dec == 91) { absolute = false; break; }
                        if (dec == 20) { unitScale = 25.4; break; }
                        if (dec == 21) { unitScale = 1; break; }
                        if (dec == 17) { xyPlane = true; break; }
                        if (dec == 18 || dec == 19) { xyPlane = false; break; }
                        // With G92 the line moves the tracked position without drawing anything.
                        if (dec == 92) { targetAbsolute = true; break; }   // G92 sets the position
                        // Lines with these codes draw nothing. Modal words read earlier on the
                        // same line still take effect.
                        if (dec == 4 || dec == 10 || dec == 28 || dec == 30 || dec == 53) { skipLine = true; }
                        break;
                    case 'M':
                        if (dec == 3 || dec == 4) { spindle = true; }
                        else if (dec == 5) { spindle = false; }
                        break;
                    case 'X': nx = value; break;
                    case 'Y': ny = value; break;
                    // I, J and R use the unit scale that is in effect when the word is read. X and
                    // Y are scaled later, using the scale for the whole line.
                    case 'I': ni = value * unitScale; break;
                    case 'J': nj = value * unitScale; break;
                    case 'R': nr = value * unitScale; break;
                    case 'F': nf = value; break;
                }
            }

            // For example, F10 under G20 stores 254 millimetres per minute.
            if (nf != null) feed = nf.Value * unitScale;          // F is modal

            bool hasMotion = nx != null || ny != null;
            if (!hasMotion && (motion == "G2" || motion == "G3") && (ni != null || nj != null)) hasMotion = true;
            if (skipLine || !hasMotion) continue;

            // ----- compute the target point --------------------------------
            if (targetAbsolute) {
                if (nx != null) x = nx.Value * unitScale;
                if (ny != null) y = ny.Value * unitScale;
                continue;
            }

            // A missing axis keeps its current value. For example, under G91 with x=10, X5 gives
            // 15. Under G20 with G90, X1 gives 25.4.
            double x2 = nx == null ? x : absolute ? nx.Value * unitScale : x + nx.Value * unitScale;
            double y2 = ny == null ? y : absolute ? ny.Value * unitScale : y + ny.Value * unitScale;

            // G1, G2 and G3 count as cuts only while the spindle is on. Otherwise they are plain
            // moves.
            var kindOut = motion == "G0" ? SegmentKind.Rapid : spindle ? SegmentKind.Cut : SegmentKind.Move;

            // Arcs outside the XY plane are drawn as one straight segment between their XY
            // endpoints.
            if ((motion == "G2" || motion == "G3") && xyPlane) {
                AddArc(segments, i, kindOut, feed, x, y, x2, y2, ni ?? 0, nj ?? 0, nr, clockwise: motion == "G2");
            } else {
                segments.Add(new ToolpathSegment(i, kindOut, x, y, x2, y2, feed));
            }

            // The position advances to the target even when the move was split into chords.
            x = x2;
            y = y2;
        }

        return new Toolpath(segments);
    }

    /// <summary>Expand a circular move into short chords so the drawing follows the real arc.</summary>
    private static void AddArc(List<ToolpathSegment> segments, int index, SegmentKind kind, double feed,
        double x1, double y1, double x2, double y2, double i, double j, double? r, bool clockwise) {

        if (r != null) {
            // R-form: derive the centre from the radius.
            double R = r.Value;
            double dx = x2 - x1, dy = y2 - y1;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length chord gives no unique centre for the R-form, so nothing is drawn.
            if (dist == 0) return;
            // h is the signed distance from the chord midpoint to the centre, divided by half the chord
            // length; if 2|R| is shorter than the chord, Max(0, …) clamps it so the centre lands
            // on the midpoint instead of yielding NaN.
            double h = -Math.Sqrt(Math.Max(0, 4 * R * R - dx * dx - dy * dy)) / dist;
            if (!clockwise) h = -h;
            if (R < 0) h = -h;   // negative R picks the other of the two arcs
            // Example: from (0,0) to (10,0) with R10 and G2, h is -√300/10 ≈ -1.732. That gives
            // i=5 and j≈-8.66, so the centre is 10 from both ends.
            i = 0.5 * (dx - dy * h);
            j = 0.5 * (dy + dx * h);
        }

        double cx = x1 + i, cy = y1 + j;
        double radius = Math.Sqrt(i * i + j * j);

        double start = Math.Atan2(y1 - cy, x1 - cx);
        double end = Math.Atan2(y2 - cy, x2 - cx);
        double sweep = end - start;

        // When the start and end points coincide, the sweep becomes a whole turn.
        bool fullCircle = Math.Abs(x2 - x1) < 1e-9 && Math.Abs(y2 - y1) < 1e-9;
        // Atan2 returns values in (-π, π]. The sweep is shifted so clockwise arcs are negative and
        // counter-clockwise arcs are positive.
        if (clockwise) { if (sweep >= 0 || fullCircle) sweep -= 2 * Math.PI; }
        else           { if (sweep <= 0 || fullCircle) sweep += 2 * Math.PI; }

        int steps = 1;
        if (radius > ArcTolerance) {
            // A chord spanning angle θ sits r(1−cos(θ/2)) from the arc. Solving for the tolerance
            // at r=10 gives θ≈0.0894 rad, so a quarter circle needs 18 chords.
            double angleStep = 2 * Math.Acos(Math.Max(0, 1 - ArcTolerance / radius));
            steps = Math.Clamp((int)Math.Ceiling(Math.Abs(sweep) / angleStep), 1, MaxArcSegments);
        }

        double px = x1, py = y1;
        for (int s = 1; s <= steps; s++) {
            double nextX, nextY;
            // The final chord ends exactly at the programmed point, so rounding in the cos and sin
            // steps does not shift the next move.
            if (s == steps) { nextX = x2; nextY = y2; }
            else {
                double a = start + sweep * s / steps;
                nextX = cx + radius * Math.Cos(a);
                nextY = cy + radius * Math.Sin(a);
            }
            segments.Add(new ToolpathSegment(index, kind, px, py, nextX, nextY, feed));
            px = nextX; py = nextY;
        }
    }

    private static Bounds? BoundsOf(IEnumerable<ToolpathSegment> segments) {
        // These extreme starting values are replaced by the first segment's coordinates.
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        bool any = false;
        foreach (var s in segments) {
            any = true;
            minX = Math.Min(minX, Math.Min(s.X1, s.X2));
            minY = Math.Min(minY, Math.Min(s.Y1, s.Y2));
            maxX = Math.Max(maxX, Math.Max(s.X1, s.X2));
            maxY = Math.Max(maxY, Math.Max(s.Y1, s.Y2));
        }
        // Returns null for an empty sequence.
        return any ? new Bounds(minX, minY, maxX, maxY) : null;
    }
}
