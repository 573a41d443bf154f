/*
 * Parses a CSS transform value into an ordered array of TransformFn entries, parses
 * transform-origin into two Lengths, and composes an entry array into one Matrix. TryParse finds
 * each name(...) group and passes its arguments to TryFunction, which checks arity, turns angles
 * into degrees and numbers into floats, and appends one or more entries. ToMatrix uses a 2D affine
 * product when there is no perspective and Has3D is false. Otherwise it multiplies column-major
 * 4×4 double arrays built by Step4 and collapses them with Flatten, which may return null for a
 * degenerate result.
 */
using System.Globalization;
using PdfPecker.Svg;

namespace PdfPecker.Css;

/// <summary>
/// Parser for the CSS <c>transform</c> function list. The functions are kept
/// as an ordered list for the SVG/canvas painter (which has a Matrix) and are
/// also flattened to one affine matrix for the DOM/text paths.
/// </summary>
internal static class CssTransform
{
    /// <summary>
    /// Counts entries, not functions, and is checked only before each function is parsed. A calc()
    /// translate or translate3d() can add two or three entries, so the final count can pass 32
    /// slightly; the next function after that fails the whole value.
    /// </summary>
    private const int MaxFunctions = 32;

    /// <summary>
    /// Parses a transform value into its component functions in declaration
    /// order. Lengths go through <see cref="StyleResolver.TryParseLength"/>.
    /// Nested parentheses such as <c>calc()</c> are matched before the
    /// arguments are split.
    /// </summary>
    public static bool TryParse(string v, float em, float rem, float vw, float vh, out TransformFn[] result)
    {
        // Every failing return leaves result as an empty array, never null.
        result = [];
        List<TransformFn> list = new();
        int pos = 0;
        while (true)
        {
            // Trailing whitespace ends the loop at the length check below instead of being read as
            // a function name.
            while (pos < v.Length && char.IsWhiteSpace(v[pos]))
            {
                pos++;
            }

            if (pos >= v.Length)
            {
                break;
            }

            // Everything between pos and the next '(' becomes the name, so stray text like "foo
            // rotate(" gives the name "foo rotate", which TryFunction rejects.
            int open = v.IndexOf('(', pos);
            if (open < 0)
            {
                return false;
            }

            // Depth counting closes at the outer paren, so "translate(calc(50% + 2px))" keeps the
            // whole calc() as its argument.
            int close = MatchingParen(v, open);
            if (close < 0)
            {
                return false;
            }

            // TryFunction matches names exactly against lowercase spellings, so "translateX" fails
            // here.
            string name = v[pos..open].Trim();
            string[] args = [.. CssParser.SplitTopLevel(v[(open + 1)..close], ',').Select(a => a.Trim())];
            // A comma list that already has two or more parts is not re-split.
            if (args.Length == 1)
            {
                // `translate(10px 20px)`-style whitespace separation of the
                // arguments is legal for 3D and newer 2D functions.
                args = [.. CssParser.Tokens(args[0])];
            }

            // The next function is searched for after the closing paren, so functions need no
            // separator between them.
            pos = close + 1;
            if (list.Count == MaxFunctions || !TryFunction(name, args, em, rem, vw, vh, list))
            {
                return false;
            }
        }

        // An empty or all-whitespace value is a failure rather than an empty transform.
        if (list.Count == 0)
        {
            return false;
        }

        result = [.. list];
        return true;
    }

    /// <summary>
    /// Appends to list and returns false on a wrong argument count or a bad argument; entries added
    /// before a failure stay in list, but TryParse then discards the whole list.
    /// </summary>
    private static bool TryFunction(string name, string[] a, float em, float rem, float vw, float vh, List<TransformFn> list)
    {
        switch (name)
        {
            case "translate" or "translatex" or "translatey":
                {
                    // translate takes one or two arguments; translatex and translatey take exactly
                    // one.
                    if (a.Length is < 1 or > 2 || (name != "translate" && a.Length != 1))
                    {
                        return false;
                    }

                    if (!TryLength(a[0], em, rem, vw, vh, out Length x))
                    {
                        return false;
                    }

                    // translate(10px) leaves y at zero.
                    Length y = Length.Zero;
                    if (a.Length == 2 && !TryLength(a[1], em, rem, vw, vh, out y))
                    {
                        return false;
                    }

                    (x, y) = name == "translatey" ? (Length.Zero, x) : (x, y);
                    // Plain lengths give one entry whose percent flags make ToMatrix and Step4
                    // scale A by width and B by height.
                    if (x.Unit != LengthUnit.Calc && y.Unit != LengthUnit.Calc)
                    {
                        list.Add(new(TransformKind.Translate, x.Value, y.Value, 0, 0, 0, 0, x.IsPercent, y.IsPercent));
                        return true;
                    }
                    // A linear calc() is split into its percentage part and
                    // its constant part, each added as its own Translate.
                    if (!x.IsLinear || !y.IsLinear)
                    {
                        return false;
                    }

                    // Both entries are translations and add up. For translate(calc(50% + 10px),
                    // 5px) the first entry is (50, 0) as percentages and the second is (x.Value,
                    // 5) in absolute units; a plain percentage axis gets 0 in the second entry.
                    list.Add(new(TransformKind.Translate, PctPart(x), PctPart(y), 0, 0, 0, 0, true, true));
                    list.Add(new(TransformKind.Translate, x.Unit == LengthUnit.Percent ? 0 : x.Value, y.Unit == LengthUnit.Percent ? 0 : y.Value, 0, 0, 0, 0, false, false));
                    return true;
                }

            case "scale" or "scalex" or "scaley":
                {
                    if (a.Length is < 1 or > 2 || (name != "scale" && a.Length != 1))
                    {
                        return false;
                    }

                    // TryNumber also accepts a percentage, so scale(50%) gives 0.5.
                    if (!TryNumber(a[0], out float sx))
                    {
                        return false;
                    }

                    // A single scale() argument scales both axes.
                    float sy = sx;
                    if (a.Length == 2 && !TryNumber(a[1], out sy))
                    {
                        return false;
                    }

                    (sx, sy) = name == "scalex" ? (sx, 1) : name == "scaley" ? (1, sx) : (sx, sy);
                    // scalex keeps y at 1, and scaley moves its one value to y with x at 1.
                    list.Add(new(TransformKind.Scale, sx, sy, 0, 0, 0, 0));
                    return true;
                }

            case "rotate" or "rotatez":
                if (a.Length != 1 || !TryAngle(a[0], out float deg))
                {
                    return false;
                }

                // The angle is stored in degrees in A.
                list.Add(new(TransformKind.Rotate, deg, 0, 0, 0, 0, 0));
                return true;

            case "skewx" or "skewy" or "skew":
                {
                    // skew takes one or two angles; skewx and skewy take exactly one.
                    if (a.Length is < 1 or > 2 || (name != "skew" && a.Length != 1))
                    {
                        return false;
                    }

                    if (!TryAngle(a[0], out float ax))
                    {
                        return false;
                    }

                    // skew(30deg) leaves the vertical angle at 0.
                    float ay = 0;
                    if (a.Length == 2 && !TryAngle(a[1], out ay))
                    {
                        return false;
                    }

                    (ax, ay) = name == "skewy" ? (0, ax) : (ax, ay);
                    // A holds the x-axis angle and B the y-axis angle, which is the order both
                    // ToMatrix and Step4 read.
                    list.Add(new(TransformKind.Skew, ax, ay, 0, 0, 0, 0));
                    return true;
                }

            case "matrix":
                // Arguments go through TryNumber, so a percentage such as 50% is accepted here as
                // 0.5.
                if (a.Length != 6)
                {
                    return false;
                }

                float[] m = new float[6];
                for (int i = 0; i < 6; i++)
                {
                    if (!TryNumber(a[i], out m[i]))
                    {
                        return false;
                    }
                }

                // The translate column is in px; CSS lengths below are
                // normalized to 96/inch, PDF pt is 72/inch.
                list.Add(new(TransformKind.Matrix, m[0], m[1], m[2], m[3], m[4] * 0.75f, m[5] * 0.75f));
                return true;

            case "translate3d":
                // A zero Z is exactly the 2D function; a nonzero Z needs the
                // depth-aware path in ToMatrix.
                if (a.Length != 3 || !TryFunction("translate", [a[0], a[1]], em, rem, vw, vh, list)
                    || !TryFunction("translatez", [a[2]], em, rem, vw, vh, list))
                {
                    return false;
                }

                return true;

            case "translatez":
                // Only a px length is accepted, so percentages and calc() in Z fail the whole
                // value.
                if (a.Length != 1 || !TryLength(a[0], em, rem, vw, vh, out Length tz)
                    || tz.Unit != LengthUnit.Px)
                {
                    return false;
                }

                // Z lives in C, the field Has3D and Step4 read for depth.
                list.Add(new(TransformKind.Translate, 0, 0, tz.Value, 0, 0, 0));
                return true;

            case "scale3d":
                // Like scale(), each factor may be given as a percentage.
                if (a.Length != 3
                    || !TryNumber(a[0], out float s3x) || !TryNumber(a[1], out float s3y) || !TryNumber(a[2], out float s3z))
                {
                    return false;
                }

                list.Add(new(TransformKind.Scale3d, s3x, s3y, s3z, 0, 0, 0));
                return true;

            case "scalez":
                if (a.Length != 1 || !TryNumber(a[0], out float sz))
                {
                    return false;
                }

                // Even scalez(1) is a Scale3d entry, so it sends the list through the 4×4 path.
                list.Add(new(TransformKind.Scale3d, 1, 1, sz, 0, 0, 0));
                return true;

            case "rotatex" or "rotatey":
                if (a.Length != 1 || !TryAngle(a[0], out float r3a))
                {
                    return false;
                }

                // Axis (1,0,0) or (0,1,0) goes in A..C and the angle in D, the layout Step4 reads
                // for Rotate3d.
                list.Add(new(TransformKind.Rotate3d, name == "rotatex" ? 1 : 0, name == "rotatey" ? 1 : 0, 0, r3a, 0, 0));
                return true;

            case "rotate3d":
                // Vector components take no percentage, unlike scale arguments.
                if (a.Length != 4 || !TryPlainNumber(a[0], out float ra) || !TryPlainNumber(a[1], out float rb)
                    || !TryPlainNumber(a[2], out float rc) || !TryAngle(a[3], out float rd))
                {
                    return false;
                }

                // An axis along Z collapses to the 2D rotation.
                if (ra == 0 && rb == 0)
                {
                    // The sign of z picks the direction: rotate3d(0, 0, -1, 30deg) becomes Rotate
                    // -30, and an all-zero axis becomes Rotate 0.
                    list.Add(new(TransformKind.Rotate, rc == 0 ? 0 : rc > 0 ? rd : -rd, 0, 0, 0, 0, 0));
                }
                else
                {
                    // The axis is stored as written; Step4 normalizes it.
                    list.Add(new(TransformKind.Rotate3d, ra, rb, rc, rd, 0, 0));
                }

                return true;

            case "perspective":
                // Only a non-negative px length is accepted.
                if (a.Length != 1 || !TryLength(a[0], em, rem, vw, vh, out Length p) || p.Unit != LengthUnit.Px || p.Value < 0)
                {
                    return false;
                }

                // perspective(0) is stored as 0.75, so Step4's -1/A stays finite.
                list.Add(new(TransformKind.Perspective, MathF.Max(p.Value, 0.75f), 0, 0, 0, 0, 0));
                return true;

            case "matrix3d":
                // All sixteen values are plain numbers, with no percentages.
                if (a.Length != 16)
                {
                    return false;
                }

                float[] m3 = new float[16];
                for (int i = 0; i < 16; i++)
                {
                    if (!TryPlainNumber(a[i], out m3[i]))
                    {
                        return false;
                    }
                }

                // In column-major order elements 12–14 are the translation column, so they get the
                // same 0.75 scaling as matrix()'s e and f.
                m3[12] *= 0.75f;
                m3[13] *= 0.75f;
                m3[14] *= 0.75f;
                // The sixteen values are carried only in M; A to F stay zero.
                list.Add(new(TransformKind.Matrix3d, 0, 0, 0, 0, 0, 0, M: m3));
                return true;

            default:
                // An unknown or wrongly cased name fails the whole value.
                return false;
        }
    }

    /// <summary>The column-scaled coefficient of a length calc(); 0 for a mix-less length.</summary>
    private static float PctPart(Length l) => l.Unit switch
    {
        LengthUnit.Percent => l.Value,
        LengthUnit.Calc => l.Pct,
        _ => 0,
    };

    /// <summary>
    /// Returns the index where the depth that started at the open paren returns to zero, or -1 if
    /// it never does, so "rotate(45deg" fails to parse.
    /// </summary>
    private static int MatchingParen(string v, int open)
    {
        int depth = 0;
        for (int i = open; i < v.Length; i++)
        {
            if (v[i] == '(')
            {
                depth++;
            }
            else if (v[i] == ')' && --depth == 0)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// A bare "0" is accepted before the length parser; auto is rejected because a transform needs
    /// a concrete length.
    /// </summary>
    private static bool TryLength(string s, float em, float rem, float vw, float vh, out Length len)
    {
        if (s == "0")
        {
            len = Length.Zero;
            return true;
        }

        return StyleResolver.TryParseLength(s, em, rem, out len, vw, vh) && !len.IsAuto;
    }

    /// <summary>
    /// A trailing % divides by 100; NaN and infinities are rejected by the finite check.
    /// </summary>
    private static bool TryNumber(string s, out float n)
    {
        if (s.EndsWith('%'))
        {
            bool ok = float.TryParse(s.AsSpan(0, s.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out n);
            // Dividing a failed parse result does no harm because ok is already false.
            n /= 100;
            return ok && float.IsFinite(n);
        }

        return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out n) && float.IsFinite(n);
    }

    /// <summary>A plain unitless number (rotate3d() vector components, matrix3d() arguments).</summary>
    private static bool TryPlainNumber(string s, out float n) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out n) && float.IsFinite(n);

    /// <summary>
    /// Only a bare "0" is accepted without a unit; any other unitless number fails.
    /// </summary>
    private static bool TryAngle(string s, out float degrees)
    {
        degrees = 0;
        if (s == "0")
        {
            return true;
        }

        // grad is 0.9deg.
        foreach ((string unit, float factor) in new (string, float)[]
            { ("deg", 1f), ("grad", 0.9f), ("rad", 180f / MathF.PI), ("turn", 360f) })
        {
            // Matching is case-sensitive. "grad" is checked before "rad", which matters because
            // "100grad" also ends in "rad"; the reverse order would read it as radians.
            if (s.EndsWith(unit, StringComparison.Ordinal))
            {
                // Degrees are assigned only after the parse and finite checks pass; the pattern
                // match always succeeds. For example, 0.25turn gives 90 and 200grad gives 180.
                return float.TryParse(s.AsSpan(0, s.Length - unit.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out float n)
                    && float.IsFinite(n) && (degrees = n * factor) is var _;
            }
        }

        return false;
    }

    /// <summary>
    /// Parses <c>transform-origin</c> into horizontal and vertical box-local
    /// offsets (default 50% 50%). The Z component is ignored. Percentages
    /// resolve against the element's width and height.
    /// </summary>
    public static bool TryParseOrigin(string v, float em, float rem, float vw, float vh, out Length x, out Length y)
    {
        // The 50% defaults stay for any axis that is not set below.
        x = y = new Length(50, LengthUnit.Percent);
        // Only space characters split the parts; more than three parts fails, and a third (Z) part
        // is never read.
        string[] p = v.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length is < 1 or > 3)
        {
            return false;
        }

        if (p.Length == 1)
        {
            Length one;
            // A lone vertical keyword sets y and leaves x at 50%.
            if (p[0] is "top" or "bottom")
            {
                y = Keyword(p[0])!.Value;
                return true;
            }

            // A lone left, center or right sets x; otherwise the part must be a length, which also
            // goes to x.
            return Keyword(p[0]) is { } k ? (one = k) is var _ && (x = one) is var __
                : TryLength(p[0], em, rem, vw, vh, out x);
        }

        // Two components, optionally swapped vertical-first.
        string a = p[0], b = p[1];
        // "top left" swaps to a = left and b = top, giving x 0% and y 0%.
        if (a is "top" or "bottom" || b is "left" or "right")
        {
            (a, b) = (b, a);
        }

        // Both parts must parse; on failure x or y may already hold a parsed value.
        return TryOriginValue(a, em, rem, vw, vh, out x) && TryOriginValue(b, em, rem, vw, vh, out y);
    }

    private static bool TryOriginValue(string s, float em, float rem, float vw, float vh, out Length len) =>
        Keyword(s) is { } k ? (len = k).GetType() == typeof(Length)
            : TryLength(s, em, rem, vw, vh, out len);

    /// <summary>Keyword positions as percentage lengths. Null for non-keywords.</summary>
    private static Length? Keyword(string s) => s switch
    {
        "left" or "top" => new(0, LengthUnit.Percent),
        "center" => new(50, LengthUnit.Percent),
        "right" or "bottom" => new(100, LengthUnit.Percent),
        _ => null,
    };

    /// <summary>
    /// True when the list cannot be flattened to a single affine matrix: a 3D
    /// rotation, a Z offset, a 3D scale, a matrix3d() or any perspective() entry.
    /// </summary>
    public static bool Has3D(TransformFn[] fns)
    {
        // Returns at the first entry that needs the 4×4 path; an empty array gives false.
        foreach (TransformFn f in fns)
        {
            if (f.Kind is TransformKind.Rotate3d or TransformKind.Perspective or TransformKind.Scale3d
                or TransformKind.Matrix3d ||
                (f.Kind == TransformKind.Translate && f.C != 0))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Composes the list into one object→parent matrix for a w×h border box,
    /// using the default 50% 50% origin. Functions compose in declaration
    /// order.
    /// </summary>
    public static Matrix ToMatrix(TransformFn[] fns, float w, float h)
    {
        // This overload passes no perspective, so null comes only from Flatten rejecting a
        // degenerate 4×4 result. For rotatex(90deg) the 2D columns become (1,0) and (0,0), the
        // determinant is 0, and the fallback Scale(0,0) collapses the box.
        return ToMatrix(fns, w, h, w * 0.5f, h * 0.5f, null) ?? Matrix.Scale(0, 0);
    }

    /// <summary>
    /// Matrix with an explicit transform-origin offset from the box top-left,
    /// and an optional parent perspective for the function list. With no
    /// perspective and no 3D functions this composes in the 2D affine plane
    /// (centred at the origin); anything else goes through the 4×4 path.
    /// </summary>
    public static Matrix? ToMatrix(TransformFn[] fns, float w, float h, float originX, float originY, (float D, float X, float Y)? perspective)
    {
        if (perspective == null && !Has3D(fns))
        {
            Matrix total = Matrix.Identity;
            // Steps are taken last to first and chained with Then; changing the walk direction or
            // the operand order changes the result for steps that do not commute, such as rotate
            // and translate.
            for (int i = fns.Length - 1; i >= 0; i--)
            {
                TransformFn f = fns[i];
                // This branch sees only Translate entries with C = 0, Scale, Rotate, Skew and
                // Matrix, which the default arm builds from A to F.
                Matrix step = f.Kind switch
                {
                    // A percentage translate is measured against the border
                    // box.
                    TransformKind.Translate => Matrix.Translate(f.PercentX ? f.A * w / 100f : f.A, f.PercentY ? f.B * h / 100f : f.B),
                    TransformKind.Scale => Matrix.Scale(f.A, f.B),
                    TransformKind.Rotate => Matrix.Rotate(f.A),
                    TransformKind.Skew => new Matrix(1, MathF.Tan(f.B * MathF.PI / 180), MathF.Tan(f.A * MathF.PI / 180), 1, 0, 0),
                    _ => new Matrix(f.A, f.B, f.C, f.D, f.E, f.F),
                };
                total = total.Then(step);
            }

            return total;
        }

        double[] total4 = Identity4();
        // The depth matrix is conjugated by a translation to (X,Y), so that point is the vanishing
        // point. Index 11 makes w' = 1 − z/D, so with D = 500 a point at z = 100 gets w' = 0.8 and
        // is enlarged by 1.25.
        if (perspective is { } pf)
        {
            double[] depth = Identity4();
            depth[11] = -1f / pf.D;
            total4 = Multiply(Multiply(Translate4(pf.X, pf.Y, 0), depth), Translate4(-pf.X, -pf.Y, 0));
        }

        // Right-multiplying gives P·F1·F2…, so with column vectors the last-declared function acts
        // on points first.
        foreach (TransformFn f in fns)
        {
            total4 = Multiply(total4, Step4(f, w, h));
        }

        // The centre is passed as an offset from the origin, which is 0,0 for the default 50% 50%.
        return Flatten(total4, w * 0.5f - originX, h * 0.5f - originY);
    }

    /// <summary>
    /// Column-major: element (row, col) is at col*4 + row, so the translation is in 12–14 and the w
    /// row is 3, 7, 11, 15.
    /// </summary>
    private static double[] Identity4() => [1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1];
    private static double[] Translate4(double x, double y, double z) { double[] m = Identity4(); m[12] = x; m[13] = y; m[14] = z; return m; }

    /// <summary>
    /// Returns the product a·b for column-major arrays; each r entry sums a's row against b's
    /// column.
    /// </summary>
    private static double[] Multiply(double[] a, double[] b)
    {
        double[] r = new double[16];
        for (int col = 0; col < 4; col++)
        {
            for (int row = 0; row < 4; row++)
            {
                double s = 0;
                for (int k = 0; k < 4; k++)
                {
                    s += a[k * 4 + row] * b[col * 4 + k];
                }

                r[col * 4 + row] = s;
            }
        }

        return r;
    }

    /// <summary>
    /// Builds one entry's 4×4; percentage translations resolve against w and h as in the 2D path.
    /// </summary>
    private static double[] Step4(TransformFn f, float w, float h)
    {
        double[] m = Identity4();
        switch (f.Kind)
        {
            case TransformKind.Translate:
                m[12] = f.PercentX ? f.A * w / 100f : f.A;
                m[13] = f.PercentY ? f.B * h / 100f : f.B;
                m[14] = f.C;
                break;
            case TransformKind.Scale:
                m[0] = f.A; m[5] = f.B;
                break;
            case TransformKind.Scale3d:
                m[0] = f.A; m[5] = f.B; m[10] = f.C;
                break;
            case TransformKind.Rotate:
                double rz = f.A * Math.PI / 180;
                // Row 1, column 0 holds +sin, matching a 2D rotation about Z.
                m[0] = m[5] = Math.Cos(rz); m[1] = Math.Sin(rz); m[4] = -m[1];
                break;
            case TransformKind.Skew:
                m[1] = Math.Tan(f.B * Math.PI / 180);
                m[4] = Math.Tan(f.A * Math.PI / 180);
                break;
            case TransformKind.Matrix:
                // matrix() a to f go into (0,1), (4,5) and (12,13), the two linear columns and the
                // translation.
                m[0] = f.A; m[1] = f.B; m[4] = f.C; m[5] = f.D; m[12] = f.E; m[13] = f.F;
                break;
            case TransformKind.Perspective:
                // A is at least 0.75, as clamped in TryFunction, so the division is finite.
                m[11] = -1f / f.A;
                break;
            case TransformKind.Matrix3d:
                for (int i = 0; i < 16; i++)
                {
                    // M is set for every Matrix3d entry TryFunction creates.
                    m[i] = f.M![i];
                }

                break;
            // A zero-length axis leaves the identity.
            case TransformKind.Rotate3d:
                double x = f.A, y = f.B, z = f.C;
                double len = Math.Sqrt(x * x + y * y + z * z);
                if (len != 0)
                {
                    x /= len; y /= len; z /= len;
                    double half = f.D * Math.PI / 360;
                    // s = sin(θ/2)·cos(θ/2) and t = sin²(θ/2) give the axis-angle rotation. Check:
                    // for axis (0,0,1) at 90deg, s = t = 0.5, so m0 = 0, m1 = 1 and m4 = −1, the
                    // same as Rotate 90.
                    double s = Math.Sin(half) * Math.Cos(half);
                    double t = Math.Sin(half) * Math.Sin(half);
                    m[0] = 1 - 2 * (y * y + z * z) * t;
                    m[1] = 2 * (x * y * t + z * s);
                    m[2] = 2 * (x * z * t - y * s);
                    m[4] = 2 * (x * y * t - z * s);
                    m[5] = 1 - 2 * (x * x + z * z) * t;
                    m[6] = 2 * (y * z * t + x * s);
                    m[8] = 2 * (x * z * t + y * s);
                    m[9] = 2 * (y * z * t - x * s);
                    m[10] = 1 - 2 * (x * x + y * y) * t;
                }

                break;
        }

        return m;
    }

    /// <summary>
    /// Collapses a 4×4 chain with origin folded in: pre/post translate by
    /// the origin, then the w-row division. Rejects singular or degenerate
    /// results so the painter never gets a NaN matrix.
    /// </summary>
    private static Matrix? Flatten(double[] t, double cx, double cy)
    {
        // d is the w of the centre point (cx, cy, 0, 1); a value ≤ 1e-3, or NaN, means the point
        // is at or behind the viewer, so null is returned.
        double d = t[3] * cx + t[7] * cy + t[15];
        if (!(d > 1e-3))
        {
            return null;
        }

        // (p, q) is the projected centre; a, b, c and e are the derivatives of the projected x and
        // y at that point. The affine result therefore matches the perspective map exactly at the
        // centre and only approximates it away from there.
        double ex = t[0] * cx + t[4] * cy + t[12], ey = t[1] * cx + t[5] * cy + t[13];
        double p = ex / d, q = ey / d;
        double a = (t[0] - p * t[3]) / d, c = (t[4] - p * t[7]) / d;
        double b = (t[1] - q * t[3]) / d, e = (t[5] - q * t[7]) / d;
        double g = p - a * cx - c * cy, h = q - b * cx - e * cy;
        // Very large scaling or a non-finite offset gives null.
        if (Math.Abs(a) + Math.Abs(b) + Math.Abs(c) + Math.Abs(e) > 10000 ||
            !double.IsFinite(g + h))
        {
            return null;
        }

        // A determinant below 1e-6 means the box collapses to a line or a point, so null is
        // returned.
        return Math.Abs(a * e - b * c) < 1e-6
            ? null
            : new Matrix((float)a, (float)b, (float)c, (float)e, (float)g, (float)h);
    }
}
