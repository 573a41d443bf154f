/*
 * Parsing helpers for the partial StyleResolver that turn trimmed, usually lowercased CSS value
 * text into typed style data: font-relative units, aspect ratios, alignment, background layers,
 * grid templates, lines and tracks, paint, counters, lengths, borders, radii and font families.
 * The instance helpers read the resolver's shared _htmlStyle, _rootFontSize, _vw and _vh fields to
 * resolve root-relative and viewport units. Many helpers return null, default or the passed-in
 * current value on bad input, so the caller keeps the earlier value. Point lengths that get stored
 * are quantised through ToLayoutUnits in steps of InitialLetterStep.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PdfPecker.Fonts;

namespace PdfPecker.Css;

internal sealed partial class StyleResolver
{
    /// <summary>
    /// Resolves the font-relative units ex, ch, cap, ic and lh, plus their root forms, which have a
    /// leading 'r'. A root unit measures the html element's style, or the given style when
    /// _htmlStyle is null. The unit must be non-empty, because unit[0] is read at once. Each metric
    /// is a fraction of the em size. With size 12 and no x-height in the font, "ex" gives 12 * 0.5
    /// = 6. Any other unit returns null, so the caller can try other parsers.
    /// </summary>
    private float? MetricUnit(string unit, ComputedStyle fontOf, ComputedStyle lineHeightOf)
    {
        bool root = unit[0] == 'r';
        if (root) unit = unit[1..];
        var s = root ? (_htmlStyle ?? fontOf) : fontOf;
        if (unit == "lh")
            return LineHeightPoints(root ? (_htmlStyle ?? lineHeightOf) : lineHeightOf);
        var font = s.UnitFont();
        float size = s.FontSize;
        return unit switch
        {
            "ex" => size * Or(font.Metric(FontMetric.XHeight), 0.5f),
            "ch" => size * Or(font.Metric(FontMetric.ZeroWidth), 0.5f),
            "cap" => size * Or(font.Metric(FontMetric.CapHeight), font.Ascent),
            "ic" => size * Or(font.Metric(FontMetric.IdeographWidth), 1f),
            _ => null,
        };
    }

    /// <summary>
    /// A metric of zero or below counts as absent, so the fallback is used instead.
    /// </summary>
    private static float Or(float metric, float fallback) => metric > 0 ? metric : fallback;

    /// <summary>
    /// A "normal" line height is taken from the font at the current size. Any other kind already
    /// holds its final value in LineHeight.
    /// </summary>
    private static float LineHeightPoints(ComputedStyle style) =>
        style.LineHeightKind == LineHeightKind.Normal
            ? style.UnitFont().NormalLineHeight(style.FontSize)
            : style.LineHeight;

    /// <summary>
    /// Accepts "auto", "w/h", "w", and "auto" before or after a ratio. A lone number means w/1, so
    /// "2" gives ratio 2. A zero or non-finite quotient turns into auto rather than an error: "0/1"
    /// and "1/0" both return true with auto set. Negative or non-numeric parts return false. Empty
    /// input returns false, while a bare "auto" returns true.
    /// </summary>
    private static bool ParseAspectRatio(string lower, out float ratio, out bool auto)
    {
        ratio = 0f;
        auto = false;
        var rest = lower;
        if (rest.StartsWith("auto", StringComparison.Ordinal)) { auto = true; rest = rest[4..]; }
        else if (rest.EndsWith("auto", StringComparison.Ordinal)) { auto = true; rest = rest[..^4]; }
        rest = rest.Trim();
        // Nothing is left after stripping "auto". The parse succeeds only if the keyword was
        // present.
        if (rest.Length == 0) return auto;
        int slash = rest.IndexOf('/');
        string left = slash < 0 ? rest : rest[..slash];
        string right = slash < 0 ? "1" : rest[(slash + 1)..];
        if (!float.TryParse(left.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float w) || w < 0
            || !float.TryParse(right.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float h) || h < 0)
            return false;
        if (w > 0 && h > 0 && float.IsFinite(w / h))
            ratio = w / h;
        else
            auto = true;
        return true;
    }

    /// <summary>
    /// A percent is returned as a fraction: "50%" gives 0.5. A failed percent parse still divides,
    /// leaving value at 0 with a false result.
    /// </summary>
    private static bool TryParseNumberOrPercent(string lower, out float value)
    {
        if (lower.EndsWith('%'))
        {
            bool parsed = float.TryParse(lower.AsSpan(0, lower.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            value /= 100f;
            return parsed;
        }
        return float.TryParse(lower, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Leading qualifiers are stripped in the array's order, each at most once, so "unsafe first
    /// baseline" loses "unsafe " and then "first " and gives Baseline. Physical left and right map
    /// to Start and End with no regard to direction. Unknown keywords keep current.
    /// </summary>
    private static BoxAlign ParseAlign(string lower, BoxAlign current)
    {
        string v = lower;
        foreach (string prefix in new[] { "safe ", "unsafe ", "first ", "last ", "legacy " })
            if (v.StartsWith(prefix, StringComparison.Ordinal)) v = v[prefix.Length..].Trim();
        return v switch
        {
            "normal" => BoxAlign.Normal,
            "auto" => BoxAlign.Auto,
            "left" or "start" or "flex-start" or "self-start" => BoxAlign.Start,
            "right" or "end" or "flex-end" or "self-end" => BoxAlign.End,
            "center" => BoxAlign.Center,
            "stretch" => BoxAlign.Stretch,
            "baseline" => BoxAlign.Baseline,
            "space-between" => BoxAlign.SpaceBetween,
            "space-around" => BoxAlign.SpaceAround,
            "space-evenly" => BoxAlign.SpaceEvenly,
            _ => current,
        };
    }

    // One entry per layer; layers that don't parse stay null.
    private BackgroundImage[] ParseBackgroundImage(string v, ComputedStyle s)
    {
        // Splits only at top-level commas, so commas inside gradient() arguments stay within their
        // layer.
        var layers = CssParser.SplitTopLevel(v, ',');
        var result = new BackgroundImage[layers.Count];
        bool any = false;
        for (int i = 0; i < layers.Count; i++)
        {
            string l = layers[i].Trim();
            // A url is tried before a gradient. A layer holding both is taken as an image.
            string? u = CssBackground.Url(l);
            if (u != null)
                result[i] = new BackgroundImage { Url = u };
            else if (l.IndexOf("gradient(", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Gradients get the current color, font size, root size and viewport size so their
                // stops and colors can resolve relative units.
                var g = CssGradient.Parse(l, s.Color, s.FontSize, _rootFontSize, _vw, _vh);
                if (g != null) result[i] = new BackgroundImage { Gradient = g };
            }
            any |= result[i] != null;
        }
        // The whole result is null when no layer parsed, so callers need not scan an array of
        // nulls.
        return any ? result : null;
    }

    /// <summary>
    /// All-or-nothing: a single item that fails to parse makes the whole list null, as does an
    /// empty list. Items go to parse untrimmed.
    /// </summary>
    private static T[] BackgroundList<T>(string v, Func<string, T?> parse) where T : struct
    {
        var items = CssParser.SplitTopLevel(v, ',');
        if (items.Count == 0) return null;
        var values = new T[items.Count];
        for (int i = 0; i < items.Count; i++)
            if (parse(items[i]) is { } value) values[i] = value;
            else return null;
        return values;
    }

    /// <summary>
    /// Each quoted string is one row, and text between the quotes is skipped. An unterminated
    /// quote, no rows, an empty first row or rows of unequal width give null. Each name's box is a
    /// half-open range (R1, C1, R2, C2), grown with Math.Max as later cells of the same name are
    /// met in row-major order. For rows "a a" and "a b", the box of a becomes (0,0,2,2).
    /// </summary>
    internal static GridAreas ParseGridAreas(string v)
    {
        var rows = new List<string[]>();
        int i = 0;
        while (i < v.Length)
        {
            char quote = v[i];
            if (quote != '"' && quote != '\'') { i++; continue; }
            int close = v.IndexOf(quote, i + 1);
            if (close < 0) return null;
            rows.Add(SplitAreaRow(v[(i + 1)..close]));
            i = close + 1;
        }
        if (rows.Count == 0 || rows[0].Length == 0 || rows.Any(r => r.Length != rows[0].Length)) return null;

        var areas = new GridAreas { Rows = rows.Count, Columns = rows[0].Length };
        for (int r = 0; r < rows.Count; r++)
            for (int c = 0; c < rows[r].Length; c++)
            {
                string name = rows[r][c];
                // "." cells are unnamed and never become areas.
                if (name == ".") continue;
                if (areas.Areas.TryGetValue(name, out var b))
                    areas.Areas[name] = (b.R1, b.C1, Math.Max(b.R2, r + 1), Math.Max(b.C2, c + 1));
                else
                    areas.Areas[name] = (r, c, r + 1, c + 1);
            }
        // Every cell inside each recorded box must hold that name. In the example above, cell
        // (1,1) is "b", so the template gives null.
        foreach (var (name, box) in areas.Areas)
            for (int r = box.R1; r < box.R2; r++)
                for (int c = box.C1; c < box.C2; c++)
                    if (rows[r][c] != name) return null; // non-rectangular area
        return areas;
    }

    /// <summary>
    /// Runs of dots collapse into one "." cell, and a name ends at whitespace or a dot, so "a..b"
    /// gives "a", ".", "b". Names are lowercased.
    /// </summary>
    private static string[] SplitAreaRow(string row)
    {
        var cells = new List<string>();
        int i = 0;
        while (i < row.Length)
        {
            if (char.IsWhiteSpace(row[i])) { i++; continue; }
            int start = i;
            if (row[i] == '.') { while (i < row.Length && row[i] == '.') i++; cells.Add("."); }
            else { while (i < row.Length && !char.IsWhiteSpace(row[i]) && row[i] != '.') i++;
                   cells.Add(row[start..i].ToLowerInvariant()); }
        }
        return cells.ToArray();
    }

    // <custom-ident> | <integer> && <custom-ident>? | span [ && <integer> ]? && <custom-ident>?.
    private static GridLine ParseGridLine(string lower)
    {
        // An empty value or a leading "auto" gives the default line.
        var toks = CssParser.Tokens(lower);
        if (toks.Count == 0 || toks[0] == "auto") return default;
        bool span = false;
        int number = 0;
        string name = null;
        foreach (string tok in toks)
        {
            // Tokens may come in any order. A later number or name overwrites an earlier one, and
            // any other token rejects the whole value.
            if (tok == "span") span = true;
            else if (Invariant.TryParseInt(tok.AsSpan(), out int n)) number = n;
            else if (IsIdent(tok)) name = tok;
            else return default;
        }
        // For a span, the count goes in the second slot, defaulting to 1 and capped at 1000, and
        // the name goes in the fourth. "span 2 foo" gives (0, 2, null, "foo").
        if (span)
        {
            if (number < 0) return default; // negative span is invalid
            return new GridLine(0, number > 0 ? Math.Min(number, 1000) : 1, null, name);
        }
        // A named line with no number, or with 0, means the first line of that name. Numbers are
        // clamped to ±1000.
        if (name != null)
            return new GridLine(number == 0 ? 1 : Math.Clamp(number, -1000, 1000), 0, name, null);
        // A plain 0 is not a valid line, so it falls back to the default.
        if (number == 0) return default;
        return new GridLine(Math.Clamp(number, -1000, 1000), 0, null, null);
    }

    /// <summary>
    /// The first character must be a letter, '-' or '_'. Number-like tokens have already been taken
    /// by TryParseInt in ParseGridLine.
    /// </summary>
    private static bool IsIdent(string tok) => tok.Length > 0
        && (char.IsLetter(tok[0]) || tok[0] is '-' or '_') && tok.All(c => char.IsLetterOrDigit(c) || c is '-' or '_');

    private TrackList ParseTrackList(string lower, float em)
    {
        var list = new TrackList();
        var before = new List<Track>();
        var current = before;
        var after = new List<Track>();
        List<(string Name, int Index, bool AfterRepeat)>? names = null;

        // `subgrid [<line-names>]+` on either axis.
        var subTokens = CssParser.Tokens(lower);
        // Subgrid lists hold only line names, so they take a separate parser and never reach the
        // track loop.
        if (subTokens.Count > 0 && subTokens[0] == "subgrid")
            return ParseSubgrid(subTokens);

        // Names attach to the line before the track at index `at`; index current.Count is the line
        // after the last track. Past an auto repeat the index counts from the start of `after`.
        void AddLines(string names_tok, int at)
        {
            names ??= new List<(string Name, int Index, bool AfterRepeat)>();
            foreach (string name in names_tok.Trim('[', ']').Split(' ', StringSplitOptions.RemoveEmptyEntries))
                names.Add((name, at, current == after));
        }

        foreach (string tok in CssParser.Tokens(lower))
        {
            if (tok.StartsWith('['))
            {
                AddLines(tok, current.Count);
                continue;
            }
            if (tok.StartsWith("repeat(", StringComparison.Ordinal) && tok.EndsWith(')'))
            {
                string inner = tok[7..^1];
                int comma = inner.IndexOf(',');
                // A repeat with no comma has no count and is rejected.
                if (comma < 0) return null;
                string count = inner[..comma].Trim();
                var sizes = new List<Track>();
                var lineAt = new List<(string Names, int At)>();
                foreach (string part in CssParser.Tokens(inner[(comma + 1)..].Trim()))
                {
                    // A name inside a repeat is kept with its offset among the repeat's tracks, so
                    // it can be attached again to each copy.
                    if (part.StartsWith('[')) { lineAt.Add((part, sizes.Count)); continue; }
                    if (!TryParseTrack(part, em, out var t)) return null;
                    sizes.Add(t);
                }
                if (sizes.Count == 0) return null;
                if (count == "auto-fill" || count == "auto-fit")
                {
                    // Only one auto repeat is allowed per list.
                    if (list.AutoRepeat != null) return null;
                    list.AutoRepeat = sizes.ToArray();
                    list.AutoFit = count == "auto-fit";
                    // From here on, tracks and names go into After.
                    current = after;
                    continue;
                }
                if (!Invariant.TryParseInt(count.AsSpan(), out int n) || n <= 0) return null;
                // Each copy attaches the group's names at the current track count plus their
                // offset, and then appends the tracks.
                for (int rep = 0; rep < Math.Min(n, 1000); rep++)
                {
                    foreach (var (ln, off) in lineAt)
                        AddLines(ln, current.Count + off);
                    current.AddRange(sizes);
                }
                continue;
            }
            if (!TryParseTrack(tok, em, out var track)) return null;
            current.Add(track);
        }
        list.Before = before.ToArray();
        list.After = after.ToArray();
        list.LineNames = names;
        return list.Before.Length + list.After.Length <= 0 && list.AutoRepeat == null ? null : list;
    }

    /// <summary>
    /// Token 0 is the "subgrid" keyword. Each bracket group after it names one line. A repeat with
    /// a count appends its groups n times, capped at 1000. auto-fill stores its groups once and
    /// sends later names to SubgridNamesAfter. A second auto-fill, any other token, or an empty
    /// repeat gives null.
    /// </summary>
    private static TrackList ParseSubgrid(List<string> tokens)
    {
        var list = new TrackList { Subgrid = true };
        var names = list.SubgridNames;
        for (int i = 1; i < tokens.Count; i++)
        {
            string tok = tokens[i];
            if (tok.StartsWith("repeat(", StringComparison.Ordinal) && tok.EndsWith(')'))
            {
                string inner = tok[7..^1];
                int comma = inner.IndexOf(',');
                if (comma < 0) return null;
                string count = inner[..comma].Trim();
                var lines = new List<string[]>();
                var innerTokens = CssParser.Tokens(inner[(comma + 1)..]);
                for (int k = 0; k < innerTokens.Count; k++)
                {
                    // ReadLineNames moves k to the group's closing token, so the loop's k++ moves
                    // past it.
                    if (!ReadLineNames(innerTokens, ref k, lines)) return null;
                }
                if (lines.Count == 0) return null;
                if (count == "auto-fill")
                {
                    if (list.SubgridAutoFill != null) return null;
                    list.SubgridAutoFill = lines.ToArray();
                    names = list.SubgridNamesAfter;
                    continue;
                }
                if (!Invariant.TryParseInt(count.AsSpan(), out int n) || n <= 0) return null;
                for (int rep = 0; rep < Math.Min(n, 1000); rep++)
                    names.AddRange(lines);
                continue;
            }
            if (!ReadLineNames(tokens, ref i, names)) return null;
        }
        return list;
    }

    // Each bracket group holds one or more names. Returns whether the bracket closed.
    private static bool ReadLineNames(List<string> tokens, ref int i, List<string[]> into)
    {
        if (!tokens[i].StartsWith('[')) return false;
        var names = new List<string>();
        while (i < tokens.Count)
        {
            string t = tokens[i];
            bool closed = t.EndsWith(']');
            names.AddRange(t.Trim('[', ']').Split(' ', StringSplitOptions.RemoveEmptyEntries));
            if (closed)
            {
                into.Add(names.ToArray());
                return true;
            }
            i++;
        }
        return false;
    }

    /// <summary>
    /// Builds min/max pairs for a track. A flexible minimum in minmax() becomes auto.
    /// fit-content(L) becomes auto min and a max-content max capped at L, with a cap of 0 when L is
    /// not a fixed length. A bare fr track gets an auto minimum. Any other size serves as both min
    /// and max.
    /// </summary>
    private bool TryParseTrack(string tok, float em, out Track track)
    {
        track = default;
        if (tok.StartsWith("minmax(", StringComparison.Ordinal) && tok.EndsWith(')'))
        {
            var parts = CssParser.SplitTopLevel(tok[7..^1], ',');
            if (parts.Count != 2 || !TryParseTrackSize(parts[0].Trim(), em, out var min) || !TryParseTrackSize(parts[1].Trim(), em, out var max))
                return false;
            if (min.Kind == TrackSizeKind.Fr) min = new TrackSize(TrackSizeKind.Auto);
            track = new Track(min, max);
            return true;
        }
        if (tok.StartsWith("fit-content(", StringComparison.Ordinal) && tok.EndsWith(')'))
        {
            float cap = TryParseTrackSize(tok[12..^1].Trim(), em, out var cl) && cl.Kind == TrackSizeKind.Fixed ? cl.Value : 0;
            track = new Track(new TrackSize(TrackSizeKind.Auto), new TrackSize(TrackSizeKind.MaxContent, cap));
            return true;
        }
        if (!TryParseTrackSize(tok, em, out var size)) return false;
        track = size.Kind == TrackSizeKind.Fr
            ? new Track(new TrackSize(TrackSizeKind.Auto), size)
            : new Track(size, size);
        return true;
    }

    /// <summary>
    /// Keywords come first, then fr values, which must be non-negative, then lengths. An "auto"
    /// result from TryParseLength is rejected here, since the keyword has already been handled.
    /// </summary>
    private bool TryParseTrackSize(string tok, float em, out TrackSize size)
    {
        size = default;
        switch (tok)
        {
            case "auto":
                size = new TrackSize(TrackSizeKind.Auto);
                return true;
            case "min-content":
                size = new TrackSize(TrackSizeKind.MinContent);
                return true;
            case "max-content":
                size = new TrackSize(TrackSizeKind.MaxContent);
                return true;
        }
        if (tok.EndsWith("fr", StringComparison.Ordinal))
        {
            if (!float.TryParse(tok.AsSpan(0, tok.Length - 2), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) || f < 0)
                return false;
            size = new TrackSize(TrackSizeKind.Fr, f);
            return true;
        }
        if (!TryParseLength(tok, em, _rootFontSize, out var len, _vw, _vh) || len.IsAuto) return false;
        // Percent tracks keep their raw value for later resolution. Fixed lengths are clamped at
        // zero and quantised.
        size = len.Unit == LengthUnit.Calc ? new TrackSize(len) // calc(8px + 10%) is a percent-dependent track
            : len.IsPercent ? new TrackSize(TrackSizeKind.Percent, len.Value)
            : new TrackSize(TrackSizeKind.Fixed, Math.Max(0f, ToLayoutUnits(len.Value)));
        return true;
    }

    // `inherit` takes inheritedColor/inheritedUrl; context-fill/context-stroke record the
    // keyword as url and clear color.
    private static void ParsePaint(string v, ComputedStyle s,
        uint? inheritedColor, string inheritedUrl, bool inherit,
        out uint? color, out string url,
        uint? currentColor, string currentUrl)
    {
        // Checks run in a fixed order: inherit, none/transparent, context keywords, url(), a plain
        // color, and last the current values. Unparseable text therefore leaves the paint
        // unchanged.
        if (inherit) { color = inheritedColor; url = inheritedUrl; return; }
        // The value is only trimmed and not lowercased, so a url keeps its case and the keyword
        // checks ignore case.
        string lower = v.Trim();
        if (lower.Equals("none", StringComparison.OrdinalIgnoreCase)
            || lower.Equals("transparent", StringComparison.OrdinalIgnoreCase))
        { color = null; url = null; return; }
        if (lower.Equals("context-fill", StringComparison.OrdinalIgnoreCase)
            || lower.Equals("context-stroke", StringComparison.OrdinalIgnoreCase))
        { color = null; url = lower.ToLowerInvariant(); return; }
        if (lower.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
        {
            // close > 4 requires text between the parentheses, so "url()" gives a null url.
            // Anything after ')' is a fallback color: "url(#g) red" gives url "#g" and color red.
            int close = lower.IndexOf(')');
            url = close > 4 ? lower[4..close].Trim().Trim('"', '\'') : null;
            string fallback = close >= 0 ? lower[(close + 1)..].Trim() : "";
            color = fallback.Length > 0 && CssColor.TryParse(fallback, s.Color, out uint fc) ? fc : (uint?)null;
            return;
        }
        if (CssColor.TryParse(lower, s.Color, out uint c))
        {
            // A fully transparent color paints nothing; treat it as `none`.
            color = CssColor.IsVisible(c) ? c : (uint?)null;
            url = null;
        }
        else
        {
            color = currentColor;
            url = currentUrl;
        }
    }

    // counter-increment / counter-reset / counter-set: alternating ident value pairs.
    private static CounterOp[] ParseCounters(string v, int defaultValue)
    {
        // A name may take an integer after it, and a missing one uses defaultValue. With default
        // 1, "a 2 b" gives (a, 2) and (b, 1). An integer in a name position, such as "2 a",
        // rejects the whole list. A lone "none", or empty input, gives null.
        var tok = v.Split(WhitespaceSeparators, StringSplitOptions.RemoveEmptyEntries);
        if (tok.Length == 0 || (tok.Length == 1 && tok[0].Equals("none", StringComparison.OrdinalIgnoreCase))) return null;
        var list = new List<CounterOp>();
        for (int i = 0; i < tok.Length; i++)
        {
            if (!int.TryParse(tok[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            {
                string name = tok[i];
                int value = defaultValue;
                if (i + 1 < tok.Length && int.TryParse(tok[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                {
                    value = n;
                    i++;
                }
                list.Add(new CounterOp(name, value));
            }
            else return null;
        }
        return list.ToArray();
    }

    // Keyword-or-length target: `inherited` is taken as is; unparseable input leaves
    // `target` alone.
    private void SetLength(ref Length target, string lower, float em, Length? inherited = null, bool noAuto = false)
    {
        // An inherited value wins outright, before the text is parsed at all.
        if (inherited.HasValue) { target = inherited.Value; return; }
        // With noAuto set, "auto" is treated as unparseable and target is left as it was.
        if (TryParseLength(lower, em, _rootFontSize, out var len, _vw, _vh)
            && (!noAuto || !len.IsAuto))
            target = ToLayoutUnits(len);
    }

    // Quantise stored layout lengths to 1/64 px.
    internal static float ToLayoutUnits(float pt) =>
        MathF.Truncate(pt / InitialLetterStep * 64f) / 64f * InitialLetterStep;

    /// <summary>
    /// Only point lengths are quantised. Percent, auto, calc and other units pass through
    /// unchanged.
    /// </summary>
    private static Length ToLayoutUnits(Length len) =>
        len.Unit == LengthUnit.Pt ? Length.Pt(ToLayoutUnits(len.Value)) : len;

    /// <summary>
    /// The keywords thin, medium and thick map to fixed widths. Lengths are snapped to whole device
    /// steps. Percentages, auto and unparseable text keep the current width.
    /// </summary>
    private float BorderWidth(string lower, float em, float current)
    {
        switch (lower)
        {
            case "thin": return InitialLetterStep;
            case "medium": return 1.5f;
            case "thick": return 3.75f;
        }
        return TryParseLength(lower, em, _rootFontSize, out var len, _vw, _vh) && !len.IsAuto && !len.IsPercent
            ? SnapBorderWidth(len.Value)
            : current;
    }

    // Used-value border width: any non-zero width paints at least one px, rounded down to
    // whole px. Zero stays zero.
    internal static float SnapBorderWidth(float pt)
    {
        // Zero and negative widths give 0. Otherwise 0.3 steps rounds up to 1 step, and 2.5 steps
        // floors to 2. The 0.001 keeps a float like 2.9999 from flooring to 2.
        if (pt <= 0) return 0f;
        float px = pt / InitialLetterStep;
        return (px < 1f ? 1f : MathF.Floor(px + 0.001f)) * InitialLetterStep;
    }

    /// <summary>
    /// side is a bit in the BorderHiddenSides mask. Text that is not a valid border style leaves
    /// the bit as it is.
    /// </summary>
    private static void SetHidden(ComputedStyle s, byte side, string lower)
    {
        // border-style:hidden suppresses the border and makes it the winner in border
        // conflicts; other styles (re)enable it.
        if (lower == "hidden") s.BorderHiddenSides |= side;
        else if (CssParser.IsBorderStyle(lower)) s.BorderHiddenSides &= (byte)~side;
    }

    /// <summary>
    /// "hidden" draws like "none". Its winning role in border conflicts is tracked apart from this,
    /// by SetHidden. Unknown values keep current.
    /// </summary>
    private static BorderStyle ParseBorderStyle(string lower, BorderStyle current) => lower switch
    {
        "none" or "hidden" => BorderStyle.None,
        "solid" => BorderStyle.Solid,
        "groove" => BorderStyle.Groove,
        "ridge" => BorderStyle.Ridge,
        "inset" => BorderStyle.Inset,
        "outset" => BorderStyle.Outset,
        "dashed" => BorderStyle.Dashed,
        "dotted" => BorderStyle.Dotted,
        "double" => BorderStyle.Double,
        _ => current,
    };

    // Logical border sides resolve to physical per writing-mode and direction.
    private static string PhysicalSide(ComputedStyle s, bool block, bool end)
    {
        // In horizontal-tb, the block axis runs from top to bottom and the inline start is at the
        // left, or at the right when Rtl is set.
        var wm = s.WritingMode;
        if (wm == WritingMode.HorizontalTb)
        {
            if (block) return end ? "bottom" : "top";
            return end == s.Rtl ? "left" : "right";
        }
        if (block)
        {
            // In vertical-rl and sideways-rl, the block start is the right side. In the other
            // vertical modes it is the left side.
            bool startRight = wm is WritingMode.VerticalRl or WritingMode.SidewaysRl;
            return end != startRight ? "right" : "left";
        }
        // In vertical modes the inline start is at the top, except in sideways-lr, where it is at
        // the bottom. Rtl swaps the two ends.
        bool topBottom = wm == WritingMode.SidewaysLr;
        return (end != s.Rtl) == topBottom ? "top" : "bottom";
    }

    /// <summary>
    /// The property name always puts the vertical side first. Block start and inline start give
    /// "border-top-left-radius" in horizontal-tb ltr, but "border-top-right-radius" in vertical-rl
    /// ltr, where the block start is right and the inline start is top.
    /// </summary>
    private static string PhysicalCorner(ComputedStyle s, bool blockEnd, bool inlineEnd)
    {
        string block = PhysicalSide(s, true, blockEnd);
        string inline = PhysicalSide(s, false, inlineEnd);
        return block is "top" or "bottom"
            ? "border-" + block + "-" + inline + "-radius"
            : "border-" + inline + "-" + block + "-radius";
    }

    // Sets both axis radii of one corner; the array is cloned before it is written.
    private void SetRadius(ComputedStyle s, int corner, string lower, float em, ComputedStyle inherited)
    {
        // Corner k keeps its horizontal radius at index 2k and its vertical radius at 2k+1, in an
        // array of eight.
        Length h, vLen;
        if (inherited != null)
        {
            // Inheriting from a parent that has no radii gives zero on both axes.
            if (inherited.BorderRadii == null) h = vLen = Length.Zero;
            else
            {
                h = inherited.BorderRadii[corner * 2];
                vLen = inherited.BorderRadii[corner * 2 + 1];
            }
        }
        else
        {
            var toks = CssParser.Tokens(lower);
            // One or two lengths are accepted. One length sets both axes. Negative, auto or
            // unparseable values leave the style unchanged.
            if (toks.Count > 2 || toks.Count == 0) return;
            if (!TryParseLength(toks[0], em, _rootFontSize, out h, _vw, _vh) || h.IsAuto || h.Value < 0) return;
            vLen = h;
            if (toks.Count == 2 && (!TryParseLength(toks[1], em, _rootFontSize, out vLen, _vw, _vh)
                                   || vLen.IsAuto || vLen.Value < 0)) return;
        }
        if (s.BorderRadii == null)
        {
            // A null array means every radius is zero, so a zero radius needs no array at all.
            if (h.Value == 0 && vLen.Value == 0) return;
            s.BorderRadii = new Length[8];
            Array.Fill(s.BorderRadii, Length.Zero);
        }
        else s.BorderRadii = (Length[])s.BorderRadii.Clone();
        s.BorderRadii[corner * 2] = h;
        s.BorderRadii[corner * 2 + 1] = vLen;
    }

    private static uint? BorderColor(string v, ComputedStyle s)
    {
        // currentcolor gives null, just as unparseable text does, so callers cannot tell the two
        // apart.
        if (v.Equals("currentcolor", StringComparison.OrdinalIgnoreCase)) return null;
        return CssColor.TryParse(v, s.Color, out uint c) ? c : (uint?)null;
    }

    /// <summary>
    /// Tries each comma-separated family in order, and the first that matches a bucket wins.
    /// Matching is by substring, and monospace names are checked before serif and sans names, so
    /// "Source Code Pro" maps to Courier through "code", and "Noto Serif" maps to Times through its
    /// " serif" ending. Families that match no bucket are skipped. If none match, the result is
    /// Helvetica.
    /// </summary>
    private static FontFamily MapFontFamily(string value, FontFamily current)
    {
        foreach (string part in value.Split(','))
        {
            string f = part.Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            if (f.Length == 0) continue;
            if (f.Contains("mono") || f.Contains("courier") || f.Contains("consolas") || f.Contains("menlo")
                || f.Contains("monaco") || f.Contains("console") || f.Contains("code"))
                return FontFamily.Courier;
            if (f == "serif" || f.Contains("times") || f.Contains("georgia") || f.Contains("garamond")
                || f.Contains("cambria") || f.Contains("palatino") || f.Contains("baskerville") || f.Contains("book antiqua")
                || f.Contains("didot") || f.Contains("bodoni") || f.Contains("merriweather") || f.Contains("charter")
                || f.Contains("constantia") || f.EndsWith(" serif", StringComparison.Ordinal)) return FontFamily.Times;
            if (f == "sans-serif" || f.Contains("arial") || f.Contains("helvetica") || f.Contains("verdana")
                || f.Contains("tahoma") || f.Contains("segoe") || f.Contains("calibri") || f.Contains("roboto")
                || f.Contains("sans") || f.Contains("system-ui") || f.Contains("apple-system") || f.Contains("inter")
                || f.Contains("lato") || f.Contains("trebuchet") || f.Contains("lucida") || f.Contains("ubuntu")
                || f.Contains("montserrat") || f.Contains("poppins") || f.Contains("nunito") || f.Contains("geneva")
                || f == "cursive" || f == "fantasy") return FontFamily.Helvetica;
        }
        return FontFamily.Helvetica;
    }
}
