/*
 * Writes the text-showing operators, font objects and PDF string literals for this PDF writer.
 * Text runs take one of two paths. Standard-font runs go through WriteStandardRun as WinAnsi
 * literal strings, with pair kerning applied inside TJ arrays. Embedded-font runs are shaped into
 * the shared _glyphs list and written as hex glyph codes of a GlyphSubset, which Subset creates
 * and records in _subsetList. The position of a subset in _subsetList gives its /E resource
 * number, so WriteFonts and WriteFontEntries must agree on that order. The cached _textFont,
 * _textSize, _textSubset, _textPage and _tr values stop Tf and Tr from being repeated inside one
 * content stream.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using PdfPecker.Fonts;
using PdfPecker.Images;
using PdfPecker.Layout;
using PdfPecker.Svg;
using PdfPecker.Text;

namespace PdfPecker.Pdf;

internal sealed partial class PdfDocumentWriter
{
    static readonly object Artifact = new();
    /// <summary>
    /// Parallel to DaBaseFonts: the entry at each index names the same font in both arrays.
    /// </summary>
    static readonly string[] DaFonts = ["Helv", "Cour", "TiRo"];
    static readonly string[] DaBaseFonts = ["Helvetica", "Courier", "Times-Roman"];
    static readonly byte[] HexDigits = "0123456789ABCDEF"u8.ToArray();
    void WriteGlyphHex(ByteBuffer b, EmbeddedFont font, GlyphSubset subset, string text, float size, bool rtl, float charSpacing = 0)
    {
        bool opt;
        opt = font.Shape(text, 0, text.Length, _glyphs, rtl);
        if (rtl) _glyphs.Reverse();
        // Glyphs with code 0 are not drawn when NoNotdef is set. Instead a TJ number moves forward
        // by the advance of glyph 0 plus the character spacing, because Tc is not applied to a
        // glyph that is never shown.
        bool strip = NoNotdef && size > 0;
        float stripAdj = strip ? -(font.Program.Advance1000(0) + charSpacing * 1000f / size) : 0;
        if (opt && size > 0)
        {
            WritePositionedGlyphs(b, font, subset, text, size, 0, strip, stripAdj, 0);
            return;
        }
        // Color subsets need an open TJ array even without kerning, because WriteCode closes it
        // with ">] TJ" whenever the font page changes.
        bool kern = font.HasKerning || strip || subset.Color != null;
        // Page tracking restarts at 0 for this run, so WriteCode switches fonts whenever a glyph
        // falls outside page 0.
        if (subset.Color != null) _textPage = 0;
        int prev = -1;
        b.Ascii(kern ? "[<" : "<");
        for (int k = 0; k < _glyphs.Count; k++)
        {
            ShapedGlyph g = _glyphs[k];
            if (font.HasKerning && prev >= 0)
            {
                // In RTL the glyph list was reversed, so the logical pair is (current, previous).
                // The value is negated because TJ subtracts the number from the pen advance.
                int kern1000 = rtl ? font.Program.Kern1000(g.Gid, prev) : font.Program.Kern1000(prev, g.Gid);
                if (kern1000 != 0) b.Ascii(">").Int(-kern1000).Ascii("<");
            }
            prev = g.Gid;
            int cid = subset.Cid(_glyphs, k, text);
            // Non-short-circuit & gives the same result as && here, since both sides are plain
            // bools.
            if (cid == 0 & strip)
            {
                b.Ascii(">").Num(stripAdj).Ascii("<");
                continue;
            }
            WriteCode(b, font, subset, cid, size);
        }
        b.Ascii(kern ? ">] TJ" : "> Tj");
    }
    /// <summary>
    /// Returns one subset per font program. The exception is color-glyph fonts whose layers use the
    /// foreground color: these get one subset per program and RGB color. Each new subset is
    /// appended to _subsetList, which fixes its /E number.
    /// </summary>
    GlyphSubset Subset(FontProgram program, uint color)
    {
        ColorGlyphs? layers = program.ColorGlyphs;
        if (layers is { UsesForeground: true })
        {
            // The mask drops the top byte, so two colors with the same RGB but a different top
            // byte share one subset.
            var key = (program, color & 0xFFFFFFu);
            if (!_colorSubsets.TryGetValue(key, out GlyphSubset? s))
            {
                _colorSubsets[key] = s = new GlyphSubset(program, layers, color);
                _subsetList.Add(s);
            }
            return s;
        }
        if (!_subsets.TryGetValue(program, out GlyphSubset? sub))
        {
            _subsets[program] = sub = new GlyphSubset(program, layers, 0u);
            _subsetList.Add(sub);
        }
        return sub;
    }

    /// <summary>
    /// Falls back to 0xFF000000 when the shape has no fill.
    /// </summary>
    static uint SvgTextColor(SvgShape shape) => shape.Fill ?? 0xFF000000u;
    /// <summary>
    /// Tf is written only when the font object or the size changes. For example, two consecutive
    /// runs in the same font at size 12 produce a single Tf.
    /// </summary>
    void SetFont(ByteBuffer b, TextFont font, string resource, int index, float size)
    {
        if (ReferenceEquals(_textFont, font) && _textSize == size) return;
        _textFont = font; _textSize = size;
        b.Ascii(resource).Int(index).Sp().Num(size).Ascii(" Tf\n");
    }
    void SetColorFont(ByteBuffer b, EmbeddedFont font, GlyphSubset subset, int page, float size)
    {
        // The cache key also covers the subset and the page, because each page of a color subset
        // is a separate font resource.
        if (ReferenceEquals(_textSubset, subset) && ReferenceEquals(_textFont, font) && _textPage == page && _textSize == size) return;
        _textFont = font; _textSubset = subset; _textPage = page; _textSize = size;
        WriteFontName(b, subset, page);
        b.Sp().Num(size).Ascii(" Tf\n");
    }
    void WriteFontName(ByteBuffer b, GlyphSubset subset, int page)
    {
        // Builds the resource name from the subset's list position plus one, with a suffix for
        // pages above 0. For example, the third subset at page 2 gives /E3_2, and at page 0 it
        // gives /E3.
        b.Ascii("/E").Int(_subsetList.IndexOf(subset) + 1);
        if (page > 0) b.Ascii("_").Int(page);
    }
    void WriteCode(ByteBuffer b, EmbeddedFont font, GlyphSubset subset, int cid, float size)
    {
        // Plain subsets use two-byte codes written as four hex digits. Color subsets split the CID
        // into a page (high bits) and a one-byte code. For example, CID 0x1A3 is written as code
        // A3 on page 1.
        if (subset.Color == null)
        {
            Hex4(b, cid);
            return;
        }
        int page = cid >> 8;
        if (page != _textPage)
        {
            // Changing the page ends the current TJ array, selects that page's font and opens a
            // new array. Callers must therefore already be inside "[<".
            b.Ascii(">] TJ ");
            SetColorFont(b, font, subset, page, size);
            b.Ascii("[<");
        }
        b.Byte(HexDigits[(cid >> 4) & 15]).Byte(HexDigits[cid & 15]);
    }
    void SetRenderMode(ByteBuffer b, int mode)
    {
        // Invisible-text mode forces render mode 3 (invisible) whatever mode is requested, and the
        // cache still avoids repeated Tr operators.
        if (_invisibleText) mode = 3;
        if (_tr == mode) return;
        _tr = mode;
        b.Int(mode).Ascii(" Tr\n");
    }
    /// <summary>
    /// Writes the low 16 bits of v as four uppercase hex digits, high nibble first. For example,
    /// 0x01A3 becomes 01A3.
    /// </summary>
    static void Hex4(ByteBuffer b, int v)
    {
        b.Byte(HexDigits[(v >> 12) & 15]).Byte(HexDigits[(v >> 8) & 15]).Byte(HexDigits[(v >> 4) & 15]).Byte(HexDigits[v & 15]);
    }
    void WriteStandardRun(ByteBuffer b, StandardFont font, TextOp t, int start, int length, float x, float y, int pass)
    {
        SetFont(b, font, "/F", font.Index + 1, t.Size);
        SetTextPaint(b, t, pass, 0);
        // A d value of -1 in the matrix mirrors the y axis for upside-down text.
        b.Ascii(t.UpsideDown ? "1 0 0 -1 " : "1 0 0 1 ").Num(x).Sp().Num(y).Ascii(" Tm ");
        // The substring is skipped when the run covers the whole text.
        string shown = start == 0 && length == t.Text.Length ? t.Text : t.Text.Substring(start, length);
        // Standard fonts get no shaping, so RTL text is reordered into visual order before it is
        // encoded.
        WriteStandardText(b, font, t.Rtl ? Bidi.VisualText(shown) : shown);
        b.Ascii("\n");
    }
    static void WriteStandardText(ByteBuffer b, TextFont font, string text)
    {
        // Scans for the first kerned pair. When there is none, the whole text goes out as one Tj
        // string.
        int firstKern = -1;
        if (font.HasKerning)
        {
            for (int k = 1; k < text.Length && firstKern < 0; k++)
                if (font.KernUnits(text[k - 1], text[k]) != 0) firstKern = k;
        }
        if (firstKern < 0)
        {
            WriteTextBytes(b, text);
            b.Ascii(" Tj");
            return;
        }
        b.Byte((byte)'[');
        int run = 0;
        // Each kerned pair starts a new segment, and the text before the first pair falls into the
        // first segment. For example, "AVA" with kern(A,V) = -80 is written as [(A) 80 (VA)] TJ.
        for (int k = firstKern; k < text.Length; k++)
        {
            int adjust = font.KernUnits(text[k - 1], text[k]);
            if (adjust == 0) continue;
            WriteTextBytes(b, text.Substring(run, k - run));
            b.Int(-adjust);
            run = k;
        }
        WriteTextBytes(b, text.Substring(run));
        b.Ascii("] TJ");
    }
    void WriteEmbeddedRun(ByteBuffer b, EmbeddedFont font, TextOp t, int start, int length, float x, float y, int pass)
    {
        GlyphSubset subset = Subset(font.Program, t.Color);
        bool color = subset.Color != null;
        // A color subset that is already selected keeps its current page, so no Tf is repeated.
        // Otherwise page 0 is selected.
        if (color) SetColorFont(b, font, subset, ReferenceEquals(_textSubset, subset) && ReferenceEquals(_textFont, font) ? _textPage : 0, t.Size);
        else SetFont(b, font, "/E", _subsetList.IndexOf(subset) + 1, t.Size);
        float strokeW = 0;
        if (font.SyntheticBold)
        {
            // The stroke width for synthetic bold scales linearly between two settings. At size 9
            // it is size/24 (0.375) and at size 36 it is size/32 (1.125). At size 22.5, take is
            // 0.5 and the width is 22.5 × 3.5/96 ≈ 0.82.
            float take = Math.Clamp((t.Size - 9) / (36 - 9), 0f, 1f);
            strokeW = t.Size * (1f / 24f + (1f / 32f - 1f / 24f) * take);
        }
        SetTextPaint(b, t, pass, strokeW);
        // Synthetic italic shears the text matrix with a c entry of 0.2.
        b.Ascii(font.SyntheticItalic ? (t.UpsideDown ? "1 0 0.2 -1 " : "1 0 0.2 1 ") : t.UpsideDown ? "1 0 0 -1 " : "1 0 0 1 ");
        b.Num(x).Sp().Num(y).Ascii(" Tm ");
        string text = t.Text;
        bool strippedNotdef = NoNotdef && t.Size > 0;
        bool kern = font.HasKerning && t.Size > 0;
        // An array is needed for word spacing, stripped notdef glyphs, kerning or color pages, but
        // only at positive sizes, except color, which always needs one. Size 0 also avoids
        // dividing by the size below.
        bool array = (t.WordSpacing != 0 || strippedNotdef || kern) && t.Size > 0 || color;
        // Converts word spacing to TJ units. For example, spacing 2 at size 10 gives -200, which
        // moves the pen 2 points to the right.
        float wordAdj = array && t.Size > 0 ? -t.WordSpacing * 1000 / t.Size : 0;
        float stripAdj = strippedNotdef ? -(font.Program.Advance1000(0) + t.CharSpacing * 1000 / t.Size) : 0;
        bool shaped = font.Shape(text, start, length, _glyphs, t.Rtl);
        if (t.Rtl) _glyphs.Reverse();
        if (shaped && t.Size > 0)
        {
            WritePositionedGlyphs(b, font, subset, t.Text, t.Size, t.WordSpacing, strippedNotdef, stripAdj, wordAdj);
            return;
        }
        b.Ascii(array ? "[<" : "<");
        int prev = -1;
        for (int k = 0; k < _glyphs.Count; k++)
        {
            ShapedGlyph g = _glyphs[k];
            if (kern && prev >= 0)
            {
                int kern1000 = t.Rtl ? font.Program.Kern1000(g.Gid, prev) : font.Program.Kern1000(prev, g.Gid);
                if (kern1000 != 0) b.Ascii(">").Int(-kern1000).Ascii("<");
            }
            prev = g.Gid;
            int cid = subset.Cid(_glyphs, k, text);
            if (cid == 0 & strippedNotdef)
            {
                b.Ascii(">").Num(stripAdj).Ascii("<");
            }
            else WriteCode(b, font, subset, cid, t.Size);
            // Word spacing is added as an explicit TJ number after each space glyph except the
            // last glyph. PDF applies Tw only to the single-byte code 32, and these codes are
            // two-byte.
            if (array && text[g.Start] == ' ' && t.WordSpacing != 0 && k + 1 < _glyphs.Count) b.Ascii(">").Num(wordAdj).Ascii("<");
        }
        b.Ascii(array ? ">] TJ\n" : "> Tj\n");
    }
    /// <summary>
    /// Writes shaped glyphs so that each one ends up using the shaper's advance instead of the
    /// font's default width. Dx offsets are written as TJ numbers around the glyph, and Dy offsets
    /// use a temporary text rise.
    /// </summary>
    void WritePositionedGlyphs(ByteBuffer b, EmbeddedFont font, GlyphSubset subset, string text, float size, float wordSpacing, bool skipNotdef, float notdefAdjust, float spaceAdjust)
    {
        b.Ascii("[<");
        for (int k = 0; k < _glyphs.Count; k++)
        {
            ShapedGlyph g = _glyphs[k];
            int cid = subset.Cid(_glyphs, k, text);
            float adv = font.Program.Advance1000(g.Gid);
            if (cid == 0 & skipNotdef)
            {
                // When the glyph is glyph 0 this reduces to -(shaped advance + char spacing ×
                // 1000/size), so the pen moves exactly as if the glyph had been drawn.
                b.Ascii(">").Num(notdefAdjust - g.Advance + adv).Ascii("<");
                continue;
            }
            // A vertical offset closes the array and sets Ts to Dy × size/1000. For example, Dy
            // 200 at size 10 gives a rise of 2. The rise is reset to 0 after the glyph.
            if (g.Dy != 0) b.Ascii(">] TJ ").Num(g.Dy * size / 1000).Ascii(" Ts [<");
            if (g.Dx != 0) b.Ascii(">").Num(-g.Dx).Ascii("<");
            WriteCode(b, font, subset, cid, size);
            // Undoes the Dx shift and the font's own advance, then applies the shaped advance. For
            // example, Dx 50, font advance 600 and shaped advance 550 give -50 before the glyph
            // and +100 after it, for a net advance of 550.
            float adjust = g.Dx + adv - g.Advance;
            if (wordSpacing != 0 && g.Length > 0 && text[g.Start] == ' ' && k + 1 < _glyphs.Count) adjust += spaceAdjust;
            if (adjust != 0) b.Ascii(">").Num(adjust).Ascii("<");
            if (g.Dy != 0) b.Ascii(">] TJ 0 Ts [<");
        }
        b.Ascii(">] TJ\n");
    }

    /// <summary>
    /// Returns the run width in points. This is the font measure scaled by size/1000, plus
    /// CharSpacing for each character and WordSpacing for each space. A surrogate pair counts as
    /// one character, so "a b" with Tc 1 and Tw 2 adds 3 + 2.
    /// </summary>
    static float RunAdvance(TextFont font, TextOp t, int start, int length)
    {
        float w = font.MeasureUnits(t.Text, start, length) * t.Size / 1000;
        string s = t.Text;
        int end = start + length;
        for (int k = start; k < end; k++)
        {
            if (char.IsHighSurrogate(s[k]) && k + 1 < end && char.IsLowSurrogate(s[k + 1])) k++;
            w += t.CharSpacing;
            if (s[k] == ' ') w += t.WordSpacing;
        }
        return w;
    }
    /// <summary>
    /// Writes a Type1 font object only for the standard fonts that were used. Each subset is then
    /// written as a color font or an embedded font, using the object id at the same index in
    /// _subsetIds.
    /// </summary>
    void WriteFonts(WriteState doc)
    {
        for (int i = 0; i < doc.UsedFonts.Length; i++)
        {
            if (!doc.UsedFonts[i]) continue;
            Begin(doc.FontIds[i])
              .Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /").Ascii(StandardFont.All[i].BaseFont)
              .Ascii(" /Encoding /WinAnsiEncoding >>");
            End();
        }
        for (int i = 0; i < _subsetList.Count; i++)
            if (_subsetList[i].Color != null) WriteColorFont(_subsetList[i], _subsetIds[i], doc);
            else WriteEmbeddedFont(_subsetList[i], _subsetIds[i]);
    }
    void WriteFontEntries(ByteBuffer b, WriteState doc)
    {
        for (int i = 0; i < doc.UsedFonts.Length; i++)
            if (doc.UsedFonts[i]) b.Ascii(" /F").Int(i + 1).Sp().Int(doc.FontIds[i]).Ascii(" 0 R");
        for (int i = 0; i < _subsetList.Count; i++)
        {
            // The resource entry for page p of a color subset points to object _subsetIds[i] + 3p.
            // This means the objects for consecutive pages are expected to lie three numbers
            // apart.
            int pages = _subsetList[i].Color == null ? 1 : ColorFontPages(_subsetList[i]);
            for (int p = 0; p < pages; p++)
            {
                WriteFontName(b.Sp(), _subsetList[i], p);
                b.Sp().Int(_subsetIds[i] + p * 3).Ascii(" 0 R");
            }
        }
    }
    /// <summary>
    /// Writes five consecutive objects: the Type0 font (id), the CIDFont (id + 1), the descriptor
    /// (id + 2), the font file (id + 3) and the ToUnicode CMap (id + 4). The tag prefix keeps the
    /// subset's BaseFont name apart from the full font.
    /// </summary>
    void WriteEmbeddedFont(GlyphSubset subset, int id)
    {
        var program = subset.Program;
        string tag = subset.Tag() + "+" + program.PostScriptName;
        var used = subset.Used().ToList();
        Begin(id).Ascii("<< /Type /Font /Subtype /Type0 /BaseFont /").Ascii(tag)
          .Ascii(" /Encoding /Identity-H /DescendantFonts [").Int(id + 1)
          .Ascii(" 0 R] /ToUnicode ").Int(id + 4).Ascii(" 0 R >>");
        End();
        Begin(id + 1).Ascii("<< /Type /Font /Subtype /").Ascii(program.IsCff ? "CIDFontType0" : "CIDFontType2")
          .Ascii(" /BaseFont /").Ascii(tag)
          .Ascii(" /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /FontDescriptor ")
          .Int(id + 2).Ascii(" 0 R /DW 1000 /W [");
        // Groups runs of consecutive CIDs into single W entries. For example, used CIDs 1, 2, 3
        // and 7 give "1 [w1 w2 w3 ] 7 [w7 ]".
        for (int i = 0; i < used.Count;)
        {
            int j = i;
            while (j + 1 < used.Count && used[j + 1].Cid == used[j].Cid + 1) j++;
            _out.Int(used[i].Cid).Ascii(" [");
            for (int k = i; k <= j; k++) _out.Int(program.Advance1000(used[k].GlyphId)).Sp();
            _out.Ascii("] ");
            i = j + 1;
        }
        _out.Ascii("]");
        if (!program.IsCff) _out.Ascii(" /CIDToGIDMap /Identity");
        _out.Ascii(" >>");
        End();
        // Font units are scaled to 1000 per em. At 2048 units per em, u is about 0.488.
        float u = 1000f / program.UnitsPerEm;
        int flags = 4 | (program.FixedPitch ? 1 : 0) | (program.IsItalic || program.ItalicAngle != 0 ? MaxBackdrops : 0);
        // StemV grows with the square of the weight class. For example, weight 400 gives (400/65)²
        // ≈ 37.9, so StemV is 50 + 37 = 87.
        int stemV = 50 + (int)(program.WeightClass / 65f * (program.WeightClass / 65f));
        Begin(id + 2).Ascii("<< /Type /FontDescriptor /FontName /").Ascii(tag)
          .Ascii(" /Flags ").Int(flags).Ascii(" /FontBBox [").Int((int)(program.XMin * u)).Sp()
          .Int((int)(program.YMin * u)).Sp().Int((int)Math.Ceiling(program.XMax * u)).Sp()
          .Int((int)Math.Ceiling(program.YMax * u)).Ascii("] /ItalicAngle ").Num(program.ItalicAngle)
          .Ascii(" /Ascent ").Int((int)Math.Round(program.Ascender * u))
          .Ascii(" /Descent ").Int((int)Math.Round(-Math.Abs(program.Descender) * u))
          .Ascii(" /CapHeight ").Int((int)Math.Round(program.CapHeight * u))
          .Ascii(" /StemV ").Int(stemV).Ascii(program.IsCff ? " /FontFile3 " : " /FontFile2 ").Int(id + 3).Ascii(" 0 R >>");
        End();
        EmbeddedFontFiles.File file = EmbeddedFontFiles.Get(subset, _level);
        WriteStreamObject(id + 3, file.Body, file.Deflated, program.IsCff
            ? "/Subtype /OpenType"
            : "/Length1 " + file.Length.ToString(CultureInfo.InvariantCulture));
        WriteToUnicode(id + 4, used.Select(u => (u.Cid, u.CodePoint, u.Text)).ToList(), false);
    }

    /// <summary>
    /// Builds a ToUnicode CMap with two-byte codes, or one-byte codes when oneByte is set.
    /// </summary>
    void WriteToUnicode(int id, List<(int Cid, int Code, string? Text)> used, bool oneByte)
    {
        ByteBuffer b = new(256 + used.Count * 16);
        b.Ascii("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n")
         .Ascii("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n")
         .Ascii("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n")
         .Ascii("1 begincodespacerange\n")
         .Ascii(oneByte ? "<00> <FF>" : "<0000> <FFFF>")
         .Ascii("\nendcodespacerange\n");
        // Entries with no code point above 0 and no text are left out, so those glyphs get no
        // Unicode mapping.
        var mapped = used.Where(u => u.Code > 0 || u.Text != null).ToList();
        // The entries are written in beginbfchar blocks of at most 100, which is the CMap limit
        // per block.
        for (int i = 0; i < mapped.Count; i += 100)
        {
            int n = Math.Min(100, mapped.Count - i);
            b.Int(n).Ascii(" beginbfchar\n");
            for (int k = i; k < i + n; k++)
            {
                b.Byte((byte)'<');
                int g = mapped[k].Cid;
                if (oneByte) b.Byte(HexDigits[(g >> 4) & 15]).Byte(HexDigits[g & 15]);
                else Hex4(b, g);
                b.Ascii("> <");
                int code = mapped[k].Code;
                string? text = mapped[k].Text;
                // Explicit text wins over the code point and is written one UTF-16 unit at a time.
                if (text != null) foreach (char c in text) Hex4(b, c);
                else if (code >= 0x1_0000)
                {
                    // Code points above the BMP become a UTF-16 surrogate pair. For example,
                    // U+1F600 becomes D83D DE00.
                    code -= 0x1_0000;
                    Hex4(b, 0xD800 + (code >> 10));
                    Hex4(b, 0xDC00 + (code & 0x3FF));
                }
                else Hex4(b, code);
                b.Ascii(">\n");
            }
            b.Ascii("endbfchar\n");
        }
        b.Ascii("endcmap\nCMapName currentdict /CMapResource defineresource pop\nend\nend\n");
        WriteStream(id, b.Span, _compress, null);
    }
    /// <summary>
    /// Expands {page} and {pages} in the template, for example "Page {page} of {pages}" becomes
    /// "Page 2 of 5". The result is centered horizontally and placed in the middle of the margin
    /// band, lowered by 3. With a height of 842 and a top margin of 36, y is 842 - 18 - 3 = 821.
    /// </summary>
    void WriteMarginText(ByteBuffer b, TextFont font, string template, int page, int pages, bool top)
    {
        string text = template.Replace("{page}", page.ToString(CultureInfo.InvariantCulture))
          .Replace("{pages}", pages.ToString(CultureInfo.InvariantCulture));
        float w = font.Measure(text, MarginTextSize);
        float x = (_page.Width - w) / 2;
        float band = top ? _page.MarginTop : _page.MarginBottom;
        float y = top ? _page.Height - band / 2 - 3 : band / 2 - 3;
        b.Ascii("BT\n");
        // Word and character spacing are reset so that margin text does not inherit spacing from
        // body text.
        if (_tw != 0) { _tw = 0; b.Ascii("0 Tw\n"); }
        if (_tc != 0) { _tc = 0; b.Ascii("0 Tc\n"); }
        SetFill(b, MarginTextColor);
        WriteTextLine(b, new TextOp(0, 0, 0, font, MarginTextSize, MarginTextColor, text, 0, 0), x, y);
        b.Ascii("ET\n");
    }

    static void WriteTextBytes(ByteBuffer b, string text)
    {
        b.Byte((byte)'(');
        foreach (char c in text)
        {
            byte code = WinAnsi.Encode(c);
            // Parentheses and backslashes must be escaped inside a PDF literal string.
            if (code == (byte)'(' || code == (byte)')' || code == (byte)'\\') b.Byte((byte)'\\');
            b.Byte(code);
        }
        b.Byte((byte)')');
    }

    void WriteAsciiString(ByteBuffer b, string s) => WriteStringBytes(b, AsciiStringBytes(s));

    /// <summary>
    /// Keeps printable ASCII from 32 to 126 as it is and percent-encodes the UTF-8 bytes of every
    /// other character. For example, é becomes %C3%A9.
    /// </summary>
    static byte[] AsciiStringBytes(string s)
    {
        ByteBuffer b = new(s.Length + 8);
        Span<byte> utf8 = stackalloc byte[4];
        foreach (Rune r in s.EnumerateRunes())
        {
            if (r.Value > 126 || r.Value < 32)
            {
                int n = r.EncodeToUtf8(utf8);
                for (int k = 0; k < n; k++) b.Byte((byte)'%').Ascii(utf8[k].ToString("X2", CultureInfo.InvariantCulture));
            }
            else b.Byte((byte)r.Value);
        }
        return b.Span.ToArray();
    }

    void WriteStringBytes(ByteBuffer b, byte[] raw)
    {
        // When encryption is active, strings are written as hex of the encrypted bytes. A byte
        // order mark of FE FF also selects hex output.
        if (_crypt != null)
        {
            PdfSyntax.Hex(b, _crypt.Encrypt(raw), true);
            return;
        }
        if (raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF)
        {
            PdfSyntax.Hex(b, raw, true);
            return;
        }
        b.Byte((byte)'(');
        foreach (byte c in raw)
        {
            switch (c)
            {
                case (byte)'\n': b.Byte((byte)'\\').Byte((byte)'n'); continue;
                case (byte)'\r': b.Byte((byte)'\\').Byte((byte)'r'); continue;
                case (byte)'\t': b.Byte((byte)'\\').Byte((byte)'t'); continue;
                case (byte)'\b': b.Byte((byte)'\\').Byte((byte)'b'); continue;
                case (byte)'\f': b.Byte((byte)'\\').Byte((byte)'f'); continue;
            }
            if (c == (byte)'(' || c == (byte)')' || c == (byte)'\\') b.Byte((byte)'\\');
            b.Byte(c);
        }
        b.Byte((byte)')');
    }

    /// <summary>
    /// Text containing only characters up to '~' is written one byte per character. Anything else
    /// is written as UTF-16BE with an FE FF byte order mark, high byte first. Control characters
    /// stay on the byte path and are escaped by WriteStringBytes.
    /// </summary>
    void WriteTextString(ByteBuffer b, string s)
    {
        bool ascii = true;
        foreach (char c in s)
        {
            if (c > '~') { ascii = false; break; }
        }
        if (ascii)
        {
            byte[] raw = new byte[s.Length];
            for (int k = 0; k < s.Length; k++) raw[k] = (byte)s[k];
            WriteStringBytes(b, raw);
            return;
        }
        byte[] utf16 = new byte[2 + s.Length * 2];
        utf16[0] = 0xFE;
        utf16[1] = 0xFF;
        for (int k = 0; k < s.Length; k++)
        {
            utf16[2 + k * 2] = (byte)(s[k] >> 8);
            utf16[3 + k * 2] = (byte)s[k];
        }
        WriteStringBytes(b, utf16);
    }

    /// <summary>
    /// Holds the per-document state for one write. Next is the next free object number, starting at
    /// 1. The constructor reads the first section's first page setup, so sections must not be
    /// empty.
    /// </summary>
    sealed class WriteState
    {
        public readonly bool[] UsedFonts = new bool[StandardFont.All.Length];
        public readonly List<PdfImage> Images = [];
        public readonly Dictionary<PdfImage, int> ImageIds = [];
        public int Next = 1;
        public readonly IReadOnlyList<PageSection> Sections;
        public readonly PageSetup FirstSetup;
        public readonly uint PageBackground;
        public readonly string Title, Author, Subject, FooterTemplate, HeaderTemplate;
        public readonly IReadOnlyList<OutlineHeading> Outline;
        public List<List<Placed>> Pages = null!;
        public List<Placed>[]? Bands;
        public List<Placed>[]? Canvas;
        public HashSet<DrawOp>? SlottedFixed;
        public int PageCount;
        public IReadOnlyDictionary<string, float> Anchors = null!;
        public TextFont? MarginFont;
        public PdfWatermark Watermark;
        public (List<TextOp> Ops, float Cos, float Sin)? WatermarkText;
        public PdfImage? WatermarkImage;
        public SvgImage? WatermarkSvg;
        public int CatalogId, PagesId, ResourcesId, GlyphResourcesId, InfoId, OutlinesId, WatermarkId, WatermarkSvgId, MetadataId, OutputIntentId, IccId, EncryptId, StructRootId;
        public int OpenActionId, ParentKey;
        public int[] FontIds = null!, PageIds = null!, ContentIds = null!, FileSpecIds = null!, FormIds = null!, MaskIds = null!;
        public readonly List<(int Id, Placed Placed, float X, float Y, int Page)> Annotations = [];
        public readonly Dictionary<int, int> AnnotKeys = [];
        public List<OutlineItem>? OutlineItems;
        public List<FieldBlock>[]? PageFields;
        public McStream[]? PageStreams;
        public List<StructElem>? StructElements;
        public DateTime Now;
        public WriteState(IReadOnlyList<PageSection> sections, uint pageBackground,
            string title, string author, string subject, string footerTemplate,
            string headerTemplate, IReadOnlyList<OutlineHeading> outline)
        {
            Sections = sections;
            FirstSetup = sections[0].Grid.SetupOf(0);
            PageBackground = pageBackground;
            Title = title;
            Author = author;
            Subject = subject;
            FooterTemplate = footerTemplate;
            HeaderTemplate = headerTemplate;
            Outline = outline;
        }
        /// <summary>
        /// Margins are written when either a header template or a footer template is present.
        /// </summary>
        public bool HasMargins => FooterTemplate != null || HeaderTemplate != null;
    }

    static void ExtendBounds(float x, float y, float w, float h, ref float ax0, ref float ay0, ref float ax1, ref float ay1)
    {
        // Negated comparisons also reject NaN sizes, so empty, inverted or NaN boxes never grow
        // the bounds.
        if (!(w > 0) || !(h > 0)) return;
        ax0 = Math.Min(ax0, x); ay0 = Math.Min(ay0, y);
        ax1 = Math.Max(ax1, x + w); ay1 = Math.Max(ay1, y + h);
    }

    sealed class OutlineItem
    {
        public int Level, Id, Descendants;
        public string Title = "";
        public PdfPecker.Html.Element Heading;
        public bool Closed; public float Y;
        public readonly List<OutlineItem> Children = [];
        public OutlineItem? Parent, Prev, Next;
    }

    readonly struct Placed(PdfPecker.Layout.DrawOp op, float y0, float y1, bool ink = false)
    {
        public readonly PdfPecker.Layout.DrawOp Op = op;
        public readonly float Y0 = y0, Y1 = y1;
        public readonly bool Ink = ink;
        public Placed AsInk() => new(Op, Y0, Y1, true);
        /// <summary>
        /// An empty list returns false.
        /// </summary>
        public static bool AllInk(List<Placed> items) { foreach (Placed p in items) if (!p.Ink) return false; return items.Count > 0; }
    }

    sealed class LayerBlock(LayerOp layer, List<Placed> items) : DrawOp
    {
        public readonly LayerOp Layer = layer;
        public readonly List<Placed> Items = items;
        /// <summary>
        /// Grouping blocks cannot be moved after grouping, so Offset throws.
        /// </summary>
        public override void Offset(float dx, float dy) => throw new NotSupportedException();
    }

    sealed class ClipBlock(ClipOp clip, List<Placed> items) : DrawOp
    {
        public readonly ClipOp Clip = clip;
        public readonly List<Placed> Items = items;
        public override void Offset(float dx, float dy) => throw new NotSupportedException();
    }

    sealed class FixedBlock(List<Placed> items) : DrawOp
    {
        public readonly List<Placed> Items = items;
        public override void Offset(float dx, float dy) => throw new NotSupportedException();
    }

    sealed class FieldBlock(FieldOp field, List<Placed> items) : DrawOp
    {
        public readonly FieldOp Field = field;
        public readonly List<Placed> Items = items;
        public override void Offset(float dx, float dy) => throw new NotSupportedException();
    }

    /// <summary>
    /// Formats k/255 once for each byte value from 0 to 255, so color channels can be written by
    /// table lookup. For example, 255 is stored as the formatting of 1.
    /// </summary>
    static class ColorComponents
    {
        static byte[][] Build()
        {
            var a = new byte[256][]; ByteBuffer b = new(8);
            for (int k = 0; k < 256; k++) { b.Clear(); a[k] = b.Num(k / 255f).Span.ToArray(); }
            return a;
        }
        public static readonly byte[][] Bytes = Build();
    }
}
