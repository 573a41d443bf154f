using System.Runtime.CompilerServices;
using PdfPecker.Fonts;
using PdfPecker.Text;

namespace PdfPecker.Layout;

/// <summary>
/// CJK punctuation kerning. A mark's class comes from where its ink sits inside the glyph box,
/// judged per group of marks that share an advance, and its trim is the advance reduction the
/// font's own 'halt' feature applies. A font with no 'halt' lookups for Han text kerns nothing.
/// </summary>
internal static class HanKerning
{
    public static TextSpacingClass Classify(TextFont font, int cp)
    {
        var kind = TextSpacingCharacters.Classify(cp);
        // Only marks the general table classifies are refined by the font; anything else passes
        // through untouched.
        if (kind is TextSpacingClass.Other) return kind;
        var data = DataFor(font, cp);
        if (data is null) return TextSpacingClass.Other;
        return kind switch
        {
            TextSpacingClass.Dot => data.Dot,
            TextSpacingClass.Colon => data.Colon,
            TextSpacingClass.Semicolon => data.Semicolon,
            TextSpacingClass.OpenQuote => data.FullwidthQuotes ? TextSpacingClass.Open : TextSpacingClass.OpenNarrow,
            TextSpacingClass.CloseQuote => data.FullwidthQuotes ? TextSpacingClass.Close : TextSpacingClass.CloseNarrow,
            _ => kind,
        };
    }

    /// <summary>Advance entitlement, in text-space units: HALT adjustment values are negative
    /// advance offsets, so the entitlement is their negation. 0 for a glyph halting nothing.</summary>
    public static float TrimUnits(TextFont font, int cp) => DataFor(font, cp)?.Trim(cp) ?? 0;

    private static FontData? DataFor(TextFont font, int cp)
    {
        // A chain is resolved to the font that actually renders this code point before reading its
        // rules.
        if (font is FontChain chain) font = chain.Pick(cp);
        if (font is not EmbeddedFont embedded) return null;
        // The table holds one FontData per font program weakly, so it is built once and dropped
        // with the program.
        var data = Fonts.GetValue(embedded.Program, p => new FontData(p));
        return data.Applies ? data : null;
    }

    private static readonly ConditionalWeakTable<FontProgram, FontData> Fonts = new();
    private static readonly int[] Dots = [0x3001, 0x3002, 0xFF0C, 0xFF0E];  // 、。，．
    private static readonly int[] OpenQuotes = [0x201C, 0x2018];  // “ ‘
    private static readonly int[] CloseQuotes = [0x201D, 0x2019];  // ” ’
    private const int FullwidthColon = 0xFF1A;      // ：
    private const int FullwidthSemicolon = 0xFF1B;  // ；

    private sealed class FontData
    {
        private readonly FontProgram _program;
        private readonly OpenTypeLayout? _layout;
        private readonly List<int> _halt = [];
        private readonly Dictionary<int, float> _trims = [];
        private readonly GlyphRun _run = new();
        public readonly bool Applies;
        public readonly TextSpacingClass Dot;
        public readonly TextSpacingClass Colon;
        public readonly TextSpacingClass Semicolon;
        public readonly bool FullwidthQuotes;

        public FontData(FontProgram program)
        {
            _program = program;
            _layout = program.Layout;
            if (_layout is null) return;  // no layout tables, no 'halt'
            // Only 'halt' lookups registered under the Han script count, so a font offering 'halt'
            // for other scripts alone does not apply.
            _halt = _layout.FeatureLookups(true, FontProgram.Tag("hani"), FontProgram.Tag("halt"));
            if (_halt.Count == 0) return;  // not a Han text font
            Applies = true;
            Dot = GroupClass(Dots);
            Colon = GroupClass([FullwidthColon]);
            Semicolon = GroupClass([FullwidthSemicolon]);
            // Fullwidth only as a pair: both quote groups must read as full boxes.
            FullwidthQuotes = GroupClass(OpenQuotes) is TextSpacingClass.Open
                           && GroupClass(CloseQuotes) is TextSpacingClass.Close;
        }

        /// <summary>A group's class is its glyphs': every present glyph must share the same
        /// advance and the same class, otherwise the group is Other.</summary>
        private TextSpacingClass GroupClass(int[] chars)
        {
            TextSpacingClass? verdict = null;
            var sized = 0;
            foreach (var cp in chars)
            {
                var gid = _program.GlyphId(cp);
                // Glyph id 0 means the font lacks the mark; absent marks neither count toward nor
                // break the group.
                if (gid is 0) continue;
                var advance = _program.Advance(gid);
                // Half the advance in em units is the midline the glyph's ink is compared against,
                // e.g. an advance of 1000 at 1000 units per em gives 0.5.
                var kind = GlyphClass(gid, advance / 2f / _program.UnitsPerEm);
                if (verdict is null) { verdict = kind; sized = advance; continue; }
                // The first present glyph fixes the advance and class that every later one must
                // match.
                if (advance == sized && kind == verdict) continue;
                return TextSpacingClass.Other;
            }
            return verdict ?? TextSpacingClass.Other;
        }

        private TextSpacingClass GlyphClass(int gid, float halfEm)
        {
            // A glyph with no measurable ink is treated as ink at the origin, which falls within
            // the left half and reads as Close.
            if (!GlyphInk.Extent(_program, gid, out var lo, out var hi)) lo = hi = 0;
            // Ink within one half of the box takes that side; ink straddling both halves
            // takes none unless it is narrow and centered.
            if (hi <= halfEm) return TextSpacingClass.Close;
            if (lo >= halfEm) return TextSpacingClass.Open;
            // Middle needs ink no wider than half the box and starting at or past its first
            // quarter.
            if (hi - lo <= halfEm && lo >= halfEm / 2) return TextSpacingClass.Middle;
            return TextSpacingClass.Other;
        }

        public float Trim(int cp)
        {
            var gid = _program.GlyphId(cp);
            if (gid is 0) return 0;
            // Trims are memoized per glyph and the shared run buffer is reused, so both are
            // guarded by this lock.
            lock (_trims)
            {
                if (_trims.TryGetValue(gid, out var memo)) return memo;
                // The positioned advance is in font units and negative when 'halt' narrows the
                // glyph; scaling by -1000/UnitsPerEm gives a positive trim per 1000 em, e.g. -500
                // at 1000 units per em gives 500.
                var trim = HaltAdvance(gid) * -1000f / _program.UnitsPerEm;
                // A trim that is not positive or would swallow the whole advance kerns nothing.
                if (!(trim > 0) || !(trim < _program.Advance1000(gid))) trim = 0;
                return _trims[gid] = trim;
            }
        }

        private int HaltAdvance(int gid)
        {
            // The run is shared across calls and is only touched under the lock taken in Trim.
            var run = _run;
            run.Clear();
            run.Add(new GlyphInfo { Gid = gid, Length = 1, Mask = 1, Props = _layout!.GlyphProps(gid) });
            var consumed = 1;
            var budget = OpenTypeLayout.OperationBudget(1);
            try
            {
                foreach (var lookup in _halt) _layout.ApplyLookup(run, gpos: true, lookup, 1, false,
                    ref consumed, ref budget, OpenTypeLayout.MaxRunLength(1));
            }
            // A malformed 'halt' lookup that runs out of range is no kerning to apply.
            catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException) { return 0; }
            // A lookup that changes the glyph count leaves no single advance to read, so nothing
            // is trimmed.
            return run.Count == 1 ? run[0].XAdvance : 0;
        }
    }
}
