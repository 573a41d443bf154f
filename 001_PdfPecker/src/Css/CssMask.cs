/*
 * Maps CSS masking property names and keywords onto enum values and expands the mask shorthand
 * into eight longhand declarations. Unprefixed maps WebKit-prefixed names to their standard names,
 * and Mode, Composite and Box parse one trimmed keyword, returning null when it is not recognised.
 * ExpandShorthand splits the value into comma-separated layers and sorts each layer's tokens with
 * those parsers and CssBackground helpers. It then reports every longhand through the add callback
 * as comma-joined per-layer values, so the Nth entry of each list belongs to the same layer.
 */
namespace PdfPecker.Css;

/// <summary>
/// Masking and backdrop-filter: the <c>mask-*</c> longhands (plus the <c>mask</c> shorthand)
/// and <c>backdrop-filter</c>.
/// </summary>
internal static class CssMask
{
    /// <summary>WebKit-prefixed mask longhand → unprefixed.</summary>
    public static string? Unprefixed(string name) => name switch
    {
        "-webkit-mask-image" => "mask-image",
        "-webkit-mask-position" => "mask-position",
        "-webkit-mask-position-x" => "mask-position-x",
        "-webkit-mask-position-y" => "mask-position-y",
        "-webkit-mask-size" => "mask-size",
        "-webkit-mask-repeat" => "mask-repeat",
        "-webkit-mask-origin" => "mask-origin",
        "-webkit-mask-clip" => "mask-clip",
        "-webkit-mask-composite" => "mask-composite",
        "-webkit-mask-mode" => "mask-mode",
        "-webkit-backdrop-filter" => "backdrop-filter",
        _ => null,
    };

    /// <summary>
    /// Matching is exact after trimming, so callers must pass lowercase text; null means the token
    /// is not a mode keyword.
    /// </summary>
    public static MaskMode? Mode(string lower) => lower.Trim() switch
    {
        "match-source" => MaskMode.MatchSource,
        "alpha" => MaskMode.Alpha,
        "luminance" => MaskMode.Luminance,
        _ => null,
    };

    /// <summary>
    /// Both the mask-composite keywords and the source-* compositing names map to the same enum
    /// value, so "source-in" and "intersect" give Intersect.
    /// </summary>
    public static MaskComposite? Composite(string lower) => lower.Trim() switch
    {
        "add" or "source-over" => MaskComposite.Add,
        "subtract" or "source-out" => MaskComposite.Subtract,
        "intersect" or "source-in" => MaskComposite.Intersect,
        "xor" or "exclude" => MaskComposite.Exclude,
        _ => null,
    };

    public static BackgroundBox? Box(string lower) => lower.Trim() switch
    {
        // `stroke-box` / `view-box` / `no-clip` are border-box equivalents for a div mask.
        "border-box" or "stroke-box" or "view-box" or "no-clip" => BackgroundBox.Border,
        "padding-box" => BackgroundBox.Padding,
        "fill-box" or "content-box" => BackgroundBox.Content,
        _ => null,
    };

    /// <summary>
    /// ExpandShorthand uses this to route box keywords into the origin and clip slots.
    /// </summary>
    private static bool IsBoxKeyword(string lower) => Box(lower) is not null;

    /// <summary>
    /// Expand a <c>mask</c> / <c>-webkit-mask</c> shorthand into its longhand declarations, one
    /// layer per comma-separated part.
    /// </summary>
    public static void ExpandShorthand(string value, Action<string, string> add)
    {
        var images = new List<string>();
        var posns = new List<string>();
        var sizes = new List<string>();
        var repeats = new List<string>();
        var origins = new List<string>();
        var clips = new List<string>();
        var comps = new List<string>();
        var modes = new List<string>();
        foreach (var part in CssParser.SplitTopLevel(value, ','))
        {
            // These are the per-layer defaults; a later matching token in the same layer
            // overwrites an earlier one.
            string img = "none", comp = "add", mode = "match-source";
            var rep = new List<string>();
            var pos = new List<string>();
            var szAny = new List<string>();
            var boxes = new List<string>();
            bool afterSlash = false;
            foreach (var tok in CssParser.Tokens(CssBackground.SpaceSlashes(part)))
            {
                var t = tok.ToLowerInvariant();
                if (tok == "/") { afterSlash = true; continue; }
                // A size is read only straight after "/", and at most two tokens. For "center /
                // 50% auto no-repeat", 50% and auto become the size, and no-repeat fails the count
                // check and falls through to the repeat test.
                var isSizeToken = afterSlash && szAny.Count < 2 &&
                    (t == "cover" || t == "contain" || t == "auto" || char.IsDigit(t[0]) ||
                     t[0] is '+' or '-' or '.');
                if (isSizeToken) { szAny.Add(t); continue; }
                // Any token that is not a size ends the size run, so later numbers go to position.
                afterSlash = false;
                // The test runs on the lowercased token but keeps the original, so the case inside
                // url(...) is preserved.
                if (t.Contains("gradient(", StringComparison.Ordinal) ||
                    t.StartsWith("url(", StringComparison.Ordinal)) img = tok;
                else if (t == "none") img = "none";
                else if (CssBackground.IsRepeatKeyword(t)) rep.Add(t);
                else if (IsBoxKeyword(t)) boxes.Add(t);
                else if (Composite(t) is not null) comp = t;
                else if (Mode(t) is not null) mode = t;
                else if (CssBackground.IsPositionKeyword(t) || char.IsDigit(t[0]) || t[0] is '+' or '-' or '.')
                    pos.Add(t);
            }
            images.Add(img);
            posns.Add(pos.Count > 0 ? string.Join(" ", pos) : "0% 0%");
            sizes.Add(szAny.Count > 0 ? string.Join(" ", szAny) : "auto");
            repeats.Add(rep.Count > 0 ? string.Join(" ", rep) : "repeat");
            // One box keyword sets both origin and clip; with two, the first is the origin and the
            // second the clip.
            origins.Add(boxes.Count > 0 ? boxes[0] : "border-box");
            clips.Add(boxes.Count > 1 ? boxes[1] : boxes.Count == 1 ? boxes[0] : "border-box");
            comps.Add(comp);
            modes.Add(mode);
        }
        // With no layers, mask-image falls back to "none" while the other longhands get empty
        // strings.
        add("mask-image", images.Count > 0 ? string.Join(", ", images) : "none");
        add("mask-position", string.Join(", ", posns));
        add("mask-size", string.Join(", ", sizes));
        add("mask-repeat", string.Join(", ", repeats));
        add("mask-origin", string.Join(", ", origins));
        add("mask-clip", string.Join(", ", clips));
        add("mask-composite", string.Join(", ", comps));
        add("mask-mode", string.Join(", ", modes));
    }
}
