using System.Collections.Generic;

namespace PdfPecker.Rendering.Graphics;

/// <summary>
/// The current path in DEVICE space, stored as a verb tape plus a flat point buffer.
/// Curves stay curves here; flattening happens in <see cref="FlatPath"/>.
/// </summary>
internal sealed class PathData
{
    /// <summary>
    /// These values are the tape format shared with FlatPath and AppendTransformed; changing them
    /// breaks both.
    /// </summary>
    public const byte MoveTo = 0, LineTo = 1, CubicTo = 2, Close = 3;

    public readonly List<byte> Verbs = new(16);
    public readonly List<double> Points = new(32);

    private double _startX, _startY;
    private double _curX, _curY;
    private bool _hasCurrent;

    public bool IsEmpty => Verbs.Count == 0;
    public bool HasCurrentPoint => _hasCurrent;
    public double CurrentX => _curX;
    public double CurrentY => _curY;

    /// <summary>
    /// Valid only while the path is exactly one Rect on an empty path; every later Move, Line or
    /// Cubic clears it.
    /// </summary>
    public bool IsSingleRect;
    public double RectX, RectY, RectW, RectH;

    public void Clear()
    {
        Verbs.Clear();
        Points.Clear();
        _hasCurrent = false;
        IsSingleRect = false;
    }

    public void Move(double x, double y)
    {
        // Back-to-back MoveTos merge: the later point replaces the earlier one.
        if (Verbs.Count > 0 && Verbs[^1] == MoveTo)
        {
            // Points[^2] and Points[^1] hold the last MoveTo's x and y because a MoveTo is always
            // the final verb here.
            Points[^2] = x;
            Points[^1] = y;
        }
        else
        {
            Verbs.Add(MoveTo);
            Points.Add(x);
            Points.Add(y);
        }

        _startX = _curX = x;
        _startY = _curY = y;
        _hasCurrent = true;
        IsSingleRect = false;
    }

    public void Line(double x, double y)
    {
        // A LineTo with no current point acts as a MoveTo.
        if (!_hasCurrent)
        {
            Move(x, y);
            return;
        }

        Verbs.Add(LineTo);
        Points.Add(x);
        Points.Add(y);
        _curX = x;
        _curY = y;
        IsSingleRect = false;
    }

    public void Cubic(double x1, double y1, double x2, double y2, double x3, double y3)
    {
        if (!_hasCurrent)
        {
            // A curve with no current point starts at its first control point, then still adds the
            // cubic.
            Move(x1, y1);
        }

        Verbs.Add(CubicTo);
        Points.Add(x1);
        Points.Add(y1);
        Points.Add(x2);
        Points.Add(y2);
        Points.Add(x3);
        Points.Add(y3);
        _curX = x3;
        _curY = y3;
        IsSingleRect = false;
    }

    public void ClosePath()
    {
        // Close needs an open subpath, and repeated closes collapse into one.
        if (!_hasCurrent || Verbs.Count == 0 || Verbs[^1] == Close)
        {
            return;
        }

        Verbs.Add(Close);
        // After a close, the current point returns to the subpath start, so a following line
        // begins there.
        _curX = _startX;
        _curY = _startY;
    }

    public void Rect(double x, double y, double w, double h)
    {
        bool fresh = Verbs.Count == 0;
        Move(x, y);
        Line(x + w, y);
        Line(x + w, y + h);
        Line(x, y + h);
        ClosePath();
        // A rectangle that opens a fresh path keeps its parameters, so the flattener can take
        // its axis-aligned shortcut. (Any other path start resets IsSingleRect via Move/Line.)
        if (fresh)
        {
            IsSingleRect = true;
            RectX = x; RectY = y; RectW = w; RectH = h;
        }
    }

    /// <summary>Snapshot for the clip stack.</summary>
    public PathData Clone()
    {
        var copy = new PathData();
        copy.Verbs.AddRange(Verbs);
        copy.Points.AddRange(Points);
        // _hasCurrent and the current and start points are not copied, so a clone has no current
        // point.
        copy.IsSingleRect = IsSingleRect;
        copy.RectX = RectX;
        copy.RectY = RectY;
        copy.RectW = RectW;
        copy.RectH = RectH;
        return copy;
    }

    /// <summary>Appends this path to <paramref name="target"/> with every point mapped through <paramref name="m"/>.</summary>
    public void AppendTransformed(PathData target, in Matrix m)
    {
        int p = 0;
        foreach (byte verb in Verbs)
        {
            switch (verb)
            {
                case MoveTo:
                    (double x, double y) = m.Apply(Points[p], Points[p + 1]);
                    target.Move(x, y);
                    p += 2;
                    break;
                case LineTo:
                    (x, y) = m.Apply(Points[p], Points[p + 1]);
                    target.Line(x, y);
                    p += 2;
                    break;
                case CubicTo:
                    (double x1, double y1) = m.Apply(Points[p], Points[p + 1]);
                    (double x2, double y2) = m.Apply(Points[p + 2], Points[p + 3]);
                    (double x3, double y3) = m.Apply(Points[p + 4], Points[p + 5]);
                    target.Cubic(x1, y1, x2, y2, x3, y3);
                    p += 6;
                    break;
                case Close: target.ClosePath(); break;
            }
        }
    }
}
