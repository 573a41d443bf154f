/*
 * Turns a PathBuilder into arc-length segments, lines exactly and each cubic as Chords
 * equal-parameter chords, then answers where a distance along the path lands and which way the
 * path heads there. The constructor takes point bounds, runs Walk to fill the segments and copy
 * each curve's control points into _curves, and keeps the total length and end point. At
 * binary-searches the segments by start distance and evaluates the line or curve it hits; LengthOf
 * runs the same Walk with no lists to get the length alone.
 */
using System;
using System.Collections.Generic;
namespace PdfPecker.Svg;

// Arc-length measure of a path: total length, end point, and position and
// direction at a given distance.
internal sealed class SvgPathMeasure
{
  public const int Chords = 16;
  public const int MaxVerbs = 20_000;
  readonly List<Segment> _segments = new();
  /// <summary>
  /// Eight floats per curve, the start point and then the three CurveTo points; Segment.Curve holds
  /// the index of the first.
  /// </summary>
  readonly float[] _curves;

  public float Length { get; }
  public float EndX { get; }
  public float EndY { get; }

  // Bounds of the path's points.
  public float MinX { get; } = float.MaxValue;
  public float MinY { get; } = float.MaxValue;
  public float MaxX { get; } = float.MinValue;
  public float MaxY { get; } = float.MinValue;

  public SvgPathMeasure(PathBuilder path)
  {
    // With no points the bounds stay at float.MaxValue and float.MinValue.
    var p = path.Points;
    for (var i = 0; i + 1 < p.Count; i += 2)
    {
      MinX = Math.Min(MinX, p[i]);
      MaxX = Math.Max(MaxX, p[i]);
      MinY = Math.Min(MinY, p[i + 1]);
      MaxY = Math.Max(MaxY, p[i + 1]);
    }
    var curves = new List<float>();
    Length = (float)Walk(path, _segments, curves, out var ex, out var ey);
    _curves = curves.ToArray();
    (EndX, EndY) = (ex, ey);
  }

  public static float LengthOf(PathBuilder path)
    => (float)Walk(path, null, null, out _, out _);

  // Lines are exact segments (Curve is -1); each curve is measured as Chords chords.
  static double Walk(PathBuilder path, List<Segment> segments, List<float> curves,
                     out float x, out float y)
  {
    // mx and my hold the last MoveTo so Close can draw back to the subpath start; i moves through
    // Points by two for MoveTo and LineTo, six for CurveTo and none for Close.
    double total = 0; float mx = 0, my = 0; x = y = 0;
    var i = 0;
    var verbs = path.Verbs;
    var points = path.Points;
    foreach (var verb in verbs)
    {
      switch (verb)
      {
        case SvgShape.MoveTo: x = mx = points[i++]; y = my = points[i++]; break;
        case SvgShape.LineTo: total += Line(segments, total, x, y, points[i], points[i + 1]);
          x = points[i++]; y = points[i++]; break;
        case SvgShape.CurveTo:
          // The offset this curve's data will take in curves; when the lists are null, as from
          // LengthOf, nothing is stored and the value goes unused.
          var curve = curves?.Count ?? 0;
          if (curves != null) { curves.Add(x); curves.Add(y); for (var n = 0; n < 6; n++) curves.Add(points[i + n]); }
          var cx = x; var cy = y;
          for (var step = 1; step <= Chords; step++)
          {
            var t = step / (float)Chords;
            Bezier(x, y, points[i], points[i + 1], points[i + 2], points[i + 3],
                   points[i + 4], points[i + 5], t, out var nx, out var ny);
            var length = Distance(cx, cy, nx, ny);
            // Curve segments keep a parameter range in X0 and X1, not coordinates: with Chords at
            // 16 the third chord stores 0.125 to 0.1875.
            segments?.Add(new(total, (float)length, curve, (step - 1) / (float)Chords, 0, t, 0));
            total += length;
            cx = nx; cy = ny;
          }
          x = points[i + 4]; y = points[i + 5]; i += 6; break;
        case SvgShape.Close: total += Line(segments, total, x, y, mx, my); x = mx; y = my; break;
      }
    }
    return total;
  }

  static double Line(List<Segment> segments, double start, float x0, float y0, float x1, float y1)
  {
    var length = Distance(x0, y0, x1, y1);
    segments?.Add(new(start, (float)length, -1, x0, y0, x1, y1));
    return length;
  }

  // False when the distance lies outside [0, Length] or the path is empty.
  public bool At(float distance, out float x, out float y, out float cos, out float sin)
  {
    x = y = sin = 0; cos = 1;
    // The negated test also rejects a NaN distance.
    if (!(distance >= 0 && distance <= Length) || Length <= 0) return false;
    int first = 0, last = _segments.Count - 1, hit = -1;
    while (first <= last)
    {
      // Finds the last segment starting at or before the distance; the unsigned shift keeps the
      // midpoint non-negative even if the sum overflows.
      var mid = (first + last) >>> 1;
      if (_segments[mid].Start <= distance) { hit = mid; first = mid + 1; }
      else last = mid - 1;
    }
    while (hit > 0 && _segments[hit].Length <= 0) hit--;
    // Stepping back past zero-length segments makes a distance on one of them resolve to the end
    // of the previous non-empty segment, where t clamps to 1.
    if (hit < 0) return false;
    var s = _segments[hit];
    var t = s.Length > 0 ? (float)Math.Clamp((distance - s.Start) / s.Length, 0.0, 1.0) : 0f;
    float dx, dy;
    if (s.Curve < 0)
    {
      // For a line from (0,0) to (10,0) at distance 4, t is 0.4, giving (4,0) with cos 1 and sin
      // 0.
      x = s.X0 + (s.X1 - s.X0) * t; y = s.Y0 + (s.Y1 - s.Y0) * t;
      dx = s.X1 - s.X0; dy = s.Y1 - s.Y0;
    }
    else
    {
      var c = _curves; var o = s.Curve;
      // Maps t within the chord to the curve parameter: halfway through the 0.125 to 0.1875 chord
      // gives u = 0.15625, where the point and derivative are then taken.
      var u = s.X0 + (s.X1 - s.X0) * t;
      Bezier(c[o], c[o + 1], c[o + 2], c[o + 3], c[o + 4], c[o + 5], c[o + 6], c[o + 7], u, out x, out y);
      var r = 1 - u;
      dx = 3 * (r * r * (c[o + 2] - c[o]) + 2 * r * u * (c[o + 4] - c[o + 2]) + u * u * (c[o + 6] - c[o + 4]));
      dy = 3 * (r * r * (c[o + 3] - c[o + 1]) + 2 * r * u * (c[o + 5] - c[o + 3]) + u * u * (c[o + 7] - c[o + 5]));
      // A near-zero derivative, as where a control point sits on an endpoint, gives no direction,
      // so the chord's own two endpoints supply it.
      if (dx * dx + dy * dy < 1e-12f)
      {
        Bezier(c[o], c[o + 1], c[o + 2], c[o + 3], c[o + 4], c[o + 5], c[o + 6], c[o + 7], s.X0, out var ax, out var ay);
        Bezier(c[o], c[o + 1], c[o + 2], c[o + 3], c[o + 4], c[o + 5], c[o + 6], c[o + 7], s.X1, out var bx, out var by);
        dx = bx - ax; dy = by - ay;
      }
    }
    var mag = MathF.Sqrt(dx * dx + dy * dy);
    // If the direction has no usable length, cos stays 1 and sin 0.
    if (mag > 0 && float.IsFinite(mag)) { cos = dx / mag; sin = dy / mag; }
    return float.IsFinite(x) && float.IsFinite(y);
  }

  static void Bezier(float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3,
                     float t, out float x, out float y)
  {
    var u = 1 - t;
    var c0 = u * u * u; var c1 = 3 * u * u * t; var c2 = 3 * u * t * t; var c3 = t * t * t;
    x = c0 * x0 + c1 * x1 + c2 * x2 + c3 * x3;
    y = c0 * y0 + c1 * y1 + c2 * y2 + c3 * y3;
  }

  readonly struct Segment
  {
    public readonly double Start; public readonly float Length;   // Start: distance along the path.
    public readonly int Curve;                                   // Offset into _curves, or -1 for a line.
    public readonly float X0, Y0, X1, Y1;
    public Segment(double start, float length, int curve,
                   float x0, float y0, float x1, float y1)
    { Start = start; Length = length; Curve = curve; X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; }
  }

  static double Distance(float x0, float y0, float x1, float y1)
    => Math.Sqrt((double)(x1 - x0) * (x1 - x0) + (double)(y1 - y0) * (y1 - y0));
}
