/*
 * Turns CSS clip-path and shape-outside values into shape descriptions, and CSS filter lists into
 * filter function records, then into drawable geometry and colour matrices. ClipShape.Parse picks
 * a shape function and a geometry box and stores unresolved Length values in a layout that depends
 * on the kind. Resolve later measures them against a reference box's width and height and emits
 * path verbs and points through a PathBuilder. ResolveInset, ResolveEllipse and ResolvePolygon
 * expose the same measurements without building a path. FilterFunction.Parse yields one record per
 * filter function, and Matrix gives each colour function's 4×5 matrix.
 */
using System.Globalization;
using PdfPecker.Layout;
using PdfPecker.Svg;

namespace PdfPecker.Css;

/// <summary>
/// A CSS <c>clip-path</c> / <c>shape-outside</c> basic shape, positioned in
/// its reference box's own coordinate space at resolve time: it clips the
/// device coordinates of the element or wrap region it belongs to.
/// </summary>
internal sealed class ClipShape
{
    // closest-side / farthest-side radius keywords, stored per radius as
    // these flags.
    private const float ClosestSide = -1f;
    /// <summary>
    /// Both sentinels are negative so they cannot clash with the 0 that _keywords holds for an
    /// explicit radius; ResolveEllipse compares against them exactly.
    /// </summary>
    private const float FarthestSide = -2f;

    /// <summary>
    /// Box is a bare geometry box with no shape function, drawn as the box itself with the caller's
    /// corner radii.
    /// </summary>
    public enum ShapeKind : byte { Box, Inset, Circle, Ellipse, Polygon, Path }

    public ShapeKind Kind;
    public ShapeBox Box;        // the keyword, given or defaulted
    /// <summary>
    /// Stays false for inset, circle and ellipse; only polygon() and path() set it.
    /// </summary>
    public bool EvenOdd;        // polygon() / path() fill rule

    /// <summary>
    /// The layout depends on Kind: Inset holds top, right, bottom, left; Circle holds radius,
    /// centre x, centre y; Ellipse holds rx, ry, centre x, centre y; Polygon holds x, y pairs; Box
    /// and Path leave it empty.
    /// </summary>
    private Length[] _args = [];
    private float[] _keywords = [];      // per radius: ClosestSide / FarthestSide / 0
    /// <summary>
    /// Null unless inset() had a round clause. The eight values run corner by corner, x radius then
    /// y radius, in the top-left, top-right, bottom-right, bottom-left order that Expand4 produces,
    /// and ResolveInset passes them to CornerRadii.Fit in that order.
    /// </summary>
    private Length[]? _round;            // inset() corners, 8 radii x/y
    private PathBuilder? _path;          // path() outline

    /// <summary>
    /// Control-point distance, as a fraction of the radius, for a cubic that approximates a quarter
    /// ellipse arc; both Ellipse and RoundedRect use it.
    /// </summary>
    private const float Kappa = 0.5523f; // cubic Bezier circle approximation

    /// <summary>
    /// Parses a <c>clip-path</c> / <c>shape-outside</c> value: a
    /// <c>&lt;basic-shape&gt;</c>, with or without a geometry box, or a
    /// bare geometry box. <c>shape-outside</c> accepts only the
    /// <c>&lt;shape-box&gt;</c> keywords, not the SVG geometry boxes
    /// (see <see cref="BoxKeyword"/>).
    /// </summary>
    public static ClipShape? Parse(string value, float em, float rem,
        float vw, float vh, bool shapeOutside = false)
    {
        // Tokens may come in any order: "padding-box circle(40%)" and "circle(40%) padding-box"
        // both give a Circle with Box = PaddingBox. At most one shape function and one box keyword
        // are accepted.
        ClipShape? shape = null;
        ShapeBox? box = null;
        foreach (string token in CssParser.Tokens(value.Trim()))
        {
            string low = token.ToLowerInvariant();
            ShapeBox? keyword = BoxKeyword(low);
            if (keyword is { } kw)
            {
                // A second box keyword, or an SVG geometry box under shape-outside, rejects the
                // whole value rather than keeping the first.
                if (box is not null || (shapeOutside &&
                        low is "stroke-box" or "view-box" or "fill-box"))
                {
                    return null;
                }
                box = kw;
                continue;
            }

            int open = token.IndexOf('(');
            // Anything that is not a box keyword must be a function token of the form name(...)
            // with a non-empty name, and only one is allowed.
            if (shape is not null || open <= 0 || token[^1] != ')')
            {
                return null;
            }

            string func = low[..open];
            string args = token[(open + 1)..^1].Trim();
            // Arguments are lowercased for every function except path(), whose SVG path data is
            // case-sensitive (upper-case commands are absolute, lower-case relative).
            shape = func switch
            {
                "inset"   => ParseInset(args.ToLowerInvariant(), em, rem, vw, vh),
                "circle"  => ParseRound(args.ToLowerInvariant(), em, rem, vw, vh, false),
                "ellipse" => ParseRound(args.ToLowerInvariant(), em, rem, vw, vh, true),
                "polygon" => ParsePolygon(args.ToLowerInvariant(), em, rem, vw, vh),
                "path"    => ParsePath(args),
                _ => null
            };
            if (shape is null)
            {
                return null;
            }
        }

        // When no token produced a shape or a box, for example when the token list is empty, the
        // value is rejected.
        if (shape is null && box is null)
        {
            return null;
        }

        // A bare box keyword becomes a Box shape; the default box is margin-box for shape-outside
        // and border-box for clip-path.
        shape ??= new ClipShape { Kind = ShapeKind.Box };
        shape.Box = box ?? (shapeOutside ? ShapeBox.MarginBox : ShapeBox.BorderBox);
        return shape;
    }

    /// <summary>&lt;shape-box&gt; keywords, plus the SVG geometry-box keywords:
    /// stroke-box/view-box behave as border-box and fill-box as
    /// content-box.</summary>
    private static ShapeBox? BoxKeyword(string s) => s switch
    {
        "border-box" or "stroke-box" or "view-box" => ShapeBox.BorderBox,
        "padding-box" => ShapeBox.PaddingBox,
        "fill-box" or "content-box" => ShapeBox.ContentBox,
        "margin-box" => ShapeBox.MarginBox,
        _ => null
    };

    /// <summary>
    /// Wraps the shared length parser and also rejects auto, since no basic-shape argument here
    /// accepts it.
    /// </summary>
    private static bool Len(string t, float em, float rem, float vw, float vh, out Length len)
        => StyleResolver.TryParseLength(t, em, rem, out len, vw, vh) && !len.IsAuto;

    private static ClipShape? ParseInset(string args, float em, float rem, float vw, float vh)
    {
        List<string> t = CssParser.Tokens(args);
        // Tokens before "round" are the 1 to 4 insets, expanded like margin shorthand; "round" at
        // index 0 leaves none and fails below.
        int round = t.IndexOf("round");
        var radii = new List<Length>(4);
        int end = round < 0 ? t.Count : round;
        for (int i = 0; i < end; i++)
        {
            // The Count check rejects a fifth inset token before it would be added.
            if (!Len(t[i], em, rem, vw, vh, out Length l) || radii.Count == 4)
            {
                return null;
            }

            radii.Add(l);
        }

        if (radii.Count == 0)
        {
            return null;
        }

        var shape = new ClipShape { Kind = ShapeKind.Inset, _args = Expand4(radii) };
        if (round >= 0)
        {
            // The radius tokens after "round" are rejoined and split on '/', giving a horizontal
            // group and an optional vertical group.
            string[] groups = string.Join(" ", t.Skip(round + 1)).Split('/');
            if (groups.Length > 2)
            {
                return null;
            }

            var h = new List<Length>(4);
            var v = new List<Length>(4);
            for (int g = 0; g < groups.Length; g++)
            {
                foreach (string tok in CssParser.Tokens(groups[g]))
                {
                    List<Length> dst = g == 0 ? h : v;
                    // Radii must be non-negative, and each group holds at most four values.
                    if (!Len(tok, em, rem, vw, vh, out Length l)
                        || l.Value < 0 || dst.Count == 4)
                    {
                        return null;
                    }

                    dst.Add(l);
                }
            }

            // A slash with nothing after it invalidates the shape, as does "round" with no radii
            // below.
            if (groups.Length == 2 && v.Count == 0)
            {
                return null;
            }

            if (h.Count == 0)
            {
                return null;
            }

            Length[] hh = Expand4(h);
            // Without a vertical group the vertical radii equal the horizontal ones. Example:
            // "10px round 5px / 2px" gives insets of 10px on all sides and _round = [5,2, 5,2,
            // 5,2, 5,2].
            Length[] vv = v.Count > 0 ? Expand4(v) : hh;
            shape._round = [
                hh[0], vv[0], hh[1], vv[1], hh[2], vv[2], hh[3], vv[3]
            ];
        }

        return shape;
    }

    /// <summary>
    /// Same expansion as the margin and border-radius shorthands: with three values the second
    /// fills both the second and fourth slots, so [a, b, c] becomes [a, b, c, b].
    /// </summary>
    private static Length[] Expand4(List<Length> l) => l.Count switch
    {
        1 => [l[0], l[0], l[0], l[0]],
        2 => [l[0], l[1], l[0], l[1]],
        3 => [l[0], l[1], l[2], l[1]],
        _ => [l[0], l[1], l[2], l[3]]
    };

    private static ClipShape? ParseRound(string args, float em, float rem,
        float vw, float vh, bool ellipse)
    {
        List<string> t = CssParser.Tokens(args);
        // Tokens before "at" are radii (one for circle, two for ellipse), each a non-negative
        // length or a side keyword; tokens after it form the centre position.
        int at = t.IndexOf("at");
        int need = ellipse ? 2 : 1;
        var radii = new List<Length>();
        var keywords = new List<float>();
        int end = at < 0 ? t.Count : at;
        for (int i = 0; i < end; i++)
        {
            if (radii.Count == need)
            {
                return null;
            }

            // Keyword radii store Length.Zero as a placeholder in radii and the sentinel in
            // keywords, so both lists stay index-aligned.
            if (t[i] == "closest-side")
            {
                radii.Add(Length.Zero);
                keywords.Add(ClosestSide);
            }
            else if (t[i] == "farthest-side")
            {
                radii.Add(Length.Zero);
                keywords.Add(FarthestSide);
            }
            else if (Len(t[i], em, rem, vw, vh, out Length l) && l.Value >= 0)
            {
                radii.Add(l);
                keywords.Add(0);
            }
            else
            {
                return null;
            }
        }

        // Radii are all-or-nothing: "ellipse(10px)" is rejected, while "ellipse()" gets
        // closest-side on both axes from the loop below.
        if (radii.Count != 0 && radii.Count != need)
        {
            return null;
        }

        while (radii.Count < need)
        {
            radii.Add(Length.Zero);
            keywords.Add(ClosestSide);
        }

        Length x = new(50, LengthUnit.Percent);
        Length y = new(50, LengthUnit.Percent);
        if (at >= 0 && !ParsePosition(t.Skip(at + 1).ToList(), em, rem, vw, vh,
                out x, out y))
        {
            return null;
        }

        // The centre is appended after the radii, so _args becomes [r, cx, cy] or [rx, ry, cx,
        // cy]. Example: "ellipse(farthest-side 20% at left)" gives _args = [0, 20%, 0%, 50%] and
        // _keywords = [FarthestSide, 0].
        radii.Add(x);
        radii.Add(y);
        return new ClipShape
        {
            Kind = ellipse ? ShapeKind.Ellipse : ShapeKind.Circle,
            _args = radii.ToArray(),
            _keywords = keywords.ToArray()
        };
    }

    /// <summary>&lt;position&gt; (a subset of the CSS Values 4 grammar): one
    /// or two length-or-keyword tokens, or a keyword-offset pair like
    /// "right 10px bottom 5px".</summary>
    private static bool ParsePosition(List<string> t, float em, float rem,
        float vw, float vh, out Length x, out Length y)
    {
        static bool Vertical(string s) => s is "top" or "bottom";
        static bool Horizontal(string s) => s is "left" or "right";
        // Both axes start at 50%, so any axis a form leaves unset is centred.
        x = y = new Length(50, LengthUnit.Percent);
        if (t.Count == 0 || t.Count > 4)
        {
            return false;
        }

        // A single keyword sets only its own axis ("top" gives 50% 0%), and a single length sets
        // x.
        if (t.Count == 1)
        {
            if (PositionKeyword(t[0]) is { } k)
            {
                if (Vertical(t[0]))
                {
                    y = new Length(k, LengthUnit.Percent);
                }
                else
                {
                    x = new Length(k, LengthUnit.Percent);
                }

                return true;
            }

            return Len(t[0], em, rem, vw, vh, out x);
        }

        if (t.Count == 2)
        {
            // "bottom 20px" is valid too: vertical keyword before horizontal
            bool swap = Vertical(t[0]) || Horizontal(t[1]);
            // Two tokens are swapped into horizontal-then-vertical order when the first is
            // vertical or the second horizontal. Example: "bottom 20px" swaps to first = "20px",
            // second = "bottom", giving x = 20px, y = 100%; "top bottom" swaps to a vertical first
            // and fails.
            string first = swap ? t[1] : t[0], second = swap ? t[0] : t[1];
            if (Vertical(first) || Horizontal(second))
            {
                return false;
            }

            if (PositionKeyword(first) is { } fk)
            {
                x = new Length(fk, LengthUnit.Percent);
            }
            else if (!Len(first, em, rem, vw, vh, out x))
            {
                return false;
            }

            if (PositionKeyword(second) is { } sk)
            {
                y = new Length(sk, LengthUnit.Percent);
            }
            else if (!Len(second, em, rem, vw, vh, out y))
            {
                return false;
            }

            return true;
        }

        // Three or four tokens: each must be a keyword, optionally followed by an offset length,
        // and each axis may be set only once; "center" fills x first, then y.
        bool seenX = false, seenY = false;
        for (int i = 0; i < t.Count; i++)
        {
            if (PositionKeyword(t[i]) is not { } kv)
            {
                return false;
            }

            Length off = Length.Zero;
            // A following token counts as this keyword's offset only when it is not itself a
            // keyword; the loop then skips it through the increment at the end.
            bool hasOff = i + 1 < t.Count && PositionKeyword(t[i + 1]) is null;
            if (hasOff && !Len(t[i + 1], em, rem, vw, vh, out off))
            {
                return false;
            }

            // "right"/"bottom" offsets are measured from the opposite edge
            bool fromEnd = t[i] is "right" or "bottom";
            // Without an offset the keyword's percentage is used. A right or bottom offset becomes
            // a distance from the start edge: "right 20%" gives 80%, while "right 10px" goes
            // through Length.Calc with the negated offset and 100.
            Length val = !hasOff
                ? new Length(kv, LengthUnit.Percent)
                : fromEnd
                    ? off.IsPercent && off.Unit == LengthUnit.Percent
                        ? new Length(100 - off.Value, LengthUnit.Percent)
                        : Length.Calc(-off.Value, 100)
                    : off;
            if (t[i] == "center")
            {
                if (!seenX)
                {
                    x = val;
                    seenX = true;
                }
                else
                {
                    y = val;
                    seenY = true;
                }
            }
            else if (Vertical(t[i]))
            {
                if (seenY)
                {
                    return false;
                }

                y = val;
                seenY = true;
            }
            else
            {
                if (seenX)
                {
                    return false;
                }

                x = val;
                seenX = true;
            }

            if (hasOff)
            {
                i++;
            }
        }

        return true;
    }

    /// <summary>&lt;position&gt; keyword percentages: left/top = 0%,
    /// center = 50%, right/bottom = 100%.</summary>
    internal static float? PositionKeyword(string s) => s switch
    {
        "left" or "top" => 0f,
        "center" => 50f,
        "right" or "bottom" => 100f,
        _ => null
    };

    /// <summary>
    /// Items are split on top-level commas; the first may be a lone fill rule, and every other item
    /// must be exactly two lengths.
    /// </summary>
    private static ClipShape? ParsePolygon(string args, float em, float rem,
        float vw, float vh)
    {
        var shape = new ClipShape { Kind = ShapeKind.Polygon };
        List<string> points = CssParser.SplitTopLevel(args, ',');
        var coords = new List<Length>();
        for (int i = 0; i < points.Count; i++)
        {
            List<string> xy = CssParser.Tokens(points[i].Trim());
            if (i == 0 && xy.Count == 1 &&
                xy[0] is "evenodd" or "nonzero")
            {
                shape.EvenOdd = xy[0] == "evenodd";
                continue;
            }

            if (xy.Count != 2 ||
                !Len(xy[0], em, rem, vw, vh, out Length x) ||
                !Len(xy[1], em, rem, vw, vh, out Length y))
            {
                return null;
            }

            coords.Add(x);
            coords.Add(y);
        }

        // At least one point is needed, so a fill rule with no points is rejected.
        if (coords.Count < 2)
        {
            return null;
        }

        shape._args = coords.ToArray();
        return shape;
    }

    /// <summary>
    /// <c>path(&lt;fill-rule&gt;?, "&lt;svg path&gt;")</c>, coordinates in CSS
    /// pixels, scaled by 3/4 into pt when resolved.
    /// </summary>
    private static ClipShape? ParsePath(string args)
    {
        var shape = new ClipShape { Kind = ShapeKind.Path };
        // Two comma items mean a leading fill rule; after removing it, exactly one item, the
        // quoted path data, must remain.
        List<string> parts = CssParser.SplitTopLevel(args, ',');
        if (parts.Count == 2)
        {
            string rule = parts[0].Trim().ToLowerInvariant();
            if (rule is not ("evenodd" or "nonzero"))
            {
                return null;
            }

            shape.EvenOdd = rule == "evenodd";
            parts.RemoveAt(0);
        }

        if (parts.Count != 1)
        {
            return null;
        }

        string s = parts[0].Trim();
        // The path string must open and close with the same quote character; the text between goes
        // to PathParser.Parse, and a null parse rejects the shape.
        if (s.Length < 2 || s[0] is not ('"' or '\'') || s[^1] != s[0])
        {
            return null;
        }

        shape._path = PathParser.Parse(s[1..^1]);
        return shape._path is null ? null : shape;
    }

    /// <summary>
    /// The clip outline in device space: its contour verbs and a flat point
    /// list (x, y pairs). <paramref name="x"/>/<paramref name="y"/> is the
    /// reference box's top-left; <paramref name="radii"/> its
    /// border-box-relative corner radii (null = square corners).
    /// </summary>
    public (byte[] Verbs, float[] Points) Resolve(float x, float y, float w,
        float h, CornerRadii? radii)
    {
        // Each case appends one closed contour to a fresh builder, offset by the box origin (x,
        // y); percentages resolve against w for horizontal and h for vertical values.
        var p = new PathBuilder();
        switch (Kind)
        {
            case ShapeKind.Box:
                // A bare box uses the caller's radii as they are, so they must already fit w × h.
                RoundedRect(p, x, y, w, h, radii);
                break;
            case ShapeKind.Inset:
                (float ix, float iy, float iw, float ih, CornerRadii? ir) = ResolveInset(w, h);
                RoundedRect(p, x + ix, y + iy, iw, ih, ir);
                break;
            case ShapeKind.Circle:
            case ShapeKind.Ellipse:
                (float ex, float ey, float erx, float ery) = ResolveEllipse(w, h);
                Ellipse(p, x + ex, y + ey, erx, ery);
                break;
            case ShapeKind.Polygon:
                // The first pair opens the contour with MoveTo and the rest add straight edges;
                // Close then returns to the first point.
                for (int i = 0; i + 1 < _args.Length; i += 2)
                {
                    float px = x + _args[i].Resolve(w, 0);
                    float py = y + _args[i + 1].Resolve(h, 0);
                    if (i == 0)
                    {
                        p.MoveTo(px, py);
                    }
                    else
                    {
                        p.LineTo(px, py);
                    }
                }

                p.Close();
                break;
            case ShapeKind.Path:
                // path() ignores w and h: its points are only scaled from CSS px to pt (100px
                // becomes 75pt) and shifted by the box origin, and its verbs are copied unchanged.
                // The non-null assertion holds because ParsePath only returns a shape with a
                // parsed path.
                PathBuilder q = _path!;
                p.Verbs.AddRange(q.Verbs);
                const float pxPerUser = 3f / 4f; // CSS px to pt
                for (int i = 0; i + 1 < q.Points.Count; i += 2)
                {
                    p.Points.Add(x + q.Points[i] * pxPerUser);
                    p.Points.Add(y + q.Points[i + 1] * pxPerUser);
                }

                break;
        }

        return (p.Verbs.ToArray(), p.Points.ToArray());
    }

    /// <summary>
    /// The inset rectangle and (if any) its fitted inner radii, all relative
    /// to the reference box's border box (w × h): insets that exceed the box
    /// are scaled down, the rounded rect is sized first, then the corner radii
    /// are resolved against it and fitted.
    /// </summary>
    public (float ix, float iy, float iw, float ih, CornerRadii? radii) ResolveInset(
        float w, float h)
    {
        // Insets are read as top, right, bottom, left, with vertical ones resolved against h and
        // horizontal ones against w.
        float it = _args[0].Resolve(h, 0), ir = _args[1].Resolve(w, 0);
        float ib = _args[2].Resolve(h, 0), il = _args[3].Resolve(w, 0);
        // When opposite insets overlap they are scaled proportionally to meet exactly. Example: w
        // = 100, left 70, right 50 gives k = 100/120, left ≈ 58.3, right ≈ 41.7 and an inner width
        // of 0. The sum > 0 test keeps k from dividing by zero when w is negative and both insets
        // are 0.
        if (il + ir > w && il + ir > 0)
        {
            float k = w / (il + ir);
            il *= k;
            ir *= k;
        }

        if (it + ib > h && it + ib > 0)
        {
            float k = h / (it + ib);
            it *= k;
            ib *= k;
        }

        // Sizes are clamped at 0 so a negative box size cannot give a negative inner rectangle.
        float iw = MathF.Max(0, w - il - ir), ih = MathF.Max(0, h - it - ib);
        CornerRadii? radii = null;
        // Corner radius percentages resolve against the inset rectangle, not the reference box,
        // and Fit then shrinks them to iw × ih.
        if (_round is { } r)
        {
            radii = CornerRadii.Fit(r[0].Resolve(iw, 0), r[1].Resolve(ih, 0),
                r[2].Resolve(iw, 0), r[3].Resolve(ih, 0), r[4].Resolve(iw, 0),
                r[5].Resolve(ih, 0), r[6].Resolve(iw, 0), r[7].Resolve(ih, 0), iw, ih);
        }

        // Returned in x-first order (left, top), unlike the top-first order of _args.
        return (il, it, iw, ih, radii);
    }

    public (float cx, float cy, float rx, float ry) ResolveEllipse(float w, float h)
    {
        // closest-side / farthest-side: the distance from the centre to the
        // nearest / farthest edge along that axis (clamped at 0)
        float Radius(int i, float extent, float centre) =>
            _keywords[i] == ClosestSide
                ? MathF.Max(0, MathF.Min(centre, extent - centre))
                : _keywords[i] == FarthestSide
                    ? MathF.Max(centre, extent - centre)
                    : _args[i].Resolve(extent, 0);

        bool circle = Kind == ShapeKind.Circle;
        // The centre sits after the radii: index 1 for a circle, index 2 for an ellipse.
        int at = circle ? 1 : 2;
        float cx = _args[at].Resolve(w, 0), cy = _args[at + 1].Resolve(h, 0);
        float rx, ry;
        if (circle)
        {
            if (_keywords[0] == ClosestSide)
            {
                // A circle's side keywords look at all four edges. Example: centre (50, 50) in a
                // 200 × 100 box gives closest-side min(50, 150, 50, 50) = 50 and farthest-side
                // 150.
                rx = MathF.Max(0,
                    MathF.Min(MathF.Min(cx, w - cx), MathF.Min(cy, h - cy)));
            }
            else if (_keywords[0] == FarthestSide)
            {
                rx = MathF.Max(MathF.Max(cx, w - cx), MathF.Max(cy, h - cy));
            }
            else
            {
                // A circle's percentage radius resolves against the box diagonal divided by √2.
                // Example: 300 × 400 gives √125000 ≈ 353.6, so 50% is about 176.8.
                rx = _args[0].Resolve(
                    MathF.Sqrt((w * w + h * h) / 2), 0);
            }

            ry = rx;
        }
        else
        {
            rx = Radius(0, w, cx);
            ry = Radius(1, h, cy);
        }

        return (cx, cy, rx, ry);
    }

    public float[] ResolvePolygon(float w, float h)
    {
        // Returns box-relative pairs without the origin offset that Resolve adds; & ~1 rounds the
        // length down to even, matching the pairs the loop fills.
        var o = new float[_args.Length & ~1];
        for (int i = 0; i + 1 < _args.Length; i += 2)
        {
            o[i] = _args[i].Resolve(w, 0);
            o[i + 1] = _args[i + 1].Resolve(h, 0);
        }

        return o;
    }

    /// <summary>
    /// Raw parsed path() data in unscaled CSS px, null for every other kind.
    /// </summary>
    public PathBuilder? PathData => _path;

    private static void Ellipse(PathBuilder p, float cx, float cy, float rx, float ry)
    {
        // The four quarter arcs run from the rightmost point through (cx, cy + ry), the leftmost
        // point and (cx, cy - ry) back to the start.
        float kx = rx * Kappa, ky = ry * Kappa;
        p.MoveTo(cx + rx, cy);
        p.CurveTo(cx + rx, cy + ky, cx + kx, cy + ry, cx, cy + ry);
        p.CurveTo(cx - kx, cy + ry, cx - rx, cy + ky, cx - rx, cy);
        p.CurveTo(cx - rx, cy - ky, cx - kx, cy - ry, cx, cy - ry);
        p.CurveTo(cx + kx, cy - ry, cx + rx, cy - ky, cx + rx, cy);
        p.Close();
    }

    /// <summary>A rounded rectangle contour; the radii are taken as already
    /// fitted to the rectangle.</summary>
    internal static void RoundedRect(PathBuilder p, float x, float y, float w,
        float h, CornerRadii? radii)
    {
        // A null or all-zero radii value gives a plain four-edge rectangle.
        if (radii is not { IsZero: false } r)
        {
            p.MoveTo(x, y);
            p.LineTo(x + w, y);
            p.LineTo(x + w, y + h);
            p.LineTo(x, y + h);
            p.Close();
            return;
        }

        float right = x + w, bottom = y + h;
        // The contour starts where the top-left arc ends and runs along the top, right, bottom and
        // left edges. Each corner curve is emitted only when that corner's x radius is positive,
        // with control points pulled in from the corner by Kappa.
        p.MoveTo(x + r.TLx, y);
        p.LineTo(right - r.TRx, y);
        if (r.TRx > 0)
        {
            p.CurveTo(right - r.TRx + r.TRx * Kappa, y, right,
                y + r.TRy - r.TRy * Kappa, right, y + r.TRy);
        }

        p.LineTo(right, bottom - r.BRy);
        if (r.BRx > 0)
        {
            p.CurveTo(right, bottom - r.BRy + r.BRy * Kappa,
                right - r.BRx + r.BRx * Kappa, bottom, right - r.BRx,
                bottom);
        }

        p.LineTo(x + r.BLx, bottom);
        if (r.BLx > 0)
        {
            p.CurveTo(x + r.BLx - r.BLx * Kappa, bottom,
                x, bottom - r.BLy + r.BLy * Kappa, x, bottom - r.BLy);
        }

        p.LineTo(x, y + r.TLy);
        if (r.TLx > 0)
        {
            p.CurveTo(x, y + r.TLy - r.TLy * Kappa,
                x + r.TLx - r.TLx * Kappa, y, x + r.TLx, y);
        }

        p.Close();
    }
}

/// <summary>
/// One CSS <c>filter</c> function. Colour functions are expressed as a 4×5
/// colour matrix (applied to r, g, b with the alpha term added); opacity,
/// blur and drop-shadow are not counted as colour functions.
/// </summary>
internal readonly struct FilterFunction
{
    public enum FilterKind : byte
    {
        Grayscale, Sepia, Saturate, HueRotate, Invert,
        Brightness, Contrast, Opacity, Blur, DropShadow
    }

    public readonly FilterKind Kind;
    public readonly float Amount;           // amount, hue angle in degrees, or blur radius
    public readonly float X, Y, Blur;       // drop-shadow offsets / blur radius
    public readonly uint? Color;            // drop-shadow colour

    public FilterFunction(FilterKind kind, float amount, float x = 0f,
        float y = 0f, float blur = 0f, uint? color = null)
    {
        Kind = kind;
        Amount = amount;
        X = x;
        Y = y;
        Blur = blur;
        Color = color;
    }

    /// <summary>
    /// Opacity, blur and drop-shadow are excluded even though Matrix returns an alpha-scaling
    /// matrix for opacity and the identity for the other two.
    /// </summary>
    public bool IsColor => Kind is not (FilterKind.Opacity or FilterKind.Blur or FilterKind.DropShadow);

    /// <summary>
    /// Parses a <c>filter</c> value into its function list; null when any part
    /// is unsupported. Amounts accept numbers or percentages;
    /// grayscale/sepia/invert/opacity clamp to 0..1, hue-rotate takes an
    /// angle, blur a length, and drop-shadow is the single-shadow subset
    /// (offsets, blur, colour).
    /// </summary>
    public static FilterFunction[]? Parse(string value, float em, float rem, float vw, float vh)
    {
        // "none" gives an empty array, which differs from null: null means the value failed to
        // parse.
        value = value.Trim();
        if (value.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        var list = new List<FilterFunction>();
        foreach (string token in CssParser.Tokens(value))
        {
            int open = token.IndexOf('(');
            // Every token must be a function call; a bare keyword or stray text fails the whole
            // list.
            if (open <= 0 || token[^1] != ')')
            {
                return null;
            }

            string name = token[..open].ToLowerInvariant();
            string raw = token[(open + 1)..^1].Trim();
            // raw keeps its case for drop-shadow, whose text goes to BoxShadow.Parse; every other
            // function parses the lowercased args.
            string args = raw.ToLowerInvariant();
            switch (name)
            {
                case "grayscale":
                case "sepia":
                case "saturate":
                case "invert":
                case "brightness":
                case "contrast":
                case "opacity":
                    // Omitted amount is 1 (e.g. "saturate()" keeps colours).
                    const float def = 1f;
                    // Example: "sepia(150%)" parses 150, divides to 1.5 and is clamped to 1 below,
                    // while "brightness(200%)" stays 2 because saturate, brightness and contrast
                    // are not clamped. Negative, infinite or NaN amounts reject the list.
                    float a = def;
                    if (args.Length > 0)
                    {
                        bool pct = args.EndsWith('%');
                        if (!float.TryParse(pct ? args.AsSpan(0, args.Length - 1) : args.AsSpan(),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                            || !float.IsFinite(a) || a < 0)
                        {
                            return null;
                        }

                        if (pct)
                        {
                            a /= 100f;
                        }
                    }

                    // The name is mapped again because the branch is shared; the case labels above
                    // leave opacity as the only name the fallback arm can see.
                    FilterKind kind = name switch
                    {
                        "grayscale" => FilterKind.Grayscale,
                        "sepia" => FilterKind.Sepia,
                        "saturate" => FilterKind.Saturate,
                        "invert" => FilterKind.Invert,
                        "brightness" => FilterKind.Brightness,
                        "contrast" => FilterKind.Contrast,
                        _ => FilterKind.Opacity
                    };
                    // grayscale()/sepia()/invert()/opacity() clamp to [0, 1].
                    if (kind is FilterKind.Grayscale or FilterKind.Sepia
                        or FilterKind.Invert or FilterKind.Opacity)
                    {
                        a = MathF.Min(a, 1f);
                    }

                    list.Add(new FilterFunction(kind, a));
                    break;
                case "hue-rotate":
                    float degrees = 0f;
                    // An empty argument or a bare "0" is taken as 0 degrees directly; anything
                    // else must parse through CssMath.TryParseAngle.
                    if (args.Length > 0 && args != "0" &&
                        !CssMath.TryParseAngle(args, out degrees))
                    {
                        return null;
                    }

                    list.Add(new FilterFunction(FilterKind.HueRotate, degrees));
                    break;
                case "blur":
                    var len = Length.Zero;
                    // Blur takes a non-negative length; percentages and auto are rejected, and an
                    // empty argument keeps Length.Zero.
                    if (args.Length > 0 &&
                        (!StyleResolver.TryParseLength(args, em, rem, out len, vw, vh)
                         || len.IsAuto || len.IsPercent || len.Value < 0))
                    {
                        return null;
                    }

                    list.Add(new FilterFunction(FilterKind.Blur, len.Value));
                    break;
                case "drop-shadow":
                    // The standard filter-function form of <shadow-t>: like
                    // a box shadow but without a spread radius, inset, or
                    // comma-separated shadow list (filter functions are
                    // space-separated).
                    BoxShadow[]? shadows = BoxShadow.Parse(raw, em, rem, vw, vh);
                    // Exactly one shadow, not inset and with zero spread, is accepted; Amount
                    // plays no part for drop-shadow and is set to 0.
                    if (shadows is not { Length: 1 } || shadows[0].Inset
                        || shadows[0].Spread != 0)
                    {
                        return null;
                    }

                    list.Add(new FilterFunction(FilterKind.DropShadow, 0,
                        shadows[0].X, shadows[0].Y, shadows[0].Blur, shadows[0].Color));
                    break;
                default:
                    return null;
            }
        }

        return list.ToArray();
    }

    /// <summary>The 4×5 colour matrix of a colour function (row-major).</summary>
    public float[] Matrix()
    {
        // Each of the four rows produces r, g, b, a in turn: its first four entries weight the
        // input r, g, b, a and the fifth is a constant added, so offsets such as 0.5 in contrast
        // assume channels in 0..1.
        float a = Amount;
        // Grayscale and sepia blend with o: amount 1 gives o = 0 and the full effect (every
        // grayscale row becomes 0.2126, 0.7152, 0.0722), and amount 0 gives the identity.
        float o = 1f - a; // the "towards identity" complement
        // Saturate uses the amount itself, so amount 1 is the identity (0.213 + 0.787 = 1). Invert
        // at 1 scales by -1 and adds 1, giving 1 - c, and at 0.5 maps every input to 0.5. Contrast
        // at 2 gives 2c - 0.5, keeping 0.5 fixed. Blur and drop-shadow fall to the identity arm.
        return Kind switch
        {
            FilterKind.Grayscale =>
            [
                0.2126f + 0.7874f * o, 0.7152f - 0.7152f * o, 0.0722f - 0.0722f * o, 0, 0,
                0.2126f - 0.2126f * o, 0.7152f + 0.2848f * o, 0.0722f - 0.0722f * o, 0, 0,
                0.2126f - 0.2126f * o, 0.7152f - 0.7152f * o, 0.0722f + 0.9278f * o, 0, 0,
                0, 0, 0, 1, 0
            ],
            FilterKind.Sepia =>
            [
                0.393f + 0.607f * o, 0.769f - 0.769f * o, 0.189f - 0.189f * o, 0, 0,
                0.349f - 0.349f * o, 0.686f + 0.314f * o, 0.168f - 0.168f * o, 0, 0,
                0.272f - 0.272f * o, 0.534f - 0.534f * o, 0.131f + 0.869f * o, 0, 0,
                0, 0, 0, 1, 0
            ],
            FilterKind.Saturate =>
            [
                0.213f + 0.787f * a, 0.715f - 0.715f * a, 0.072f - 0.072f * a, 0, 0,
                0.213f - 0.213f * a, 0.715f + 0.285f * a, 0.072f - 0.072f * a, 0, 0,
                0.213f - 0.213f * a, 0.715f - 0.715f * a, 0.072f + 0.928f * a, 0, 0,
                0, 0, 0, 1, 0
            ],
            FilterKind.HueRotate =>
                HueRotate(a),
            FilterKind.Invert =>
            [
                1 - 2 * a, 0, 0, 0, a,
                0, 1 - 2 * a, 0, 0, a,
                0, 0, 1 - 2 * a, 0, a,
                0, 0, 0, 1, 0
            ],
            FilterKind.Brightness =>
            [
                a, 0, 0, 0, 0,
                0, a, 0, 0, 0,
                0, 0, a, 0, 0,
                0, 0, 0, 1, 0
            ],
            FilterKind.Contrast =>
            [
                a, 0, 0, 0, 0.5f - 0.5f * a,
                0, a, 0, 0, 0.5f - 0.5f * a,
                0, 0, a, 0, 0.5f - 0.5f * a,
                0, 0, 0, 1, 0
            ],
            FilterKind.Opacity =>
            [
                1, 0, 0, 0, 0,
                0, 1, 0, 0, 0,
                0, 0, 1, 0, 0,
                0, 0, 0, a, 0
            ],
            _ => [1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0]
        };
    }

    /// <summary>The hue-rotate colour matrix for an angle in degrees.</summary>
    private static float[] HueRotate(float degrees)
    {
        // At 0° c = 1 and s = 0, so each diagonal entry sums to 1 (0.213 + 0.787) and the
        // off-diagonal terms cancel, giving the identity matrix.
        float rad = degrees * MathF.PI / 180f;
        float c = MathF.Cos(rad), s = MathF.Sin(rad);
        return
        [
            0.213f + c * 0.787f - s * 0.213f, 0.715f - c * 0.715f - s * 0.715f, 0.072f - c * 0.072f + s * 0.928f, 0, 0,
            0.213f - c * 0.213f + s * 0.143f, 0.715f + c * 0.285f + s * 0.14f, 0.072f - c * 0.072f - s * 0.283f, 0, 0,
            0.213f - c * 0.213f - s * 0.787f, 0.715f - c * 0.715f + s * 0.715f, 0.072f + c * 0.928f + s * 0.072f, 0, 0,
            0, 0, 0, 1, 0
        ];
    }
}
