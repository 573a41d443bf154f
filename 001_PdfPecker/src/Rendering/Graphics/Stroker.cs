/*
 * Turns a flattened device-space path into an outline path whose nonzero fill covers the stroke.
 * Stroke optionally rewrites the input through Dash into the reusable _dashed buffer. It then
 * hands each contour to StrokeContour, which copies the deduplicated points into the _xs/_ys
 * scratch arrays and emits one quad per segment, a join polygon at each interior vertex, and caps
 * at open ends. Every piece is a separate small contour wound positively, by Poly's sign test or
 * by Orient, so overlaps add up instead of cancelling. The scratch buffers belong to the instance,
 * so calls on one Stroker must not overlap.
 */
namespace PdfPecker.Rendering.Graphics;

/// <summary>
/// Converts a flattened (device-space) path into an outline path that represents the stroke.
/// The outline is built from per-segment quads plus join and cap polygons.
/// </summary>
internal sealed class Stroker
{
    /// <summary>Dash phases and widths can be degenerate; cap exact-period expansion to keep pathological dashes from exploding memory.</summary>
    internal const int MaxDashPoints = 1_000_000;

    private readonly FlatPath _dashed = new();

    /// <summary>
    /// Strokes <paramref name="src"/> with the given width/dash/join/cap into <paramref name="dst"/>.
    /// Dashing produces a potentially large flat path (source length on a dashed curve), so it uses a
    /// scratch buffer and skips dashing when the period is below <paramref name="minDashPeriod"/> or
    /// the projected point count exceeds <see cref="MaxDashPoints"/>.
    /// </summary>
    public int Stroke(FlatPath src, FlatPath dst, float width, LineCap cap, LineJoin join, float miterLimit, float[]? dash, float dashPhase, float tolerance, float minDashPeriod)
    {
        // dst is cleared first, so every return, including the early return below, leaves it
        // holding only this call's outline.
        dst.Clear();
        float hw = width / 2;

        // The negated comparison also rejects NaN widths, along with zero and negative ones.
        if (!(hw > 0))
            return 0;

        int dashedPoints = 0;
        if (dash is not null && dash.Length != 0)
        {
            // Any negative or NaN entry marks the array invalid, and so does a zero total; either
            // case falls back to a solid stroke.
            float total = 0;
            bool valid = true;
            foreach (float d in dash)
            {
                if (d < 0 || float.IsNaN(d))
                    valid = false;
                total += d;
            }
            if (valid && total > 0)
            {
                // An odd-length array is walked twice per period so on and off entries alternate.
                // For example, [3] gives period 6, [2,1] gives 3, and [1,2,3] gives 12.
                float period = dash.Length % 2 == 1 ? total * 2 : total;
                // This counts dashes drawn per period: [3] gives 1, [2,1] gives 1, [1,2,3] gives
                // 3.
                int periodPointCount = dash.Length % 2 == 1 ? dash.Length : dash.Length / 2;
                // A rendered segment expands to up to four quad points plus two round-cap arcs.
                double projectedPoints = (Length(src) / period * periodPointCount + (src.ContourCount + 1) * (double)periodPointCount)
                    * (4 + 2 * CapPoints(cap, hw, tolerance));
                // Example: a 60-unit open line with dash [2,1] and butt caps gives (60/3·1 +
                // 2·1)·(4+0) = 88 points, which passes the limit, so it is dashed. Too short a
                // period or too high an estimate keeps the undashed source.
                if (period >= minDashPeriod && projectedPoints <= MaxDashPoints)
                {
                    Dash(src, _dashed, dash, dashPhase, hw);
                    // Only the local reference is replaced; the caller's src path is left
                    // untouched.
                    src = _dashed;
                    dashedPoints = (int)projectedPoints;
                }
            }
        }

        for (int c = 0; c < src.ContourCount; c++)
        {
            int s = src.Starts[c];
            int e = src.ContourEnd(c);
            StrokeContour(src, s, e, src.Closed[c], dst, hw, cap, join, miterLimit, tolerance);
        }
        // This returns the projected estimate, not the real point count; it is 0 whenever dashing
        // was skipped.
        return dashedPoints;
    }

    private static int CapPoints(LineCap cap, float hw, float tol)
    {
        // Example: round cap with hw 10 and tol 0.25 gives 8 arc segments plus 2, so 10 points.
        return cap switch
        {
            LineCap.Round => ArcSegments(hw, MathF.PI, tol) + 2,
            LineCap.Square => 4,
            _ => 0,
        };
    }

    private static double Length(FlatPath src)
    {
        double total = 0;
        for (int c = 0; c < src.ContourCount; c++)
        {
            int s = src.Starts[c];
            int e = src.ContourEnd(c);
            int n = e - s;
            // A closed contour also counts its wrap-around segment from the last point back to the
            // first.
            int segments = n >= 2 ? (src.Closed[c] ? n : n - 1) : 0;
            for (int i = 0; i < segments; i++)
            {
                int a = s + i, b = s + (i + 1) % n;
                double dx = src.Pts[b * 2] - src.Pts[a * 2];
                double dy = src.Pts[b * 2 + 1] - src.Pts[a * 2 + 1];
                total += Math.Sqrt(dx * dx + dy * dy);
            }
        }
        return total;
    }

    /// <summary>
    /// Per-contour scratch copies of the points; they grow to twice the needed size when a contour
    /// does not fit.
    /// </summary>
    private float[] _xs = new float[256];
    private float[] _ys = new float[256];

    private void StrokeContour(FlatPath src, int s, int e, bool closed, FlatPath dst, float hw, LineCap cap, LineJoin join, float miterLimit, float tol)
    {
        // Drop duplicate points.
        int n = 0;
        if (_xs.Length < e - s + 1)
        {
            _xs = new float[(e - s + 1) * 2];
            _ys = new float[_xs.Length];
        }
        // Consecutive points closer than hw·1e-5 count as duplicates; with hw 1 that is a distance
        // of 1e-5.
        float eps2 = hw * hw * 1e-10f;
        for (int i = s; i < e; i++)
        {
            float x = src.Pts[i * 2];
            float y = src.Pts[i * 2 + 1];
            if (n > 0)
            {
                float dx = x - _xs[n - 1];
                float dy = y - _ys[n - 1];
                if (dx * dx + dy * dy <= eps2)
                    continue;
            }
            _xs[n] = x;
            _ys[n] = y;
            n++;
        }
        // A closed contour whose last point repeats its first drops that copy, because the closing
        // segment already joins them.
        if (closed && n > 1)
        {
            float dx = _xs[n - 1] - _xs[0];
            float dy = _ys[n - 1] - _ys[0];
            if (dx * dx + dy * dy <= eps2)
                n--;
        }

        if (n == 0)
            return;

        if (n == 1)
        {
            // A stroked degenerate segment is a dot (cap == round) or a square bullet (cap == square).
            float cx = _xs[0], cy = _ys[0];
            if (cap == LineCap.Round)
            {
                Circle(dst, cx, cy, hw, tol);
            }
            else if (cap == LineCap.Square)
            {
                // Single quad of 4 points with hw offset on both axes.
                Poly(dst, cx - hw, cy - hw, cx + hw, cy - hw, cx + hw, cy + hw, cx - hw, cy + hw);
            }
            return;
        }

        // Two distinct points closed would trace the same segment twice and form joins at both
        // ends, so the contour is treated as open.
        if (n == 2) closed = false;

        // Quads for each side.
        {
            int n2 = closed ? n : n - 1;
            for (int i = 0; i < n2; i++)
            {
                int j = (i + 1) % n;
                float ax = _xs[i], ay = _ys[i];
                float bx = _xs[j], by = _ys[j];
                float dx = bx - ax, dy = by - ay;
                float seg = MathF.Sqrt(dx * dx + dy * dy);
                if (seg <= 0) continue;
                // (px, py) is the segment's left normal scaled to hw, so the quad spans hw on each
                // side of the segment.
                float px = -dy / seg * hw, py = dx / seg * hw;
                Poly(dst, ax + px, ay + py, bx + px, by + py, bx - px, by - py, ax - px, ay - py);
            }
        }

        // Joins.
        {
            // For open contours the first and last points get caps instead of joins: the loop
            // starts at 1 and ends before n-1.
            bool closedLoop = !closed;
            int n2 = closed ? n : n - 1;
            for (int i = closedLoop ? 1 : 0; i < n2; i++)
            {
                int ip = (i - 1 + n) % n, inx = (i + 1) % n;
                Join(dst, _xs[ip], _ys[ip], _xs[i], _ys[i], _xs[inx], _ys[inx], hw, join, miterLimit, tol);
            }
        }

        // Caps on the open ends.
        if (!closed)
        {
            // The neighbour is passed first so the cap direction points outward past each end.
            Cap(dst, _xs[1], _ys[1], _xs[0], _ys[0], hw, cap, tol);
            Cap(dst, _xs[n - 2], _ys[n - 2], _xs[n - 1], _ys[n - 1], hw, cap, tol);
        }
    }

    private static void Join(FlatPath dst, float ax, float ay, float px, float py, float bx, float by, float hw, LineJoin join, float miterLimit, float tol)
    {
        float dx1 = px - ax, dy1 = py - ay;
        float len1 = MathF.Sqrt(dx1 * dx1 + dy1 * dy1);
        float dx2 = bx - px, dy2 = by - py;
        float len2 = MathF.Sqrt(dx2 * dx2 + dy2 * dy2);
        if (len1 <= 0 || len2 <= 0)
            return;
        dx1 /= len1; dy1 /= len1;
        dx2 /= len2; dy2 /= len2;

        // cross gives the turn direction and dot the cosine of the angle between the two unit
        // directions.
        float cross = dx1 * dy2 - dy1 * dx2;
        float dot = dx1 * dx2 + dy1 * dy2;

        // Straight continuation: no arc or bevel needed, the quads already meet.
        if (MathF.Abs(cross) < 1e-6f && dot > 0)
        {
            return;
        }

        // The offsets are built on the side opposite the turn, which is the outer corner where the
        // two quads leave a wedge-shaped gap.
        float sign = cross > 0 ? -1 : 1;
        float inDy1 = dx1 * hw * sign;
        float inDx1 = -dy1 * hw * sign;
        float inDy2 = dx2 * hw * sign;
        float inDx2 = -dy2 * hw * sign;

        if (join == LineJoin.Round)
        {
            // halfAngle is half the deflection angle; the sagitta is how far the true arc bulges
            // past its chord.
            float halfAngle = MathF.Acos(Math.Clamp(dot, -1f, 1f)) / 2;
            float sagitta = hw * (1 - MathF.Cos(halfAngle));
            if (sagitta <= tol)
            {
                // Tiny deflection: bevel suffices.
                Poly(dst, px, py, px + inDx1, py + inDy1, px + inDx2, py + inDy2);
                return;
            }
            float a0 = MathF.Atan2(inDy1, inDx1);
            float a1 = MathF.Atan2(inDy2, inDx2);
            // Arc takes the shorter way between the two outer offsets, centred on the joint with
            // radius hw.
            Arc(dst, px, py, hw, a0, a1, tol);
        }
        else if (join == LineJoin.Miter)
        {
            // miterScale is cos(deflection/2), and 1/miterScale is the miter length relative to
            // the line width. For a right-angle turn dot = 0, so the ratio is about 1.414.
            float miterScale = MathF.Sqrt(MathF.Max(0, (1 + dot) / 2));
            // The 1e-4 floor avoids near-reversals, where 1/(1+dot) grows without bound.
            if (miterScale > 1e-4f && 1 / miterScale <= miterLimit)
            {
                float mx = inDx1 + inDx2, my = inDy1 + inDy2;
                float denom = 1 / (1 + dot);
                // Dividing by 1+dot puts the tip on the offset lines' intersection. At a right
                // angle the tip lies hw·√2 from the joint, exactly at the outer corner.
                float ox = px + mx * denom, oy = py + my * denom;
                Poly(dst, px, py, px + inDx1, py + inDy1, ox, oy, px + inDx2, py + inDy2);
            }
            else
            {
                // When the miter limit is exceeded, the join falls back to a bevel.
                Poly(dst, px, py, px + inDx1, py + inDy1, px + inDx2, py + inDy2);
            }
        }
        else
        {
            // Bevel joins and any other join value fill only the triangle between the two outer
            // offsets.
            Poly(dst, px, py, px + inDx1, py + inDy1, px + inDx2, py + inDy2);
        }
    }

    private static void Cap(FlatPath dst, float fromX, float fromY, float x, float y, float hw, LineCap cap, float tol)
    {
        if (cap == LineCap.Butt)
            return;
        float dx = x - fromX, dy = y - fromY;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        if (len <= 0)
            return;
        dx /= len;
        dy /= len;
        float nx = -dy * hw, ny = dx * hw;

        if (cap == LineCap.Square)
        {
            float ex = dx * hw, ey = dy * hw;
            // A square cap extends the stroke by hw beyond the endpoint, full width.
            Poly(dst, x + nx, y + ny, x + nx + ex, y + ny + ey, x - nx + ex, y - ny + ey, x - nx, y - ny);
            return;
        }

        // Sweeping -π from the left normal passes through the forward direction and ends at the
        // right normal, giving a half-disc beyond the endpoint.
        float a0 = MathF.Atan2(ny, nx);
        ArcSweep(dst, x, y, hw, a0, -MathF.PI, tol);
    }

    private static void Circle(FlatPath dst, float cx, float cy, float r, float tol)
    {
        // Used for zero-length contours with round caps; it yields n evenly spaced points in a
        // closed loop.
        int n = ArcSegments(r, 2 * MathF.PI, tol);
        dst.BeginContour();
        for (int i = 0; i < n; i++)
        {
            float a = i * 2 * MathF.PI / n;
            dst.Add(cx + r * MathF.Cos(a), cy + r * MathF.Sin(a));
        }
        dst.CloseContour();
    }

    private static void Arc(FlatPath dst, float cx, float cy, float r, float a0, float a1, float tol)
    {
        // The sweep is normalized into [-π, π] so the join arc covers only the outer wedge.
        float sweep = a1 - a0;
        while (sweep > MathF.PI) sweep -= 2 * MathF.PI;
        while (sweep < -MathF.PI) sweep += 2 * MathF.PI;
        ArcSweep(dst, cx, cy, r, a0, sweep, tol);
    }

    private static void ArcSweep(FlatPath dst, float cx, float cy, float r, float a0, float sweep, float tol)
    {
        int n = ArcSegments(r, MathF.Abs(sweep), tol);
        // The start index is recorded so Orient examines only the contour added here.
        int s0 = dst.Count;
        dst.BeginContour();
        // Starting at the centre makes a pie slice that joins the arc to the stroke body.
        dst.Add(cx, cy);
        for (int i = 0; i <= n; i++)
        {
            float a = a0 + sweep * i / n;
            dst.Add(cx + r * MathF.Cos(a), cy + r * MathF.Sin(a));
        }
        dst.CloseContour();
        // Contour is wound to produce nonzero fill; its direction controls which side is filled.
        Orient(dst, s0);
    }

    private static int ArcSegments(float r, float sweep, float tol)
    {
        // Max angle per segment keeping sagitta <= tol.
        // For radii at or below the tolerance, fall back to a quarter circle per segment.
        float maxAngle = r <= tol
            ? MathF.PI / 2
            : 2 * MathF.Acos(MathF.Max(-1f, 1 - tol / r));
        // Guard against out-of-range values producing 0 or negative counts.
        if (!(maxAngle > 0.01f))
            maxAngle = 0.01f;
        // Example: r 10, tol 0.25 gives maxAngle ≈ 0.448, so a π sweep needs 8 segments. Results
        // are clamped to between 2 and 256.
        int n = (int)MathF.Ceiling(sweep / maxAngle);
        return Math.Clamp(n, 2, 256);
    }

    private static void Poly(FlatPath dst, float x0, float y0, float x1, float y1, float x2, float y2)
    {
        // The sign of this cross product gives the triangle's orientation; a negative value swaps
        // two vertices so the triangle always winds positively.
        float cross = (x1 - x0) * (y2 - y0) - (x2 - x0) * (y1 - y0);
        dst.BeginContour();
        dst.Add(x0, y0);
        if (cross >= 0)
        {
            dst.Add(x1, y1);
            dst.Add(x2, y2);
        }
        else
        {
            dst.Add(x2, y2);
            dst.Add(x1, y1);
        }
        dst.CloseContour();
    }

    private static void Poly(FlatPath dst, float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3)
    {
        // Shoelace: fix winding so the CCW (positive) side matches the fill convention.
        float cross = x0 * y1 - x1 * y0 + (x1 * y2 - x2 * y1) + (x2 * y3 - x3 * y2) + (x3 * y0 - x0 * y3);
        dst.BeginContour();
        if (cross >= 0)
        {
            dst.Add(x0, y0);
            dst.Add(x1, y1);
            dst.Add(x2, y2);
            dst.Add(x3, y3);
        }
        else
        {
            dst.Add(x3, y3);
            dst.Add(x2, y2);
            dst.Add(x1, y1);
            dst.Add(x0, y0);
        }
        dst.CloseContour();
    }

    private static void Orient(FlatPath dst, int start)
    {
        // Reverse contour if winding is negative so it fills on the correct side (nonzero).
        float area = 0;
        // The shoelace sum runs over every point from start to the end of dst, so it must be
        // called right after the contour is added.
        int n2 = dst.Count - start;
        for (int i = 0; i < n2; i++)
        {
            int a = start + i;
            int b = start + (i + 1) % n2;
            area += dst.Pts[a * 2] * dst.Pts[b * 2 + 1] - dst.Pts[b * 2] * dst.Pts[a * 2 + 1];
        }
        if (area >= 0)
            return;
        // Swapping points end for end reverses the winding in place without reallocating.
        for (int a = 0, b = n2 - 1; a < b; a++, b--)
        {
            int oa = (start + a) * 2, ob = (start + b) * 2;
            (dst.Pts[oa], dst.Pts[ob]) = (dst.Pts[ob], dst.Pts[oa]);
            (dst.Pts[oa + 1], dst.Pts[ob + 1]) = (dst.Pts[ob + 1], dst.Pts[oa + 1]);
        }
    }

    private static void Dash(FlatPath src, FlatPath dst, float[] dash, float phase, float hw)
    {
        // An odd-length dash array is repeated once so that dashes and gaps alternate;
        // the state count uses the effective (possibly doubled) array length.
        float Len(int i) => dash[i % dash.Length];
        // Every contour restarts the pattern at the same phase.
        dst.Clear();
        float period = 0;
        foreach (float d in dash)
            period += d;
        if (dash.Length % 2 == 1)
            period *= 2;
        // state is the effective pattern length. With [2], state is 2 and Len(1) reads dash[0], so
        // the pattern is 2 on, 2 off.
        int state = dash.Length % 2 == 1 ? dash.Length * 2 : dash.Length;
        for (int c = 0; c < src.ContourCount; c++)
        {
            int s = src.Starts[c];
            int e = src.ContourEnd(c);
            int n = e - s;
            if (n < 1)
                continue;
            float remaining = phase % period;
            if (remaining < 0) remaining += period;
            int dashIndex = 0;
            // Whole entries covered by the phase are skipped. Example: [3,1] with phase 5 gives
            // remaining 1, which is smaller than Len(0), so it stops at index 0 with 2 units left
            // to draw. The guard bounds the loop when entries are zero.
            for (int guard = 0; remaining > 0 && remaining >= Len(dashIndex) && guard < 10_000; guard++)
            {
                remaining -= Len(dashIndex);
                dashIndex = (dashIndex + 1) % state;
            }
            float rem = Len(dashIndex) - remaining;
            // Even indices draw and odd ones are gaps.
            bool draw = dashIndex % 2 == 0;
            bool any = false;
            int iHi = src.Closed[c] ? n : n - 1;
            if (n == 1) iHi = 0;
            for (int i = 0; i < iHi; i++)
            {
                int a = s + i, b2 = s + (i + 1) % n;
                float xa = src.Pts[a * 2], ya = src.Pts[a * 2 + 1];
                float xb = src.Pts[b2 * 2], yb = src.Pts[b2 * 2 + 1];
                float dx = xb - xa, dy = yb - ya;
                float segLen = MathF.Sqrt(dx * dx + dy * dy);
                if (segLen <= 0)
                    continue;
                float ux = dx / segLen, uy = dy / segLen;
                float pos = 0;
                while (pos < segLen)
                {
                    // Each hop ends at whichever comes first, the end of the current dash entry or
                    // the end of the segment.
                    float hop = MathF.Min(rem, segLen - pos);
                    if (draw)
                    {
                        // A dash that spans several segments keeps adding corner points to one
                        // contour; a new contour begins only after a toggle.
                        if (!any)
                        {
                            dst.BeginContour();
                            dst.Add(xa + ux * pos, ya + uy * pos);
                            any = true;
                        }
                        if (hop <= 0)
                        {
                            // A zero-length dash entry gets a tiny segment of hw·0.001, so it
                            // still has a direction for caps and can draw a dot.
                            float eps = hw * 0.001f;
                            dst.Add(xa + ux * (pos + eps), ya + uy * (pos + eps));
                        }
                        else
                        {
                            dst.Add(xa + ux * (pos + hop), ya + uy * (pos + hop));
                        }
                    }
                    pos += hop;
                    rem -= hop;
                    // The 1e-6 tolerance absorbs float drift, so that a nearly finished entry
                    // toggles instead of producing a sliver hop.
                    if (rem <= 1e-6f)
                    {
                        draw = !draw;
                        dashIndex = (dashIndex + 1) % state;
                        rem = Len(dashIndex);
                        any = false;
                    }
                }
            }
        }
    }
}
