/*
 * Turns SVG path data into PathBuilder calls: Parse hands the string to a ref-struct parser that
 * reads command letters and numbers from a NumberLexer and sends each command to its handler. The
 * handlers share the current point, the subpath start, the last control point, the previous
 * command and whether a subpath exists, and each updates them after drawing. Quadratics are raised
 * to cubics, and arcs are handed to ArcConverter. Parsing stops at the first unknown letter or
 * incomplete argument list, and whatever was drawn before that point is kept.
 */
using System.Runtime.CompilerServices;

namespace PdfPecker.Svg;

/// <summary>
/// Parses SVG path data: commands M L H V C S Q T A Z in absolute or relative form. All
/// coordinates are user units in the element's own space.
/// </summary>
internal static class PathParser
{
    /// <summary>
    /// Returns null for empty or whitespace input, and also when parsing stopped before any verb
    /// was recorded.
    /// </summary>
    public static PathBuilder? Parse(string d)
    {
        if (string.IsNullOrWhiteSpace(d))
        {
            return null;
        }

        var path = new PathBuilder();
        new PathDataParser(d, path).ParseCommands();
        return path.Verbs.Count > 0 ? path : null;
    }

    private ref struct PathDataParser
    {
        private const char NoCommand = ' '; // SVG path data has no space command, so this marks that none was read yet.
        private const float TwoThirds = 2f / 3f;
        private readonly PathBuilder _path;
        private NumberLexer _lexer;
        /// <summary>
        /// The current point, the subpath start that Z returns to, and the last control point that
        /// S and T reflect. All start at zero, so data that begins with a drawing command starts
        /// from (0,0).
        /// </summary>
        private float _x, _y, _startX, _startY, _controlX, _controlY;
        private char _previous = NoCommand;
        /// <summary>
        /// Set by the first moveto or by the first implicit subpath. Z leaves it set, so drawing
        /// after Z continues without a new moveto.
        /// </summary>
        private bool _hasCurrentPoint;

        public PathDataParser(string data, PathBuilder path)
        {
            _path = path;
            _lexer = new NumberLexer(data.AsSpan());
        }

        public void ParseCommands()
        {
            var command = NoCommand;
            // _previous is updated only after Execute succeeds, so S and T still see the command
            // before them while they run. A failed command draws nothing, because every handler
            // reads all of its numbers before drawing.
            while (TryNextCommand(ref command) && Execute(command))
            {
                _previous = command;
                _path.EndCommand();
            }
        }

        private bool TryNextCommand(ref char command)
        {
            if (!_lexer.TryPeek(out var next))
            {
                return false;
            }

            if (char.IsLetter(next))
            {
                _lexer.Skip();
                command = next;
                return true;
            }

            // Numbers before any command or after Z, and any other non-letter character, end
            // parsing rather than being skipped.
            if (command is NoCommand or 'Z' or 'z' || !NumberLexer.IsNumberStart(next))
            {
                return false;
            }

            // Repeated coordinates repeat the command; after a moveto they imply lineto.
            if (command == 'M')
            {
                command = 'L';
            }
            else if (command == 'm')
            {
                command = 'l';
            }
            return true;
        }

        private bool Execute(char command)
        {
            // Lowercase commands are relative to the point where the command starts: from (10,5),
            // "l 2 3" reaches (12,8). Every point of a relative C uses this same origin.
            var relative = char.IsLower(command);
            var originX = relative ? _x : 0f;
            var originY = relative ? _y : 0f;
            return char.ToUpperInvariant(command) switch
            {
                'M' => MoveTo(originX, originY),
                'Z' => ClosePath(),
                'L' => LineTo(originX, originY),
                'H' => HorizontalLineTo(originX),
                'V' => VerticalLineTo(originY),
                'C' => CurveTo(originX, originY),
                'S' => SmoothCurveTo(originX, originY),
                'Q' => QuadraticCurveTo(originX, originY),
                'T' => SmoothQuadraticCurveTo(originX, originY),
                'A' => ArcTo(originX, originY),
                _ => false,
            };
        }

        private bool MoveTo(float originX, float originY)
        {
            if (!TryPoint(out var x, out var y))
            {
                return false;
            }
            // The subpath start is recorded here so that Z can return to it.
            _x = _startX = originX + x;
            _y = _startY = originY + y;
            _path.MoveTo(_x, _y);
            _hasCurrentPoint = true;
            ControlAtCurrentPoint();
            return true;
        }

        private bool ClosePath()
        {
            if (_hasCurrentPoint)
            {
                _path.Close();
            }
            // Z moves back to the subpath start even when nothing was drawn.
            _x = _startX;
            _y = _startY;
            ControlAtCurrentPoint();
            return true;
        }

        private bool LineTo(float originX, float originY)
        {
            if (!TryPoint(out var x, out var y))
            {
                return false;
            }
            LineToPoint(originX + x, originY + y);
            return true;
        }

        private bool HorizontalLineTo(float originX)
        {
            if (!_lexer.TryNumber(out var x))
            {
                return false;
            }
            LineToPoint(originX + x, _y);
            return true;
        }

        private bool VerticalLineTo(float originY)
        {
            if (!_lexer.TryNumber(out var y))
            {
                return false;
            }
            LineToPoint(_x, originY + y);
            return true;
        }

        private bool CurveTo(float originX, float originY)
        {
            if (!TryPoint(out var x1, out var y1) || !TryPoint(out var x2, out var y2) || !TryPoint(out var x, out var y))
            {
                return false;
            }
            CurveToPoint(originX + x1, originY + y1, originX + x2, originY + y2, originX + x, originY + y);
            return true;
        }

        private bool SmoothCurveTo(float originX, float originY)
        {
            if (!TryPoint(out var x2, out var y2) || !TryPoint(out var x, out var y))
            {
                return false;
            }
            // The first control point mirrors the last one only after C or S. From (10,10) with a
            // last control of (8,6), it becomes (12,14); otherwise it is the current point.
            var isCurve = _previous is 'C' or 'S' or 'c' or 's';
            var x1 = isCurve ? (2 * _x) - _controlX : _x;
            var y1 = isCurve ? (2 * _y) - _controlY : _y;
            CurveToPoint(x1, y1, originX + x2, originY + y2, originX + x, originY + y);
            return true;
        }

        private bool QuadraticCurveTo(float originX, float originY)
        {
            if (!TryPoint(out var qx, out var qy) || !TryPoint(out var x, out var y))
            {
                return false;
            }
            QuadraticToPoint(originX + qx, originY + qy, originX + x, originY + y);
            return true;
        }

        private bool SmoothQuadraticCurveTo(float originX, float originY)
        {
            if (!TryPoint(out var x, out var y))
            {
                return false;
            }
            // This works like S but follows Q or T, and mirrors the stored quadratic control
            // point, not a cubic one.
            var isCurve = _previous is 'Q' or 'T' or 'q' or 't';
            var qx = isCurve ? (2 * _x) - _controlX : _x;
            var qy = isCurve ? (2 * _y) - _controlY : _y;
            QuadraticToPoint(qx, qy, originX + x, originY + y);
            return true;
        }

        private bool ArcTo(float originX, float originY)
        {
            // Arguments are read in the order rx, ry, rotation, large-arc flag, sweep flag, x, y.
            if (!_lexer.TryNumber(out var rx) || !_lexer.TryNumber(out var ry) || !_lexer.TryNumber(out var angle)
                || !_lexer.TryFlag(out var largeArc) || !_lexer.TryFlag(out var sweep) || !TryPoint(out var x, out var y))
            {
                return false;
            }

            // The subpath is opened first, because Append may add only a line, or nothing at all
            // when the endpoints coincide.
            StartSubpathIfNone();
            var x2 = originX + x;
            var y2 = originY + y;
            ArcConverter.Append(_path, _x, _y, rx, ry, angle, largeArc, sweep, x2, y2);
            _x = x2;
            _y = y2;
            // The arc leaves no control point to reflect, so S or T after an arc starts from the
            // current point.
            ControlAtCurrentPoint();
            return true;
        }

        /// <summary>Parses an x and y coordinate, returning false if either is missing.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool TryPoint(out float x, out float y)
        {
            // y is set first because a failed x read skips the second TryNumber, and an out
            // parameter must still be assigned.
            y = 0f;
            return _lexer.TryNumber(out x) && _lexer.TryNumber(out y);
        }

        private void LineToPoint(float x, float y)
        {
            StartSubpathIfNone();
            _x = x;
            _y = y;
            _path.LineTo(x, y);
            ControlAtCurrentPoint();
        }

        private void CurveToPoint(float x1, float y1, float x2, float y2, float x, float y)
        {
            StartSubpathIfNone();
            _path.CurveTo(x1, y1, x2, y2, x, y);
            // The second control point is kept so that a following S can mirror it.
            _controlX = x2;
            _controlY = y2;
            _x = x;
            _y = y;
        }

        private void QuadraticToPoint(float qx, float qy, float x, float y)
        {
            StartSubpathIfNone();
            // Each cubic control point lies two thirds of the way from its endpoint toward q. For
            // start (0,0), q (3,3) and end (6,0), this gives c1 (2,2) and c2 (4,2).
            var c1x = _x + (TwoThirds * (qx - _x));
            var c1y = _y + (TwoThirds * (qy - _y));
            var c2x = x + (TwoThirds * (qx - x));
            var c2y = y + (TwoThirds * (qy - y));
            _path.CurveTo(c1x, c1y, c2x, c2y, x, y);
            // The quadratic control point is stored, not c2, because T mirrors the quadratic
            // control.
            _controlX = qx;
            _controlY = qy;
            _x = x;
            _y = y;
        }

        private void StartSubpathIfNone()
        {
            if (_hasCurrentPoint)
            {
                return;
            }
            // The implicit subpath begins at the current point, which is (0,0) if nothing came
            // before.
            _path.MoveTo(_x, _y);
            _hasCurrentPoint = true;
        }

        private void ControlAtCurrentPoint()
        {
            _controlX = _x;
            _controlY = _y;
        }
    }
}
