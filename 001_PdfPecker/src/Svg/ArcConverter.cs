namespace PdfPecker.Svg;

/// <summary>Converts an SVG elliptical arc to cubic path segments.</summary>
internal static class ArcConverter
{
    /// <summary>
    /// Capping each segment at a quarter turn keeps the cubic approximation error small.
    /// </summary>
    private const double MaxSegmentSweep = Math.PI / 2; // One path segment per quarter turn at most.
    private const double SegmentTolerance = 1e-6; // Avoids an extra segment for an exact whole number of quarters.

    /// <summary>
    /// Appends to <paramref name="path"/> cubics from <paramref name="x1"/>,<paramref name="y1"/>
    /// to <paramref name="x2"/>,<paramref name="y2"/>, following SVG Implementation Notes F.6.
    /// </summary>
    public static void Append(
        PathBuilder path, float x1, float y1, float rx, float ry,
        float angle, bool largeArc, bool sweep, float x2, float y2)
    {
        // Exact float equality; endpoints that differ only by rounding still produce an arc.
        if (x1 == x2 && y1 == y2)
        {
            return; // F.6.2 step 2: coincident endpoints draw nothing.
        }
        rx = MathF.Abs(rx);
        ry = MathF.Abs(ry);
        if (rx == 0 || ry == 0)
        {
            // A zero radius after taking absolute values cannot define an ellipse, so a straight
            // segment is emitted.
            path.LineTo(x2, y2); // Step 3: a degenerate radius degrades to a straight segment.
            return;
        }

        var phi = angle * Math.PI / 180;
        var cos = Math.Cos(phi);
        var sin = Math.Sin(phi);

        // F.6.5.1: midpoint of the chord, expressed in the ellipse's rotated frame.
        var dx = (x1 - x2) / 2.0;
        var dy = (y1 - y2) / 2.0;
        var x1p = cos * dx + sin * dy;
        var y1p = (-sin * dx) + (cos * dy);

        var rx2 = rx * (double)rx;
        var ry2 = ry * (double)ry;
        var common = ((x1p * x1p) / rx2) + ((y1p * y1p) / ry2);
        var scaledRx = (double)rx;
        var scaledRy = (double)ry;
        // A common value above 1 means no ellipse with these radii reaches both endpoints; scaling
        // by its square root makes the endpoints sit exactly on the ellipse, so common becomes 1.
        if (common > 1)
        {
            var scale = Math.Sqrt(common); // F.6.6.2: undersized radii are scaled up just enough.
            scaledRx *= scale;
            scaledRy *= scale;
        }

        var numerator = (scaledRx * scaledRx * scaledRy * scaledRy)
            - (scaledRx * scaledRx * y1p * y1p) - (scaledRy * scaledRy * x1p * x1p);
        var denominator = (scaledRx * scaledRx * y1p * y1p) + (scaledRy * scaledRy * x1p * x1p);
        // Rounding can make the numerator slightly negative, so it is clamped at zero; a zero
        // denominator happens only when both endpoints coincide, which was already rejected.
        var factor = denominator == 0 ? 0 : Math.Sqrt(Math.Max(0, numerator / denominator));
        // Equal flags select the centre on the other side of the chord, giving the opposite sign
        // for the square root.
        if (largeArc == sweep)
        {
            factor = -factor;
        }

        var cxp = factor * scaledRx * y1p / scaledRy;
        var cyp = -factor * scaledRy * x1p / scaledRx;

        var ellipse = new Ellipse(
            (cos * cxp) - (sin * cyp) + ((x1 + x2) / 2.0), (sin * cxp) + (cos * cyp) + ((y1 + y2) / 2.0),
            scaledRx, scaledRy, cos, sin);

        var startUnitX = (x1p - cxp) / scaledRx;
        var startUnitY = (y1p - cyp) / scaledRy;
        var startAngle = AngleBetween(1, 0, startUnitX, startUnitY);
        var sweepAngle = AngleBetween(startUnitX, startUnitY, (-x1p - cxp) / scaledRx, (-y1p - cyp) / scaledRy);

        // F.6.5.6: the sweep flag picks direction; shift the angle by a full turn to match it.
        if (!sweep && sweepAngle > 0)
        {
            sweepAngle -= 2 * Math.PI;
        }
        else if (sweep && sweepAngle < 0)
        {
            sweepAngle += 2 * Math.PI;
        }

        // The tolerance keeps a sweep of exactly pi, which rounds to slightly over 2.0 quarters,
        // at 2 segments instead of 3; at least one segment is always emitted.
        var steps = Math.Max(1, (int)Math.Ceiling((Math.Abs(sweepAngle) / MaxSegmentSweep) - SegmentTolerance));
        var step = sweepAngle / steps;

        // Cubic approximation factor for each unit-circle segment.
        var alpha = (4.0 / 3.0) * Math.Tan(step / 4);
        var angleFrom = startAngle;
        for (var i = 0; i < steps; i++)
        {
            var angleTo = angleFrom + step;
            var cosFrom = Math.Cos(angleFrom);
            var sinFrom = Math.Sin(angleFrom);
            var cosTo = Math.Cos(angleTo);
            var sinTo = Math.Sin(angleTo);

            var (c1X, c1Y) = ellipse.PointAt(cosFrom - (alpha * sinFrom), sinFrom + (alpha * cosFrom));
            var (c2X, c2Y) = ellipse.PointAt(cosTo + (alpha * sinTo), sinTo - (alpha * cosTo));
            // The last segment ends on the given endpoint rather than a computed one, so
            // trigonometric rounding never leaves a gap before the next command.
            var (endX, endY) = i == steps - 1 ? (x2, y2) : ellipse.PointAt(cosTo, sinTo);

            path.CurveTo((float)c1X, (float)c1Y, (float)c2X, (float)c2Y, (float)endX, (float)endY);
            angleFrom = angleTo;
        }
    }

    /// <summary>The rotated ellipse from F.6.5.3, mapping a unit-circle point to user space.</summary>
    private readonly struct Ellipse
    {
        private readonly double _centerX, _centerY, _radiusX, _radiusY, _cos, _sin;

        public Ellipse(
            double centerX, double centerY, double radiusX, double radiusY, double cos, double sin)
        {
            _centerX = centerX;
            _centerY = centerY;
            _radiusX = radiusX;
            _radiusY = radiusY;
            _cos = cos;
            _sin = sin;
        }

        /// <summary>
        /// Scales by the radii, rotates by the ellipse angle, then translates to the centre.
        /// </summary>
        public (double X, double Y) PointAt(double unitX, double unitY)
        {
            var x = unitX * _radiusX;
            var y = unitY * _radiusY;
            return ((_cos * x) - (_sin * y) + _centerX, (_sin * x) + (_cos * y) + _centerY);
        }
    }

    /// <summary>The signed angle from vector u to vector v, in [-pi, pi] (F.6.5.4).</summary>
    private static double AngleBetween(double ux, double uy, double vx, double vy)
        => Math.Atan2((ux * vy) - (uy * vx), (ux * vx) + (uy * vy));
}
