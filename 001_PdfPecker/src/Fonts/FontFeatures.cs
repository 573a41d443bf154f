using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PdfPecker.Fonts;

/// <summary>
/// OpenType feature handling for the subset plan: the document's numeric, east-asian, position, small-caps and
/// feature settings become a feature key, and the key becomes a glyph mapping read from the font's GSUB table.
/// </summary>
internal static class FontFeatures
{
    /// <summary>
    /// Which glyph substitutions the content has on, as a key of sorted feature tags joined by commas, with
    /// "=value" where the value is not 1. smallCaps is 1 for small-caps and 2 for all-small-caps; null when
    /// nothing is asked for.
    /// </summary>
    public static string Key(string numeric, string settings, string eastAsian = null, string position = null, int smallCaps = 0)
    {
        var parts = new Dictionary<string, int>(StringComparer.Ordinal);
        if (smallCaps != 0) parts["smcp"] = 1;
        if (smallCaps == 2) parts["c2sc"] = 1;
        // Any position other than "sub" is taken as superscript.
        if (position != null) parts[position == "sub" ? "subs" : "sups"] = 1;
        if (eastAsian != null)
        {
            foreach (var keyword in eastAsian.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var tag = EastAsianTag(keyword);
                if (tag != null) parts[tag] = 1;
            }
        }
        if (numeric != null)
        {
            foreach (var keyword in numeric.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var tag = keyword switch
                {
                    "lining-nums" => "lnum",
                    "oldstyle-nums" => "onum",
                    "proportional-nums" => "pnum",
                    "tabular-nums" => "tnum",
                    "diagonal-fractions" => "frac",
                    "stacked-fractions" => "afrc",
                    "ordinal" => "ordn",
                    "slashed-zero" => "zero",
                    _ => null,
                };
                if (tag != null) parts[tag] = 1;
            }
        }
        if (settings != null)
        {
            foreach (var (tag, value) in ParseSettings(settings))
                parts[tag] = value;
        }
        var sb = new StringBuilder();
        // The ordinal sort makes the key canonical, so equal requests give equal keys whatever
        // their order. For example: "lnum,smcp,ss01=2".
        foreach (var (tag, value) in parts.OrderBy(static kv => kv.Key, StringComparer.Ordinal))
        {
            // features set off, and the ones shaping applies by default, add nothing to the key
            if (value == 0 || tag == "liga" || tag == "clig" || tag == "kern") continue;
            if (sb.Length > 0) sb.Append(',');
            sb.Append(tag);
            if (value != 1) sb.Append('=').Append(value.ToString(CultureInfo.InvariantCulture));
        }
        return sb.Length == 0 ? null : sb.ToString();
    }

    /// <summary>
    /// CSS east-asian-variant-values, one keyword to its registered OpenType feature.
    /// </summary>
    private static string EastAsianTag(string keyword) => keyword switch
    {
        "jis78" => "jp78",
        "jis83" => "jp83",
        "jis90" => "jp90",
        "jis04" => "jp04",
        "simplified" => "smpl",
        "traditional" => "trad",
        "full-width" => "fwid",
        "proportional-width" => "pwid",
        "ruby" => "ruby",
        _ => null,
    };

    /// <summary>Which feature tags count as east-asian ones, taken from the other scripts' chains as well.</summary>
    private static bool IsEastAsianTag(uint tag) =>
        tag == FontProgram.Tag("jp78") || tag == FontProgram.Tag("jp83") || tag == FontProgram.Tag("jp90") || tag == FontProgram.Tag("jp04") ||
        tag == FontProgram.Tag("smpl") || tag == FontProgram.Tag("trad") ||
        tag == FontProgram.Tag("fwid") || tag == FontProgram.Tag("pwid") || tag == FontProgram.Tag("hwid") || tag == FontProgram.Tag("qwid") || tag == FontProgram.Tag("twid") ||
        tag == FontProgram.Tag("ruby") || tag == FontProgram.Tag("hojo") || tag == FontProgram.Tag("nlck") || tag == FontProgram.Tag("expt");

    /// <summary>
    /// One variant keyword from each group, nothing that is not one: CSS makes the whole declaration invalid
    /// otherwise.
    /// </summary>
    public static bool ValidEastAsian(string lower)
    {
        var variants = false;
        var widths = false;
        var ruby = false;
        var any = 0;
        foreach (var keyword in lower.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            any++;
            switch (keyword)
            {
                case "jis78" or "jis83" or "jis90" or "jis04" or "simplified" or "traditional":
                    if (variants) return false; variants = true; break;
                case "full-width" or "proportional-width":
                    if (widths) return false; widths = true; break;
                case "ruby":
                    if (ruby) return false; ruby = true; break;
                default:
                    return false;
            }
        }
        // An empty or blank value has no keyword, so it is invalid.
        return any > 0;
    }

    /// <summary>
    /// font-feature-settings values with the value given or on/off: one feature tag or more, tag then a number.
    /// Anything this does not read is skipped whole.
    /// </summary>
    public static IEnumerable<(string tag, int value)> ParseSettings(string value)
    {
        foreach (var item in value.Split(','))
        {
            var tags = item.Trim();
            // a quoted tag of four printable ASCII characters
            if (tags.Length < 6 || (tags[0] != '"' && tags[0] != '\'') || tags[5] != tags[0]) continue;
            var tag = tags.Substring(1, 4);
            if (tag.Any(static c => c < ' ' || c > '~')) continue;
            var rest = tags.Substring(6).Trim().ToLowerInvariant();
            // An empty rest or "on" means 1, and "off" means 0. A negative or unreadable number
            // gives -1, which skips the item.
            var value2 = rest is "" or "on" ? 1 : rest == "off" ? 0 : int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out var explicitValue) && explicitValue >= 0 ? explicitValue : -1;
            if (value2 >= 0) yield return (tag, value2);
        }
    }

    /// <summary>
    /// Glyph substitutes for the requested single and alternate substitution features (also wrapped in
    /// LookupType 7), over the latn (else the default) script's features, plus the east-asian features of the
    /// hani and kana scripts. Features that need other lookups come back in contextual. null when there is
    /// nothing to substitute.
    /// </summary>
    public static int[] Substitutions(FontProgram font, string key, out string[] contextual)
    {
        contextual = null;
        // The table needs at least a 10-byte header: a major and minor version, then the script,
        // feature and lookup list offsets.
        if (font.Table("GSUB") is not (var gsub, var length) || length < 10) return null;
        var d = font.Data;
        // Only major version 1 is read. Minor versions 0 and 1 share this layout.
        if (U16(d, gsub) != 1) return null;
        var requested = new Dictionary<uint, int>();
        var tagNames = new Dictionary<uint, string>();
        foreach (var feature in key.Split(','))
        {
            var eq = feature.IndexOf('=');
            var tag = eq < 0 ? feature : feature.Substring(0, eq);
            // The key has the form Key builds, with invariant integers after '='. A null key is
            // never valid here: Key returns null for "nothing asked", and that must not reach this
            // call.
            requested[FontProgram.Tag(tag)] = eq < 0 ? 1 : int.Parse(feature.Substring(eq + 1), CultureInfo.InvariantCulture);
            tagNames[FontProgram.Tag(tag)] = tag;
        }
        var scripts = gsub + U16(d, gsub + 4);
        var featureList = gsub + U16(d, gsub + 6);
        var lookups = gsub + U16(d, gsub + 8);
        var latn = -1;
        var def = -1;
        var hani = -1;
        var kana = -1;
        for (int si = 0, sc = U16(d, scripts); si < sc; si++)
        {
            var scriptTag = U32(d, scripts + 2 + si * 6);
            var script = scripts + U16(d, scripts + 2 + si * 6 + 4);
            var defaultLangSys = U16(d, script);
            if (defaultLangSys == 0) continue;
            if (scriptTag == FontProgram.Tag("latn")) latn = script + defaultLangSys;
            // hani and kana only feed the east-asian features: the others stay latin's choice
            else if (scriptTag == FontProgram.Tag("hani")) hani = script + defaultLangSys;
            else if (scriptTag == FontProgram.Tag("kana")) kana = script + defaultLangSys;
            // DFLT wins whenever it is present. Otherwise the first script with a default language
            // system is kept as the fallback.
            if (scriptTag == FontProgram.Tag("DFLT") || def < 0) def = script + defaultLangSys;
        }
        if (latn < 0) latn = def;
        if (latn < 0) return null;
        // A type 7 lookup reports the type of its first subtable's wrapped lookup. A type 7 with
        // no subtables stays 7, so it counts as contextual.
        int LookupType(int li) { var lt = lookups + U16(d, lookups + 2 + li * 2); var t = U16(d, lt); return t != 7 || U16(d, lt + 4) == 0 ? t : U16(d, lt + U16(d, lt + 6) + 2); }
        int lookupCount = U16(d, lookups);
        // in-range guard: the lookup index is the file's claim, not a bound
        bool InRange(int li) => li >= lookupCount;
        // lookup index to the value its feature asked for, with each feature's lookups kept alongside
        var map = new SortedDictionary<int, int>();
        var featureLookups = new List<(string tag, int value, List<int> members)>();
        List<string> contextualTags = null;
        int featureCount = U16(d, featureList);
        bool IsContextual(int li)
        {
            var t = LookupType(li);
            return t != 1 && t != 3;
        }
        foreach (int ss in new[] { latn, hani, kana })
        {
            if (ss < 0) continue;
            int chain = U16(d, ss + 4);
            for (int ci = 0; ci < chain; ci++)
            {
                int relation = U16(d, ss + 6 + ci * 2);
                if (relation >= featureCount) continue;
                var tag = U32(d, featureList + 2 + relation * 6);
                if (!requested.TryGetValue(tag, out int value)) continue;
                // The hani and kana chains only add east-asian features, so a feature such as smcp
                // is read from latin's chain alone.
                if (ss != latn && !IsEastAsianTag(tag)) continue;
                int feature = featureList + U16(d, featureList + 2 + relation * 6 + 4);
                int nl = U16(d, feature + 2);
                var fLookups = new List<int>();
                for (int k = 0; k < nl; k++) fLookups.Add(U16(d, feature + 4 + k * 2));
                if (fLookups.Exists(InRange))
                {
                    // a lookup out of the file's range refuses the whole feature
                    continue;
                }
                if (fLookups.Exists(IsContextual))
                {
                    // a feature with any lookup other than a single or alternate substitution is left to shaping
                    contextualTags ??= new List<string>();
                    // A tag is listed only once even when several script chains bring the same
                    // feature.
                    if (!contextualTags.Contains(tagNames[tag])) contextualTags.Add(tagNames[tag]);
                    continue;
                }
                // A lookup shared by two requested features keeps the value of whichever feature
                // was read last.
                foreach (int li in fLookups) map[li] = value;
                featureLookups.Add((tagNames[tag], value, fLookups));
            }
        }
        // once a feature is left to shaping, the plain on features go with it
        if (contextualTags != null)
            foreach (var (tag, value, members) in featureLookups)
            {
                // Only plain on features move to shaping. Features with another value keep their
                // lookups in the map and are still substituted here.
                if (value != 1) continue;
                if (!contextualTags.Contains(tag)) contextualTags.Add(tag);
                foreach (int li in members) map.Remove(li);
            }
        contextual = contextualTags?.ToArray();
        if (map.Count == 0) return null;
        int n1 = font.NumGlyphs;
        var mapping = new int[n1];
        // The mapping starts as the identity, so glyphs that no lookup covers map to themselves.
        for (int i = 0; i < n1; i++) mapping[i] = i;
        bool any = false;
        foreach (var (li, value) in map)
        {
            int lk = lookups + U16(d, lookups + 2 + li * 2);
            int type = U16(d, lk);
            var forwarded = new Dictionary<int, int>();
            for (int si = 0, nst = U16(d, lk + 4); si < nst; si++)
            {
                int st = lk + U16(d, lk + 6 + si * 2);
                int subType = type;
                if (subType == 7)
                {
                    subType = U16(d, st + 2);
                    // An extension subtable holds a 32-bit offset counted from the extension
                    // subtable itself, so st moves to the wrapped subtable before its format is
                    // read.
                    st += (int)U32(d, st + 4);
                }
                int subFormat = U16(d, st);
                foreach (var (gid, idx) in Coverage(d, st + U16(d, st + 2)))
                {
                    // Within one lookup, the first subtable that covers a glyph decides its
                    // substitute, and later subtables do not override it.
                    if (forwarded.ContainsKey(gid)) continue;
                    // Format 1 adds a signed delta and wraps to 16 bits. Glyph 10 with delta -3
                    // gives 7, but glyph 2 with delta -5 gives 65533, which the glyph-count check
                    // below then drops.
                    if (subType == 1 && subFormat == 1) forwarded[gid] = (gid + (short)U16(d, st + 4)) & 0xFFFF;
                    else if (subType == 1 && subFormat == 2 && idx < U16(d, st + 4)) forwarded[gid] = U16(d, st + 6 + idx * 2);
                    else if (subType == 3 && subFormat == 1 && idx < U16(d, st + 4))
                    {
                        int set = st + U16(d, st + 6 + idx * 2);
                        int n = U16(d, set);
                        // The feature value picks an alternate from 1 up and is clamped to the
                        // set's size. With 2 alternates, value 1 picks the first and value 3 picks
                        // the second. Value 0 never gets here because Key leaves off features that
                        // are set off.
                        if (n > 0) forwarded[gid] = U16(d, set + 2 + (Math.Min(value, n) - 1) * 2);
                    }
                }
            }
            if (forwarded.Count == 0) continue;
            for (int g = 0; g < n1; g++)
            {
                // Each lookup acts on the glyph the earlier lookups already produced. Because map
                // is sorted, lookups chain in ascending lookup index. A substitute at or beyond
                // the glyph count is ignored and the glyph keeps its current mapping.
                if (forwarded.TryGetValue(mapping[g], out int t) && t < n1)
                {
                    mapping[g] = t;
                    any = true;
                }
            }
        }
        return any ? mapping : null;
    }

    /// <summary>The glyphs of a coverage table (format 1 or 2), each with its coverage index.</summary>
    private static IEnumerable<(int gid, int index)> Coverage(byte[] d, int cov)
    {
        int format = U16(d, cov);
        int count = U16(d, cov + 2);
        if (format == 1)
        {
            for (int i = 0; i < count; i++) yield return (U16(d, cov + 4 + i * 2), i);
        }
        else if (format == 2)
        {
            for (int i = 0; i < count; i++)
            {
                int range = cov + 4 + i * 6;
                int start = U16(d, range);
                int end = U16(d, range + 2);
                int startIndex = U16(d, range + 4);
                // Coverage indices run on from each range's start index. A range 20..22 with start
                // index 5 gives 20→5, 21→6 and 22→7.
                for (int gid = start; gid <= end; gid++) yield return (gid, startIndex + gid - start);
            }
        }
    }

    /// <summary>
    /// Reads outside the data give 0 instead of throwing. A bad offset therefore yields empty
    /// counts and a skipped table, not an exception.
    /// </summary>
    private static int U16(byte[] d, int o) => o >= 0 && o <= d.Length - 2 ? d[o] << 8 | d[o + 1] : 0;

    private static uint U32(byte[] d, int o) => o >= 0 && o <= d.Length - 4 ? (uint)d[o] << 24 | (uint)d[o + 1] << 16 | (uint)d[o + 2] << 8 | d[o + 3] : 0;
}
