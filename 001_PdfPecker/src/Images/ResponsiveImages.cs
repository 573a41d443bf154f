using System.Globalization;
using PdfPecker.Css;
using PdfPecker.Html;

namespace PdfPecker.Images;

/// <summary>
/// Picks the responsive-image candidate that best suits a fixed-size paper rendering. The
/// layout engine's loader gets exactly one URL per <c>img</c>. It never sees the
/// <c>srcset</c>/<c>sizes</c> candidates, so the choice among them is made here beforehand.
/// </summary>
/// <remarks>
/// <para>
/// The source's size in the viewport is the first <c>sizes</c> entry whose media matches,
/// else <c>100vw</c>. Each width-descriptor candidate's density is its width over that size.
/// The candidates are ordered by density, and the first one at least as dense as the target
/// is taken. The next less dense one wins instead when the geometric mean of the two exceeds
/// the target. When no candidate reaches the target, the densest one is used.
/// </para>
/// <para>
/// A <c>src</c> counts as a <c>1x</c> candidate only when no width descriptors are used and
/// no other <c>1x</c> candidate exists. A <c>picture</c>'s <c>source</c> is skipped when its
/// media does not match or its type cannot be decoded.
/// </para>
/// </remarks>
internal static class ResponsiveImages
{
    /// <summary>The display-equivalent density (device pixels per CSS pixel).</summary>
    private const float TargetDensity = 1.0f;

    private const float MinDensity = 1e-6f, MaxDensity = 1e6f;

    /// <summary>
    /// A practical bound on candidates drawn from one attribute - generous against any
    /// plausible srcset while keeping hostile declarations from ballooning an allocation.
    /// </summary>
    private const int MaxCandidates = 64;

    /// <summary>
    /// The image types the decoders can read. A <c>source</c> that names any other type
    /// cannot be selected.
    /// </summary>
    private static readonly string[] DecodedTypes =
        ["image/jpeg", "image/jpg", "image/pjpeg", "image/png", "image/apng", "image/gif",
         "image/webp", "image/bmp", "image/x-ms-bmp", "image/tiff", "image/svg+xml"];

    /// <summary>
    /// Records the chosen candidate for every image in the document, descending through
    /// nested elements, so the cascade's own <c>src</c> is no longer what is fetched.
    /// </summary>
    public static void Prepare(Element root, ImageLoader images, MediaContext media, float vw, float vh)
    {
        // img elements are handled without descending into their children, and every other element
        // is searched recursively.
        foreach (Node child in root.Children)
        {
            if (child is not Element element)
            {
                continue;
            }
            if (element.Name is "img")
            {
                if (Choose(element, media, vw, vh) is (var url, var density))
                {
                    images.Chosen[element] = (url, density);
                }
            }
            else
            {
                Prepare(element, images, media, vw, vh);
            }
        }
    }

    /// <summary>The chosen URL and its density, or <c>null</c> when there is no
    /// <c>srcset</c> or no usable candidate.</summary>
    private static (string Url, float Density)? Choose(Element img, MediaContext media, float vw, float vh)
    {
        // An enclosing <picture>'s first matching <source> with a decodable type takes the
        // place of the img candidates.
        string? srcset = null, sizes = null;
        if (img.Parent is { Name: "picture" } picture)
        {
            foreach (Node sibling in picture.Children)
            {
                // Only a source that precedes the img counts. Siblings after it are never
                // considered.
                if (ReferenceEquals(sibling, img))
                {
                    break;
                }
                if (sibling is not Element { Name: "source" } source)
                {
                    continue;
                }
                string? candidates = source.GetAttribute("srcset");
                if (candidates is null)
                {
                    continue;
                }
                string? media2 = source.GetAttribute("media");
                if (media2 is not null && !MediaQuery.Matches(media2, media))
                {
                    continue;
                }
                string? type = source.GetAttribute("type");
                if (type is not null && !IsDecodedType(type))
                {
                    continue;
                }
                // The first source that passes every check wins, and its sizes replace the img's
                // own sizes.
                srcset = candidates;
                sizes = source.GetAttribute("sizes");
                break;
            }
        }

        string? fallback = null;
        // The img's own srcset, sizes and src are read only when no source was chosen.
        if (srcset is null)
        {
            srcset = img.GetAttribute("srcset");
            if (srcset is null)
            {
                return null;
            }
            sizes = img.GetAttribute("sizes");
            fallback = img.GetAttribute("src");
        }

        var candidates2 = Parse(srcset);
        float sourceSize = float.NaN;
        bool widthDescriptors = false;
        foreach (var candidate in candidates2)
        {
            widthDescriptors |= candidate.Width > 0;
        }
        if (widthDescriptors)
        {
            sourceSize = SourceSize(sizes, media, vw, vh);
        }
        for (int i = 0; i < candidates2.Count; i++)
        {
            var candidate = candidates2[i];
            if (candidate.Width > 0)
            {
                // A width candidate's density is its width over the source size, which is already
                // divided by 0.75. For example, 800w with sizes 600px gives a size of 800, so the
                // density is 1.
                candidates2[i] = candidate with { Density = candidate.Width / sourceSize };
            }
        }
        // The src is added as a 1x candidate only when no width descriptors appear and no explicit
        // 1x exists. This keeps a duplicate density from shadowing a declared candidate.
        if (!string.IsNullOrWhiteSpace(fallback) && !widthDescriptors
            && !candidates2.Exists(c => c.Density == 1))
        {
            candidates2.Add(new Candidate(fallback.Trim(), 1, 0));
        }

        // The negated range test also drops NaN densities, for instance when sourceSize is NaN or
        // zero. It also removes 0x candidates and densities beyond 1e6, so the division and the
        // geometric mean see only finite positive values.
        candidates2.RemoveAll(c => !(c.Density >= MinDensity && c.Density <= MaxDensity));
        if (candidates2.Count == 0)
        {
            return null;
        }
        var ordered = candidates2.OrderBy(c => c.Density).ToList();
        // The list is sorted ascending, so this finds the least dense candidate that still meets
        // the target.
        int index = ordered.FindIndex(c => c.Density >= TargetDensity);
        if (index < 0)
        {
            // No candidate reaches the target, so the densest one is taken.
            index = ordered.Count - 1;
        }
        else if (index > 0 && MathF.Sqrt(ordered[index - 1].Density * ordered[index].Density) > TargetDensity)
        {
            index--;
        }
        return (ordered[index].Url, ordered[index].Density);
    }

    private static bool IsDecodedType(string type)
    {
        // Parameters after ';' are dropped, so a type like "image/png; q=1" matches image/png.
        var span = type.AsSpan().Trim();
        int semi = span.IndexOf(';');
        if (semi >= 0)
        {
            span = span[..semi].TrimEnd();
        }
        if (span.Length == 0)
        {
            // The attribute is ignored when it names no type at all.
            return true;
        }
        foreach (string known in DecodedTypes)
        {
            if (span.Equals(known.AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    private readonly record struct Candidate(string Url, float Density, float Width);

    /// <summary>Parses an <c>srcset</c> per the HTML candidate grammar: space-separated URL
    /// tokens, each optionally followed by whitespace and space-separated descriptors,
    /// the whole list optionally separated by commas.</summary>
    private static List<Candidate> Parse(string srcset)
    {
        var result = new List<Candidate>();
        int i = 0;
        // Parsing stops after MaxCandidates entries, and any later text is ignored.
        while (i < srcset.Length && result.Count < MaxCandidates)
        {
            while (i < srcset.Length && (IsSpace(srcset[i]) || srcset[i] == ','))
            {
                i++;
            }
            if (i >= srcset.Length)
            {
                break;
            }
            int start = i;
            while (i < srcset.Length && !IsSpace(srcset[i]))
            {
                i++;
            }
            var token = srcset.AsSpan(start, i - start);
            bool commaEnded = false;
            // The token grammar trims a trailing comma, ending this candidate's descriptors.
            if (token[^1] == ',')
            {
                token = token.TrimEnd(',');
                commaEnded = true;
            }
            var descriptors = new List<string>();
            if (!commaEnded)
            {
                for (;;)
                {
                    while (i < srcset.Length && IsSpace(srcset[i]))
                    {
                        i++;
                    }
                    if (i >= srcset.Length || srcset[i] == ',')
                    {
                        // This steps past the separating comma, clamped so that i never exceeds
                        // the length.
                        i = Math.Min(i + 1, srcset.Length);
                        break;
                    }
                    int wordStart = i;
                    int depth = 0;
                    // Parentheses nest, so whitespace or commas inside a descriptor such as a
                    // function are kept in one word.
                    while (i < srcset.Length && (depth > 0 || (!IsSpace(srcset[i]) && srcset[i] != ',')))
                    {
                        if (srcset[i] == '(')
                        {
                            depth++;
                        }
                        else if (srcset[i] == ')' && depth > 0)
                        {
                            depth--;
                        }
                        i++;
                    }
                    // Words past the cap are dropped, but the scan still advances through them.
                    if (descriptors.Count < MaxCandidates)
                    {
                        descriptors.Add(srcset[wordStart..i]);
                    }
                }
            }
            if (token.Length > 0 && Descriptors(descriptors) is { } d)
            {
                result.Add(new Candidate(token.ToString(), d.Density, d.Width));
            }
        }
        return result;
    }

    /// <summary>
    /// The descriptor set's density and width per the HTML algorithm: duplicate, unknown and
    /// invalid descriptors invalidate the candidate outright, as does an <c>h</c> alone.
    /// </summary>
    private static (float Density, float Width)? Descriptors(List<string> descriptors)
    {
        float density = float.NaN, width = float.NaN;
        bool height = false;
        foreach (var raw in descriptors)
        {
            // A descriptor needs at least one digit before its one-letter suffix.
            if (raw.Length < 2)
            {
                return null;
            }
            var number = raw.AsSpan(0, raw.Length - 1);
            switch (raw[^1])
            {
                case 'x' or 'X':
                    // An x descriptor is rejected after any earlier x or w, and a w descriptor
                    // after any earlier x or w. So 2x 400w, 400w 2x, and repeated descriptors all
                    // invalidate the candidate.
                    if (!float.IsNaN(density) || !float.IsNaN(width)
                        || !float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out density) || !(density >= 0))
                    {
                        return null;
                    }
                    break;
                case 'w' or 'W':
                    if (!float.IsNaN(density) || !float.IsNaN(width) || !Invariant.TryParseInt(number, out int w) || w <= 0)
                    {
                        return null;
                    }
                    width = w;
                    break;
                case 'h' or 'H':
                    if (height || !Invariant.TryParseInt(number, out int h) || h <= 0)
                    {
                        return null;
                    }
                    height = true;
                    break;
                default:
                    return null;
            }
        }
        if (height && float.IsNaN(width))
        {
            // A height descriptor is only valid alongside a width descriptor.
            return null;
        }
        // A candidate has either a width, with density 0 for now, or a density, defaulting to 1
        // when none is given, never both.
        return float.IsNaN(width) ? (float.IsNaN(density) ? 1f : density, 0f) : (0f, width);
    }

    /// <summary>
    /// The image's size in the viewport: the first <c>sizes</c> entry (media condition,
    /// then length) whose condition matches, else <c>100vw</c>. An <c>auto</c> length gives
    /// <c>100vw</c>. An entry that cannot be used passes to the next one. CSS values in the
    /// list are length-only (no font context), and the result is the length divided by 0.75.
    /// </summary>
    private static float SourceSize(string? sizes, MediaContext media, float vw, float vh)
    {
        if (sizes is not null)
        {
            foreach (string entry in CssParser.SplitTopLevel(sizes.ToLowerInvariant(), ','))
            {
                string body = entry.Trim();
                if (body.Length == 0)
                {
                    continue;
                }
                int valueStart;
                // An entry ending in ')' is taken as a function value, so the value begins at that
                // function's name. Otherwise the value is the last whitespace-separated word.
                if (body[^1] == ')')
                {
                    int open = OpeningParen(body);
                    if (open < 0)
                    {
                        continue;
                    }
                    int nameStart = open;
                    while (nameStart > 0 && (char.IsLetterOrDigit(body[nameStart - 1]) || body[nameStart - 1] == '-'))
                    {
                        nameStart--;
                    }
                    // A bare parenthesised group with no name before it cannot be a length, so the
                    // entry is skipped.
                    if (nameStart == open)
                    {
                        continue;
                    }
                    valueStart = nameStart;
                }
                else
                {
                    valueStart = body.LastIndexOfAny([' ', '\t', '\n', '\r', '\f']) + 1;
                }
                var raw = body[valueStart..];
                string condition = body[..valueStart].Trim();
                // An auto value is taken whatever its condition is.
                if (raw == "auto")
                {
                    return 100 * vw / 0.75f;
                }
                // The entry is used only when it is a non-negative length in px and its condition,
                // if any, matches. Otherwise the next entry is tried.
                if (StyleResolver.TryParseLength(raw, 12, 12, out var length, vw, vh)
                    && length.Unit == LengthUnit.Px && !(length.Value < 0)
                    && (condition.Length == 0 || MediaQuery.Matches(condition, media)))
                {
                    // § 4.3: a <source-size-value> >= 0.
                    return length.Value / 0.75f;
                }
            }
        }
        return 100 * vw / 0.75f; // the default sizes, 100vw
    }

    /// <summary>The index of the opening parenthesis matching the closing one at
    /// <c>s[^1]</c>, or -1; function nesting, as in media and supports conditions.</summary>
    private static int OpeningParen(string s)
    {
        int depth = 0;
        for (int i = s.Length - 1; i >= 0; i--)
        {
            if (s[i] == ')')
            {
                depth++;
            }
            else if (s[i] == '(' && --depth == 0)
            {
                return i;
            }
        }
        return -1;
    }

    private static bool IsSpace(char c) => c is ' ' or '\t' or '\n' or '\r' or '\f';
}
