using System.Buffers.Binary;

namespace PdfPecker.Fonts;

/// <summary>The glyphs of one font that a document uses, with the CIDs assigned to them.</summary>
internal sealed class GlyphSubset
{
    /// <summary>The font this subset is built from.</summary>
    public readonly FontProgram Program;
    /// <summary>Glyph IDs by slot. Slot 0 is notdef.</summary>
    public readonly List<int> Glyphs = [0];
    /// <summary>The codepoint each slot draws. Zero where the slot draws text instead.</summary>
    public readonly List<int> Unicode = [0];
    /// <summary>The text drawn by slots that draw no single codepoint.</summary>
    private Dictionary<int, string>? _texts;
    /// <summary>The CID already assigned to each codepoint.</summary>
    private readonly Dictionary<int, int> _byCodePoint = [];
    /// <summary>The CID already assigned to each glyph.</summary>
    private readonly Dictionary<int, int> _byGlyph = new() { [0] = 0 };
    /// <summary>Whether CIDs are the original glyph IDs: a CFF font without color views.</summary>
    private readonly bool _keepGids;
    /// <summary>The color views, or null.</summary>
    public readonly ColorGlyphs? Color;
    /// <summary>The SVG foreground, or 0.</summary>
    public readonly uint Foreground;

    public GlyphSubset(FontProgram program, ColorGlyphs? color = null, uint foreground = 0)
    { Program = program; Color = color; Foreground = foreground; _keepGids = program.IsCff && color is null; }

    /// <summary>
    /// Returns the CID for <paramref name="codePoint"/>, allocating one if needed.
    /// A glyph already in the subset keeps its CID; if it draws no text yet, it takes this codepoint.
    /// </summary>
    public int Cid(int codePoint)
    {
        if (_byCodePoint.TryGetValue(codePoint, out int cid)) return cid;
        int gid = Program.GlyphId(codePoint);
        if (!_byGlyph.TryGetValue(gid, out cid))
        {
            // With CFF outlines and no color views the CID is the glyph ID itself, so slots are
            // found by search; otherwise the CID is the slot index, starting at 1 after notdef.
            cid = _keepGids ? gid : Glyphs.Count;
            _byGlyph[gid] = cid;
            Glyphs.Add(gid);
            Unicode.Add(codePoint);
        }
        else if (gid != 0 && !HasText(cid))
        {
            // The glyph was first added by a shaped run with empty text, so the codepoint now
            // becomes its text and any recorded string is dropped.
            int idx = Index(cid);
            Unicode[idx] = codePoint;
            _texts?.Remove(idx);
        }
        // Later calls with the same codepoint return here without a glyph lookup, even if the
        // glyph has since been given text.
        _byCodePoint[codePoint] = cid;
        return cid;
    }
    /// <summary>
    /// Returns the CID for a shaped glyph. A glyph that draws its one source codepoint goes through
    /// <see cref="Cid(int)"/>; any other glyph is recorded with the text it draws.
    /// </summary>
    public int Cid(List<ShapedGlyph> glyphs, int k, string text)
    {
        ShapedGlyph g = glyphs[k];
        // Only a one-character glyph that is the font's own glyph for that character is treated as
        // a plain codepoint.
        if (g.Length == 1 && Program.GlyphId(text[g.Start]) == g.Gid) return Cid(text[g.Start]);
        // A surrogate pair drawn by the glyph of its codepoint
        if (g.Length == 2 && char.IsHighSurrogate(text[g.Start]))
        {
            int full = char.ConvertToUtf32(text[g.Start], text[g.Start + 1]);
            if (Program.GlyphId(full) == g.Gid) return Cid(full);
        }
        // A zero-length glyph next to this one at the same start means the shaper split one
        // character into base and mark.
        bool repeat = (k > 0 && glyphs[k - 1].Start == g.Start && glyphs[k - 1].Length == 0)
                   || (k + 1 < glyphs.Count && glyphs[k + 1].Start == g.Start && glyphs[k + 1].Length == 0);
        string txt;
        if (g.Length == 0)
        {
            // A glyph with no source text draws the mark of the decomposed character at its position, if any.
            txt = g.Start < text.Length && PdfPecker.Text.UnicodeTables.Decompose(text[g.Start], out _, out int m) && m != 0
                ? char.ConvertFromUtf32(m) : "";
        }
        // Beside such a glyph, a one-character glyph draws the base of the decomposed character.
        else if (repeat && g.Length == 1 && PdfPecker.Text.UnicodeTables.Decompose(text[g.Start], out int c, out int r) && r != 0)
            txt = char.ConvertFromUtf32(c);
        // A glyph that spans several characters maps to the text that produced it
        else txt = text.Substring(g.Start, g.Length);
        if (_byGlyph.TryGetValue(g.Gid, out int old))
        {
            // A glyph keeps the first text it was given; notdef and glyphs that already draw text
            // are never relabelled.
            if (old != 0 && txt.Length > 0 && !HasText(old))
                (_texts ??= [])[Index(old)] = txt;
            return old;
        }
        int cid = _keepGids ? g.Gid : Glyphs.Count;
        _byGlyph[g.Gid] = cid;
        Glyphs.Add(g.Gid);
        // Zero marks a slot whose text lives in _texts, possibly as an empty string.
        Unicode.Add(0);
        (_texts ??= [])[Glyphs.Count - 1] = txt;
        return cid;
    }
    /// <summary>The slot of a CID.</summary>
    private int Index(int id) => _keepGids ? Glyphs.IndexOf(id) : id;
    /// <summary>Whether <paramref name="id"/> already draws one well-defined text value.</summary>
    private bool HasText(int id)
    {
        int i = Index(id);
        // An empty string counts as no text, so a later codepoint or string may still claim the
        // slot.
        return Unicode[i] != 0 || (_texts?.TryGetValue(i, out string? t) == true && t.Length > 0);
    }
    /// <summary>The glyphs ordered by CID, with the codepoint and text each draws.</summary>
    public IEnumerable<(int Cid, int GlyphId, int CodePoint, string? Text)> Used() =>
        [.. Glyphs.Select((g, i) => (_keepGids ? g : i, g, Unicode[i], Unicode[i] == 0 && _texts?.TryGetValue(i, out string? t) == true ? t : null)).OrderBy(t => t.Item1)];
    /// <summary>Six capital letters derived from the glyphs and the name.</summary>
    public string Tag()
    {
        // This is 32-bit FNV-1a over the glyph IDs and then the name, so the same subset of the
        // same font always gets the same tag.
        uint h = 2166136261;
        foreach (int g in Glyphs) h = (h ^ (uint)g) * 16777619u;
        foreach (char ch in Program.PostScriptName) h = (h ^ ch) * 16777619u;
        var b = new char[6];
        // Each letter takes one base-26 digit of the hash, lowest first, for example h = 27 gives
        // 'B' then 'B' then four 'A's.
        for (int i = 0; i < 6; i++) { b[i] = (char)('A' + h % 26); h /= 26; }
        return new string(b);
    }
}
