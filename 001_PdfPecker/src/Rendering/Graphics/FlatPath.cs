using System;
using System.Collections.Generic;

namespace PdfPecker.Rendering.Graphics;

/// <summary>
/// A <see cref="PathData"/> flattened to contour polylines of float device points — the form the
/// rasterizers consume. Built and cleared in place; its buffers are grow-only, so reusing an
/// instance allocates nothing in the steady state.
/// </summary>
internal sealed class FlatPath
{
    public float[] Pts = new float[256];
    public int Count;

    /// <summary>Start index (into <see cref="Pts"/>) of each contour.</summary>
    public readonly List<int> Starts = new(8);

    /// <summary>Whether each contour was explicitly closed.</summary>
    public readonly List<bool> Closed = new(8);

    public float MinX, MinY, MaxX, MaxY;

    public FlatPath() => Clear();

    public void Clear()
    {
        Count = 0;
        Starts.Clear();
        Closed.Clear();
        MinX = MinY = float.MaxValue;
        MaxX = MaxY = float.MinValue;
    }

    public int ContourCount => Starts.Count;

    public int ContourEnd(int c) => c + 1 < Starts.Count ? Starts[c + 1] : Count;

    public void BeginContour()
    {
        // A contour with no points yet is reused rather than adding an empty one; its closed flag
        // is reset.
        if (Starts.Count > 0 && Starts[^1] == Count)
        {
            // Back-to-back moves: the later one wins.
            Closed[^1] = false;
            return;
        }

        Starts.Add(Count);
        Closed.Add(false);
    }

    public void CloseContour()
    {
        if (Closed.Count > 0)
        {
            Closed[^1] = true;
        }
    }

    public void Add(float x, float y)
    {
        // Pts holds x,y pairs, so capacity is counted in floats: Count points need Count*2 slots.
        if ((Count * 2) + 2 > Pts.Length)
        {
            Array.Resize(ref Pts, Pts.Length * 2);
        }

        Pts[Count * 2] = x;
        Pts[(Count * 2) + 1] = y;
        Count++;
        if (x < MinX)
        {
            MinX = x;
        }

        if (x > MaxX)
        {
            MaxX = x;
        }

        if (y < MinY)
        {
            MinY = y;
        }

        if (y > MaxY)
        {
            MaxY = y;
        }
    }

    public void Flatten(PathData path, in Matrix m, float tolerance)
    {
        Clear();
        List<double> pts = path.Points;
        int p = 0;
        double cx = 0, cy = 0;
        bool open = false;

        foreach (byte verb in path.Verbs)
        {
            switch (verb)
            {
                case PathData.MoveTo:
                {
                    (double x, double y) = m.Apply(pts[p], pts[p + 1]);
                    p += 2;
                    BeginContour();
                    Add((float)x, (float)y);
                    cx = x;
                    cy = y;
                    open = true;
                    break;
                }
                case PathData.LineTo:
                {
                    (double x, double y) = m.Apply(pts[p], pts[p + 1]);
                    p += 2;
                    // After a Close, a line or curve with no new MoveTo starts a new contour at
                    // the closed contour's start point.
                    if (!open)
                    {
                        BeginContour();
                        Add((float)cx, (float)cy);
                        open = true;
                    }

                    Add((float)x, (float)y);
                    cx = x;
                    cy = y;
                    break;
                }
                case PathData.CubicTo:
                {
                    (double x1, double y1) = m.Apply(pts[p], pts[p + 1]);
                    (double x2, double y2) = m.Apply(pts[p + 2], pts[p + 3]);
                    (double x3, double y3) = m.Apply(pts[p + 4], pts[p + 5]);
                    p += 6;
                    if (!open)
                    {
                        BeginContour();
                        Add((float)cx, (float)cy);
                        open = true;
                    }

                    AddCubic(cx, cy, x1, y1, x2, y2, x3, y3, tolerance);
                    cx = x3;
                    cy = y3;
                    break;
                }
                case PathData.Close:
                    if (open)
                    {
                        CloseContour();
                        int start = Starts[^1];
                        // Resets the current point to the contour's first vertex, in device space,
                        // for any drawing after the close.
                        cx = Pts[start * 2];
                        cy = Pts[(start * 2) + 1];
                        open = false;
                    }

                    break;
            }
        }

        // Degenerate trailing moves: leave no trace.
        if (Starts.Count > 0 && Starts[^1] == Count)
        {
            Starts.RemoveAt(Starts.Count - 1);
            Closed.RemoveAt(Closed.Count - 1);
        }
    }

    /// <summary>
    /// Subdivision count from the standard bound: for a cubic with control second
    /// differences dx/dy, the max deviation of its polyline from the chord midpoint is
    /// ≤ (3/4)*max(|dx|,|dy|)*n^-2 per axis — i.e. ≤ (3/4)*sqrt(dx²+dy²)/n² — so
    /// n = ceil(sqrt(0.75*sqrt(dx²+dy²)/tol)) segments bound the error by tol.
    /// </summary>
    public void AddCubic(double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3, float tolerance)
    {
        // Largest second difference of the control polygon per axis; a straight cubic gives 0 and
        // becomes a single segment.
        double dx = Math.Max(Math.Abs(x0 - (2 * x1) + x2), Math.Abs(x1 - (2 * x2) + x3));
        double dy = Math.Max(Math.Abs(y0 - (2 * y1) + y2), Math.Abs(y1 - (2 * y2) + y3));
        double dev = Math.Sqrt((dx * dx) + (dy * dy));
        // With dev 100 and tolerance 0.25, this is ceil(sqrt(300)) = 18 segments. A zero tolerance
        // gives infinity, which the clamp below limits to 256.
        int n = (int)Math.Ceiling(Math.Sqrt(0.75 * dev / tolerance));
        // A non-finite control point gives a NaN deviation; such a curve is unusable.
        if (double.IsNaN(dev))
        {
            return;
        }

        // n is at least 1 so the end point is always emitted, and at most 256 to bound the number
        // of points for huge or extreme curves.
        n = Math.Clamp(n, 1, 256);
        double dt = 1.0 / n;
        for (int i = 1; i < n; i++)
        {
            double t = i * dt;
            double u = 1 - t;
            double u2 = u * u;
            double u3 = u2 * u;
            double t2 = t * t;
            double t3 = t2 * t;
            Add(
                (float)((u3 * x0) + (3 * u2 * t * x1) + (3 * u * t2 * x2) + (t3 * x3)),
                (float)((u3 * y0) + (3 * u2 * t * y1) + (3 * u * t2 * y2) + (t3 * y3)));
        }

        // The end point is added exactly, not evaluated, so the next segment starts where this one
        // ends with no rounding drift.
        Add((float)x3, (float)y3);
    }

    /// <summary>Maps every point of the flattened path through <paramref name="m"/> and recomputes the bounds.</summary>
    public void Transform(in Matrix m)
    {
        // The bounds are rebuilt from the transformed points, because the old box mapped through m
        // is not tight under rotation or skew.
        MinX = MinY = float.MaxValue;
        MaxX = MaxY = float.MinValue;
        for (int i = 0; i < Count; i++)
        {
            double x = Pts[i * 2];
            double y = Pts[(i * 2) + 1];
            float nx = (float)((m.A * x) + (m.C * y) + m.E);
            float ny = (float)((m.B * x) + (m.D * y) + m.F);
            Pts[i * 2] = nx;
            Pts[(i * 2) + 1] = ny;
            if (nx < MinX)
            {
                MinX = nx;
            }

            if (nx > MaxX)
            {
                MaxX = nx;
            }

            if (ny < MinY)
            {
                MinY = ny;
            }

            if (ny > MaxY)
            {
                MaxY = ny;
            }
        }
    }
}
