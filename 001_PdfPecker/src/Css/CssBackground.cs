/*
 * Parses the CSS background properties into typed values and expands the background shorthand into
 * its longhands. ExpandShorthand splits a shorthand into per-layer comma lists and hands each
 * longhand to a callback. Repeat, Size, Position and Axis each parse one layer of a longhand into
 * BackgroundRepeat pairs, BackgroundSize or BackgroundOffset values, and return null for anything
 * invalid. Position offsets record which edge they are measured from, and BackgroundOffset.Resolve
 * turns one into a distance from the start edge once the free space on that axis is known.
 */
namespace PdfPecker.Css;

/// <summary>One paint layer of a <c>background</c> list — a gradient or (external mode)
/// an external image URL; exactly one is non-null.</summary>
internal sealed class BackgroundImage
{
    public CssGradient Gradient;
    public string Url;
}

/// <summary>A resolved position offset along one axis: a length or percentage and
/// which edge it's measured from.</summary>
internal readonly struct BackgroundOffset(Length offset, bool fromEnd)
{
    public readonly Length Offset = offset;
    /// <summary>
    /// True for right/bottom offsets, which Resolve measures back from the far edge.
    /// </summary>
    public readonly bool FromEnd = fromEnd;

    public static readonly BackgroundOffset Start = new(new(0, LengthUnit.Percent), false);
    public static readonly BackgroundOffset Center = new(new(50, LengthUnit.Percent), false);

    /// <summary>Distance from the start edge along an axis with <paramref name="free"/>
    /// pixels of free space (container minus image, unclamped).</summary>
    public float Resolve(float free)
    {
        var o = Offset.Resolve(free, 0);
        // With 200 free, an offset that resolves to 10 lands at 10 from the start edge, or at 190
        // when measured from the end.
        return FromEnd ? free - o : o;
    }
}

/// <summary>Parsed background-size.</summary>
internal readonly struct BackgroundSize(BackgroundSizeKind kind, Length width, Length height)
{
    public readonly BackgroundSizeKind Kind = kind;
    /// <summary>Auto for an omitted axis.</summary>
    public readonly Length Width = width;
    public readonly Length Height = height;

    /// <summary>
    /// Uses the Explicit kind with both axes Auto, since there is no separate Auto kind.
    /// </summary>
    public static readonly BackgroundSize Auto = new(BackgroundSizeKind.Explicit, Length.Auto, Length.Auto);
}

/// <summary>Pure parsers for background-image / -repeat / -position / -size / -origin /
/// -clip / -attachment terms, used by both the resolver (computed values) and the
/// shorthand expander.</summary>
internal static class CssBackground
{
    /// <summary>url(...) → the URL, else null.</summary>
    public static string Url(string token)
    {
        var t = token.Trim();
        if (!t.StartsWith("url(", StringComparison.OrdinalIgnoreCase) || !t.EndsWith(')'))
            return null;
        // Drops "url(" and the closing parenthesis, so url( "a.png" ) gives a.png after trimming
        // and quote removal.
        var url = t[4..^1].Trim();
        // Surrounding quotes only — never TrimEnd's repeated match, which would mangle
        // a path or data: URL ending in quote/paren characters.
        if (url.Length >= 2 && url[0] is '"' or '\'' && url[^1] == url[0])
            url = url[1..^1];
        // An empty url() gives null, the same as a token that isn't a url.
        return url.Length > 0 ? url : null;
    }

    public static bool IsRepeatKeyword(string lower) =>
        lower is "repeat" or "repeat-x" or "repeat-y" or "no-repeat" or "space" or "round";

    /// <summary>
    /// text counts as a box keyword, so in the shorthand it can fill origin or clip.
    /// </summary>
    public static bool IsBoxKeyword(string lower) =>
        lower is "border-box" or "padding-box" or "content-box" or "text";

    public static bool IsPositionKeyword(string lower) =>
        lower is "left" or "right" or "top" or "bottom" or "center";

    public static BackgroundBox? Box(string lower) => lower switch
    {
        "border-box" => BackgroundBox.Border,
        "padding-box" => BackgroundBox.Padding,
        "content-box" => BackgroundBox.Content,
        "text" => BackgroundBox.Text,
        _ => null
    };

    /// <summary>One repeat-style value: <c>repeat-x</c>/<c>repeat-y</c> or a
    /// per-axis pair.</summary>
    public static (BackgroundRepeat X, BackgroundRepeat Y)? Repeat(string layer)
    {
        var tokens = CssParser.Tokens(layer.Trim().ToLowerInvariant());
        if (tokens.Count == 1)
        {
            // repeat-x and repeat-y are valid only on their own; in a two-token value
            // RepeatKeyword rejects them.
            if (tokens[0] == "repeat-x")
                return (BackgroundRepeat.Repeat, BackgroundRepeat.NoRepeat);
            if (tokens[0] == "repeat-y")
                return (BackgroundRepeat.NoRepeat, BackgroundRepeat.Repeat);
            return RepeatKeyword(tokens[0]) is { } one ? (one, one) : null;
        }
        return tokens.Count == 2 && RepeatKeyword(tokens[0]) is { } x && RepeatKeyword(tokens[1]) is { } y
            ? (x, y)
            : null;
    }

    /// <summary>cover | contain | &lt;length&gt; [&lt;length&gt; | auto] (%).</summary>
    public static BackgroundSize? Size(string layer, float em, float rem, float vw = 0f, float vh = 0f)
    {
        var tokens = CssParser.Tokens(layer.Trim().ToLowerInvariant());
        if (tokens.Count == 1 && tokens[0] == "cover")
            return new(BackgroundSizeKind.Cover, Length.Auto, Length.Auto);
        if (tokens.Count == 1 && tokens[0] == "contain")
            return new(BackgroundSizeKind.Contain, Length.Auto, Length.Auto);
        // The length form takes one or two tokens and the height defaults to Auto, so "50%" gives
        // width 50% and auto height.
        if (tokens.Count is < 1 or > 2)
            return null;
        // A negative width or height makes the whole value invalid.
        if (!StyleResolver.TryParseLength(tokens[0], em, rem, out var w, vw, vh) || w.Value < 0)
            return null;
        var h = Length.Auto;
        if (tokens.Count == 2 && (!StyleResolver.TryParseLength(tokens[1], em, rem, out h, vw, vh) || h.Value < 0))
            return null;
        return new(BackgroundSizeKind.Explicit, w, h);
    }

    /// <summary>One background-position layer: the one/two-value form (keywords in
    /// either order) or the three/four-value keyword-offset form.</summary>
    public static (BackgroundOffset X, BackgroundOffset Y)? Position(string layer, float em, float rem, float vw, float vh)
    {
        LengthContext context;
        context.Em = em;
        context.Rem = rem;
        context.Vw = vw;
        context.Vh = vh;
        var tokens = CssParser.Tokens(layer.Trim().ToLowerInvariant());
        if (tokens.Count is < 1 or > 4)
            return null;
        // Every field of the local struct must be assigned before it can be passed by ref, so Half
        // (the 50% used for center) is set before the first KeywordOffset call.
        context.Half = new(50, LengthUnit.Percent);
        if (tokens.Count <= 2)
        {
            var first = tokens[0];
            var second = tokens.Count == 2 ? tokens[1] : "center";
            // Puts the terms in horizontal-then-vertical order: "top left" becomes left/top, and a
            // lone "top" (second defaulted to center) becomes center/top.
            if (first is "top" or "bottom" || second is "left" or "right")
                (first, second) = (second, first);
            // If the swap didn't fix the order, both terms name the same axis, as in "top bottom"
            // or "left right", and the value is rejected.
            if (first is "top" or "bottom" || second is "left" or "right")
                return null;
            var x = KeywordOffset(first, ref context);
            var y = KeywordOffset(second, ref context);
            // A non-keyword term is a length or percentage from the start edge, as in "10px 20%".
            if (x is null)
            {
                if (!TryOffsetLength(first, out var lx, ref context))
                    return null;
                x = new BackgroundOffset(lx, false);
            }
            if (y is null)
            {
                if (!TryOffsetLength(second, out var ly, ref context))
                    return null;
                y = new BackgroundOffset(ly, false);
            }
            return (x.Value, y.Value);
        }

        // Three/four-value form: each term is a keyword, optionally followed by an offset. "right
        // 10px bottom 20px" gives X 10px from the right and Y 20px from the bottom.
        BackgroundOffset? horizontal = null;
        BackgroundOffset? vertical = null;
        var center = false;
        for (var i = 0; i < tokens.Count; i++)
        {
            var keyword = tokens[i];
            if (!IsPositionKeyword(keyword))
                return null;
            var offset = new Length(0, LengthUnit.Percent);
            // A following length is used as this keyword's offset; otherwise the next token is
            // read as the next keyword.
            var hasOffset = i + 1 < tokens.Count && TryOffsetLength(tokens[i + 1], out offset, ref context);
            if (hasOffset)
                i++;
            if (keyword == "center")
            {
                // center can't take an offset and may appear only once.
                if (hasOffset || center)
                    return null;
                center = true;
            }
            else
            {
                var isHorizontal = keyword is "left" or "right";
                var value = new BackgroundOffset(hasOffset ? offset : new Length(0, LengthUnit.Percent),
                    keyword is "right" or "bottom");
                if (isHorizontal)
                {
                    if (horizontal.HasValue)
                        return null;
                    horizontal = value;
                }
                else
                {
                    if (vertical.HasValue)
                        return null;
                    vertical = value;
                }
            }
        }
        // center fills whichever axis the edge keywords left empty, so "center top 5px" puts X at
        // 50%. If both axes are already set, center has no place and the value fails.
        if (center)
        {
            if (!horizontal.HasValue)
                horizontal = new BackgroundOffset(context.Half, false);
            else if (!vertical.HasValue)
                vertical = new BackgroundOffset(context.Half, false);
            else
                return null;
        }
        if (!horizontal.HasValue || !vertical.HasValue)
            return null;
        return (horizontal.Value, vertical.Value);
    }

    /// <summary>A single-axis position (background-position-x / -y): a keyword, a
    /// length, or an edge keyword followed by an offset.</summary>
    public static BackgroundOffset? Axis(string layer, bool horizontal, float em, float rem, float vw, float vh)
    {
        var tokens = CssParser.Tokens(layer.Trim().ToLowerInvariant());
        if (tokens.Count is < 1 or > 2)
            return null;
        // Only this axis's own edge keywords are matched; the other axis's keywords fall through
        // to the length parser.
        var start = horizontal ? "left" : "top";
        var end = horizontal ? "right" : "bottom";
        if (tokens.Count == 1)
        {
            if (tokens[0] == "center")
                return new BackgroundOffset(new(50, LengthUnit.Percent), false);
            if (tokens[0] == start)
                return BackgroundOffset.Start;
            if (tokens[0] == end)
                return new BackgroundOffset(new(0, LengthUnit.Percent), true);
            if (!StyleResolver.TryParseLength(tokens[0], em, rem, out var length, vw, vh) || length.IsAuto)
                return null;
            return new BackgroundOffset(length, false);
        }
        // Two-token form: an edge keyword plus an offset, so "right 10px" gives 10px from the end.
        // center with an offset is not accepted.
        if ((tokens[0] == start || tokens[0] == end)
            && StyleResolver.TryParseLength(tokens[1], em, rem, out var offset, vw, vh) && !offset.IsAuto)
            return new BackgroundOffset(offset, tokens[0] == end);
        return null;
    }

    /// <summary>background-shorthand: split the value into per-property comma lists.
    /// A color is permitted only in the last layer.</summary>
    public static void ExpandShorthand(string value, Action<string, string> add)
    {
        // Only the last layer may set the color; otherwise it stays transparent.
        var color = "transparent";
        var images = new List<string>();
        var positions = new List<string>();
        var sizes = new List<string>();
        var repeats = new List<string>();
        var origins = new List<string>();
        var clips = new List<string>();
        var attachments = new List<string>();
        var layers = CssParser.SplitTopLevel(value, ',');
        for (var i = 0; i < layers.Count; i++)
        {
            var layer = layers[i];
            var image = "none";
            var attachment = "scroll";
            // Counted so that a layer with two images or two colors can be rejected once its
            // tokens are read.
            var imageSeen = 0;
            var colorSeen = 0;
            var position = new List<string>();
            var size = new List<string>();
            var repeat = new List<string>();
            var box = new List<string>();
            var sizeMode = false;
            // SpaceSlashes makes "center/cover" split into center, /, cover without breaking
            // slashes inside url() or quotes.
            foreach (var raw in CssParser.Tokens(SpaceSlashes(layer)))
            {
                var part = raw.ToLowerInvariant();
                // A slash turns on size mode; up to two size-like tokens after it become the size.
                if (raw == "/")
                {
                    sizeMode = true;
                    continue;
                }
                // A size is one or two length/percentage/auto/cover/contain tokens.
                var isSize = sizeMode && size.Count < 2
                             && (part is "cover" or "contain" or "auto"
                                 || char.IsDigit(part[0]) || part[0] is '+' or '-' or '.');
                if (isSize)
                {
                    size.Add(part);
                    continue;
                }
                // Any token that isn't taken as a size ends size mode, so a third size-like token
                // is classed as a position instead.
                sizeMode = false;
                // Images are recognised by a gradient( call or a url( prefix; the raw token keeps
                // its original case for the URL.
                if (part.Contains("gradient(") || part.StartsWith("url(", StringComparison.Ordinal))
                {
                    image = raw;
                    imageSeen++;
                }
                else if (part == "none")
                {
                    image = "none";
                    imageSeen++;
                }
                else if (IsRepeatKeyword(part))
                    repeat.Add(part);
                else if (IsBoxKeyword(part))
                    box.Add(part);
                else if (part is "scroll" or "fixed" or "local")
                    attachment = part;
                else if (IsPositionKeyword(part) || char.IsDigit(part[0])
                         || part[0] is '+' or '-' or '.')
                    position.Add(part);
                else if (CssColor.TryParse(raw, 0xFF000000, out _))
                {
                    // Color is tried last, so none, repeat or left are never read as colors;
                    // tokens that match nothing are silently dropped.
                    color = raw;
                    colorSeen++;
                }
            }
            // Returning before any add call drops the whole declaration, so no longhand is set
            // when a layer has two images, two colors, or a color before the last layer.
            if (imageSeen > 1 || colorSeen > 1 || (colorSeen > 0 && i < layers.Count - 1))
                return;
            images.Add(image);
            // Each unset part gets its initial value per layer, so every list has one entry per
            // layer and the longhands stay aligned.
            positions.Add(position.Count > 0 ? string.Join(" ", position) : "0% 0%");
            sizes.Add(size.Count > 0 ? string.Join(" ", size) : "auto");
            repeats.Add(repeat.Count > 0 ? string.Join(" ", repeat) : "repeat");
            origins.Add(box.Count > 0 ? box[0] : "padding-box");
            // One box keyword sets both origin and clip ("content-box" gives both content-box);
            // with two, the first is origin and the second is clip.
            clips.Add(box.Count > 1 ? box[1] : box.Count == 1 ? box[0] : "border-box");
            attachments.Add(attachment);
        }
        add("background-color", color);
        // Falls back to none when the split produced no layers.
        add("background-image", images.Count > 0 ? string.Join(", ", images) : "none");
        add("background-position", string.Join(", ", positions));
        add("background-size", string.Join(", ", sizes));
        add("background-repeat", string.Join(", ", repeats));
        add("background-origin", string.Join(", ", origins));
        add("background-clip", string.Join(", ", clips));
        add("background-attachment", string.Join(", ", attachments));
    }

    /// <summary>Pad '/' into its own token while leaving anything inside
    /// quotes and function calls intact (an image or gradient URL may legally
    /// contain '/').</summary>
    internal static string SpaceSlashes(string s)
    {
        // Without a slash the string comes back unchanged and nothing is allocated.
        if (s.IndexOf('/') < 0)
            return s;
        var sb = new System.Text.StringBuilder(s.Length + 4);
        // depth counts open parentheses and quote holds the open quote character, so a slash
        // inside url(a/b.png) or a quoted string is left alone.
        int depth = 0;
        char quote = '\0';
        foreach (var ch in s)
        {
            if (quote != '\0')
            {
                if (ch == quote) quote = '\0';
                sb.Append(ch);
                continue;
            }
            if (ch is '"' or '\'') quote = ch;
            else if (ch == '(') depth++;
            else if (ch == ')') depth--;
            // Only a top-level slash is padded, so "0 0/50% auto" becomes "0 0 / 50% auto".
            if (ch == '/' && depth == 0) sb.Append(" / ");
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// repeat-x and repeat-y aren't listed here because they set two axes; Repeat handles them
    /// itself.
    /// </summary>
    internal static BackgroundRepeat? RepeatKeyword(string k) => k switch
    {
        "repeat" => BackgroundRepeat.Repeat,
        "no-repeat" => BackgroundRepeat.NoRepeat,
        "space" => BackgroundRepeat.Space,
        "round" => BackgroundRepeat.Round,
        _ => null
    };

    /// <summary>
    /// An auto result is refused, since a position offset must be a length or percentage.
    /// </summary>
    private static bool TryOffsetLength(string s, out Length l, ref LengthContext context) =>
        StyleResolver.TryParseLength(s, context.Em, context.Rem, out l, context.Vw, context.Vh) && !l.IsAuto;

    /// <summary>
    /// An edge keyword becomes a 0% offset from its own edge, so right/bottom measure from the end;
    /// center uses the 50% held in Half.
    /// </summary>
    private static BackgroundOffset? KeywordOffset(string k, ref LengthContext context) => k switch
    {
        "left" or "top" => BackgroundOffset.Start,
        "right" or "bottom" => new(new(0, LengthUnit.Percent), true),
        "center" => new(context.Half, false),
        _ => null
    };

    /// <summary>
    /// Length inputs for Position's helpers, passed by ref as one value; Half holds the 50% used
    /// for center.
    /// </summary>
    private struct LengthContext
    {
        public float Em;
        public float Rem;
        public float Vw;
        public float Vh;
        public Length Half;
    }
}
