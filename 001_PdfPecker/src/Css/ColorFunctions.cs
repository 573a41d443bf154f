/*
 * Turns CSS colour functions (rgb, hsl, hwb, lab, lch, oklab, oklch, color(), color-mix and
 * light-dark) into a packed ARGB integer, and blends two colours in a named colour space. The
 * public TryParse lowercases the function name and calls the depth-tracked TryParse, which picks a
 * converter by name. Relative `from` syntax is rewritten as plain function text and parsed again.
 * Nested colour arguments go through TryParseAny, which either recurses into another function or
 * hands keywords and hex to CssColor.TryParse. While being worked on, colours are Rgba values
 * holding gamma-encoded sRGB doubles, and other spaces are reached through linear sRGB, XYZ and
 * static 3×3 matrices.
 */
using System.Globalization;
using System.Text;
using static PdfPecker.Css.ColorFunctions;

namespace PdfPecker.Css;

/// <summary>CSS4 colour functions for declarations.</summary>
internal static class ColorFunctions
{
    /// <summary>
    /// Each nested parse (a relative origin, a color-mix argument, a light-dark branch, a rebuilt
    /// relative string) adds one to the depth. Past this limit parsing fails, which bounds the
    /// recursion.
    /// </summary>
    const int MaxDepth = 8;

    /// <summary>
    /// Only the function name is lowercased here; TryComponent lowercases each argument token
    /// later. On failure the output is 0, and on success it is the clamped, rounded result of
    /// Rgba.ToArgb.
    /// </summary>
    public static bool TryParse(string fn, string args, uint current, out uint color)
    {
        color = 0;
        if (!TryParse(fn.ToLowerInvariant(), args, current, 0, out var c))
        {
            return false;
        }

        color = c.ToArgb();
        return true;
    }

    /// <summary>
    /// Text is treated as a function call only when the first '(' comes after at least one
    /// character and the text ends in ')'. For "hsl(0 100% 50%)" that gives the name "hsl" and the
    /// arguments "0 100% 50%". Anything else, including text that starts with '(', goes to
    /// CssColor.TryParse with the same current value.
    /// </summary>
    static bool TryParseAny(string value, uint current, int depth, out Rgba color)
    {
        color = default;
        var s = value.Trim();
        if (s.Length == 0 || depth > MaxDepth)
        {
            return false;
        }

        var paren = s.IndexOf('(');
        if (paren > 0 && s[^1] == ')')
        {
            return TryParse(s[..paren].Trim().ToLowerInvariant(), s[(paren + 1)..^1], current, depth, out color);
        }

        if (!CssColor.TryParse(s, current, out var argb))
        {
            return false;
        }

        color = Rgba.FromArgb(argb);
        return true;
    }

    /// <summary>
    /// This is the shared entry point for every level of recursion, so the depth check here covers
    /// the top-level call, the relative rewrite and nested arguments alike.
    /// </summary>
    static bool TryParse(string fn, string args, uint current, int depth, out Rgba color)
    {
        color = default;
        if (depth > MaxDepth)
        {
            return false;
        }

        // The mixing and dark/light helpers do not take origin colours, so never delegate them to Relative().
        if (fn is not ("color-mix" or "light-dark") && StartsWithWord(args, "from"))
        {
            return Relative(fn, args, current, depth, out color);
        }

        // Names not listed here fail. For light-dark the arguments must split into exactly two
        // top-level parts, and only the first part is parsed, one level deeper.
        return fn switch
        {
            "rgb" or "rgba" => Rgb(args, out color),
            "hsl" or "hsla" => Hsl(args, out color),
            "hwb" => Hwb(args, out color),
            "lab" or "lch" or "oklab" or "oklch" => LabLike(fn, args, out color),
            "color" => ColorFn(args, out color),
            "color-mix" => Mix(args, current, depth, out color),
            "light-dark" => CssParser.SplitTopLevel(args, ',') is { Count: 2 } parts &&
                            TryParseAny(parts[0], current, depth + 1, out color),
            _ => false
        };
    }

    /// <summary>
    /// Channels are 0..1 sRGB fractions. They may fall outside that range or be NaN until ToArgb
    /// clamps them.
    /// </summary>
    internal readonly record struct Rgba(double R, double G, double B, double A)
    {
        public uint ToArgb()
        {
            // NaN becomes 0, the value is clamped to 0..1, then scaled to 0..255 and rounded half
            // to even, so 0.5 → 127.5 → 128.
            static uint C(double v) => (uint)Math.Round(Math.Clamp(double.IsNaN(v) ? 0 : v, 0, 1) * 255);
            // Alpha goes in the top byte, then red, green and blue, so opaque red is 0xFFFF0000.
            return C(A) << 24 | C(R) << 16 | C(G) << 8 | C(B);
        }

        /// <summary>
        /// The inverse of ToArgb. The top byte needs no mask because shifting a uint right by 24
        /// leaves only 8 bits.
        /// </summary>
        public static Rgba FromArgb(uint c) =>
            new((c >> 16 & 0xFF) / 255d, (c >> 8 & 0xFF) / 255d, (c & 0xFF) / 255d, (c >> 24) / 255d);
    }

    /// <summary>
    /// None marks the `none` keyword, which takes the value 0 and is handled separately for alpha
    /// and in comma syntax.
    /// </summary>
    enum Kind : byte
    {
        Number,
        Percent,
        Angle,
        None
    }

    readonly record struct Component(double Value, Kind Kind);

    // Splits off a `/ alpha` suffix and parses the channel or coordinate list.
    static bool Components(string args, bool legacy, out Component[] comps, out Component? alpha)
    {
        // For both syntaxes the result is exactly three components plus an optional alpha.
        // Relative `from` text is turned down here because Relative rewrites it before any
        // converter is reached.
        comps = [];
        alpha = null;
        var s = args.Trim();
        if (s.StartsWith("from ", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var cs = new List<Component>(4);

        // Legacy comma syntax: rgba(255, 0, 0, .5).
        if (s.IndexOf(',') >= 0)
        {
            // Commas are allowed only for rgb/rgba and hsl/hsla, which pass legacy = true. hwb,
            // lab-like functions and color() fail on any comma.
            if (!legacy)
            {
                return false;
            }

            var parts = CssParser.SplitTopLevel(s, ',');
            // Comma syntax needs three channels, or four when the last one is alpha.
            if (parts.Count is < 3 or > 4)
            {
                return false;
            }

            foreach (var t in parts)
            {
                // `none` is rejected in comma syntax but accepted in space syntax.
                if (!TryComponent(t.Trim(), out var c) || c.Kind == Kind.None)
                {
                    return false;
                }

                cs.Add(c);
            }

            // A fourth comma item becomes the alpha and is removed, so comps always holds three
            // entries.
            if (cs.Count == 4)
            {
                alpha = cs[3];
                cs.RemoveAt(3);
            }

            comps = [.. cs];
            return true;
        }

        var main = s;
        string? al = null;
        // The space form is split at its first top-level '/': "10 20 30 / 50%" becomes main "10 20
        // 30 " and alpha "50%".
        SplitAlpha(s, out main, out al);
        foreach (var t in CssParser.Tokens(main))
        {
            if (!TryComponent(t, out var c))
            {
                return false;
            }

            cs.Add(c);
        }

        // Space syntax needs exactly three channel tokens, whether or not an alpha follows.
        if (cs.Count != 3)
        {
            return false;
        }

        if (al is not null)
        {
            if (!TryComponent(al, out var a))
            {
                return false;
            }

            alpha = a;
        }

        comps = [.. cs];
        return true;
    }

    /// <summary>
    /// Parentheses are counted so that a slash inside a nested call such as calc(1/2) is not taken
    /// as the alpha separator. Only the first top-level slash counts. With no slash, main is the
    /// whole string and alpha is null.
    /// </summary>
    static void SplitAlpha(string s, out string main, out string? alpha)
    {
        main = s;
        alpha = null;
        var depth = 0;
        for (var j = 0; j < s.Length; j++)
        {
            if (s[j] == '(')
            {
                depth++;
            }
            else if (s[j] == ')')
            {
                depth--;
            }
            else if (s[j] == '/' && depth == 0)
            {
                main = s[..j];
                alpha = s[(j + 1)..].Trim();
                break;
            }
        }
    }

    static bool StartsWithWord(string s, string word)
    {
        // The word must be followed by whitespace, so "fromage" and a bare "from" both return
        // false. The match ignores case.
        var t = s.AsSpan().TrimStart();
        return t.Length > word.Length && t.StartsWith(word, StringComparison.OrdinalIgnoreCase) &&
               char.IsWhiteSpace(t[word.Length]);
    }

    // CSS Color 5 relative syntax: `from <origin>` supplies defaults for each channel which the rest of
    // the function references by their channel names. The origin is rebuilt as the space's normalised
    // channel syntax and the defaults are substituted textually, so channel types are respected.
    static bool Relative(string fn, string args, uint current, int depth, out Rgba color)
    {
        // The caller has already seen "from" as the first word, so the four characters after
        // TrimStart are skipped before the origin and channel tokens are split off.
        color = default;
        SplitAlpha(args.TrimStart()[4..].Trim(), out var main, out var alpha);
        var tokens = CssParser.Tokens(main);
        // The first token is the origin colour. It is parsed one level deeper and may itself be a
        // function or a keyword.
        if (tokens.Count < 1 || !TryParseAny(tokens[0], current, depth + 1, out var origin))
        {
            return false;
        }

        var i = 1;
        string? space = null;
        if (fn == "color")
        {
            // For color() the second token names the target space, and the channel tokens start
            // after it.
            if (tokens.Count < 2)
            {
                return false;
            }

            space = tokens[1].ToLowerInvariant();
            i = 2;
        }

        // Exactly three channel tokens must follow the origin (and the space, for color()).
        if (!Channels(fn, space, origin, out var names, out var values) || tokens.Count - i != 3)
        {
            return false;
        }

        // Builds plain syntax for the same function. For origin red and channel tokens "b g r" in
        // rgb(), the text becomes "0 0 255 / 1", which parses as opaque blue.
        var sb = new StringBuilder();
        if (space is not null)
        {
            sb.Append(space).Append(' ');
        }

        for (var j = 0; j < 3; j++)
        {
            var o = Substitute(tokens[i + j], names, values);
            if (o is null)
            {
                return false;
            }

            sb.Append(o).Append(' ');
        }

        // An alpha is always written. Without an explicit one, the origin's own alpha is carried
        // over.
        sb.Append("/ ");
        if (alpha is null)
        {
            sb.Append(Format(origin.A));
        }
        else
        {
            var o = Substitute(alpha, names, values);
            if (o is null)
            {
                return false;
            }

            sb.Append(o);
        }

        // The rebuilt text no longer begins with "from", so this call goes straight to the normal
        // converter.
        return TryParse(fn, sb.ToString(), current, depth + 1, out color);
    }

    // Channel names with their values for the function being evaluated.
    static bool Channels(string fn, string? space, Rgba origin, out string[] names, out double[] values)
    {
        // The values use the scale the plain syntax expects for bare numbers: rgb channels 0..255,
        // and hsl and hwb saturation, lightness, whiteness and blackness as 0..100.
        names = [];
        values = [];
        switch (fn)
        {
            case "rgb" or "rgba":
                names = ["r", "g", "b"];
                values = [origin.R * 255, origin.G * 255, origin.B * 255];
                break;
            case "hsl" or "hsla":
                // RgbToHsl gives hue in degrees (NaN for greys) and s and l as 0..1 fractions,
                // which are multiplied by 100 below.
                var (h, s, l) = RgbToHsl(origin.R, origin.G, origin.B);
                names = ["h", "s", "l"];
                values = [h, s * 100, l * 100];
                break;
            case "hwb":
                // TryToSpace returns hwb as [w, b, h], so it is reordered here into the h, w, b
                // order of the function's own syntax.
                if (!TryToSpace("hwb", origin, out var hw, out _))
                {
                    return false;
                }

                names = ["h", "w", "b"];
                values = [hw[2], hw[0] * 100, hw[1] * 100];
                break;
            case "lab" or "oklab":
                if (!TryToSpace(fn, origin, out var lab, out _))
                {
                    return false;
                }

                names = ["l", "a", "b"];
                values = lab;
                break;
            case "lch" or "oklch":
                if (!TryToSpace(fn, origin, out var lch, out _))
                {
                    return false;
                }

                names = ["l", "c", "h"];
                values = lch;
                break;
            case "color":
                if (space is null || !TryToSpace(space, origin, out var c, out _))
                {
                    return false;
                }

                // Spaces whose names start with "xyz" use the channel names x, y, z; every other
                // color() space uses r, g, b.
                names = space.StartsWith("xyz", StringComparison.Ordinal) ? ["x", "y", "z"] : ["r", "g", "b"];
                values = c;
                break;
            default:
                return false;
        }

        // Extend with the alpha channel and force finite values so the substituted text parses.
        names = [.. names, "alpha"];
        // A NaN hue from an achromatic origin becomes 0 through Finite, so the substituted text is
        // always numeric. Alpha is taken from the origin as it is.
        values = [Finite(values[0]), Finite(values[1]), Finite(values[2]), origin.A];
        return true;
    }

    static double Finite(double v) => double.IsFinite(v) ? v : 0;

    // Replaces channel references in a component expression with their normalised values.
    static string? Substitute(string component, string[] names, double[] values)
    {
        // The component is scanned character by character. Identifiers are copied, replaced by a
        // channel value, or rejected, and all other characters are copied unchanged.
        var sb = new StringBuilder(component.Length + 8);
        var i = 0;
        var n = component.Length;
        while (i < n)
        {
            var ch = component[i];
            // An identifier starts at a letter, or at '-' followed by a letter.
            var start = char.IsLetter(ch) || (ch == '-' && i + 1 < n && char.IsLetter(component[i + 1]));
            // Letters right after a digit, letter, '-', '.', '%' or '_' belong to the previous
            // token, so unit suffixes like "deg" in "10deg" are copied unchanged.
            if (!start || (i > 0 && (char.IsLetterOrDigit(component[i - 1]) ||
                                     component[i - 1] is '-' or '.' or '%' or '_')))
            {
                sb.Append(ch);
                i++;
                continue;
            }

            var start2 = i;
            while (i < n && (char.IsLetterOrDigit(component[i]) || component[i] is '-' or '_'))
            {
                i++;
            }

            var ident = component[start2..i];
            // An identifier followed by '(' is a function name such as calc, and it is copied
            // without being matched against channel names.
            if (i < n && component[i] == '(')
            {
                sb.Append(ident); // a function name, left for the parser to validate
                continue;
            }

            var idx = Array.FindIndex(names, x => x.Equals(ident, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
            {
                // A component that is only a channel name gets the bare number. Inside a larger
                // expression a negative value is wrapped in parentheses, e.g. "calc(50 - a)" with
                // a = -3 becomes "calc(50 - (-3))".
                var parenthesise = start2 == 0 && i == n;
                var f = Format(values[idx]);
                sb.Append(parenthesise || values[idx] >= 0 ? f : "(" + f + ")");
                continue;
            }

            // Apart from channel names, only these keywords and math constants may appear. Any
            // other identifier makes the whole substitution return null, and the relative colour
            // fails.
            if (ident.ToLowerInvariant() is not ("none" or "down" or "pi" or "up" or "e" or "infinity" or "-infinity"
                or "nearest" or "to-zero"))
            {
                return null;
            }

            sb.Append(ident);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Uses invariant culture, at most ten decimals and no exponent form. For example
    /// 0.1234567890123 is written as "0.123456789", and a value of 1 as "1".
    /// </summary>
    static string Format(double v) => v.ToString("0.##########", CultureInfo.InvariantCulture);

    static bool TryComponent(string tok, out Component c)
    {
        c = default;
        // Lowercasing here means the suffix checks below (%, deg, grad, rad, turn) can compare
        // with case.
        var s = tok.Trim().ToLowerInvariant();
        if (s.Length == 0)
        {
            return false;
        }

        if (s == "none")
        {
            c = new Component(0, Kind.None);
            return true;
        }

        // A math expression is tried first as an angle, then as a plain number. Either way it is
        // never given the Percent kind.
        if (CssMath.HasMath(s))
        {
            if (CssMath.TryParseAngle(s, out var da))
            {
                c = new Component(da, Kind.Angle);
                return true;
            }

            if (CssMath.TryParseNumber(s, out var dn))
            {
                c = new Component(dn, Kind.Number);
                return true;
            }

            return false;
        }

        // For "50%" the number before the sign is kept unscaled (50) with the Percent kind. Num
        // and Alpha later apply the scale that fits each channel.
        if (s.EndsWith('%'))
        {
            if (!double.TryParse(s.AsSpan(0, s.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture,
                    out var p))
            {
                return false;
            }

            c = new Component(p, Kind.Percent);
            return true;
        }

        if (TryAngle(s, out var d))
        {
            c = new Component(d, Kind.Angle);
            return true;
        }

        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
        {
            return false;
        }

        c = new Component(v, Kind.Number);
        return true;
    }

    /// <summary>
    /// Multipliers convert to degrees: 1 for deg, 0.9 for grad, 180/π for rad and 360 for turn, so
    /// "0.5turn" gives 180. "grad" is checked before "rad" because "100grad" also ends in "rad".
    /// The first matching suffix decides the result, and a bad number before it fails without
    /// trying other units.
    /// </summary>
    internal static bool TryAngle(string t, out double degrees)
    {
        degrees = 0;
        foreach (var (unit, mul) in new[]
                 {("deg", 1.0), ("grad", 360.0 * 0.9 / 360), ("rad", 360.0 / (2 * Math.PI)), ("turn", 360.0)})
        {
            if (!t.EndsWith(unit, StringComparison.Ordinal))
            {
                continue;
            }

            if (!double.TryParse(t.AsSpan(0, t.Length - unit.Length), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var v))
            {
                return false;
            }

            degrees = v * mul;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A missing alpha means opaque (1), a percentage is divided by 100, and none gives 0. Callers
    /// clamp the result to 0..1.
    /// </summary>
    static double Alpha(Component? a) => a is not { } c ? 1 : c.Kind switch
    {
        Kind.Percent => c.Value / 100,
        Kind.None => 0,
        _ => c.Value
    };

    // Resolves a numeric component, with `hundredPercent` being the value 100% maps to.
    static double Num(Component c, double hundredPercent) =>
        c.Kind == Kind.Percent ? c.Value / 100 * hundredPercent : c.Value;

    /// <summary>
    /// Percentages are not valid hues. They give NaN, which every caller turns into a parse
    /// failure. Num, just above, scales a percentage by the value 100% maps to, so 50% of 255 is
    /// 127.5.
    /// </summary>
    static double Hue(Component c) => c.Kind is Kind.Number or Kind.Angle or Kind.None ? c.Value : double.NaN;

    static bool Rgb(string args, out Rgba color)
    {
        color = default;
        if (!Components(args, true, out var c, out var al))
        {
            return false;
        }

        // Each channel is normalised by 255 but not clamped, so rgb(300 0 0) keeps R = 300/255
        // until ToArgb clamps it. "50%" and "127.5" give the same 0.5.
        color = new Rgba(Num(c[0], 255) / 255, Num(c[1], 255) / 255, Num(c[2], 255) / 255,
            Math.Clamp(Alpha(al), 0, 1));
        return true;
    }

    static bool Hsl(string args, out Rgba color)
    {
        color = default;
        if (!Components(args, true, out var c, out var al))
        {
            return false;
        }

        var h = Hue(c[0]);
        if (double.IsNaN(h))
        {
            return false;
        }

        // Saturation and lightness accept a number or a percentage with the same meaning, so "50"
        // and "50%" both become 0.5.
        var s = Num(c[1], 100) / 100;
        var l = Num(c[2], 100) / 100;
        var (r, g, b) = HslToRgb(h, s, l);
        color = new Rgba(r, g, b, Math.Clamp(Alpha(al), 0, 1));
        return true;
    }

    // Hue is in degrees, s and l are 0..1.
    static (double R, double G, double B) HslToRgb(double h, double s, double l)
    {
        // This is the CSS sample-code form, with n = 0, 8, 4 for red, green and blue. For h = 120,
        // s = 1, l = 0.5, red has k = 4 → 0, green has k = 0 → 1 and blue has k = 8 → 0, giving
        // pure green.
        static double F(double n, double h, double s, double l)
        {
            var k = (n + h / 30) % 12;
            var a = s * Math.Min(l, 1 - l);
            return l - a * Math.Max(-1, Math.Min(Math.Min(k - 3, 9 - k), 1));
        }

        // Hue is folded into 0..360 so negative angles work, e.g. -30 → 330. Only saturation is
        // clamped; lightness passes through unclamped.
        h = (h % 360 + 360) % 360;
        s = Math.Clamp(s, 0, 1);
        return (F(0, h, s, l), F(8, h, s, l), F(4, h, s, l));
    }

    static (double H, double S, double L) RgbToHsl(double r, double g, double b)
    {
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        // The hue stays NaN for greys (max equals min), which marks it as missing for
        // interpolation. Saturation is forced to 0 at black and white, where the division would be
        // by zero.
        double h = double.NaN, s = 0, l = (min + max) / 2;
        var d = max - min;
        if (d != 0)
        {
            s = l is 0 or 1 ? 0 : (max - l) / Math.Min(l, 1 - l);
            if (max == r)
            {
                // Hue is computed in sixths of the circle and then multiplied by 60. For (1, 0,
                // 0): d = 1, l = 0.5, s = 1 and h = 0.
                h = (g - b) / d + (g < b ? 6 : 0);
            }
            else if (max == g)
            {
                h = (b - r) / d + 2;
            }
            else
            {
                h = (r - g) / d + 4;
            }

            h *= 60;
        }

        return (h, s, l);
    }

    static bool Hwb(string args, out Rgba color)
    {
        color = default;
        // Passing legacy = false means hwb takes only space-separated syntax.
        if (!Components(args, false, out var c, out var al))
        {
            return false;
        }

        var h = Hue(c[0]);
        if (double.IsNaN(h))
        {
            return false;
        }

        var w = Num(c[1], 100) / 100;
        var bl = Num(c[2], 100) / 100;
        var (r, g, b) = HwbToRgb(h, w, bl);
        color = new Rgba(r, g, b, Math.Clamp(Alpha(al), 0, 1));
        return true;
    }

    static (double R, double G, double B) HwbToRgb(double h, double w, double bl)
    {
        // When whiteness plus blackness is at least 1 the result is grey, normalised between the
        // two: w = 0.6, bl = 0.6 gives 0.5 on every channel.
        if (w + bl >= 1)
        {
            var g = w / (w + bl);
            return (g, g, g);
        }

        // Otherwise the fully saturated hue is scaled by the room left (1 − w − bl) and lifted by
        // w.
        var (r, gg, b) = HslToRgb(h, 1, 0.5);
        var f = 1 - w - bl;
        return (r * f + w, gg * f + w, b * f + w);
    }

    static bool LabLike(string fn, string args, out Rgba color)
    {
        color = default;
        if (!Components(args, false, out var c, out var al))
        {
            return false;
        }

        // Alpha is resolved once, before the per-function branch, because every branch uses it the
        // same way.
        var alpha = Math.Clamp(Alpha(al), 0, 1);
        Rgba res;
        switch (fn)
        {
            case "lab":
            {
                // CSS Color 4 Lab: L 0..100, a/b with ±125 per 100%, D50 reference white.
                var l = Math.Clamp(Num(c[0], 100), 0, 100);
                var a = Num(c[1], 125);
                var b = Num(c[2], 125);
                var (r, g, b2) = FromXyzD50(LabToXyzD50(l, a, b));
                res = new Rgba(r, g, b2, alpha);
                break;
            }
            case "lch":
            {
                // For lch, 100% chroma is 150. Negative chroma is clamped to 0 and lightness to
                // 0..100, like lab.
                var l = Math.Clamp(Num(c[0], 100), 0, 100);
                var ch = Math.Max(0, Num(c[1], 150));
                var h = Hue(c[2]);
                if (double.IsNaN(h))
                {
                    return false;
                }

                var (a, b) = Polar(ch, h); // hue in degrees for lch()/oklch()
                var (r, g, b2) = FromXyzD50(LabToXyzD50(l, a, b));
                res = new Rgba(r, g, b2, alpha);
                break;
            }
            case "oklab":
            {
                // For oklab and oklch, lightness 100% is 1 and clamped to 0..1, while a, b and
                // chroma treat 100% as 0.4.
                var l = Math.Clamp(Num(c[0], 1), 0, 1);
                var a = Num(c[1], 0.4);
                var b = Num(c[2], 0.4);
                var (r, g, b2) = Gamma(OklabToLinear(l, a, b));
                res = new Rgba(r, g, b2, alpha);
                break;
            }
            // LabLike is reached only for lab, lch, oklab and oklch, so this branch always handles
            // oklch.
            default: // oklch
            {
                var l = Math.Clamp(Num(c[0], 1), 0, 1);
                var ch = Math.Max(0, Num(c[1], 0.4));
                var h = Hue(c[2]);
                if (double.IsNaN(h))
                {
                    return false;
                }

                var (a, b) = Polar(ch, h);
                var (r, g, b2) = Gamma(OklabToLinear(l, a, b));
                res = new Rgba(r, g, b2, alpha);
                break;
            }
        }

        color = res;
        return true;
    }

    static (double A, double B) Polar(double chroma, double hueDeg)
    {
        // Converts the hue to radians before taking cos and sin, so a = C·cos h and b = C·sin h.
        var h = hueDeg * Math.PI / 180;
        return (chroma * Math.Cos(h), chroma * Math.Sin(h));
    }

    static bool ColorFn(string args, out Rgba color)
    {
        color = default;
        var s = args.Trim();
        var sp = 0;
        // The space name is the run of characters up to the first whitespace. In "display-p3 1 0
        // 0" it is "display-p3", and the rest goes to Components.
        while (sp < s.Length && !char.IsWhiteSpace(s[sp]))
        {
            sp++;
        }

        var space = s[..sp].ToLowerInvariant();
        if (!Components(s[sp..], false, out var c, out var al))
        {
            return false;
        }

        // Every color() channel treats 100% as 1. Only the rectangular spaces in TryFromSpace are
        // accepted, so a polar or Lab name here fails.
        var (r, g, b) = (Num(c[0], 1), Num(c[1], 1), Num(c[2], 1));
        if (!TryFromSpace(space, (r, g, b), out var rgb))
        {
            return false;
        }

        color = new Rgba(rgb.R, rgb.G, rgb.B, Math.Clamp(Alpha(al), 0, 1));
        return true;
    }

    static bool Mix(string args, uint current, int depth, out Rgba color)
    {
        color = default;
        // The text must split into exactly three top-level parts: the "in <space> [<method> hue]"
        // head and two colour arguments.
        var parts = CssParser.SplitTopLevel(args, ',');
        if (parts.Count != 3)
        {
            return false;
        }

        var head = CssParser.Tokens(parts[0].Trim().ToLowerInvariant());
        if (head.Count < 2 || head[0] != "in")
        {
            return false;
        }

        var space = head[1];
        var arc = "shorter";
        // A hue method is read only in the four-word form ending in "hue". Its word is not
        // checked, and MixHue treats unknown methods as "shorter".
        if (head.Count == 4 && head[3] == "hue")
        {
            arc = head[2];
        }
        else if (head.Count != 2)
        {
            return false;
        }

        if (!MixArg(parts[1], current, depth, out var c1, out var p1) ||
            !MixArg(parts[2], current, depth, out var c2, out var p2))
        {
            return false;
        }

        // Missing percentages are filled in: both missing gives 50/50, and one missing gives 100
        // minus the other. So "red 30%, blue" becomes 30 and 70.
        if (p1 is null && p2 is null)
        {
            p1 = p2 = 50;
        }
        else if (p1 is null)
        {
            p1 = 100 - p2;
        }
        else if (p2 is null)
        {
            p2 = 100 - p1;
        }

        var w1 = p1.Value;
        var w2 = p2.Value;
        if (w1 < 0 || w2 < 0)
        {
            return false;
        }

        var total = w1 + w2;
        if (total <= 0)
        {
            return false;
        }

        // When the percentages add up to less than 100, the result's alpha is reduced in
        // proportion: "red 20%, blue 20%" mixes halfway (amount 0.5) and then multiplies alpha by
        // 0.4. Sums above 100 only renormalise the weights.
        var scale = total < 100 ? total / 100 : 1;
        var amount = w2 / total;
        if (!TryInterpolate(c1, c2, amount, space, arc, out color))
        {
            return false;
        }

        color = color with { A = Math.Clamp(color.A * scale, 0, 1) };
        return true;
    }

    internal static bool IsInterpolationSpace(string space, out bool polar)
    {
        // A zero Rgba is converted only to learn whether the space name is known and whether its
        // last component is a hue.
        return TryToSpace(space, default, out _, out polar);
    }

    internal static uint Interpolate(uint from, uint to, double t, string space, string hueMethod)
    {
        // If the space name is unknown, the result jumps from one input to the other at t = 0.5
        // instead of blending.
        return TryInterpolate(Rgba.FromArgb(from), Rgba.FromArgb(to), t, space, hueMethod, out var v)
            ? v.ToArgb()
            : (t < 0.5 ? from : to);
    }

    static bool TryInterpolate(Rgba c1, Rgba c2, double t, string space, string hueMethod, out Rgba color)
    {
        color = default;
        // Both colours are converted into the same space. Polar spaces keep their hue in the last
        // of the three components, which the loop below relies on.
        if (!TryToSpace(space, c1, out var a, out var polar) || !TryToSpace(space, c2, out var b, out _))
        {
            return false;
        }

        // Interpolation happens premultiplied by alpha, so fully transparent components do not taint the mix.
        var alpha = c1.A * (1 - t) + c2.A * t;
        var mixed = new double[3];
        for (var j = 0; j < 3; j++)
        {
            if (polar && j == 2)
            {
                // Hues are interpolated directly with the chosen method and are not premultiplied.
                mixed[j] = MixHue(a[j], b[j], t, hueMethod);
            }
            else
            {
                var p1 = a[j] * c1.A;
                var p2 = b[j] * c2.A;
                var v = p1 * (1 - t) + p2 * t;
                // Example: opaque red (R = 1) mixed halfway with fully transparent black gives
                // alpha 0.5, premultiplied R = 0.5 and un-premultiplied R = 1, so the transparent
                // colour does not darken the result. At zero alpha every channel becomes 0.
                mixed[j] = alpha > 0 ? v / alpha : 0;
            }
        }

        if (!TryFromSpaceVector(space, mixed, out var rgb))
        {
            return false;
        }

        color = new Rgba(rgb.R, rgb.G, rgb.B, Math.Clamp(alpha, 0, 1));
        return true;
    }

    static bool MixArg(string part, uint current, int depth, out Rgba color, out double? percent)
    {
        color = default;
        percent = null;
        string? csText = null;
        // At most one percentage and one colour are taken from the tokens. A math expression that
        // resolves to a percentage unit also counts as the percentage.
        foreach (var t in CssParser.Tokens(part.Trim()))
        {
            if (t.EndsWith('%') && percent is null &&
                double.TryParse(t.AsSpan(0, t.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture,
                    out var p))
            {
                percent = p;
                continue;
            }

            if (CssMath.HasMath(t) && percent is null &&
                CssMath.TryParseLength(t, 12, 12, 0, 0, out var len) && len.Unit == LengthUnit.Percent)
            {
                percent = len.Value;
                continue;
            }

            // A second colour token, or a second percentage that falls through to this point,
            // makes the argument invalid.
            if (csText is not null)
            {
                return false;
            }

            csText = t;
        }

        // The pattern reads as "percent is null, or lies between 0 and 100". The colour text is
        // parsed one level deeper.
        return csText is not null && percent is null or >= 0 and <= 100 &&
               TryParseAny(csText, current, depth + 1, out color);
    }

    static double MixHue(double h1, double h2, double t, string method)
    {
        // A NaN (missing) hue takes the other colour's hue, so mixing grey with red keeps red's
        // hue.
        if (double.IsNaN(h1))
        {
            return h2;
        }

        if (double.IsNaN(h2))
        {
            return h1;
        }

        // Both hues are folded into 0..360 before the arc is chosen. The result can reach or pass
        // 360, which later conversions wrap.
        h1 = (h1 % 360 + 360) % 360;
        h2 = (h2 % 360 + 360) % 360;
        var delta = h2 - h1;
        // Example with h1 = 350 and h2 = 10: shorter (the default) lifts h2 to 370, so the
        // midpoint is 360. With h1 = 10 and h2 = 20, longer lifts h1 to 370, so the midpoint is
        // 195. Increasing lifts h2 only when it is smaller, and decreasing lifts h1 only when h2
        // is larger.
        switch (method)
        {
            case "longer":
                if (delta > 0 && delta < 180)
                {
                    h1 += 360;
                }
                else if (delta > -180 && delta <= 0)
                {
                    h2 += 360;
                }

                break;
            case "increasing":
                if (delta < 0)
                {
                    h2 += 360;
                }

                break;
            case "decreasing":
                if (delta > 0)
                {
                    h1 += 360;
                }

                break;
            default:
                if (delta > 180)
                {
                    h1 += 360;
                }
                else if (delta < -180)
                {
                    h2 += 360;
                }

                break;
        }

        return h1 * (1 - t) + h2 * t;
    }

    // Converts a rendered sRGB colour (0..1 per channel) into the given space's normalised components.
    static bool TryToSpace(string space, Rgba c, out double[] v, out bool polar)
    {
        // Linear-light values are computed up front for every space. The hsl and hwb results put
        // hue last so that the polar interpolation index is 2 throughout.
        polar = false;
        v = [];
        var r = Linear(c.R);
        var g = Linear(c.G);
        var b = Linear(c.B);
        switch (space)
        {
            case "srgb":
                v = [c.R, c.G, c.B];
                return true;
            case "srgb-linear":
                v = [r, g, b];
                return true;
            case "display-p3":
            {
                // display-p3, a98-rgb and rec2020 go linear sRGB → XYZ D65 → that space's linear
                // RGB → its own transfer function.
                var (x, y, z) = Mul(XyzToLinP3, Mul(LinSrgbToXyz, (r, g, b)));
                v = [Encode(x), Encode(y), Encode(z)];
                return true;
            }
            case "a98-rgb":
            {
                var (x, y, z) = Mul(XyzToLinA98, Mul(LinSrgbToXyz, (r, g, b)));
                v = [A98Encode(x), A98Encode(y), A98Encode(z)];
                return true;
            }
            case "prophoto-rgb":
            {
                // ProPhoto is defined against D50, so XYZ is first adapted from D65 with the
                // Bradford matrix.
                var d50 = Mul(D65ToD50, Mul(LinSrgbToXyz, (r, g, b)));
                var (x, y, z) = Mul(XyzD50ToLinProPhoto, d50);
                v = [ProPhotoEncode(x), ProPhotoEncode(y), ProPhotoEncode(z)];
                return true;
            }
            case "rec2020":
            {
                var (x, y, z) = Mul(XyzToLinRec2020, Mul(LinSrgbToXyz, (r, g, b)));
                v = [Rec2020Encode(x), Rec2020Encode(y), Rec2020Encode(z)];
                return true;
            }
            case "xyz-d65" or "xyz":
            {
                var (x, y, z) = Mul(LinSrgbToXyz, (r, g, b));
                v = [x, y, z];
                return true;
            }
            case "xyz-d50":
            {
                var (x, y, z) = Mul(D65ToD50, Mul(LinSrgbToXyz, (r, g, b)));
                v = [x, y, z];
                return true;
            }
            case "lab" or "lch":
            {
                // Lab and LCH are built from D50-adapted XYZ. Chroma at or below the threshold
                // marks the LCH hue as missing (NaN).
                var (l, ca, cb) = XyzD50ToLab(Mul(D65ToD50, Mul(LinSrgbToXyz, (r, g, b))));
                if (space == "lab")
                {
                    v = [l, ca, cb];
                }
                else
                {
                    polar = true;
                    v = ToPolar(l, ca, cb, 0.0015);
                }

                return true;
            }
            case "oklab" or "oklch":
            {
                var (l, ca, cb) = LinearToOklab((r, g, b));
                if (space == "oklab")
                {
                    v = [l, ca, cb];
                }
                else
                {
                    polar = true;
                    v = ToPolar(l, ca, cb, 0.000004);
                }

                return true;
            }
            case "hsl":
            {
                var (h, s, l) = RgbToHsl(c.R, c.G, c.B);
                polar = true;
                // HSL is stored as [s, l, h], and its hue is NaN for greys.
                v = [s, l, h];
                return true;
            }
            case "hwb":
            {
                var h = RgbToHsl(c.R, c.G, c.B).H;
                var w = Math.Min(c.R, Math.Min(c.G, c.B));
                var bl = 1 - Math.Max(c.R, Math.Max(c.G, c.B));
                polar = true;
                // HWB is stored as [w, b, h]. The hue is dropped (NaN) when whiteness plus
                // blackness reaches 1, because the colour is then a pure grey.
                v = [w, bl, w + bl >= 1 ? double.NaN : h];
                return true;
            }
            default:
                return false;
        }
    }

    static double[] ToPolar(double l, double a, double b, double achromatic)
    {
        var chroma = Math.Sqrt(a * a + b * b);
        // Atan2 gives degrees in −180..180, which adding 360 and taking the remainder moves into
        // 0..360. Chroma at or below the achromatic threshold gives a NaN hue.
        var hue = chroma <= achromatic ? double.NaN : (Math.Atan2(b, a) * 180 / Math.PI + 360) % 360;
        return [l, chroma, hue];
    }

    static bool TryFromSpaceVector(string space, double[] v, out (double R, double G, double B) rgb)
    {
        // The vector must be laid out as TryToSpace produces it. For polar spaces a NaN hue
        // becomes zero a/b, or hue 0 for hsl and hwb.
        rgb = default;
        switch (space)
        {
            case "lab":
                rgb = FromXyzD50(LabToXyzD50(v[0], v[1], v[2]));
                return true;
            case "lch":
            {
                var (a, b) = double.IsNaN(v[2]) ? (0d, 0d) : Polar(v[1], v[2]);
                rgb = FromXyzD50(LabToXyzD50(v[0], a, b));
                return true;
            }
            case "oklab":
                rgb = Gamma(OklabToLinear(v[0], v[1], v[2]));
                return true;
            case "oklch":
            {
                var (a, b) = double.IsNaN(v[2]) ? (0d, 0d) : Polar(v[1], v[2]);
                rgb = Gamma(OklabToLinear(v[0], a, b));
                return true;
            }
            case "hsl":
                rgb = HslToRgb(double.IsNaN(v[2]) ? 0 : v[2], v[0], v[1]);
                return true;
            case "hwb":
                rgb = HwbToRgb(double.IsNaN(v[2]) ? 0 : v[2], v[0], v[1]);
                return true;
        }

        // Every remaining space is rectangular and is handed to TryFromSpace, which also rejects
        // unknown names.
        return TryFromSpace(space, (v[0], v[1], v[2]), out rgb);
    }

    static bool TryFromSpace(string space, (double A, double B, double C) c, out (double R, double G, double B) rgb)
    {
        // Each branch decodes the space's transfer function, converts to XYZ, then goes through
        // XyzToLinSrgb and gamma encoding. Results are not clamped here.
        rgb = default;
        switch (space)
        {
            case "srgb":
                rgb = c;
                return true;
            case "srgb-linear":
                rgb = Gamma(c);
                return true;
            case "display-p3":
                rgb = FromXyzD65(Mul(LinP3ToXyz, (Linear(c.A), Linear(c.B), Linear(c.C))));
                return true;
            case "a98-rgb":
                rgb = FromXyzD65(Mul(LinA98ToXyz, (A98Decode(c.A), A98Decode(c.B), A98Decode(c.C))));
                return true;
            case "prophoto-rgb":
                rgb = FromXyzD50(Mul(LinProPhotoToXyzD50,
                    (ProPhotoDecode(c.A), ProPhotoDecode(c.B), ProPhotoDecode(c.C))));
                return true;
            case "rec2020":
                rgb = FromXyzD65(Mul(LinRec2020ToXyz,
                    (Rec2020Decode(c.A), Rec2020Decode(c.B), Rec2020Decode(c.C))));
                return true;
            case "xyz-d65" or "xyz":
                rgb = FromXyzD65(c);
                return true;
            case "xyz-d50":
                rgb = FromXyzD50(c);
                return true;
        }

        return false;
    }

    // sRGB transfer function. Input and output are normalised 0..1.
    static double Linear(double v)
    {
        // The sign is kept, so negative out-of-gamut values convert symmetrically. Example: 0.5 →
        // ((0.5 + 0.055) / 1.055)^2.4 ≈ 0.214.
        var a = Math.Abs(v);
        return a <= 0.04045 ? v / 12.92 : Math.Sign(v) * Math.Pow((a + 0.055) / 1.055, 2.4);
    }

    static double Encode(double v)
    {
        var a = Math.Abs(v);
        // The inverse of Linear: a linear segment near zero and a 1/2.4 power above the threshold,
        // with the sign kept.
        return a > 0.0031308 ? Math.Sign(v) * (1.055 * Math.Pow(a, 1 / 2.4) - 0.055) : 12.92 * v;
    }

    /// <summary>
    /// Applies the sRGB transfer function to each channel, turning linear light into 0..1 encoded
    /// values.
    /// </summary>
    static (double R, double G, double B) Gamma((double R, double G, double B) lin) =>
        (Encode(lin.R), Encode(lin.G), Encode(lin.B));

    /// <summary>
    /// XYZ D65 is turned into linear sRGB by matrix, then gamma encoded.
    /// </summary>
    static (double R, double G, double B) FromXyzD65((double X, double Y, double Z) xyz) =>
        Gamma(Mul(XyzToLinSrgb, xyz));

    /// <summary>
    /// D50 XYZ is adapted to D65 first, because XyzToLinSrgb expects D65.
    /// </summary>
    static (double R, double G, double B) FromXyzD50((double X, double Y, double Z) xyz) =>
        FromXyzD65(Mul(D50ToD65, xyz));

    // D50 reference white and the colour space conversion matrices from the CSS Color 4 sample code.
    static readonly double[] D50White = [0.9642956764295677, 1.0, 0.8251046025104602];

    /// <summary>
    /// Matrices are stored row-major as nine values, matching how Mul reads them: m[0..2] is the
    /// first row.
    /// </summary>
    static readonly double[] LinSrgbToXyz =
    [
        0.41239079926595934, 0.357584339383878, 0.1804807884018343,
        0.21263900587151027, 0.715168678767756, 0.07219231536073371,
        0.01933081871559182, 0.11919477979462598, 0.9505321522496607
    ];

    static readonly double[] XyzToLinSrgb =
    [
        3.2409699419045226, -1.537383177570094, -0.4986107602930034,
        -0.9692436362808796, 1.8759675015077202, 0.04155505740717559,
        0.05563007969699366, -0.20397695888897652, 1.0569715142428786
    ];

    static readonly double[] LinP3ToXyz =
    [
        0.4865709486482162, 0.26566769316909306, 0.1982172852343625,
        0.2289745640697488, 0.6917385218365064, 0.079286914093745,
        0, 0.04511338185890264, 1.043944368900976
    ];

    /// <summary>
    /// The inverse matrices are computed once when the type is initialised. Each one is declared
    /// after its source matrix because static initialisers run in textual order.
    /// </summary>
    static readonly double[] XyzToLinP3 = Invert(LinP3ToXyz);

    static readonly double[] LinA98ToXyz =
    [
        0.5766690429101305, 0.1855582379065463, 0.1882286462349947,
        0.29734497525053605, 0.6273635662554661, 0.07529145849399788,
        0.02703136138641234, 0.07068885253582723, 0.9913375368376388
    ];

    static readonly double[] XyzToLinA98 = Invert(LinA98ToXyz);

    static readonly double[] LinRec2020ToXyz =
    [
        0.6369580483012914, 0.14461690358620832, 0.1688809751641721,
        0.2627002120112671, 0.6779980715188708, 0.05930171646986196,
        0, 0.028072693049087428, 1.060985057710791
    ];

    static readonly double[] LinProPhotoToXyzD50 =
    [
        0.7977604896723027, 0.13518583717574031, 0.0313493495815248,
        0.2880711282292934, 0.7118432178101014, 0.00008565396060525902,
        0, 0, 0.8251046025104601
    ];

    static readonly double[] XyzToLinRec2020 = Invert(LinRec2020ToXyz);
    static readonly double[] XyzD50ToLinProPhoto = Invert(LinProPhotoToXyzD50);

    // Bradford chromatic adaptation matrices between D50 and D65 white points.
    static readonly double[] D50ToD65 =
    [
        0.955473421488075, -0.02309845494876471, 0.06325924320057072,
        -0.0283697093338637, 1.0099953980813041, 0.021041441191917323,
        0.012314014864481998, -0.020507649298898964, 1.330365926242124
    ];

    /// <summary>
    /// Derived by inverting the D50→D65 matrix, so both directions are built from the same data.
    /// </summary>
    static readonly double[] D65ToD50 = Invert(D50ToD65);

    // Transfer functions of the A98 RGB, ProPhoto RGB and Rec.2020 spaces.
    internal static double A98Encode(double v) => Math.Sign(v) * Math.Pow(Math.Abs(v), 256.0 / 563);

    /// <summary>
    /// Below 1/512 the curve is linear with slope 16. ProPhotoDecode uses the matching threshold
    /// 16/512 on the encoded side.
    /// </summary>
    internal static double ProPhotoEncode(double v) => Math.Abs(v) >= 1d / 512
        ? Math.Sign(v) * Math.Pow(Math.Abs(v), 1 / 1.8)
        : 16 * v;

    internal static double Rec2020Encode(double v)
    {
        var a = Math.Abs(v);
        // Rec.2020 uses a linear segment below a small threshold and a 0.45 power curve above it,
        // keeping the sign.
        return a > 0.018053968510807
            ? Math.Sign(v) * (1.09929682680944 * Math.Pow(a, 0.45) - (1.09929682680944 - 1))
            : 4.5 * v;
    }

    /// <summary>
    /// The exact inverse of A98Encode: the exponent is reciprocal and the sign is kept.
    /// </summary>
    internal static double A98Decode(double v) => Math.Sign(v) * Math.Pow(Math.Abs(v), 563.0 / 256);

    internal static double ProPhotoDecode(double v) =>
        Math.Abs(v) <= 16d / 512 ? v / 16 : Math.Sign(v) * Math.Pow(Math.Abs(v), 1.8);

    internal static double Rec2020Decode(double v)
        => Math.Abs(v) < 0.08124285829863151
            ? v / 4.5
            : Math.Sign(v) * Math.Pow((Math.Abs(v) + 1.09929682680944 - 1) / 1.09929682680944, 20.0 / 9);

    /// <summary>
    /// Epsilon is the boundary between the cube-root and linear segments of the Lab function, and
    /// Kappa is the slope of the linear segment.
    /// </summary>
    const double Kappa = 903.2962962962963;
    const double Epsilon = 0.008856451679035631;

    static (double X, double Y, double Z) LabToXyzD50(double l, double a, double b)
    {
        // For white (L = 100, a = b = 0), fx = fy = fz = 1, so the result is the D50 white point
        // itself.
        var fy = (l + 16) / 116;
        var fx = fy + a / 500;
        var fz = fy - b / 200;
        var x = Math.Pow(fx, 3) > Epsilon ? Math.Pow(fx, 3) : (116 * fx - 16) / Kappa;
        // Y is tested on L directly rather than on fy cubed. L > 8 matches the Epsilon boundary on
        // the lightness scale.
        var y = l > 8 ? Math.Pow((l + 16) / 116, 3) : l / Kappa;
        var z = Math.Pow(fz, 3) > Epsilon ? Math.Pow(fz, 3) : (116 * fz - 16) / Kappa;
        return (x * D50White[0], y * D50White[1], z * D50White[2]);
    }

    static (double L, double A, double B) XyzD50ToLab((double X, double Y, double Z) xyz)
    {
        // The inverse of LabToXyzD50: D50 white gives L = 100 and a = b = 0.
        static double F(double v) => v > Epsilon ? Math.Cbrt(v) : (Kappa * v + 16) / 116;
        var fx = F(xyz.X / D50White[0]);
        var fy = F(xyz.Y / D50White[1]);
        var fz = F(xyz.Z / D50White[2]);
        return (116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz));
    }

    static (double R, double G, double B) OklabToLinear(double l, double a, double b)
    {
        // Oklab goes to cone-like LMS values, which are cubed and then mapped to linear sRGB.
        var l1 = l + 0.3963377774 * a + 0.2158037573 * b;
        var m1 = l - 0.1055613458 * a - 0.0638541728 * b;
        var s1 = l - 0.0894841775 * a - 1.2914855480 * b;
        var l3 = l1 * l1 * l1;
        var m3 = m1 * m1 * m1;
        var s3 = s1 * s1 * s1;
        return (
            4.0767416621 * l3 - 3.3077115913 * m3 + 0.2309699292 * s3,
            -1.2684380046 * l3 + 2.6097574011 * m3 - 0.3413193965 * s3,
            -0.0041960863 * l3 - 0.7034186147 * m3 + 1.7076147010 * s3);
    }

    static (double L, double A, double B) LinearToOklab((double R, double G, double B) c)
    {
        // Math.Cbrt is defined for negative input, so out-of-gamut linear values still give finite
        // Oklab coordinates.
        var l = Math.Cbrt(0.4122214708 * c.R + 0.5363325363 * c.G + 0.0514459929 * c.B);
        var m = Math.Cbrt(0.2119034982 * c.R + 0.6806995451 * c.G + 0.1073969566 * c.B);
        var s = Math.Cbrt(0.0883024619 * c.R + 0.2817188376 * c.G + 0.6299787005 * c.B);
        return (
            0.2104542553 * l + 0.7936177850 * m - 0.0040720468 * s,
            1.9779984951 * l - 2.4285922050 * m + 0.4505937099 * s,
            0.0259040371 * l + 0.7827717662 * m - 0.8086757660 * s);
    }

    /// <summary>
    /// Multiplies a row-major 3×3 matrix by a column vector.
    /// </summary>
    static (double X, double Y, double Z) Mul(double[] m, (double X, double Y, double Z) v) =>
        (m[0] * v.X + m[1] * v.Y + m[2] * v.Z,
            m[3] * v.X + m[4] * v.Y + m[5] * v.Z,
            m[6] * v.X + m[7] * v.Y + m[8] * v.Z);

    static double[] Invert(double[] m)
    {
        var a = m[0];
        var b = m[1];
        var c = m[2];
        var d = m[3];
        var e = m[4];
        var f = m[5];
        var g = m[6];
        var h = m[7];
        var i = m[8];
        // A, B and C are the cofactors of the first row, and the determinant is expanded along
        // that row. The result is the adjugate divided by the determinant.
        var A = e * i - f * h;
        var B = -(d * i - f * g);
        var C = d * h - e * g;
        var det = a * A + b * B + c * C;
        return
        [
            A / det, -(b * i - c * h) / det, (b * f - c * e) / det,
            B / det, (a * i - c * g) / det, -(a * f - c * d) / det,
            C / det, -(a * h - b * g) / det, (a * e - b * d) / det
        ];
    }
}
