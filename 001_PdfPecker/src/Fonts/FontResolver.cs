using System.Globalization;
using PdfPecker.Css;

namespace PdfPecker.Fonts;

/// <summary>
/// A CSS <c>@font-face</c> declaration, with its source left lazy so a document
/// that never uses the family never downloads it.
/// </summary>
internal sealed class FontFace(string family, int weightMin, int weightMax, bool italic,
                               UnicodeRange range, Lazy<FontProgram?> program,
                               string? fullName = null, string? postScriptName = null,
                               bool weightAuto = false,
                               float stretchMin = 100f, float stretchMax = 100f,
                               bool stretchAuto = true)
{
    public readonly string Family = family;
    readonly int _weightMin = weightMin, _weightMax = weightMax;
    readonly bool _weightAuto = weightAuto;
    readonly float _stretchMin = stretchMin, _stretchMax = stretchMax;

    /// <summary>True when no <c>font-stretch</c> was declared: the face is then
    /// not pinned to one width.</summary>
    readonly bool _stretchAuto = stretchAuto;
    public readonly bool Italic = italic;
    public readonly UnicodeRange Range = range;

    // `local()` may name the family by full or PostScript name; without these
    // an `src: local(...)` source never resolves and reads as a missing font.
    public readonly string? FullName = fullName;
    public readonly string? PostScriptName = postScriptName;

    readonly Lazy<FontProgram?> _program = program;
    public FontProgram? Program => _program.Value;

    /// <summary>The weight range this face serves. When the rule declares no
    /// <c>font-weight</c>, a variable face reads it from its <c>wght</c> axis;
    /// otherwise the declared range applies.</summary>
    public int WeightMin => _weightAuto
        ? (Program?.Axis(FontResolver.WeightAxis) is { Min: var m } ? (int)Math.Ceiling(m) : _weightMin)
        : _weightMin;

    /// <summary>
    /// With an auto weight, reading WeightMin or WeightMax loads the program, so scoring a pool
    /// loads every face that has no declared weight. Ceiling and floor keep the integer range
    /// inside the axis: an axis of 100.5–899.5 gives 101..899.
    /// </summary>
    public int WeightMax => _weightAuto
        ? (Program?.Axis(FontResolver.WeightAxis) is { Max: var m } ? (int)Math.Floor(m) : _weightMax)
        : _weightMax;

    /// <summary>True when the stylesheet left <c>font-stretch</c> unset: the window is the
    /// font's <c>wdth</c> axis rather than the initial value as a descriptor.</summary>
    public bool StretchAuto => _stretchAuto;

    /// <inheritdoc cref="WeightMin"/>
    public float StretchMin => _stretchAuto
        ? (Program?.Axis(FontResolver.WidthAxis) is { } w ? w.Min : _stretchMin)
        : _stretchMin;

    /// <inheritdoc cref="StretchMin"/>
    public float StretchMax => _stretchAuto
        ? (Program?.Axis(FontResolver.WidthAxis) is { } w ? w.Max : _stretchMax)
        : _stretchMax;
}

/// <summary>
/// The face-distinguishing inputs of a text face beyond family, weight and
/// style: stretch, optical size, the raw <c>font-variation-settings</c> and the
/// synthesis allowed. <c>Settings</c> is stored verbatim as part of the cache key.
/// </summary>
internal readonly record struct FontVariation(float Stretch, float OpticalSize, string? Settings,
    FontSynthesis Synthesis = FontSynthesis.All)
{
    /// <summary>
    /// This is 100% stretch with no optical size, no settings and all synthesis allowed. The
    /// four-argument Resolve passes it.
    /// </summary>
    public static readonly FontVariation Normal = new(100f, 0, null, FontSynthesis.All);
}

/// <summary>
/// Resolves a CSS <c>font-family</c> list (plus weight/style) to a face.
///
/// The candidate order is: document <c>@font-face</c> rules, then the
/// caller-supplied collection, then system fonts (when enabled, for names that
/// are not standard-14 names), then the standard 14.
///
/// Matching follows the font selection algorithm's core: stretch first, then
/// style, then weight, scored by distance to the face's weight range.
/// </summary>
internal sealed class FontResolver
{
    // OpenType variation axis tags.
    internal const uint WeightAxis = 0x77676874;      // 'wght'
    internal const uint WidthAxis = 0x77647468;       // 'wdth'
    internal const uint ItalicAxis = 0x6974616C;      // 'ital'
    internal const uint SlantAxis = 0x736C6E74;       // 'slnt'
    internal const uint OpticalSizeAxis = 0x6F70737A; // 'opsz'

    readonly FontCollection.Snapshot? _collection;
    readonly bool _embedStandard;
    readonly Lazy<FontCollection.Snapshot>? _system;
    readonly MissingFontReport? _report;
    readonly Dictionary<string, List<FontFace>> _docFamilies = new(StringComparer.OrdinalIgnoreCase);
    readonly List<string> _docOrder = [];   // document order of the @font-face families
    // Query cache: the same family list recurs at thousands of inline-walk
    // sites; resolution is deterministic in these inputs and never invalidated.
    readonly Dictionary<(string Family, int Weight, bool Italic, FontFamily Generic, FontVariation Var), TextFont> _resolved = [];

    /// <summary>One embedded font per instanced program, synthesis flags and
    /// range, so faces matched by different queries share one subset.</summary>
    readonly Dictionary<(FontProgram Program, bool SynthWeight, bool SynthItalic, UnicodeRange? Range), EmbeddedFont> _fonts = [];

    readonly Dictionary<(string Family, int Weight, bool Italic, FontVariation Var),
                        List<EmbeddedFont>> _matched = [];

    FontResolver(FontCollection.Snapshot? collection, bool embedStandard,
                 Lazy<FontCollection.Snapshot>? system, MissingFontReport? report)
    {
        _collection = collection;
        _embedStandard = embedStandard;
        _system = system;
        _report = report;
    }

    /// <returns>null when nothing would be embedded — a standard-14-only
    /// document keeps the text path with no provider overhead.</returns>
    public static FontResolver? Create(List<List<Declaration>> fontFaceRules, FontCollection? collection,
                                       Func<string, byte[]?> fetch, bool embedStandard = false,
                                       bool systemFonts = false, MissingFontReport? report = null,
                                       Func<bool>? needsFallback = null)
    {
        // An empty snapshot is no collection: a resolver built on it could only miss.
        var snap = collection?.GetSnapshot();
        if (snap is { All.Count: 0 })
        {
            snap = null;
        }

        // System fonts are enumerated lazily, on the first family that neither the
        // document nor the caller's collection can supply — a document that never
        // names a system family never pays for the scan.
        Lazy<FontCollection.Snapshot>? system = systemFonts
            ? new Lazy<FontCollection.Snapshot>(() => FontCollection.Installed.GetSnapshot()) : null;

        var resolver = new FontResolver(snap, embedStandard, system, report);
        foreach (var decls in fontFaceRules)
        {
            FontFace? face = FromFontFaceRule(decls, fetch, snap, system);
            if (face == null)
            {
                continue;
            }

            // Families merge case-insensitively. `_docOrder` keeps the first spelling in rule
            // order, which is the order in which AllFamilies offers document families as fallback.
            if (!resolver._docFamilies.TryGetValue(face.Family, out var list))
            {
                resolver._docFamilies[face.Family] = list = [];
                resolver._docOrder.Add(face.Family);
            }

            list.Add(face);
        }

        // needsFallback is only invoked when every other condition is false.
        return resolver._docFamilies.Count > 0 || snap != null || embedStandard || systemFonts || needsFallback?.Invoke() == true
            ? resolver : null;
    }

    static FontFace? FromFontFaceRule(List<Declaration> decls, Func<string, byte[]?> fetch,
                                      FontCollection.Snapshot? collection, Lazy<FontCollection.Snapshot>? system)
    {
        string? family = null, src = null;
        // Without a valid `font-weight` the face keeps 400–400 but is marked auto, so a variable
        // font answers from its `wght` axis instead.
        int wMin = 400, wMax = 400;
        bool weightSet = false, stretchSet = false;

        // Descriptor defaults; a rule without `font-stretch` leaves the face
        // free on its `wdth` axis.
        float sMin = 100f, sMax = 100f;
        bool italic = false;
        UnicodeRange? range = null;

        foreach (var d in decls)
        {
            string v = d.Value.Trim();
            switch (d.Property)
            {
                case "font-family": family = Unquote(v); break;
                case "src": src = v; break;
                case "font-style":
                    // Oblique counts as italic. Any other value, including `normal`, leaves the
                    // face upright.
                    italic = v.StartsWith("italic", StringComparison.OrdinalIgnoreCase)
                          || v.StartsWith("oblique", StringComparison.OrdinalIgnoreCase);
                    break;
                case "font-weight":
                {
                    var parts = v.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // An unparsable first value leaves the weight unset, as if no descriptor were
                    // given.
                    if (parts.Length >= 1 && ParseWeight(parts[0]) is { } a)
                    {
                        weightSet = true;
                        wMin = wMax = a;
                        if (parts.Length >= 2 && ParseWeight(parts[1]) is { } b)
                        {
                            wMin = Math.Min(a, b);
                            wMax = Math.Max(a, b);
                        }
                    }
                    break;
                }
                // One value pins the face to that width, two give a range.
                case "font-stretch":
                {
                    var parts = v.ToLowerInvariant()
                        .Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Three or more values, or a non-positive first value, drop the descriptor. An
                    // invalid second value keeps the first as a single width.
                    if (parts.Length is 1 or 2 && StyleResolver.FontStretchPercent(parts[0]) is { } a && a > 0)
                    {
                        stretchSet = true;
                        sMin = sMax = a;
                        if (parts.Length == 2
                            && StyleResolver.FontStretchPercent(parts[1]) is { } b and > 0)
                        {
                            // A max below the min is invalid; reorder rather than drop.
                            sMin = Math.Min(a, b);
                            sMax = Math.Max(a, b);
                        }
                    }
                    break;
                }
                case "unicode-range": range = UnicodeRange.Parse(v); break;
            }
        }

        // A rule without a family or a source is discarded.
        if (string.IsNullOrEmpty(family) || string.IsNullOrEmpty(src))
        {
            return null;
        }

        var sources = CssParser.SplitTopLevel(src, ',');
        // This runs once, on the first read of Program. Sources are tried in order and the first
        // non-null program wins. Exceptions other than I/O, access and format errors propagate out
        // of Program.
        var program = new Lazy<FontProgram?>(() =>
        {
            foreach (string s in sources)
            {
                try
                {
                    FontProgram? p = LoadSource(s.Trim(), fetch, collection, system);
                    if (p != null)
                    {
                        return p;
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException || FontProgram.IsFormatError(ex))
                {
                    // An unreachable or unparsable source yields to the next
                    // `src` entry; a throw here would hide the fallback the CSS
                    // spells out.
                }
            }
            return null;
        });

        return new FontFace(family, wMin, wMax, italic, range, program, weightAuto: !weightSet,
                            stretchMin: sMin, stretchMax: sMax, stretchAuto: !stretchSet);
    }

    static FontProgram? LoadSource(string item, Func<string, byte[]?> fetch,
                                   FontCollection.Snapshot? collection, Lazy<FontCollection.Snapshot>? system)
    {
        // When a token kind repeats in one item, the last one wins.
        string? url = null, format = null, local = null;
        foreach (var tok in CssParser.Tokens(item))
        {
            string lt = tok.ToLowerInvariant();
            if (lt.StartsWith("url(", StringComparison.Ordinal) && tok.EndsWith(')'))
            {
                url = Unquote(tok[4..^1]);
            }
            else if (lt.StartsWith("format(", StringComparison.Ordinal) && tok.EndsWith(')'))
            {
                format = Unquote(tok[7..^1]).ToLowerInvariant();
            }
            else if (lt.StartsWith("local(", StringComparison.Ordinal) && tok.EndsWith(')'))
            {
                local = Unquote(tok[6..^1]);
            }
        }

        // A `local()` settles the item. If no face has that full or PostScript name, the item
        // yields null without trying a `url()` in the same item.
        if (local != null)
        {
            // The caller's collection is searched first. Touching `system.Value` here runs the
            // installed-font scan.
            var pools = new[] { collection?.All, system?.Value.All };
            foreach (var pool in pools)
            {
                if (pool == null)
                {
                    continue;
                }

                foreach (FontFace f in pool)
                {
                    if (string.Equals(f.FullName, local, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(f.PostScriptName, local, StringComparison.OrdinalIgnoreCase))
                    {
                        // The face's program may be null, in which case the next `src` entry is
                        // tried.
                        return f.Program;
                    }
                }
            }
            return null;
        }

        if (url == null)
        {
            return null;
        }

        // `format()` is optional, but when present an unsupported one
        // disqualifies the source and fetching it is a futile probe. The
        // `-variations` spellings of variable fonts are accepted too.
        if (format != null
            && !format.StartsWith("truetype", StringComparison.Ordinal)
            && !format.StartsWith("opentype", StringComparison.Ordinal)
            && format is not ("woff" or "woff2" or "collection")
            && !format.StartsWith("woff-variations", StringComparison.Ordinal)
            && !format.StartsWith("woff2-variations", StringComparison.Ordinal))
        {
            // Prefix matching also admits `truetype-variations` and `opentype-variations`, while
            // `woff`, `woff2` and `collection` must match exactly.
            return null;
        }

        byte[]? bytes = fetch(url);
        if (bytes == null)
        {
            return null;
        }

        // A member face of a collection is picked by the PostScript name after
        // `#` in the URL; otherwise the first face is used.
        var faces = LoadedFontCache.Load(bytes);
        if (faces.Count == 0)
        {
            return null;
        }

        int hash = url.IndexOf('#');
        // The fragment is only consulted for files with several faces. A name that matches no
        // member falls back to the first face.
        if (hash >= 0 && faces.Count > 1)
        {
            string ps = url[(hash + 1)..];
            foreach (FontProgram f in faces)
            {
                if (string.Equals(f.PostScriptName, ps, StringComparison.OrdinalIgnoreCase))
                {
                    return f;
                }
            }
        }

        return faces[0];
    }

    static int? ParseWeight(string v)
    {
        v = v.ToLowerInvariant();
        if (v == "normal") return 400;
        if (v == "bold") return 700;
        // Weights run from 1 to 1000 inclusive. Fractions truncate, so "350.7" gives 350. Keywords
        // other than `normal` and `bold`, such as `bolder`, are rejected.
        return float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) && f >= 1 && f <= 1000
            ? (int)f : null;
    }

    internal static string Unquote(string s)
    {
        s = s.Trim();
        // Only a matching pair of outer quotes is removed, so `"Foo'` stays as written.
        return s.Length >= 2 && (s[0] == '"' || s[0] == '\'') && s[^1] == s[0]
            ? s[1..^1].Trim() : s.Trim();
    }

    /// <summary>
    /// Resolves a font list to one candidate per matching face, best score
    /// first. <see cref="FontChain"/> tries them in order and takes the first
    /// that covers the codepoint: a document face that matches the family but
    /// lacks the script loses to the collection face that has it, rather than
    /// answering with tofu.
    /// </summary>
    public TextFont Resolve(string? familyList, FontFamily generic, int weight, bool italic)
        => Resolve(familyList, generic, weight, italic, FontVariation.Normal);

    public TextFont Resolve(string? familyList, FontFamily generic, int weight, bool italic,
                            FontVariation variation)
    {
        // A null list and an empty list share one entry, and both resolve to the generic standard
        // face.
        var key = (familyList ?? "", weight, italic, generic, variation);
        if (_resolved.TryGetValue(key, out var hit))
        {
            return hit;
        }

        // 600 is the same threshold MatchFamily uses for weight synthesis.
        bool bold = weight >= 600;
        var candidates = new List<TextFont>();
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (familyList != null)
        {
            foreach (var raw in familyList.Split(','))
            {
                string name = Unquote(raw);
                // Repeated names, compared case-insensitively, are matched once. The set also
                // keeps them out of the per-codepoint fallback scan.
                if (name.Length == 0 || !listed.Add(name))
                {
                    continue;
                }

                var matched = MatchFamily(name, weight, italic, variation);
                if (matched.Count > 0)
                {
                    candidates.AddRange(matched);
                    continue;
                }

                // A standard-14 name only counts when no face in the pools matched it.
                if (StandardFamily(name) is { } f)
                {
                    candidates.Add(Standard(f, bold, italic));
                }
                else if (candidates.Count == 0)
                {
                    // A name is reported missing only while nothing earlier in the list has
                    // matched; a miss after a hit is silent.
                    _report?.Missing(name);
                }
            }
        }

        var standard = Standard(generic, bold, italic);
        // The generic standard face heads the chain only when no listed family gave a candidate.
        if (candidates.Count == 0)
        {
            candidates.Add(standard);
        }

        // The chain's tiers are fixed per `Resolve` call, in match-score order;
        // a codepoint the head face lacks is answered per character by the
        // first later tier that covers it.
        var chain = new FontChain(candidates[0], (cp, accept) =>
        {
            // The other candidates from the named families, in list order.
            for (int i = 1; i < candidates.Count; i++)
            {
                if (Covers(candidates[i], cp) && (accept == null || accept(candidates[i])))
                {
                    return candidates[i];
                }
            }

            // The generic's standard face comes after every listed candidate. The check keeps it
            // from being tried twice when it already heads the chain.
            if (!candidates.Contains(standard) && Covers(standard, cp) &&
                (accept == null || accept(standard)))
            {
                return standard;
            }

            // Then any other family the resolver can reach, checked per codepoint.
            foreach (var fam in AllFamilies())
            {
                if (listed.Contains(fam))
                {
                    continue;
                }

                // MatchFamily caches by key, so after the first codepoint this costs one lookup
                // per family.
                foreach (var f in MatchFamily(fam, weight, italic, variation))
                {
                    if (f.Covers(cp) && (accept == null || accept(f)))
                    {
                        return f;
                    }
                }
            }

            // Last, a bundled face that covers the codepoint.
            {
                EmbeddedFont? bundled = Bundled(generic, bold, italic, cp);
                if (bundled != null && (accept == null || accept(bundled)))
                {
                    return bundled;
                }
            }

            return null;
        });
        _resolved[key] = chain;
        return chain;
    }

    /// <summary>
    /// A bundled face that covers <paramref name="cp"/>: the bundled counterpart of
    /// the standard face for <paramref name="generic"/> (unless <c>embedStandard</c>
    /// already put it in the chain), else the bundled symbol face; null when
    /// neither covers it.
    /// </summary>
    EmbeddedFont? Bundled(FontFamily generic, bool bold, bool italic, int cp)
    {
        // With embedStandard, Standard has already put this bundled face in the chain, so trying
        // it here would only repeat it.
        if (!_embedStandard)
        {
            var std = BundledFonts.Get(StandardFont.Get(generic, bold, italic));
            if (std != null && std.Covers(cp))
            {
                return std;
            }
        }

        var sym = BundledFonts.Symbols(bold, italic);
        return sym != null && sym.Covers(cp) ? sym : null;
    }

    TextFont Standard(FontFamily family, bool bold, bool italic)
    {
        var std = StandardFont.Get(family, bold, italic);
        // With embedStandard, a standard face with no bundled counterpart stays a standard-14
        // face.
        return _embedStandard ? (TextFont?)BundledFonts.Get(std) ?? std : std;
    }

    /// <summary>
    /// True when the face has <paramref name="cp"/>. Embedded faces ask their
    /// program; a standard face covers the BMP characters its encoding can
    /// encode.
    /// </summary>
    static bool Covers(TextFont f, int cp) =>
        f is EmbeddedFont e ? e.Covers(cp) : cp < 0x10000 && StandardFont.CanEncode((char)cp);

    /// <summary>All font-family names the resolver can reach — document
    /// <c>@font-face</c> rules, then the caller's collection.</summary>
    IEnumerable<string> AllFamilies()
    {
        foreach (string f in _docOrder)
        {
            yield return f;
        }

        if (_collection == null)
        {
            yield break;
        }

        foreach (string f in _collection.ByFamily.Keys)
        {
            yield return f;
        }
    }

    List<EmbeddedFont> MatchFamily(string family, int weight, bool italic, FontVariation variation)
    {
        var key = (family.ToLowerInvariant(), weight, italic, variation);
        if (_matched.TryGetValue(key, out var hit))
        {
            return hit;
        }

        var result = new List<EmbeddedFont>();
        List<FontFace>? pool;
        // The lookup order is document, then the caller's collection, then installed fonts.
        // Standard-14 names skip the installed pool, and that check comes before `_system.Value`,
        // so those names never start the system scan.
        if (!_docFamilies.TryGetValue(family, out pool)
            && (_collection == null || !_collection.ByFamily.TryGetValue(family, out pool))
            && (_system == null || StandardFamily(family) != null ||
                !_system.Value.ByFamily.TryGetValue(family, out pool)))
        {
            // Misses are cached too, so a family that no pool has is looked up once per key.
            return _matched[key] = result;
        }

        // Score each face once, then take every loadable face that shares the best score.
        var scored = pool.Select(f => (Face: f, Score: Score(f, weight, italic, variation.Stretch))).OrderBy(x => x.Score).ToList();
        // -1 marks that no loadable face has been seen yet, since scores are never negative. A
        // best-scored face whose program fails to load does not fix the score, so the next score
        // group can still supply the match.
        long matchScore = -1;
        // OrderBy is stable, so faces with equal scores keep pool order, which is rule order for
        // document faces.
        foreach (var (face, score) in scored)
        {
            if (matchScore >= 0 && score != matchScore)
            {
                break;
            }

            FontProgram? program = face.Program;
            if (program == null)
            {
                continue;
            }

            matchScore = score;
            // Weight is synthesised only for a request of 600 or more on a face that tops out
            // below 600, and only when `font-synthesis` allows it.
            bool synthWeight = weight >= 600 && face.WeightMax < 600
                               && variation.Synthesis.HasFlag(FontSynthesis.Weight);
            bool synthItalic = italic && !face.Italic
                               && variation.Synthesis.HasFlag(FontSynthesis.Style);

            // Only variable programs are instanced; a static face is used as loaded.
            if (program.Axes.Length > 0)
            {
                program = Instance(program, face, weight, italic, variation, ref synthItalic);
            }

            // Faces that end up on the same program, synthesis and range share one font.
            var ikey = (program, synthWeight, synthItalic, face.Range);
            if (!_fonts.TryGetValue(ikey, out var ef))
            {
                _fonts[ikey] = ef = new EmbeddedFont(program, synthWeight, synthItalic, face.Range);
            }

            result.Add(ef);
        }

        _matched[key] = result;
        return result;
    }

    static FontProgram? Instance(FontProgram program, FontFace face, int weight,
                                 bool italic, FontVariation variation, ref bool synthItalic)
    {
        var axes = new Dictionary<uint, float>();

        if (program.Axis(WeightAxis) != null)
        {
            // Math.Clamp throws when its min exceeds its max. An auto weight range read from an
            // axis of 400.2–400.8 becomes 401..400, so the max is first lifted to the min.
            axes[WeightAxis] = Math.Clamp(weight, face.WeightMin,
                                          Math.Max(face.WeightMin, face.WeightMax));
        }

        // font-stretch picks a point on the `wdth` axis within the face's range,
        // so a condensed or expanded request draws the real cut.
        if (program.Axis(WidthAxis) != null)
        {
            // This is the same guard for width, whose auto range comes straight from the `wdth`
            // axis.
            axes[WidthAxis] = Math.Clamp(variation.Stretch, face.StretchMin,
                                         Math.Max(face.StretchMin, face.StretchMax));
        }

        // A face that is not italic but is asked for italic takes the font's
        // own: the `ital` axis, or else a forward (negative) `slnt` angle of at
        // most 14 degrees. Either way no slant is synthesised.
        if (italic && !face.Italic)
        {
            if (program.Axis(ItalicAxis) != null)
            {
                axes[ItalicAxis] = 1f;
                synthItalic = false;
            }
            else if (program.Axis(SlantAxis) is { Min: < 0f } slant)
            {
                // A `slnt` axis reaching -20 is set to -14, while one reaching only -8 uses -8.
                axes[SlantAxis] = Math.Max(slant.Min, -14f);
                synthItalic = false;
            }
        }

        // 0 means no optical size was asked for, as in FontVariation.Normal.
        if (variation.OpticalSize > 0 && program.Axis(OpticalSizeAxis) != null)
        {
            axes[OpticalSizeAxis] = variation.OpticalSize;
        }

        // Explicit settings are applied last, so they override the weight, width, italic and
        // optical size set above.
        if (variation.Settings != null)
        {
            foreach (var (tag, value) in ParseVariationSettings(variation.Settings))
            {
                axes[tag] = value;
            }
        }

        return program.Instance(axes);
    }

    /// <summary>
    /// CSS <c>font-variation-settings</c>: comma-separated <c>"tag" value</c>
    /// pairs (CSS Fonts 4 §6.12). Tag case is significant. Invalid entries are
    /// dropped.
    /// </summary>
    internal static IEnumerable<(uint Tag, float Value)> ParseVariationSettings(string settings)
    {
        foreach (string item in CssParser.SplitTopLevel(settings, ','))
        {
            var parts = CssParser.Tokens(item.Trim());
            // Each entry must be exactly a tag and a number; extra or missing tokens drop it.
            if (parts.Count != 2)
            {
                continue;
            }

            string tag = Unquote(parts[0]);
            // CSS Fonts 4 §6.12: a `<string>` of four printable-ASCII
            // characters, not any four bytes — a UTF-8 axis name is not a
            // tag at all.
            bool valid = tag.Length == 4
                && !tag.Any(c => c < ' ' || c > '~')
                // A quoted string is a <string>; an identifier is not a tag.
                && parts[0].Trim() is [var open, ..] && open is '"' or '\'';
            if (valid && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture,
                                        out float value))
            {
                yield return (FontProgram.Tag(tag), value);
            }
        }
    }

    /// <summary>
    /// Lower is better: stretch distance dominates (CSS Fonts 4 §5.2), then
    /// italic incompatibility, then weight.
    /// </summary>
    static long Score(FontFace f, int desired, bool italic, float stretch)
    {
        // Stretch outweighs everything else. StretchDistance tops out at 30000; style adds at most
        // 100000, and weight stays under 3000. So one unit of stretch (0.1%) costs 10000000, more
        // than any style or weight difference.
        long stretchScore = StretchDistance(f, stretch) * 10_000_000;

        // A wrong-italic face is a weaker match than any weight difference but
        // outranks a face from a different stretch interval entirely.
        long styleScore = f.Italic == italic ? 0 : 100_000;

        if (desired >= f.WeightMin && desired <= f.WeightMax)
        {
            return stretchScore + styleScore; // exact on weight
        }

        // No weight in range: distance to the nearest edge, with the edges on
        // the side CSS tries last pushed back by 1000 (2000 for 400-500).
        int edge = desired < f.WeightMin ? f.WeightMin : f.WeightMax;
        long wScore;
        if (desired > 500)
        {
            // For 700, a face at 800 scores 100, while one at 400 scores 1000 + 300 = 1300, so any
            // heavier face beats any lighter one.
            wScore = edge >= desired ? edge - desired : 1000 + (desired - edge);
        }
        else if (desired < 400)
        {
            // For 300, a face at 200 scores 100, while one at 500 scores 1000 + 200 = 1200.
            wScore = edge <= desired ? desired - edge : 1000 + (edge - desired);
        }
        else
        {
            // Between 400 and 500 the order is: heavier up to 500, then lighter, then heavier past
            // 500. For 450, a face at 500 scores 50, one at 300 scores 1150, and one at 600 scores
            // 2150.
            wScore = edge >= desired && edge <= 500 ? edge - desired
                   : edge < desired ? 1000 + (desired - edge)
                   : 2000 + (edge - desired);
        }

        return stretchScore + styleScore + wScore;
    }

    /// <summary>
    /// CSS Fonts 4 §5.2 stretch distance in tenths of a percent: 0 inside the
    /// face's range; otherwise the distance to the nearest edge, plus 1000 when
    /// that edge lies on the side the algorithm tries last, capped at 3000.
    /// </summary>
    static long StretchDistance(FontFace f, float desired)
    {
        // `@font-face` without a `font-stretch` descriptor leaves the face free on
        // `wdth` — a default 100% target is an in-range query over its native
        // width.
        if (f.StretchAuto && desired == 100f)
            return 0;

        float min = f.StretchMin, max = f.StretchMax;
        if (desired >= min && desired <= max)
            return 0;

        // For a 75% request, a 62.5% face scores 12.5 and becomes 125; a 100% face scores 1000 +
        // 25 and becomes 10250. The cap keeps the result at or below 30000.
        float edge = desired < min ? min : max;

        // Narrow requests prefer narrower faces, wide requests wider ones.
        float distance = desired <= 100f
            ? (edge <= desired ? desired - edge : 1000f + (edge - desired))
            : (edge >= desired ? edge - desired : 1000f + (desired - edge));
        return (long)(Math.Min(distance, 3000f) * 10);
    }

    /// <summary>The standard-14 generic of the first family name in a stack
    /// that maps to one; <c>null</c> when none does.</summary>
    public static FontFamily? FirstStandardFamily(string familyList) =>
        familyList.Split(',').Select(n => StandardFamily(Unquote(n))).FirstOrDefault(f => f != null);

    /// <summary>
    /// `cursive` and `fantasy` map to sans-serif.
    /// </summary>
    internal static FontFamily? StandardFamily(string name) => name.ToLowerInvariant() switch
    {
        "serif" or "times" or "times new roman" or "times-roman" or "ui-serif" => FontFamily.Serif,
        "arial" or "helvetica" or "system-ui" or "cursive" or "fantasy"
            or "sans-serif" or "ui-sans-serif" or "-apple-system" or "blinkmacsystemfont" => FontFamily.SansSerif,
        "courier new" or "monospace" or "courier" or "ui-monospace" => FontFamily.Monospace,
        _ => null
    };
}
