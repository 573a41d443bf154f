/*
 * Turns each text run into inline items: one space item per whitespace decision, and text items
 * for words, split further at dashes, soft hyphens, zero-width spaces, East Asian break
 * opportunities and automatic hyphenation points. AddText walks the run and sends each word
 * through AddBreakableWord or AddEastAsianWord, then AddWordSegments and AddWord, and finally to
 * AddTextItem, which rents a pooled Item and appends it to st.Items. The CollectState fields
 * LastWasSpace, Column and Last carry context from one call to the next and across runs, so items
 * must be added in document order. The same part holds the engine's constructors, its fields, the
 * Layout and LayoutBand entry points and the page-fitting helpers.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text;
using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;
using PdfPecker.Text;

namespace PdfPecker.Layout;

/// <summary>
/// Block-flow layout with inline fragments. Produces positioned draw operations
/// on a continuous vertical axis; the caller splits this stream into pages.
/// </summary>
internal sealed partial class LayoutEngine
{
    /// <summary>
    /// Walks the run one character at a time: a newline becomes a forced break when newlines are
    /// kept, and otherwise a space. Whitespace becomes space items, and every maximal non-space
    /// stretch becomes a word. Column counts UTF-16 units so tabs can reach their stops.
    /// </summary>
    private void AddText(CollectState st, string text, ComputedStyle style, string? href, InlineDeco deco)
    {
        var ws = WhiteSpaceRules.For(style.WhiteSpace);
        var face = style.Font;
        var fontSize = style.TextSize;
        // Advance of a single space. For example, a glyph width of 2.5 with letter-spacing 0.5 and
        // word-spacing 1 gives 4.
        var spaceAdv = face.CharWidth(' ', fontSize) + style.LetterSpacing + style.WordSpacing;
        var i = 0;
        var n = text.Length;
        while (i < n)
        {
            var c = text[i];
            if (c is '\r' or '\n')
            {
                if (ws.KeepNewlines)
                {
                    // A CR directly before an LF is skipped, so a CRLF pair produces one break
                    // instead of two.
                    if (c == '\r' && i + 1 < n && text[i + 1] == '\n')
                        i++;
                    i++;
                    AddBreak(st, style, href, deco);
                    continue;
                }
                // When newlines are not kept, the newline falls through to the space handling
                // below, so it collapses together with any spaces next to it.
                c = ' ';
            }
            if (IsSpace(c))
            {
                if (ws.Collapse)
                {
                    // Only the first space of a stretch emits an item, because AddTextItem is the
                    // only place that clears LastWasSpace. So "a   b" yields one space item, and
                    // so does a space run that continues across two text runs.
                    if (!st.LastWasSpace)
                    {
                        AddSpace(st, style, " ", 1, spaceAdv, ws.Breakable, href, deco);
                        st.LastWasSpace = true;
                    }
                    i++;
                }
                else
                {
                    // A tab widens to TabWidth positions based on the current column; a plain
                    // space counts as 1. The width scales linearly, so a tab of 4 positions at an
                    // advance of 3 is 12 wide.
                    var count = c == '\t' ? TabWidth(st.Column, style.TabSize) : 1;
                    AddSpace(st, style, TabSpaces, count, spaceAdv * count, ws.Breakable, href, deco);
                    st.Column += count;
                    st.LastWasSpace = true;
                    i++;
                }
                continue;
            }
            var start = i;
            while (i < n && !IsSpace(text[i]))
                i++;
            // The East Asian path is used only where breaking is allowed. A non-breakable run goes
            // whole to AddBreakableWord with breakable false.
            if (ws.Breakable && PdfPecker.Text.LineBreaker.HasEastAsian(text.AsSpan(start, i - start)))
                AddEastAsianWord(st, text, start, i - start, style, href, deco);
            else
                AddBreakableWord(st, text, start, i - start, style, href, deco, ws.Breakable);
            // Column advances by UTF-16 units, so a surrogate pair counts as two columns.
            st.Column += i - start;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void AddSpace(CollectState st, ComputedStyle style, string source,
        int count, float width, bool breakable, string? href, InlineDeco deco)
    {
        // Space items keep a reference to the shared source string, so no text is copied; Length
        // carries the number of positions the space covers.
        var item = Rent(ItemKind.Space, style);
        item.Source = source;
        item.Length = count;
        item.Width = width;
        item.Breakable = breakable;
        item.Href = href;
        item.Deco = deco;
        st.Items.Add(item);
    }

    // Hyphens and dashes split the word into segments; each segment is hyphenated on its own.
    private void AddBreakableWord(CollectState st, string text, int start, int length,
        ComputedStyle style, string? href, InlineDeco deco, bool breakable)
    {
        var word = text.AsSpan(start, length);
        // Automatic hyphenation is skipped for words that already carry soft hyphens, because
        // those author breaks are used instead. It is also skipped for anything LooksLikeAddress
        // flags, and whenever breaking is off.
        var hyphenate = breakable && style.HyphensAuto
            && word.IndexOf(SoftHyphen) < 0 && !LooksLikeAddress(word);
        // Dash and separator splitting happens only for breakable text. Otherwise the word becomes
        // a single item with no break after it.
        if (word.IndexOfAny(WordBreakChars) >= 0 && breakable)
            AddWordSegments(st, text, start, length, style, href, deco, hyphenate);
        else
            AddWord(st, text, start, length, style, href, deco, BreakAfter.None, hyphenate);
    }

    private static bool LooksLikeAddress(ReadOnlySpan<char> word)
        => word.IndexOf('@') >= 0 || word.IndexOf("://".AsSpan(), StringComparison.Ordinal) >= 0
           || word.StartsWith("www.".AsSpan(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Allows a break before the run where the line breaker permits one,
    /// then splits the run at each of its break opportunities.</summary>
    private void AddEastAsianWord(CollectState st, string text, int start, int length,
        ComputedStyle style, string? href, InlineDeco deco)
    {
        // keep-all and the line-break strictness are both passed to every LineBreaker query for
        // this run.
        var keepAll = style.WordBreak == WordBreak.KeepAll;
        var strictness = LineBreakStrictness(style);
        // Checks the join with the previous run. If the last item is non-empty text with no break
        // yet, is not separated by a space and has a breakable style, the break breaker is asked
        // about its last code point against this run's first one. A yes marks a break after that
        // item, so adjacent runs in different styles can still wrap between each other.
        if (!st.LastWasSpace && st.Last is { Kind: ItemKind.Text, BreakAfter: BreakAfter.None, Length: > 0 } prev
            && IsBreakable(prev.Style)
            && PdfPecker.Text.LineBreaker.BreakBetween(LastCodePoint(prev.Source!, prev.Start + prev.Length),
                FirstCodePoint(text, start), keepAll, strictness))
            prev.BreakAfter = BreakAfter.Break;
        var span = text.AsSpan(start, length);
        for (var offset = 0; offset < length;)
        {
            // NextBreak returns the end offset of the next unbreakable piece within the run. Each
            // piece still goes through AddBreakableWord, so dashes and hyphenation apply inside
            // it.
            var end = PdfPecker.Text.LineBreaker.NextBreak(span, offset, keepAll, strictness);
            var count = st.Items.Count;
            AddBreakableWord(st, text, start + offset, end - offset, style, href, deco, breakable: true);
            // A break is marked after the piece only if the piece added items and is not the last
            // one in the run. The break at the run's end is decided later, by a space or by the
            // next run's look-back.
            if (end < length && st.Items.Count > count && st.Last is { Kind: ItemKind.Text, BreakAfter: BreakAfter.None } b)
                b.BreakAfter = BreakAfter.Break;
            offset = end;
        }
    }

    /// <summary>
    /// Maps CSS line-break onto break strictness: loose becomes Loose, normal and anywhere become
    /// Normal, and every other value becomes Strict.
    /// </summary>
    private static LineBreakStrictness LineBreakStrictness(ComputedStyle style) => style.LineBreak switch
    {
        Css.LineBreak.Loose => PdfPecker.Text.LineBreakStrictness.Loose,
        Css.LineBreak.Normal or Css.LineBreak.Anywhere => PdfPecker.Text.LineBreakStrictness.Normal,
        _ => PdfPecker.Text.LineBreakStrictness.Strict
    };

    /// <summary>
    /// Joins a surrogate pair at the given position into one code point. A lone or unpaired
    /// surrogate is returned as its raw char value.
    /// </summary>
    private static int FirstCodePoint(string s, int at)
        => char.IsHighSurrogate(s[at]) && at + 1 < s.Length
           && char.IsLowSurrogate(s[at + 1]) ? char.ConvertToUtf32(s[at], s[at + 1]) : s[at];

    /// <summary>
    /// end is exclusive, so the pair checked is the two chars just before it. A lone low surrogate
    /// comes back unchanged.
    /// </summary>
    private static int LastCodePoint(string s, int end)
        => end >= 2 && char.IsLowSurrogate(s[end - 1])
            && char.IsHighSurrogate(s[end - 2]) ? char.ConvertToUtf32(s[end - 2], s[end - 1]) : s[end - 1];

    // Soft-hyphen and zero-width-space code points become break-only positions;
    // hyphens and dashes end a segment with a break opportunity after them.
    private void AddWordSegments(CollectState st, string text, int start, int length,
        ComputedStyle style, string? href, InlineDeco deco, bool hyphenate)
    {
        // segment is where the pending, not yet emitted text begins. Each case below flushes
        // [segment, i] or [segment, i+1] and moves segment forward.
        var end = start + length;
        var segment = start;
        for (var i = start; i < end; i++)
        {
            var ch = text[i];
            var next = i + 1 < end ? text[i + 1] : '\0';
            switch (ch)
            {
                // The soft hyphen itself is dropped, because segment skips past it. The text
                // before it gets a SoftHyphen break, or no break when hyphens are disabled.
                case SoftHyphen:
                    AddWord(st, text, segment, i - segment, style, href, deco,
                        style.NoHyphens ? BreakAfter.None : BreakAfter.SoftHyphen, hyphenate);
                    segment = i + 1;
                    break;
                // A zero-width space is also dropped, and the text before it gets a plain break
                // opportunity.
                case ZeroWidthSpace:
                    AddWord(st, text, segment, i - segment, style, href, deco, BreakAfter.Break,
                        hyphenate);
                    segment = i + 1;
                    break;
                // An ASCII hyphen stays on the end of the left part, and a break follows it only
                // before a letter, a digit or another hyphen. "well-known" becomes "well-" and
                // "known", and "a--b" becomes "a-", "-" and "b".
                case '-' when char.IsLetterOrDigit(next) || next == '-':
                    segment = EndSegment(st, text, segment, i + 1, style, href, deco, hyphenate);
                    break;
                // "what?now" splits into "what?" and "now". A '?' before a space, digit or end of
                // word does not split.
                case '?' when char.IsLetter(next):
                    segment = EndSegment(st, text, segment, i + 1, style, href, deco, hyphenate);
                    break;
                // Hyphen and en dash break after themselves unless they are the last character;
                // the '\0' sentinel in next marks the end.
                case Hyphen or EnDash when next != 0:
                    segment = EndSegment(st, text, segment, i + 1, style, href, deco, hyphenate);
                    break;
                // An em dash allows a break on both sides: the text before it is flushed, and the
                // dash then starts its own segment. "yes—no" yields "yes", "—" and "no". A final
                // dash is left for the tail step below.
                case EmDash:
                    if (i > segment)
                        AddWord(st, text, segment, i - segment, style, href, deco,
                            BreakAfter.Break, hyphenate);
                    segment = i;
                    if (next != 0)
                        segment = EndSegment(st, text, segment, i + 1, style, href, deco, hyphenate);
                    break;
            }
        }
        // Whatever remains is emitted with no break. If nothing remains and the last item ends in
        // a SoftHyphen break (the word ended in a soft hyphen), that break is removed, because a
        // word-final soft hyphen offers no break.
        if (segment < end)
            AddWord(st, text, segment, end - segment, style, href, deco, BreakAfter.None,
                hyphenate);
        else if (st.Last is { Kind: ItemKind.Text, BreakAfter: BreakAfter.SoftHyphen } lastSoft)
            lastSoft.BreakAfter = BreakAfter.None;
    }

    /// <summary>
    /// Emits [seg, end) with a plain break after it and returns end, which becomes the next segment
    /// start.
    /// </summary>
    private int EndSegment(CollectState st, string text, int seg, int end,
        ComputedStyle style, string? href, InlineDeco deco, bool hyphenate)
    {
        AddWord(st, text, seg, end - seg, style, href, deco, BreakAfter.Break, hyphenate);
        return end;
    }

    /// <remarks>
    /// `text[start, length]` views the original; transforms and soft hyphens write a new copy stored in
    /// the Item; small-caps keeps the source and stores the up-cased text.
    /// </remarks>
    private void AddWord(CollectState st, string text, int start, int length,
        ComputedStyle style, string? href, InlineDeco deco, BreakAfter breakAfter, bool hyphenate = false)
    {
        // By default the item views the caller's string directly, and it is replaced by a fresh
        // string only when characters must be removed or case must change.
        var src = text;
        var srcStart = start;
        var srcLen = length;
        var span = text.AsSpan(start, length);
        if (NeedsNewText(span, style))
        {
            // LastWasSpace lets capitalize act only on a word that starts after a space, so in
            // "well-known" only the first segment is capitalized.
            var word = TransformedWord(span, style, st.LastWasSpace);
            src = word;
            srcStart = 0;
            srcLen = word.Length;
        }
        // An empty result, such as a lone soft hyphen, still hands its break to the previous text
        // item if that item has none, so the break opportunity is not lost.
        if (srcLen == 0)
        {
            // Content removed entirely (soft hyphen only) or an empty run.
            if (breakAfter != BreakAfter.None && st.Last is { Kind: ItemKind.Text, BreakAfter: BreakAfter.None } keep)
                keep.BreakAfter = breakAfter;
            return;
        }
        // Synthesized small caps take precedence over hyphenation, so such words are split only by
        // case and never hyphenated.
        if (style.SynthesizesSmallCaps && NeedsSmallCaps(src, srcStart, srcLen, style.SmallCaps == SmallCaps.AllSmallCaps))
        {
            AddSmallCaps(st, src.Substring(srcStart, srcLen), style, href, deco, breakAfter);
            return;
        }
        // Hyphenate returns a count and fills the reused _hyphenBreaks list with cumulative
        // offsets from the word start. For "hyphenate" with offsets 3 and 6 the items are "hyp",
        // "hen" and "ate": the first two get SoftHyphen, and the last gets the caller's
        // breakAfter.
        if (hyphenate && HyphenatorFor(style) is { } hyph
            && hyph.Hyphenate(src.AsSpan(srcStart, srcLen), _hyphenBreaks,
                IsEnglish(style.Lang), style.HyphenateLimitChars.Word,
                style.HyphenateLimitChars.Before, style.HyphenateLimitChars.After) > 0)
        {
            var at = 0;
            foreach (var p in _hyphenBreaks)
            {
                AddTextItem(st, src, srcStart + at, p - at, style, href, deco, BreakAfter.SoftHyphen);
                at = p;
            }
            AddTextItem(st, src, srcStart + at, srcLen - at, style, href, deco, breakAfter);
            return;
        }
        AddTextItem(st, src, srcStart, srcLen, style, href, deco, breakAfter);
    }

    /// <returns>True when the source run must be copied before it becomes PDF text.</returns>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static bool NeedsNewText(ReadOnlySpan<char> span, ComputedStyle style)
        => span.IndexOf(SoftHyphen) >= 0 || span.IndexOf(ZeroWidthSpace) >= 0
            || style.TextTransform != TextTransform.None;

    /// <summary>
    /// Soft hyphens and zero-width spaces are stripped before any case mapping. Capitalize
    /// upper-cases only a lowercase first character after a space: "hello" becomes "Hello", while
    /// "élan" after a non-space item stays as it is.
    /// </summary>
    private static string TransformedWord(ReadOnlySpan<char> span, ComputedStyle style, bool afterSpace)
    {
        var word = span.ToString().Replace("\u00AD", "").Replace("\u200B", "");
        return style.TextTransform switch
        {
            TextTransform.Uppercase => Upper(word, style.Lang),
            TextTransform.Lowercase => Lower(word, style.Lang),
            TextTransform.Capitalize => word.Length > 0 && afterSpace && char.IsLower(word[0])
                ? string.Concat(Upper(word[..1], style.Lang), word.AsSpan(1)) : word,
            _ => word
        };
    }

    // Invariant case mapping with ß expanded, and the Turkic dotted/dotless pair handled by hand.
    private static string Upper(string word, string? lang)
    {
        // In Turkish and Azerbaijani, dotted i is mapped to İ before the invariant mapping would
        // turn it into a plain I. ß is expanded afterwards because the invariant upper-casing
        // leaves it unchanged, so "straße" becomes "STRASSE".
        if (IsTurkic(lang))
            word = word.Replace('i', 'İ');
        word = word.ToUpperInvariant();
        return word.Contains('ß') ? word.Replace("ß", "SS") : word;
    }

    private static string Lower(string word, string? lang)
    {
        if (IsTurkic(lang))
            word = word.Replace('I', 'ı').Replace('İ', 'i');
        return word.ToLowerInvariant();
    }

    /// <summary>
    /// Matches "tr" or "az" alone or followed by '-' or '_'. "tr-TR" and "az_Latn" match, while
    /// "tra" does not.
    /// </summary>
    private static bool IsTurkic(string? lang)
        => lang is { Length: >= 2 } && (lang.StartsWith("tr", StringComparison.OrdinalIgnoreCase)
               || lang.StartsWith("az", StringComparison.OrdinalIgnoreCase))
            && (lang.Length == 2 || lang[2] == '-' || lang[2] == '_');

    private void AddTextItem(CollectState st, string src, int start, int length, ComputedStyle style, string? href,
        InlineDeco deco, BreakAfter breakAfter)
    {
        var item = Rent(ItemKind.Text, style);
        item.Source = src;
        item.Start = start;
        item.Length = length;
        // Width includes letter-spacing but not word-spacing, which AddText adds only to space
        // items.
        item.Width = TextWidth(style.Font, src, start, length, style.TextSize, style.LetterSpacing);
        item.Href = href;
        item.Deco = deco;
        item.BreakAfter = breakAfter;
        st.Items.Add(item);
        // Clearing the flag makes the next collapsible whitespace emit a space item again.
        st.LastWasSpace = false;
    }

    /// <summary>
    /// Hyphenators are cached by language string with an ordinal comparison, so "en-US" and "en-us"
    /// get separate entries. With no lang, hyphenation never happens.
    /// </summary>
    private Hyphenator? HyphenatorFor(ComputedStyle style)
    {
        var lang = style.Lang;
        if (lang is null)
            return null;
        if (!_hyphenators.TryGetValue(lang, out var hyphenator))
            _hyphenators[lang] = hyphenator = Hyphenator.For(lang, style.Hyphenation);
        return hyphenator;
    }

    /// <summary>
    /// Matches "en" alone or with a '-' or '_' subtag. The result is passed to the hyphenator as a
    /// flag.
    /// </summary>
    private static bool IsEnglish(string lang)
        => lang.StartsWith("en", StringComparison.OrdinalIgnoreCase) &&
           (lang.Length == 2 || lang[2] is '-' or '_');

    /// <summary>
    /// True as soon as one character would be drawn small: any lowercase letter, or also any
    /// uppercase letter with all-small-caps.
    /// </summary>
    private static bool NeedsSmallCaps(string s, int start, int length, bool all)
    {
        for (var i = start; i < start + length; i++)
            if (char.IsLower(s[i]) || (all && char.IsUpper(s[i])))
                return true;
        return false;
    }

    /// <summary>Values of <see cref="ComputedStyle.SmallCaps"/>.</summary>
    private static class SmallCaps
    {
        /// <summary>all-small-caps: capitals shrink as well.</summary>
        public const byte AllSmallCaps = 2;
    }

    /// <summary>
    /// Splits the word into alternating runs of small and full-size characters. Small runs are
    /// upper-cased and drawn in the reduced style. "Hello" gives "H" at full size and "ELLO" small;
    /// with all-small-caps it gives one small "HELLO". Only the final piece carries the caller's
    /// break.
    /// </summary>
    private void AddSmallCaps(CollectState st, string word, ComputedStyle style, string? href,
        InlineDeco deco, BreakAfter breakAfter)
    {
        var small = SmallCapsStyle(style);
        var all = style.SmallCaps == SmallCaps.AllSmallCaps;
        bool IsSmall(char c) => char.IsLower(c) || (all && char.IsUpper(c));
        int i = 0;
        while (i < word.Length)
        {
            var lower = IsSmall(word[i]);
            var j = i + 1;
            while (j < word.Length && IsSmall(word[j]) == lower)
                j++;
            var piece = lower ? word[i..j].ToUpperInvariant() : word[i..j];
            AddTextItem(st, piece, 0, piece.Length, lower ? small : style, href, deco,
                j == word.Length ? breakAfter : BreakAfter.None);
            i = j;
        }
    }

    // Small caps: synthesized by up-casing the smaller runs with the font size
    // scaled; the decoration thickness and underline offset stay at the
    // original size.
    private ComputedStyle SmallCapsStyle(ComputedStyle style)
    {
        // Derived styles are cached by reference identity, so every small-caps run of one style
        // shares one clone.
        if (_smallCapsStyles.TryGetValue(style, out var small))
            return small;
        small = style.Clone();
        // Only the font size shrinks. Thickness, computed as the larger of TextSize times the
        // ratio and the minimum, is taken from the original TextSize, so small-caps decorations
        // match their full-size neighbours.
        small.FontSize = style.FontSize * SmallCapsScale;
        if (small.DecorationThickness is null)
            small.DecorationThickness = Length.Pt(
                MathF.Max(style.TextSize * DecorationThicknessRatio, MinDecorationThickness));
        // With an automatic position, a default offset is filled in only if none is set. Otherwise
        // the original underline top is computed at full size and turned into an explicit offset
        // under Auto.
        if (style.UnderlinePosition == UnderlinePosition.Auto)
            small.UnderlineOffset ??= Length.Pt(style.TextSize * UnderlineOffsetRatio);
        else
        {
            small.UnderlinePosition = UnderlinePosition.Auto;
            small.UnderlineOffset = Length.Pt(UnderlineTop(style, DecorationStyle.Solid, 0f,
                style.TextSize, 0f));
        }
        // The cached font is dropped because FontSize changed after the clone.
        small.InvalidateFont();
        _smallCapsStyles[style] = small;
        return small;
    }

    /// <summary>
    /// Wraps a single content height in a page setup and grid, then delegates to the main
    /// constructor.
    /// </summary>
    public LayoutEngine(float pageContentHeight, ImageLoader images) : this(new PageGrid(new PageSetup { Height = pageContentHeight }), images) { }
    public LayoutEngine(PageGrid pages, ImageLoader images)
    {
        _grid = pages;
        _images = images;
    }

    /// <summary>
    /// The bidi lists and the line arrays below are reused scratch storage, kept as fields so that
    /// laying out each line needs no new allocations.
    /// </summary>
    private readonly List<BidiClass> _bidiTypes = [];
    private readonly List<int> _bidiCps = [];
    private readonly List<int> _bidiItemStart = [];
    private byte[] _lineLevels = new byte[32];
    private readonly Dictionary<int, float> _edgeReserve = new();

    /// <summary>
    /// NaN stands for "no content bottom recorded yet".
    /// </summary>
    private float _lastContentBottom = float.NaN;
    private readonly HashSet<float> _stuckContentBottoms = [];

    private readonly StringBuilder _runText = new(256);
    private float[] _xs = new float[64];
    private float[] _lineA = new float[32], _lineD = new float[32];
    private float[] _kern = new float[16];
    private int[] _clusterStart = new int[16];
    private byte[] _clusterJustify = new byte[16];

    private readonly Dictionary<Element, (float Min, float Max)> _intrinsicCache = new();
    private readonly Dictionary<ComputedStyle, ComputedStyle> _anonStyles = new();
    private FloatContext _floats = new();
    private readonly Stack<FloatContext> _floatPool = [];
    private readonly Dictionary<(Element, float, float, float), ShapeRows> _shapeRows = new();
    private readonly Dictionary<(Element, float), (float W, float H, bool F)> _floatSizes = new();

    // --- Footnotes ---
    public List<DrawOp> FootnoteOps { get; } = [];
    private readonly List<FootnoteCall> _footnoteCalls = [];

    private readonly Dictionary<int, float> _footnoteReserve = new();
    private readonly Dictionary<(int note, float cap), FootnoteMeasure> _footnoteMeasures = new();
    private readonly Dictionary<string, float> _footnoteGroups = new(StringComparer.Ordinal);
    private readonly Dictionary<int, List<FootnotePart>> _footnoteParts = [];

    // --- Subgrid ---
    private readonly Dictionary<Element, SubgridContext> _subgrids = [];

    // --- Decorations ---
    private readonly List<DecoRun> _decoRuns = [];
    private readonly List<(InlineDeco Deco, int Start)> _openDecos = [];

    private readonly Dictionary<(Element, float), Captured> _measuredInlineBlocks = new();
    private readonly List<Item> _itemPool = [];
    private readonly Stack<CollectState> _statePool = [];
    private readonly Stack<Line> _linePool = [];
    private readonly Stack<List<Line>> _lineListPool = [];
    private readonly Stack<List<Node>> _runPool = [];
    private readonly List<Item> _justifyPieces = [];
    private readonly List<FontRun> _inkRuns = [];
    private readonly List<ShapedGlyph> _inkGlyphs = [];
    private readonly List<(float Position, float Offset)> _inkGaps = [];
    private readonly List<PunctuationTrim> _trims = [];
    private readonly List<Item> _trimmedItems = [];
    private readonly List<int> _hyphenBreaks = [];
    private readonly Dictionary<string, Hyphenator> _hyphenators = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by style reference, matching the lookup in SmallCapsStyle.
    /// </summary>
    private readonly Dictionary<ComputedStyle, ComputedStyle> _smallCapsStyles = new(ReferenceEqualityComparer.Instance);

    private List<DrawOp> _ops = new(256);

    /// <summary>
    /// Cleared by LayoutBand; when false, FitOnPage returns y unchanged.
    /// </summary>
    private bool _paginate = true;
    private float _lastBaseline = float.NaN;
    public readonly Dictionary<string, float> Anchors = new(StringComparer.Ordinal);

    public int MaxPages { get; init; } = int.MaxValue;

    public long SharedRelayouts { get; init; } = BaseRelayouts;

    // One whole-layout budget, reset at the top of Layout().
    private long _relayoutBudget = long.MaxValue;
    /// <summary>Shared probes consumed by the last layout.</summary>
    public long SharedRelayoutsUsed => Math.Clamp(_boxLayouts - (_relayoutBudget - SharedRelayouts), 0, SharedRelayouts);

    private readonly Dictionary<Element, float> _widthOverride = [];
    private readonly Dictionary<Element, float> _heightOverride = [];

    /// <summary>
    /// The key is the identity of a captured-box dictionary, not its contents.
    /// </summary>
    private readonly Dictionary<Dictionary<BoxSource, Captured>, KnownByElement> _knownByElement = new(ReferenceEqualityComparer.Instance);

    // --- Containing blocks (per layout position, pushed while laying one out) ---
    private readonly List<CbFrame> _frames = [new()];
    /// <summary>
    /// A separate frame used for fixed-position boxes, apart from the per-position _frames stack.
    /// </summary>
    private readonly CbFrame _fixedFrame = new();
    private readonly Stack<CbFrame> _boundaryPool = [];
    /// <summary>Draw ops of every fixed box, relative to the top of an area of
    /// <see cref="FixedAreaHeight"/>; the PDF hook appends them on every page.</summary>
    public List<DrawOp> FixedOps { get; } = [];
    /// <summary>
    /// NaN until set at construction.
    /// </summary>
    public float FixedAreaHeight { get; init; } = float.NaN;

    private readonly Dictionary<Element, TableModel> _tables = [];
    private readonly HashSet<Element> _turning = [];

    public List<DrawOp> Ops => _ops;

    public Element? CanvasRoot { get; init; }

    public (float, float, float, float)? CanvasRootBox { get; private set; }

    public StructureTree? Tags { get; init; }

    public CancellationToken Cancellation { get; init; }

    /// <summary>
    /// Clears tags from start onward. Nested group ops are always cleared in full, from their first
    /// op.
    /// </summary>
    private static void Untag(List<DrawOp> ops, int start = 0)
    {
        for (var i = start; i < ops.Count; i++)
        {
            ops[i].Tag = null;
            if (ops[i] is GroupOp group)
                Untag(group.Ops);
        }
    }

    /// <summary>
    /// Maps y outward through any nested column grids to a position on the outer page grid. It then
    /// compares that against the start of page MaxPages, or MaxPages times the first page height
    /// when pages are uniform. With 800-high uniform pages and MaxPages 3, any y of 2400 or more
    /// throws.
    /// </summary>
    private void CheckPageLimit(float y)
    {
        var grid = _grid;
        double outer = y;
        while (grid is ColumnGrid columns)
        {
            outer = columns.ToOuter(outer);
            grid = columns.Outer;
        }
        if (outer >= (grid.Uniform ? (double)MaxPages * grid.Height(0) : grid.Start(MaxPages)))
            throw new PdfLimitException($"The document would have more than {MaxPages:N0} pages (PdfOptions.MaxPages).");
    }

    /// <summary>
    /// Sets up root state (page box, containing-block heights from the first three pages, relayout
    /// budget), lays out the flow from the top, and then clears the per-layout state. The result is
    /// extended to cover floats and footnotes.
    /// </summary>
    public float Layout(Element document, float width)
    {
        _pageBox = RootPageBox(width);
        _rootWidth = width;
        _cbHeight = new CbHeights(_grid.Height(0), _grid.Height(1), _grid.Height(2));
        _cbKind = 0;
        // The budget grows with the document: with 200 elements it is SharedRelayouts plus 200
        // times RelayoutsPerElement.
        _relayoutBudget = SharedRelayouts + (long)RelayoutsPerElement * CountElements(document);
        var bottom = LayoutFlow(document, 0f, 0f, width);
        _cbHeight = null;
        _pageBox = null;
        if (_floats.Any && _floats.Bottom > bottom)
            bottom = _floats.Bottom;
        FinishFootnotes();
        FinishRoot(width);
        return Math.Max(bottom, FootnotesBottom());
    }

    public (float Min, float PreferredMax) MeasureIntrinsic(Element e) => Intrinsic(e);

    /// <summary>
    /// Lays out one band with pagination off. Auto top and bottom margins count as zero, and other
    /// margins resolve against the band width. The returned height includes the bottom margin.
    /// </summary>
    public float LayoutBand(Element band, float width)
    {
        _paginate = false;
        _treeRoot = band;
        var style = band.Style;
        var top = style.MarginTop.IsAuto ? 0f : style.MarginTop.Resolve(width, 0f);
        var bottom = style.MarginBottom.IsAuto ? 0f : style.MarginBottom.Resolve(width, 0f);
        var height = LayoutBlockBox(band, 0f, top, width, false) + bottom;
        FinishRoot(width);
        return height;
    }

    /// <summary>
    /// The 0.01 nudge puts a y lying a hair before a page start on the following page.
    /// </summary>
    private int PageOf(float y) => _grid.PageOf(y + 0.01f);

    /// <summary>
    /// Within half a point of the page's flow start counts as the top.
    /// </summary>
    private bool AtPageTop(float y) => y - FlowStart(PageOf(y)) < 0.5f;

    /// <summary>
    /// Returns where a box of height h should start. When the box would run past the usable end of
    /// its page but fits on the next page (or on the tallest later column), it moves to the next
    /// flow start. With 800-high pages, y 780 and h 50: 830 exceeds 800.01, so y moves to
    /// FlowStart(1). A box taller than the next page stays where it is.
    /// </summary>
    private float FitOnPage(float y, float h)
    {
        if (!_paginate)
            return y;
        var page = PageOf(y);
        _columnNotes?.Exact(page, y, h, _grid);
        while (h <= (_grid is ColumnGrid columns ? columns.TallestFrom(page + 1) : _grid.Height(page + 1)))
        {
            var next = _grid.Start(page + 1);
            // Footnote or edge reservations, or a split table row, shorten the usable area, so
            // FlowEnd is used instead of the raw start of the next page.
            var end = _footnoteReserve.Count > 0 || _edgeReserve.Count > 0 || _splitRow.HasValue
                ? FlowEnd(page) : next;
            if (y + h <= end + 0.01f)
                return y;
            _columnNotes?.Break(page, y, y + h - end, false);
            y = FlowStart(page + 1);
            // Plain grids move at most once, while column grids keep checking each later page or
            // column.
            if (_grid is not ColumnGrid)
                break;
            Cancellation.ThrowIfCancellationRequested();
            page++;
        }
        return y;
    }
}
