using System.Globalization;
using PdfPecker.Pdf;
using PdfPecker.Svg;

namespace PdfPecker.Css;

/// <summary>A parsed CSS gradient. Percentages stay unresolved until the box is known.</summary>
internal sealed class CssGradient
{
    /// <summary>A colour stop takes at most two positions.</summary>
    private const int MaxStopPositions = 2;

    /// <summary>3.6 degrees per percent of a full conic turn.</summary>
    private const double DegreesPerPercent = 3.6;

    /// <summary>Below this, a stop list's span is treated as collapsed—PDF's Repeat spread divides by the span.</summary>
    private const float MinRepeatPeriod = 0.0001f;

    /// <summary>Subdivision steps between two stops of a non-RGB-interpolated list.</summary>
    private const int StepsPerPair = 16;

    /// <summary>Caps subdivided stops per list so long stop lists stay bounded.</summary>
    private const int MaxSubdividedStops = 1024;

    /// <summary>PDF shadings divide by the outer radius, so a degenerate one clamps to stay finite.</summary>
    private const float MinRadius = 0.01f;

    private static readonly (string Unit, float Degrees)[] AngleUnits =
    [
        ("deg", 1f),
        ("grad", 0.9f),
        ("rad", (float)(180 / Math.PI)),
        ("turn", 360f),
    ];

    public GradientKind Kind;
    public bool Repeating;

    private float? _angle;   // linear: degrees clockwise from north
    private int _toX;        // linear "to <side>"
    private int _toY = 1;
    private bool _circle;    // radial
    private RadialSize _size;

    private enum RadialSize : byte
    {
        FarthestCorner,
        FarthestSide,
        ClosestCorner,
        ClosestSide,
        Explicit,
    }
    private Length _sizeX;
    private Length _sizeY;
    private Length _posX = new(50f, LengthUnit.Percent);   // radial/conic centre
    private Length _posY = new(50f, LengthUnit.Percent);
    private readonly List<(uint Color, Length? Position)> _stops = [];

    public bool Radial => Kind == GradientKind.Radial;
    public bool Conic => Kind == GradientKind.Conic;

    public static CssGradient? Parse(string value, uint currentColor, float em, float rem, float vw, float vh)
    {
        string v = value.Trim();
        int open = v.IndexOf('(');
        if (open < 0 || !v.EndsWith(')'))
        {
            return null;
        }
        string name = v[..open].Trim().ToLowerInvariant();
        List<string> args = CssParser.SplitTopLevel(v[(open + 1)..^1], ',');
        if (name == "-webkit-gradient")
        {
            return ParseWebkitGradient(args, currentColor);
        }
        // The prefixed conic form keeps its prefix, so it matches no entry in the switch below and
        // parsing returns null.
        bool prefixed = name.StartsWith("-webkit-", StringComparison.Ordinal) && !name.Contains("conic", StringComparison.Ordinal);
        if (prefixed)
        {
            name = name["-webkit-".Length..];
        }
        (GradientKind Kind, bool Repeating)? resolved = name switch
        {
            "linear-gradient" => (GradientKind.Linear, false),
            "repeating-linear-gradient" => (GradientKind.Linear, true),
            "radial-gradient" => (GradientKind.Radial, false),
            "repeating-radial-gradient" => (GradientKind.Radial, true),
            "conic-gradient" => (GradientKind.Conic, false),
            "repeating-conic-gradient" => (GradientKind.Conic, true),
            _ => null,
        };
        if (resolved is not (GradientKind kind, bool repeating))
        {
            return null;
        }
        CssGradient g = new() { Kind = kind, Repeating = repeating };
        if (args.Count == 0)
        {
            return null;
        }
        int first = 0;
        List<string> head = CssParser.Tokens(args[0].Trim().ToLowerInvariant());
        if (prefixed)
        {
            if (!g.ParsePrefixedHead(args, currentColor, ref first, em, rem, vw, vh))
            {
                return null;
            }
        }
        else if (head.Count > 0 && !CssColor.TryParse(head[0], currentColor, out _))
        {
            if (!g.TakeInterpolationMethod(head))
            {
                return null;
            }
            if (head.Count > 0 && !(g.Kind switch
            {
                GradientKind.Radial => g.ParseRadialShape(head, em, rem, vw, vh),
                GradientKind.Conic => g.ParseConicHead(head, em, rem, vw, vh),
                _ => g.ParseDirection(head),
            }))
            {
                return null;
            }
            first = 1;
        }
        for (int i = first; i < args.Count; i++)
        {
            if (!g.ParseStop(args[i], currentColor, em, rem, vw, vh))
            {
                return null;
            }
        }
        return g._stops.Count > 0 ? g : null;
    }

    /// <summary>One comma-separated list item, resolving from / to / color-stop.</summary>
    private bool ParseStop(string arg, uint currentColor, float em, float rem, float vw, float vh)
    {
        List<string> t = CssParser.Tokens(arg.Trim());
        if (t.Count == 0)
        {
            return false;
        }
        if (!CssColor.TryParse(t[0], currentColor, out uint color))
        {
            // A lone token that is not a colour is accepted but adds no stop. Anything longer that
            // does not start with a colour fails the whole gradient.
            return t.Count == 1;
        }
        if (t.Count == 1)
        {
            _stops.Add((color, null));
            return true;
        }
        // Each of up to two positions adds a stop of the same colour.
        for (int j = 1; j < t.Count && j <= MaxStopPositions; j++)
        {
            // A position that fails to parse fails the gradient. Tokens after the second position
            // are ignored rather than rejected.
            if (!TryStopPosition(t[j].ToLowerInvariant(), em, rem, vw, vh, out Length pos))
            {
                return false;
            }
            _stops.Add((color, pos));
        }
        return true;
    }

    /// <summary>Parses a colour-stop position. Conic lists also take an angle (from the spec's worked
    /// examples): 30deg becomes 30/3.6% of the full turn.</summary>
    private bool TryStopPosition(string t, float em, float rem, float vw, float vh, out Length pos)
    {
        if (!Conic)
        {
            return StyleResolver.TryParseLength(t, em, rem, out pos, vw, vh) && !pos.IsAuto;
        }
        // A unitless zero counts as 0%.
        if (t == "0")
        {
            pos = new Length(0f, LengthUnit.Percent);
            return true;
        }
        if (ColorFunctions.TryAngle(t, out double degrees))
        {
            // For example, 30deg becomes 8.333%, and 90deg becomes 25%, a quarter turn.
            pos = new Length((float)(degrees / DegreesPerPercent), LengthUnit.Percent);
            return true;
        }
        // Conic stops accept only percentages besides angles and a unitless zero. Absolute lengths
        // have no meaning along an angle.
        return StyleResolver.TryParseLength(t, em, rem, out pos, vw, vh) && pos.IsPercent && pos.Unit == LengthUnit.Percent;
    }

    /// <summary>Interpolation space, or null for srgb. PDF Type 2/3 shadings interpolate in one device space, so only srgb lists paint true.</summary>
    private string? _space;
    private string _hueMethod = "shorter";

    private bool TakeInterpolationMethod(List<string> t)
    {
        int at = t.IndexOf("in");
        if (at < 0)
        {
            return true;
        }
        if (at + 1 >= t.Count || !ColorFunctions.IsInterpolationSpace(t[at + 1], out bool polar))
        {
            return false;
        }
        int end = at + 2;
        if (end + 1 < t.Count && t[end + 1] == "hue")
        {
            if (!polar || t[end] is not ("shorter" or "longer" or "increasing" or "decreasing"))
            {
                return false;
            }
            _hueMethod = t[end];
            end += 2;
        }
        // A method in the middle of the head fails, so "to right in oklab" and "in oklab to right"
        // both parse.
        if (at != 0 && end != t.Count)
        {
            return false;   // the interpolation method must lead or end the head
        }
        // srgb is stored as null, so a null space means no subdivision later and the PDF shading
        // interpolates directly.
        _space = t[at + 1] == "srgb" ? null : t[at + 1];
        // The head must lose these tokens before the direction, shape or conic parsers read it, or
        // they would reject "in".
        t.RemoveRange(at, end - at);
        return true;
    }

    private bool ParseDirection(List<string> t)
    {
        if (t[0] == "to")
        {
            _toY = 0;
            _toX = 0;
            for (int i = 1; i < t.Count; i++)
            {
                switch (t[i])
                {
                    case "left": _toX = -1; break;
                    case "right": _toX = 1; break;
                    case "top": _toY = -1; break;
                    case "bottom": _toY = 1; break;
                    default: return false;
                }
            }
            // "to" with no side fails. When a side is repeated, the later one wins.
            return _toX != 0 || _toY != 0;
        }
        if (t.Count != 1)
        {
            return false;
        }
        string a = t[0];
        foreach ((string unit, float degrees) in AngleUnits)
        {
            if (a.EndsWith(unit, StringComparison.Ordinal))
            {
                if (!float.TryParse(a.AsSpan(0, a.Length - unit.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                {
                    return false;
                }
                // For example, 0.25turn becomes 90 and 100grad becomes 90.
                _angle = v * degrees;
                return true;
            }
        }
        // A bare number is not a valid angle; it is only acceptable as 0 (spec allows nothing else).
        if (a == "0")
        {
            _angle = 0f;
            return true;
        }
        return false;
    }

    private bool ParseConicHead(List<string> t, float em, float rem, float vw, float vh)
    {
        // conic-gradient( [from <angle>]? [at <position>]? , ...
        int i = 0;
        bool any = false;
        while (i < t.Count)
        {
            if (t[i] == "from" && i + 1 < t.Count && ColorFunctions.TryAngle(t[i + 1], out double a))
            {
                _angle = (float)a;
                i += 2;
                any = true;
            }
            else if (t[i] == "at")
            {
                int end = i + 1;
                // The position runs until a later "from", so "at" and "from" may appear in either
                // order.
                while (end < t.Count && t[end] != "from")
                {
                    end++;
                }
                if (!ParsePosition(t.GetRange(i + 1, end - i - 1), em, rem, vw, vh))
                {
                    return false;
                }
                i = end;
                any = true;
            }
            else
            {
                return false;
            }
        }
        return any;
    }

    private bool ParseRadialShape(List<string> t, float em, float rem, float vw, float vh)
    {
        // radial-gradient( [<shape>]? [<size>]? [at <position>]? , ...
        bool? circle = null;
        List<Length> sizes = [];
        bool keyword = false;
        int i = 0;
        while (i < t.Count && t[i] != "at")
        {
            switch (t[i])
            {
                case "circle": circle = true; break;
                case "ellipse": circle = false; break;
                case "closest-side":
                    _size = RadialSize.ClosestSide;
                    keyword = true;
                    break;
                case "closest-corner":
                    _size = RadialSize.ClosestCorner;
                    keyword = true;
                    break;
                case "farthest-side":
                    _size = RadialSize.FarthestSide;
                    keyword = true;
                    break;
                case "farthest-corner":
                    _size = RadialSize.FarthestCorner;
                    keyword = true;
                    break;
                default:
                    if (!StyleResolver.TryParseLength(t[i], em, rem, out Length len, vw, vh) || len.IsAuto)
                    {
                        return false;
                    }
                    sizes.Add(len);
                    break;
            }
            i++;
        }
        if (sizes.Count > 0)
        {
            if (keyword || sizes.Count > MaxStopPositions)
            {
                return false;
            }
            _size = RadialSize.Explicit;
            _sizeX = sizes[0];
            _sizeY = sizes.Count > 1 ? sizes[1] : sizes[0];
            // A lone length is a circle radius, not an x-radius with an unstated y-radius.
            circle ??= sizes.Count == 1;
            // A circle needs a single absolute radius. Two radii, or a percentage, fail the
            // gradient.
            if (circle == true && (sizes.Count > 1 || sizes[0].IsPercent))
            {
                return false;
            }
        }
        _circle = circle == true;
        // "at" with nothing after it gives ParsePosition an empty list, which fails.
        return i == t.Count || ParsePosition(t.GetRange(i + 1, t.Count - i - 1), em, rem, vw, vh);
    }

    /// <summary>&lt;position&gt; of 1-2 tokens; a lone side keyword fills the other axis with 50%.</summary>
    private bool ParsePosition(List<string> pos, float em, float rem, float vw, float vh)
    {
        if (pos.Count is 0 or > 2)
        {
            return false;
        }
        if (pos.Count == 1 && pos[0] is "top" or "bottom")
        {
            // Only the y axis changes here; x keeps its 50% default.
            _posY = Keyword(pos[0]);
            return true;
        }
        // "top left" style: a vertical keyword first, or a horizontal one second, means the two tokens swap roles.
        if (pos.Count == 2 && (pos[0] is "top" or "bottom" || pos[1] is "left" or "right"))
        {
            (pos[0], pos[1]) = (pos[1], pos[0]);
        }
        return PositionPart(pos[0], em, rem, vw, vh, out _posX)
            && (pos.Count == 1 || PositionPart(pos[1], em, rem, vw, vh, out _posY));
    }

    private static Length Keyword(string k) => k switch
    {
        "left" or "top" => new(0f, LengthUnit.Percent),
        "right" or "bottom" => new(100f, LengthUnit.Percent),
        _ => new(50f, LengthUnit.Percent),
    };

    private static bool PositionPart(string tok, float em, float rem, float vw, float vh, out Length len)
    {
        if (tok is "left" or "right" or "top" or "bottom" or "center")
        {
            len = Keyword(tok);
            return true;
        }
        return StyleResolver.TryParseLength(tok, em, rem, out len, vw, vh) && !len.IsAuto;
    }

    /// <summary>Head of a -webkit- prefixed gradient: a start side or angle for linear, an optional position then a shape for radial.</summary>
    private bool ParsePrefixedHead(List<string> args, uint currentColor, ref int first, float em, float rem, float vw, float vh)
    {
        List<string> t = CssParser.Tokens(args[0].Trim().ToLowerInvariant());
        if (t.Count == 0 || CssColor.TryParse(t[0], currentColor, out _))
        {
            return true;
        }
        if (Kind == GradientKind.Linear)
        {
            first = 1;
            if (t.Count == 1 && t[0] is not ("left" or "right" or "top" or "bottom" or "to"))
            {
                if (!ParseDirection(t))
                {
                    return false;
                }
                // Prefixed angles run counter-clockwise from east.
                _angle = 90f - _angle;
                return true;
            }
            return ParseStartSide(t);
        }
        // ParsePosition may set one axis before failing on the other, so both axes are restored
        // before the same tokens are retried as a shape.
        Length savedX = _posX;
        Length savedY = _posY;
        if (!ParsePosition(t, em, rem, vw, vh))
        {
            _posX = savedX;
            _posY = savedY;
        }
        else
        {
            first = 1;
            // A position with nothing after it fails, because a prefixed radial needs at least one
            // more item for stops.
            if (args.Count < 2)
            {
                return false;
            }
            t = CssParser.Tokens(args[1].Trim().ToLowerInvariant());
            if (t.Count == 0 || CssColor.TryParse(t[0], currentColor, out _))
            {
                return true;
            }
        }
        if (!ParsePrefixedShape(t, em, rem, vw, vh))
        {
            return false;
        }
        // The shape item is consumed, so stops start one item later: second item without a
        // position, third with one.
        first++;
        return true;
    }

    /// <summary>Prefixed start side(s): the gradient runs away from the named sides.</summary>
    private bool ParseStartSide(List<string> t)
    {
        if (t.Count > 2)
        {
            return false;
        }
        _toX = _toY = 0;
        foreach (string side in t)
        {
            switch (side)
            {
                // A when guard that fails falls through to default, so a second horizontal or
                // vertical side fails the gradient.
                case "left" when _toX == 0: _toX = 1; break;
                case "right" when _toX == 0: _toX = -1; break;
                case "top" when _toY == 0: _toY = 1; break;
                case "bottom" when _toY == 0: _toY = -1; break;
                default: return false;
            }
        }
        // Two prefixed sides go along the box diagonal, unlike the standard "to corner", which is
        // perpendicular to the other diagonal.
        _alongDiagonal = _toX != 0 && _toY != 0;
        return true;
    }

    /// <summary>Prefixed radial shape: two explicit radii, or a shape keyword and a size keyword in either order.</summary>
    private bool ParsePrefixedShape(List<string> t, float em, float rem, float vw, float vh)
    {
        if (t.Count == 2 && StyleResolver.TryParseLength(t[0], em, rem, out Length sizeX, vw, vh) && !sizeX.IsAuto
            && StyleResolver.TryParseLength(t[1], em, rem, out Length sizeY, vw, vh) && !sizeY.IsAuto)
        {
            _size = RadialSize.Explicit;
            _sizeX = sizeX;
            _sizeY = sizeY;
            return true;
        }
        bool shape = false;
        bool size = false;
        foreach (string k in t)
        {
            if ((k is "circle" or "ellipse") && !shape)
            {
                _circle = k == "circle";
                shape = true;
                continue;
            }
            if (size)
            {
                return false;
            }
            size = true;
            switch (k)
            {
                case "closest-side" or "contain":
                    _size = RadialSize.ClosestSide;
                    break;
                case "closest-corner":
                    _size = RadialSize.ClosestCorner;
                    break;
                case "farthest-side":
                    _size = RadialSize.FarthestSide;
                    break;
                case "farthest-corner" or "cover":
                    _size = RadialSize.FarthestCorner;
                    break;
                default:
                    return false;
            }
        }
        return true;
    }

        /// <summary>Resolves lengths against the box and fills a shading Gradient.</summary>
        /// <param name="backdrop">css-images-4 4.6's premultiplied backdrop, for stops whose alpha is not 1.</param>
    public Gradient Resolve(float w, float h, uint backdrop)
    {
        Gradient g = new()
        {
            Kind = Kind,
            Spread = Repeating ? GradientSpread.Repeat : GradientSpread.Pad,
        };
        // -webkit-gradient supplies its own points and radii. Every other form derives the
        // geometry from the box.
        float length = _points != null
            ? ResolvePoints(g, w, h)
            : Kind switch
            {
                GradientKind.Radial => ResolveRadial(g, w, h),
                GradientKind.Conic => ResolveConic(g, w, h),
                _ => ResolveLinear(g, w, h),
            };
        float[] pos = PlaceStops(length);
        // The repeat mapping runs before radial centres are joined and before stops are built,
        // because it rewrites both the geometry and pos in place.
        if (Repeating)
        {
            ApplyRepeat(g, pos);
        }
        if (Radial && _points == null)
        {
            // Without explicit points both circles share the end centre.
            g.X0 = g.X1;
            g.Y0 = g.Y1;
        }
        // Alpha is kept from the unnormalised stops, after the offsets and colours are set.
        List<(float Offset, uint Color)> stops = ResolvedStops(g, pos);
        (g.Offsets, g.Colors) = Gradient.NormalizeStops(stops, backdrop);
        g.KeepAlpha(stops);
        return g;
    }

    private float ResolveConic(Gradient g, float w, float h)
    {
        g.X0 = _posX.Resolve(w, 0f);
        g.Y0 = _posY.Resolve(h, 0f);
        float from = _angle ?? 0f;
        float mod = from % 360f;
        // Conic start angles are normalised into 0..360, so -90 becomes 270.
        g.From = mod < 0f ? mod + 360f : mod;
        // Conic offsets are already fractions of a turn, so the length is 1 and absolute stop
        // lengths resolve to 0.
        return 1f;
    }

    /// <summary>Direction unit vector for a linear gradient.</summary>
    private (float DirX, float DirY) LinearDirection(float w, float h)
    {
        if (_angle is float deg)
        {
            double rad = deg * Math.PI / 180.0;
            // For example, 90deg gives (1, 0), pointing right, and 180deg gives (0, 1), pointing
            // down.
            return ((float)Math.Sin(rad), (float)-Math.Cos(rad));   // 0deg points up (negative y in box space)
        }
        if (_toX != 0 && _toY != 0 && _alongDiagonal)
        {
            float len = MathF.Sqrt((w * w) + (h * h));
            // For a 300×400 box, the direction is (0.6, 0.8) times the signs of the sides.
            return (len > 0f ? _toX * w / len : _toX, len > 0f ? _toY * h / len : _toY);
        }
        if (_toX != 0 && _toY != 0)
        {
            // To a corner: perpendicular to the diagonal through the other two corners.
            float len = MathF.Sqrt((w * w) + (h * h));
            // The width and height swap relative to the diagonal case. For a 300×400 box "to
            // bottom right" gives (0.8, 0.6), so the 50% line joins the other two corners.
            return (len > 0f ? _toX * h / len : _toX, len > 0f ? _toY * w / len : _toY);
        }
        return (_toX, _toY);
    }

    /// <summary>Line from which the stop positions resolve, through the box centre and long enough to reach its corners.</summary>
    private float ResolveLinear(Gradient g, float w, float h)
    {
        (float dirX, float dirY) = LinearDirection(w, h);
        // The line's length is the box's extent projected on the direction, so both 0% and 100%
        // pass through corners. For a 200×100 box at 45deg the direction is (0.707, -0.707) and
        // the length is about 212.1.
        float length = Math.Abs(w * dirX) + Math.Abs(h * dirY);
        g.X0 = (w / 2f) - (dirX * length / 2f);
        g.Y0 = (h / 2f) - (dirY * length / 2f);
        g.X1 = (w / 2f) + (dirX * length / 2f);
        g.Y1 = (h / 2f) + (dirY * length / 2f);
        return length;
    }

    /// <summary>Circle of the x radius, scaled along y into the ellipse and centred on its position.</summary>
    private float ResolveRadial(Gradient g, float w, float h)
    {
        float cx = _posX.Resolve(w, 0f);
        float cy = _posY.Resolve(h, 0f);
        (float rx, float ry) = RadialRadii(w, h, cx, cy);
        // The negated comparisons also catch NaN radii, so a zero or NaN radius becomes at least
        // MinRadius.
        if (!(rx > 0f) || !(ry > 0f))
        {
            // The PDF shading divides by the radius, so a degenerate shape clamps.
            rx = ry = Math.Max(MinRadius, Math.Max(rx, ry));
        }
        g.R1 = rx;
        // The shading is a circle of radius rx at the origin. Scaling y by ry/rx and then moving
        // to the centre makes the ellipse. For rx=100 and ry=50, y scales by 0.5.
        g.Transform = Matrix.Scale(1f, ry / rx).Then(Matrix.Translate(cx, cy));
        return rx;
    }

    /// <summary>Half-axes of the gradient ellipse, per the &lt;radial-size&gt; keyword or explicit lengths.</summary>
    private (float Rx, float Ry) RadialRadii(float w, float h, float cx, float cy)
    {
        bool sq = _size is RadialSize.ClosestCorner or RadialSize.ClosestSide;
        // Side keywords take the nearest or farthest side on each axis. For cx=30 in a box of
        // width 200, closest gives 30 and farthest gives 170.
        float rx = sq ? Math.Min(Math.Abs(cx), Math.Abs(w - cx)) : Math.Max(Math.Abs(cx), Math.Abs(w - cx));
        float ry = sq ? Math.Min(Math.Abs(cy), Math.Abs(h - cy)) : Math.Max(Math.Abs(cy), Math.Abs(h - cy));
        // For a circle, an explicit y radius is ignored, and the x radius resolves against the
        // width.
        return _size switch
        {
            RadialSize.Explicit => (_sizeX.Resolve(w, 0f), _circle ? _sizeX.Resolve(w, 0f) : _sizeY.Resolve(h, 0f)),
            RadialSize.FarthestSide or RadialSize.ClosestSide when _circle
                => (sq ? Math.Min(rx, ry) : Math.Max(rx, ry), sq ? Math.Min(rx, ry) : Math.Max(rx, ry)),
            RadialSize.FarthestSide or RadialSize.ClosestSide => (rx, ry),
            _ when _circle => (MathF.Sqrt((rx * rx) + (ry * ry)), MathF.Sqrt((rx * rx) + (ry * ry))),
            _ => (rx * MathF.Sqrt(2f), ry * MathF.Sqrt(2f)),   // corner keywords are the sides times sqrt(2)
        };
    }

    /// <summary>CSS stop fix-up (css-images-3 4.5.1): explicit percentages clamped monotonic, absent ones
    /// defaulted to 0/1, and positions spread evenly where unstated. Returns offsets in CSS coordinates.</summary>
    private float[] PlaceStops(float length)
    {
        int n = _stops.Count;
        float[] offsets = new float[n];
        bool[] set = new bool[n];
        for (int i = 0; i < n; i++)
        {
            if (_stops[i].Position is Length len)
            {
                // Absolute lengths become fractions of the gradient line. For example, 50px on a
                // 200 line gives 0.25, and with a zero length they become 0.
                offsets[i] = len.Unit == LengthUnit.Percent ? len.Value / 100f : (length > 0f ? len.Resolve(length, 0f) / length : 0f);
                set[i] = true;
            }
        }
        // Parse returns only gradients with at least one stop, so indexes 0 and n-1 exist.
        if (!set[0])
        {
            offsets[0] = 0f;
            set[0] = true;
        }
        if (!set[n - 1])
        {
            offsets[n - 1] = 1f;
            set[n - 1] = true;
        }
        for (int i = 1; i < n; i++)
        {
            // A set position earlier than its predecessor moves up to it. For 0.6 then 0.3, the
            // second becomes 0.6 and gives a hard edge.
            if (set[i] && offsets[i] < offsets[i - 1])
            {
                offsets[i] = offsets[i - 1];
            }
        }
        for (int i = 1; i < n; i++)
        {
            if (set[i])
            {
                continue;
            }
            int j = i;
            // The last stop is always set by this point, so the scan for the next set stop ends
            // within the array.
            while (!set[j])
            {
                j++;
            }
            for (int k = i; k < j; k++)
            {
                // Unset stops share the gap evenly. Between 0.2 and 0.8 with two unset stops, they
                // land at 0.4 and 0.6.
                offsets[k] = offsets[i - 1] + ((offsets[j] - offsets[i - 1]) * (k - i + 1) / (j - i + 1));
            }
            i = j;
        }
        for (int i = 1; i < n; i++)
        {
            // This pass keeps offsets non-decreasing after the even spread, which Sample and the
            // PDF stop arrays rely on.
            offsets[i] = Math.Max(offsets[i], offsets[i - 1]);
        }
        return offsets;
    }

    /// <summary>Maps CSS offsets onto a Repeat spread, whose 0 and 1 are the pattern edges: keeps the band
    /// of stops visible in the box, shifts the gradient origin onto it and scales the geometry out to match.
    /// A zero-length band falls back to Pad and paints a single colour.</summary>
    private void ApplyRepeat(Gradient g, float[] pos)
    {
        int last = pos.Length - 1;
        float lo = pos[0];
        float span = pos[last] - pos[0];
        // With a span this small, division below would blow the offsets up, so the gradient pads
        // one colour instead.
        if (span <= MinRepeatPeriod)
        {
            // Stops span zero length, so the gradient collapses to a single colour.
            g.Spread = GradientSpread.Pad;
            return;
        }
        if (Conic)
        {
            // Conic geometry cannot be scaled, so the repeat is described by its start and period instead.
            g.Spread = GradientSpread.Pad;
            g.RepeatStart = lo;
            g.RepeatPeriod = span;
        }
        else if (Radial)
        {
            // The radius band scales from the outer radius. With R1=100 and stops 0.2..0.6, the
            // radii become 20 and 60.
            g.R0 = g.R1 * lo;
            g.R1 *= pos[last];
        }
        else
        {
            float x0 = g.X0, y0 = g.Y0;
            float dx = g.X1 - g.X0, dy = g.Y1 - g.Y0;
            // The axis endpoints move to the band. With stops 0.25..0.75 along 0→200, the new axis
            // is 50→150.
            g.X0 = x0 + (dx * lo);
            g.Y0 = y0 + (dy * lo);
            g.X1 = x0 + (dx * pos[last]);
            g.Y1 = y0 + (dy * pos[last]);
        }
        for (int i = 0; i < pos.Length; i++)
        {
            // Offsets renormalise onto the band. With lo=0.2 and span 0.4, the values 0.2, 0.4 and
            // 0.6 become 0, 0.5 and 1.
            pos[i] = (pos[i] - lo) / span;
        }
    }

    private List<(float Offset, uint Color)> ResolvedStops(Gradient g, float[] pos)
    {
        int n = _stops.Count;
        List<(float Offset, uint Color)> stops = new(Math.Max(2, n));
        // A single stop, or a repeat that collapsed to Pad (RepeatPeriod stays 0), paints the last
        // colour flat across 0..1.
        if (n == 1 || (Repeating && g.Spread == GradientSpread.Pad && g.RepeatPeriod == 0f))
        {
            stops.Add((0f, _stops[n - 1].Color));
            stops.Add((1f, _stops[n - 1].Color));
        }
        else
        {
            for (int i = 0; i < n; i++)
            {
                stops.Add((pos[i], _stops[i].Color));
            }
            if (_space != null)
            {
                Subdivide(stops, _space, _hueMethod);
            }
            ClipStops(stops);
        }
        return stops;
    }

    /// <summary>css-images-4 4.2's clamping-position fix-up: stops outside 0..1 whose colour nevertheless
    /// reaches the axis are cut there, so the gradient still fills the box. Equivalent paint: sampling
    /// clamps past the ends anyway.</summary>
    private static void ClipStops(List<(float Offset, uint Color)> stops)
    {
        // Nothing outside 0..1 means the stops are already in range and stay as they are.
        if (stops[0].Offset >= 0f && stops[^1].Offset <= 1f)
        {
            return;
        }
        // The new end stops take the colours sampled at 0 and 1.
        uint at0 = Sample(stops, 0f);
        uint at1 = Sample(stops, 1f);
        // Stops exactly at 0 or 1 are dropped here, because the new end stops at those offsets
        // replace them.
        List<(float, uint)> kept = stops.Where(s => s.Offset > 0f && s.Offset < 1f).ToList();
        stops.Clear();
        stops.Add((0f, at0));
        stops.AddRange(kept);
        stops.Add((1f, at1));
    }

    /// <summary>Colour at gradient position t, lerping between the two surrounding stops (clamped at the ends).</summary>
    internal static uint Sample(List<(float Offset, uint Color)> s, float t)
    {
        if (t <= s[0].Offset)
        {
            return s[0].Color;
        }
        for (int i = 1; i < s.Count; i++)
        {
            if (t <= s[i].Offset)
            {
                float span = s[i].Offset - s[i - 1].Offset;
                // Two stops at the same offset give the later colour, which makes a hard edge.
                return span > 0f ? LerpColor(s[i - 1].Color, s[i].Color, (t - s[i - 1].Offset) / span) : s[i].Color;
            }
        }
        return s[^1].Color;
    }

    internal static uint LerpColor(uint a, uint b, float t)
    {
        static uint Channel(int shift, ref (uint Ca, uint Cb, float T) args)
        {
            // Shift binds tighter than &, so each channel is taken as an 8-bit value before the
            // lerp.
            uint ca = args.Ca >> shift & 0xFF, cb = args.Cb >> shift & 0xFF;
            // The lerp rounds to the nearest value. Halfway between 0 and 255 gives 128, since
            // Math.Round's default rounds to even.
            return (uint)Math.Round(ca + (((float)cb - ca) * args.T));
        }
        var args = (a, b, t);
        return (Channel(24, ref args) << 24) | (Channel(16, ref args) << 16) | (Channel(8, ref args) << 8) | Channel(0, ref args);
    }

    /// <summary>Inserts interpolated midpoints between two stops whose colours differ. Linear space samples
    /// ragged per-channel curves; polar interpolation follows the hue wheel per the <color-interpolation-method>.</summary>
    private static void Subdivide(List<(float Offset, uint Color)> stops, string space, string hueMethod)
    {
        int pairs = stops.Count - 1;
        // The stop count stays near MaxSubdividedStops. Nine pairs get 16 steps each, and 199
        // pairs get 1024/199 = 5.
        int steps = Math.Clamp(MaxSubdividedStops / Math.Max(1, pairs), 1, StepsPerPair);
        if (steps == 1)
        {
            return;
        }
        List<(float Offset, uint Color)> out_ = [stops[0]];
        for (int i = 1; i < stops.Count; i++)
        {
            (float ao, uint ac) = stops[i - 1];
            (float bo, uint bc) = stops[i];
            // Equal colours still subdivide under "longer", since that hue path goes round the
            // wheel between them. Zero-width pairs keep their hard edge.
            if (bo > ao && (ac != bc || hueMethod == "longer"))
            {
                for (int s = 1; s < steps; s++)
                {
                    double u = (double)s / steps;
                    out_.Add((ao + ((bo - ao) * (float)u), ColorFunctions.Interpolate(ac, bc, u, space, hueMethod)));
                }
            }
            out_.Add(stops[i]);
        }
        stops.Clear();
        stops.AddRange(out_);
    }

    /// <summary>Upper bound for a legacy radius, in CSS pixels.</summary>
    private const float MaxLegacyRadius = 1e6f;

    /// <summary>PDF points per CSS pixel.</summary>
    private const float PointsPerPixel = 0.75f;

    private bool _alongDiagonal;
    private Length[]? _points;   // linear: X0 Y0 X1 Y1; radial: X0 Y0 X1 Y1 (circle centres)
    private float _r0;
    private float _r1;

    /// <summary>-webkit-gradient has no unprefixed equivalent; this maps it onto the shared model as
    /// offsets and points.</summary>
    private static CssGradient? ParseWebkitGradient(List<string> args, uint currentColor)
    {
        if (args.Count < 3)
        {
            return null;
        }
        string kind = args[0].Trim().ToLowerInvariant();
        if (kind is not ("linear" or "radial"))
        {
            return null;
        }
        CssGradient g = new()
        {
            Kind = kind == "radial" ? GradientKind.Radial : GradientKind.Linear,
            _points = new Length[4],
        };
        int stopsAt;
        if (g.Kind == GradientKind.Linear)
        {
            if (!LegacyPoint(args[1], g._points, 0) || !LegacyPoint(args[2], g._points, 2))
            {
                return null;
            }
            stopsAt = 3;
        }
        else
        {
            // Radial arguments are in the order point, radius, point, radius, and need at least
            // five items.
            if (args.Count < 5 || !LegacyPoint(args[1], g._points, 0) || !LegacyRadius(args[2], out g._r0)
                || !LegacyPoint(args[3], g._points, 2) || !LegacyRadius(args[4], out g._r1))
            {
                return null;
            }
            stopsAt = 5;
        }
        List<(float Offset, uint Color)> stops = [];
        for (int i = stopsAt; i < args.Count; i++)
        {
            if (!LegacyStop(args[i].Trim(), currentColor, out (float Offset, uint Color) s))
            {
                return null;
            }
            stops.Add(s);
        }
        if (stops.Count == 0)
        {
            // With no stops, a single stop of colour 0 keeps the rule that every gradient holds a
            // stop.
            stops.Add((0f, 0u));
        }
        // Stops sort by offset; equal offsets keep their listed order.
        foreach ((float Offset, uint Color) in stops.Select((s, i) => (S: s, I: i)).OrderBy(p => p.S.Offset).ThenBy(p => p.I).Select(p => p.S))
        {
            // The offsets become percentages, so PlaceStops reads them back unchanged as
            // fractions.
            g._stops.Add((Color, new Length(Offset * 100f, LengthUnit.Percent)));
        }
        return g;
    }

    private static bool LegacyPoint(string arg, Length[] points, int at)
    {
        List<string> t = CssParser.Tokens(arg.Trim().ToLowerInvariant());
        return t.Count == 2 && LegacyCoordinate(t[0], "left", "right", out points[at]) && LegacyCoordinate(t[1], "top", "bottom", out points[at + 1]);
    }

    private static bool LegacyCoordinate(string t, string start, string end, out Length value)
    {
        if (t == start || t == end || t == "center")
        {
            value = new Length(t == start ? 0 : t == end ? 100 : 50f, LengthUnit.Percent);
            return true;
        }
        // Bare numbers are CSS px; only finite values count.
        bool percent = t.EndsWith('%');
        bool ok = float.TryParse(percent ? t.AsSpan(0, t.Length - 1) : t.AsSpan(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && float.IsFinite(v);
        // Bare numbers are CSS px stored as points. For example, 100 becomes 75pt.
        value = new Length(!ok ? 0f : percent ? v : v * PointsPerPixel, percent ? LengthUnit.Percent : LengthUnit.Pt);
        return ok;
    }

    /// <summary>Pixels like Length; negatives are a parse failure and oversized values clamp to 1e6px.</summary>
    private static bool LegacyRadius(string arg, out float radius)
    {
        // The negated test also rejects NaN radii.
        if (!float.TryParse(arg.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out radius) || !(radius >= 0f))
        {
            return false;
        }
        // For example, 2e6 clamps to 1e6px, which is 750000pt.
        radius = Math.Min(radius, MaxLegacyRadius) * PointsPerPixel;
        return true;
    }

    /// <summary>from() / to() / color-stop(), with colours running through the normal CSS colour parser.</summary>
    private static bool LegacyStop(string arg, uint currentColor, out (float Offset, uint Color) stop)
    {
        stop = default;
        int open = arg.IndexOf('(');
        if (open < 0 || !arg.EndsWith(')'))
        {
            return false;
        }
        string kind = arg[..open].Trim().ToLowerInvariant();
        string inner = arg[(open + 1)..^1];
        if (kind is "from" or "to")
        {
            if (!CssColor.TryParse(inner.Trim(), currentColor, out uint color))
            {
                return false;
            }
            stop = (kind == "from" ? 0f : 1f, color);
            return true;
        }
        if (kind != "color-stop")
        {
            return false;
        }
        List<string> args = CssParser.SplitTopLevel(inner, ',');
        if (args.Count != 2)
        {
            return false;
        }
        string pos = args[0].Trim();
        bool percent = pos.EndsWith('%');
        if (!float.TryParse(percent ? pos.AsSpan(0, pos.Length - 1) : pos.AsSpan(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
            || !float.IsFinite(v) || !CssColor.TryParse(args[1].Trim(), currentColor, out uint c))
        {
            return false;
        }
        // "0.5" and "50%" give the same offset. Values beyond the ends clamp into 0..1.
        stop = (Math.Clamp(percent ? v / 100f : v, 0f, 1f), c);
        return true;
    }

    private float ResolvePoints(Gradient g, float w, float h)
    {
        Length[] p = _points!;
        g.X0 = p[0].Resolve(w, 0f);
        g.Y0 = p[1].Resolve(h, 0f);
        g.X1 = p[2].Resolve(w, 0f);
        g.Y1 = p[3].Resolve(h, 0f);
        if (Radial)
        {
            g.R0 = _r0;
            g.R1 = _r1;
        }
        // The stops are already fractions between the two points, so the length only has to be 1.
        return 1f;
    }
}
