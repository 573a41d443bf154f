using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;
using PdfPecker.Svg;
using PdfPecker.Text;

namespace PdfPecker.Layout;
/// <summary>Lays out a box tree into positioned drawing operations.</summary>
internal sealed partial class LayoutEngine
{
    /// <summary>Counts the line's justification opportunities and marks them on its items; -1 when the
    /// line can't be justified.</summary>
    private int JustificationOpportunities(Line line, TextJustify mode, bool rtl)
    {
        if (mode == TextJustify.None)
        {
            return 0;
        }
        var seq = line.Items;
        if (rtl)
        {
            // Right-to-left lines, and any item at a nonzero embedding level below, are never
            // justified.
            return -1;
        }
        foreach (var piece in seq)
        {
            if (piece.Level != 0) return -1;
        }
        var context = new JustificationContext(mode);
        var added = 0;
        var sawKashida = false;
        Item lastJustified = null;
        for (var k = 0; k < seq.Count; k++)
        {
            var it = seq[k];
            it.Justify = 0;
            var consumed = 1;
            // Bit 1 marks room before the item, bit 2 room after it, and bit 4 room between each
            // of its characters; 0 means none.
            switch (it.Kind)
            {
                case ItemKind.Space:
                    it.Justify = context.Check(' ');
                    break;
                case ItemKind.Image:
                case ItemKind.Box:
                    it.Justify = context.Check(ObjectReplacement);
                    sawKashida |= it.Justify != 0;
                    break;
                case ItemKind.Text:
                    // Empty text runs keep Justify at 0 and add nothing.
                    if (it.Length <= 0) continue;
                    consumed = JustifyText(seq, k, ref context);
                    break;
                default:
                    continue;
            }
            for (var j = k; j < k + consumed; j++)
            {
                var piece = seq[j];
                var code = piece.Justify;
                if (code == 0)
                {
                    continue;
                }
                if (piece.Kind == ItemKind.Text) sawKashida = true;
                added += (code & JustifyBefore) != 0 ? 1 : 0;
                added += (code & JustifyAfter) != 0 ? 1 : 0;
                // Bit 4 counts one opportunity per inner gap, so a five-character piece adds four.
                added += (code & JustifyLetters) != 0 ? piece.Length - 1 : 0;
                if ((code & JustifyAfter) != 0) lastJustified = piece;
            }
            // JustifyText may have replaced the item with several pieces; skipping them keeps k on
            // the next original item.
            k += consumed - 1;
        }
        if (context.IsAfter && lastJustified != null)
        {
            // An opportunity on the line's very last character can't be given any room.
            lastJustified.Justify &= 0xFD;
            added--;
        }
        // Without any text, image or box opportunity the line counts only when justifying between
        // characters; otherwise -1 says it can't be justified.
        return sawKashida || mode == TextJustify.InterCharacter ? added : -1;
    }

    // Splits a text item into pieces at its justification opportunities, returning how many
    // items it occupies afterwards.
    private int JustifyText(List<Item> items, int k, ref JustificationContext context)
    {
        var it = items[k];
        var source = it.Source;
        var i = it.Start;
        var n = it.Length;
        // The scratch arrays need one slot past the last cluster for the end sentinel written
        // after the loop, hence the strict comparison and the doubled size.
        if (_clusterStart.Length <= n)
        {
            _clusterStart = new int[n * 2];
            _clusterJustify = new byte[n * 2];
        }
        var clusters = 0;
        int prev = 0;
        for (var j = 0; j < n; j++)
        {
            var c = (int)source[i + j];
            var length = 1;
            // A surrogate pair is classified as one code point; a lone surrogate is checked as
            // itself.
            if (char.IsHighSurrogate(source[i + j]) && j + 1 < n && char.IsLowSurrogate(source[i + j + 1]))
            {
                c = char.ConvertToUtf32(source[i + j], source[i + j + 1]);
                length = 2;
            }
            // The first character always opens a cluster; later ones join the previous cluster
            // when they extend it.
            if (clusters == 0 || !JustificationCharacters.ExtendsCluster(c, prev))
            {
                _clusterStart[clusters] = j;
                _clusterJustify[clusters] = context.Check(c);
                clusters++;
            }
            prev = c;
            // Skips the low surrogate already consumed as part of the pair.
            j += length - 1;
        }
        // Sentinel, so the last cluster's length is _clusterStart[clusters] -
        // _clusterStart[clusters - 1].
        _clusterStart[clusters] = n;
        var gapped = false;
        var all = true;
        for (var c = 1; c < clusters; c++)
        {
            var gap = GapBefore(c);
            gapped |= gap;
            all &= gap;
        }
        // Only the room before the first cluster and after the last survive onto the run's outer
        // edges.
        var before = (byte)(_clusterJustify[0] & JustifyBefore);
        var after = (byte)(_clusterJustify[clusters - 1] & JustifyAfter);
        if (!gapped)
        {
            // No opportunity inside the run: it stays whole, with those at its ends.
            it.Justify = (byte)(before | after | (n == 1 && after != 0 ? JustifyLetters : 0));
            return 1;
        }
        if (all && clusters == n && DrawsCharactersAsGlyphs(it.Style.Font, source, i, n))
        {
            // Every character is its own cluster with room on both sides and draws as one glyph:
            // keep the run whole and justify between its characters.
            it.Justify = (byte)(before | after | JustifyLetters);
            return 1;
        }
        var pieces = _justifyPieces;
        pieces.Clear();
        var style = it.Style;
        var kern = 0f;
        int start = 0;
        // One piece per span between opportunities; the last one takes what is left of the run's
        // width, so the whole keeps the run's measured advance.
        for (var k2 = 1; k2 <= clusters; k2++)
        {
            if (k2 < clusters && !GapBefore(k2)) continue;
            var cs = _clusterStart[start];
            var length = _clusterStart[k2] - cs;
            // The last piece isn't measured; its width is set afterwards from the run's total.
            var width = k2 == clusters ? 0f : TextWidth(style.Font, source, i + cs, length, style.TextSize, style.LetterSpacing);
            var piece = it.Slice(cs, length, width);
            // Takes the width Slice actually gave the piece, so the running total matches what is
            // stored.
            if (k2 < clusters) width = piece.Width;
            var justify = start == 0 ? before : (byte)(_clusterJustify[start] & JustifyBefore);
            var j2 = _clusterJustify[k2 - 1];
            var last = (byte)(j2 & JustifyAfter);
            piece.Justify = (byte)(justify | last | (length == 1 && last != 0 ? JustifyLetters : 0));
            if (pieces.Count > 0)
            {
                // Kerning across a cut is kept in the running total, so the remainder given to the
                // last piece still adds up to the run's width.
                kern += PairKern(pieces[pieces.Count - 1], piece);
            }
            kern += width;
            pieces.Add(piece);
            start = k2;
        }
        // For example a run 30 wide cut into pieces of 10 and 12 with no kerning leaves 8 for the
        // last piece.
        pieces[pieces.Count - 1].Width = it.Width - kern;
        items.RemoveAt(k);
        items.InsertRange(k, pieces);
        // Records that items were split, for later use.
        _justifySplit = true;
        return pieces.Count;
    }

    // Whether room can go between cluster c - 1 and cluster c.
    private bool GapBefore(int c) => (_clusterJustify[c - 1] & JustifyAfter) != 0 || (_clusterJustify[c] & JustifyBefore) != 0;

    // Whether each character of the text draws as a glyph of its own, with no shaping or ligatures.
    private static bool DrawsCharactersAsGlyphs(TextFont font, string s, int start, int length)
    {
        // Text the complex shaper handles may reorder or merge characters, so it never counts as
        // one glyph per character.
        if (ComplexShaper.Handles(s, start, length))
        {
            return false;
        }
        switch (font)
        {
            case EmbeddedFont ef:
                return !ef.UsesShaper(s, start, length) && !ef.MayLigate(s, start, length);
            case FontChain:
                // A font chain is trusted only when every character is a CJK ideograph or symbol.
                for (var k = start; k < start + length; k++)
                {
                    if (!JustificationCharacters.IsCjkIdeographOrSymbol(s[k])) return false;
                }
                return true;
            default:
                return true;
        }
    }

    // Whether two adjacent pieces sit, within float error, exactly where one run drawn with the
    // given word and character spacing would put the second one.
    private bool JoinsRun(List<Item> items, int k, float[] xs, float spaceExtra, float letterExtra)
    {
        var prev = items[k];
        var next = items[k + 1];
        // Apart from spaces, a piece with bit 4 must coincide with nonzero letter spacing, else
        // they can't be one run.
        if (next.Kind != ItemKind.Space && ((next.Justify & JustifyLetters) != 0) != (letterExtra != 0f)) return false;
        var end = prev.Width + _kern[k] + letterExtra * Glyphs(prev) +
                  (prev.Kind == ItemKind.Space ? (spaceExtra - letterExtra) * prev.Length : 0);
        return MathF.Abs(xs[k + 1] - xs[k] - end) < JustifyTolerance;
    }

    // How many glyphs a piece draws: one per character, a surrogate pair counting once.
    private static int Glyphs(Item it)
    {
        var n = it.Length;
        // Stops one short of the end so the pair check can always read k + 1.
        for (int k = it.Start, end = it.Start + it.Length - 1; k < end; k++)
        {
            if (char.IsHighSurrogate(it.Source[k]) && char.IsLowSurrogate(it.Source[k + 1])) n--;
        }
        return n;
    }
    private List<Line> BreakLines(List<Item> items, float availW, float firstIndent,
        FloatLines fl = null, List<Item> after = null, ComputedStyle block = null)
    {
        var state = new LineBreaker(this, items, availW, firstIndent, fl, after);
        state.Run();
        // Lines with cloned decoration edges get their edges added and skip the text-wrap pass
        // below.
        if (state.ClonesEdges)
        {
            AddCloneEdges(state.Lines);
        }
        // Balanced or otherwise restyled wrapping is only applied to plain blocks, with no floats
        // and no trailing items.
        if (block != null && block.TextWrap != TextWrapStyle.Auto && fl == null && after == null &&
            !state.ClonesEdges)
        {
            return WrapLines(items, state.Lines, block, availW, firstIndent);
        }
        return state.Lines;
    }

    // Whether any item has an inline decoration with a cloned left or right edge.
    private static bool HasCloneEdges(List<Item> items)
    {
        foreach (var it in items)
        {
            if (it.Deco is { CloneLeft: > 0 } or { CloneRight: > 0 }) return true;
        }
        return false;
    }

    /// <summary>
    /// Index of the last item that is neither a marker nor a float; -1 when there is none.
    /// </summary>
    private static int LastContent(List<Item> items)
    {
        var k = items.Count - 1;
        while (k >= 0 && (items[k].IsMarker || items[k].Kind == ItemKind.Float))
        {
            k--;
        }
        return k;
    }

    /// <summary>
    /// Index of the first such item at or after k, optionally also past spaces; -1 when the list
    /// runs out.
    /// </summary>
    private static int FirstContent(List<Item> items, int k, bool skipSpaces = false)
    {
        while (k < items.Count && (items[k].IsMarker
               || items[k].Kind == ItemKind.Float
               || skipSpaces && items[k].Kind == ItemKind.Space))
        {
            k++;
        }
        return k < items.Count ? k : -1;
    }

    /// <summary>
    /// Draws the text decorations of <paramref name="s"/> across [x, x+w): underline below the baseline,
    /// line-through above it and overline at the ascent. Underline and overline leave gaps around the ink
    /// of the optional <paramref name="text"/> op; <paramref name="shadow"/> overrides the color.
    /// </summary>
    private void Decorate(ComputedStyle s, float x, float w, float baseline, uint? shadow = null, TextOp text = null)
    {
        var size = s.TextSize;
        // An explicit thickness is floored at 0.1 and the derived one at 0.5, so a bar never
        // vanishes.
        var thickness = s.DecorationThickness is { } length
            ? MathF.Max(length.Resolve(size), MinSetThickness)
            : MathF.Max(size * DecorationThicknessRatio, MinDecorationThickness);
        var color = shadow ?? CssColor.Fade(s.DecorationColor ?? s.Color, s.InlineFade);
        var style = s.DecorationStyle;
        // Solid bars and an explicit thickness keep it; the other styles derive theirs from the font size.
        var styled = style == DecorationStyle.Solid || s.DecorationThickness != null
            ? thickness
            : MathF.Max(size * StyledThicknessRatio, 0.75f);
        if ((s.TextDecoration & TextDecoration.Underline) != 0)
        {
            var top = UnderlineTop(s, style, baseline, size, styled);
            // The band is the full vertical extent of the ink, used to find where glyphs cross it.
            var (start, end) = DecorationBand(style, top, styled, below: true);
            DecorationLine(style, x, top, w, styled, color, below: true, InkGaps(s, text, start, end, styled));
        }
        // line-through never leaves ink gaps; it is centred on a fixed fraction of the size above the baseline.
        if ((s.TextDecoration & TextDecoration.LineThrough) != 0)
        {
            var raised = baseline - size * LineThroughRaiseRatio;
            var top = style switch
            {
                DecorationStyle.Solid => raised,
                DecorationStyle.Wavy => raised - DecorationBand(style, 0, styled, below: true).end / 2,
                DecorationStyle.Double => raised - DoubleLine(styled).ink / 2,
                _ => raised - styled / 2,
            };
            DecorationLine(style, x, top, w, styled, color, below: true);
        }
        if ((s.TextDecoration & TextDecoration.Overline) != 0)
        {
            // The overline sits at the ascent; styles other than solid are lifted by their own ink.
            var top = baseline - s.Font.Ascent * size;
            // Lifting by the ink keeps the whole double or dotted stroke at or above the ascent
            // rather than hanging below it.
            if (style != DecorationStyle.Solid) top -= style == DecorationStyle.Double ? DoubleLine(styled).ink : styled;
            var (start, end) = DecorationBand(style, top, styled, below: false);
            DecorationLine(style, x, top, w, styled, color, below: false, InkGaps(s, text, start, end, styled));
        }
    }

    // Where the underline's top starts: the font's declared position or the em descent, snapped to the
    // 0.75 grid, when asked for; else the explicit offset, or the automatic position for the style.
    private static float UnderlineTop(ComputedStyle s, DecorationStyle style, float baseline, float size, float styled)
    {
        var offset = s.UnderlineOffset?.Resolve(size) ?? 0;
        var position = s.UnderlinePosition switch
        {
            UnderlinePosition.FromFont when s.Font.Metric(FontMetric.UnderlinePosition) is var declared and not 0 =>
                baseline + MathF.Round((declared * size + offset) / 0.75f, MidpointRounding.AwayFromZero) * 0.75f,
            UnderlinePosition.Under => baseline + (MathF.Floor((s.Font.Metric(FontMetric.EmDescent) * size + offset) / 0.75f) + 1) * 0.75f,
            _ when s.UnderlineOffset is not null => baseline + offset,
            _ => AutoUnderlineTop(style, baseline, size, styled),
        };
        return position;
    }
    private static float AutoUnderlineTop(DecorationStyle style, float baseline, float size, float styled) =>
        style switch
        {
            DecorationStyle.Wavy => baseline + WavyHeightExtra,
            DecorationStyle.Double => baseline + size * UnderlineOffsetRatio - DoubleLine(styled).ink / 2,
            DecorationStyle.Solid => baseline + size * UnderlineOffsetRatio,
            _ => baseline + size * UnderlineOffsetRatio - styled / 2,
        };

    // A count of 0.75 grid steps, at least one.
    private static float WholePixels(float length, bool floor = false) =>
        MathF.Max(1, MathF.Floor(length / 0.75f + (floor ? 0.001f : 0.501f)));

    // The double style's bar thickness and the distance of its second bar from the first, on the 0.75 grid.
    private static (float ink, float gap) DoubleLine(float t)
    {
        var ink = WholePixels(t, floor: true);
        // With t = 1.5 the bars are 1.5 thick and the second starts 3.0 from the first, leaving
        // one clear step between them.
        return (ink * 0.75f, MathF.Floor(t / 0.75f + 1.501f) * 0.75f);
    }

    // The wave's height and length for a stroke of thickness t.
    private static (float height, float length) WavyGeometry(float t) =>
        (t * WavyHeightPerThickness + WavyHeightExtra, t * WavyLengthPerThickness + WavyLengthExtra);

    // The vertical band a decoration's ink occupies, from start to end.
    private static (float start, float end) DecorationBand(DecorationStyle style, float y, float t, bool below) =>
        style switch
        {
            DecorationStyle.Double => DoubleLine(t) is var (ink, gap)
                ? below ? (y, y + gap + ink) : (y - gap, y + ink) : default,
            DecorationStyle.Wavy => WavyGeometry(t).height / 2 is var half && y + (below ? half : -half) + t / 2 is var middle
                ? (middle - half - t / 2, middle + half + t / 2) : default,
            _ => (y, y + t),
        };

    private void DecorationLine(DecorationStyle style, float x, float y, float w, float t, uint color, bool below,
        List<(float start, float end)> gaps = null)
    {
        // Without gaps the decoration is one stroke across the full width.
        if (gaps is null)
        {
            // The origin is passed as x so a wave's phase stays continuous across the pieces split
            // by gaps.
            DecorationPiece(style, x, x, y, w, t, color, below);
            return;
        }
        var pen = x;
        var right = x + w;
        foreach (var (start, end) in gaps)
        {
            // Gaps are taken in order: each stroke runs from the pen to the next gap's start,
            // clipped at the right end.
            if (start > pen) DecorationPiece(style, x, pen, y, MathF.Min(start, right) - pen, t, color, below);
            // Max keeps the pen from moving back when gaps overlap.
            pen = MathF.Max(pen, end);
            if (pen >= right) return;
        }
        DecorationPiece(style, x, pen, y, right - pen, t, color, below);
    }

    // One stroke of the decoration: filled bars for solid and double, a dashed or dotted line, or the
    // wave, whose phase is anchored at origin.
    private void DecorationPiece(DecorationStyle style, float origin, float x, float y, float w, float t,
        uint color, bool below)
    {
        if (w <= 0)
        {
            return;
        }
        switch (style)
        {
            case DecorationStyle.Double:
                var double_ = DoubleLine(t);
                var second = below ? y + double_.gap : y - double_.gap;
                _ops.Add(new RectOp(x, y, w, double_.ink, color) { IsDecoration = true });
                _ops.Add(new RectOp(x, second, w, double_.ink, color) { IsDecoration = true });
                break;
            case DecorationStyle.Dotted:
            case DecorationStyle.Dashed:
                var rule = new LineOp(x, y + t / 2, x + w, y + t / 2, t, color, dotted: style == DecorationStyle.Dotted);
                SetDashes(rule, style == DecorationStyle.Dotted, t, w);
                _ops.Add(rule);
                break;
            case DecorationStyle.Wavy:
                WavyLine(origin, x, y, w, t, color, below);
                break;
            default:
                _ops.Add(new RectOp(x, y, w, t, color) { IsDecoration = true });
                break;
        }
    }

    private static void SetDashes(LineOp line, bool dotted, float t, float length)
    {
        var dot = WholePixels(t) * 0.75f;
        // From 2.25 on, dashes are two on and one off; thinner lines use three on and two off, in
        // dot units.
        var pixels = t >= 2.25f;
        var on = dotted ? dot : dot * (pixels ? 2 : 3);
        var gap = dotted ? dot : dot * (pixels ? 1 : 2);
        // Past this many repeats the plain line is drawn instead.
        if (length / (on + gap) > MaxDashes) return;
        // With two or more dashes, spread them evenly so the ink starts and ends at the line's ends.
        var cycles = MathF.Floor((length + gap) / (on + gap));
        // For example length 20 with on 3 and gap 2 gives 4 cycles; even spacing is (20 - 12) / 3,
        // about 2.67, used when it is closer to 2 than the alternative.
        if (cycles >= 2)
        {
            var even = (length - cycles * on) / (cycles - 1);
            var less = (length - (cycles + 1) * on) / cycles;
            // less counts one more dash than fit; it is taken only when positive and nearer the
            // nominal gap.
            gap = less <= 0 || MathF.Abs(even - gap) < MathF.Abs(less - gap) ? even : less;
        }
        line.DashLength = on;
        line.DashGap = gap;
    }

    // The wave as a chain of straight segments following a sine around the band's middle, its phase
    // measured from origin.
    private void WavyLine(float origin, float x, float y, float w, float t, uint color, bool below)
    {
        var (height, wave) = WavyGeometry(t);
        var amplitude = height / 2;
        var middle = y + (below ? amplitude : -amplitude) + t / 2;
        // About eight segments per wavelength, clamped to between 1 and 4000 so very long or tiny
        // lines stay bounded.
        int segments = Math.Clamp((int)MathF.Ceiling(w / wave * SegmentsPerWave), 1, MaxWavySegments);
        // Phase is measured from origin, so waves of split pieces line up as one.
        float Phase(float p) => middle - amplitude * MathF.Sin((p - origin) / wave * 2 * MathF.PI);
        var prevX = x;
        var prevY = Phase(x);
        for (int k = 1; k <= segments; k++)
        {
            var pt = x + w * k / segments;
            var py = Phase(pt);
            _ops.Add(new LineOp(prevX, prevY, pt, py, t, color, dotted: false) { Solid = true });
            prevX = pt;
            prevY = py;
        }
    }

    /// <summary>Draws the text-shadows back to front: sharp ones as offset copies of the text, blurred
    /// ones collected into rasterized layers.</summary>
    private void TextShadows(ComputedStyle style, float x, float w, float baseline, float lineTop, string text, float wordSpacing, float letterSpacing, bool rtl)
    {
        var shadows = style.TextShadows;
        List<(BoxShadow s, uint color)> blurred = null;
        // Shadows are painted from the last one to the first, so the first listed ends up on top.
        for (var k = shadows.Length - 1; k >= 0; k--)
        {
            var shadow = shadows[k];
            var color = CssColor.Fade(shadow.Color ?? style.Color, style.InlineFade);
            if (!CssColor.IsVisible(color))
            {
                continue;
            }
            // Blurs of 0.375 or less are drawn sharp.
            if (shadow.Blur > SharpBlurLimit)
            {
                (blurred ??= []).Add((shadow, color));
                continue;
            }
            // Consecutive blurred shadows share one layer; a sharp one in between closes the layer
            // so paint order holds.
            if (blurred != null)
            {
                // paint the blurred shadows collected so far before this sharp one
                BlurredTextShadows(style, x, w, baseline, lineTop, text, wordSpacing, letterSpacing, rtl, blurred);
                blurred = null;
            }
            var sx = x + shadow.X;
            var sy = baseline + shadow.Y;
            var drawn = new TextOp(sx, sy, lineTop, style.Font, style.TextSize, color, text, wordSpacing, letterSpacing) { Rtl = rtl };
            _ops.Add(drawn);
            // each shadow carries its own copy of the decorations
            if (style.TextDecoration != TextDecoration.None)
            {
                Decorate(style, sx, w, sy, color, drawn);
            }
        }
        if (blurred != null)
        {
            BlurredTextShadows(style, x, w, baseline, lineTop, text, wordSpacing, letterSpacing, rtl, blurred);
        }
    }

    // One rasterized layer: the text and its decorations in opaque black, replaced by the blur of every
    // shadow in order; the raster density follows the sharpest blur, between 1 and 2.
    private void BlurredTextShadows(ComputedStyle style, float x, float w, float baseline, float lineTop, string text, float wordSpacing, float letterSpacing, bool rtl, List<(BoxShadow s, uint color)> shadows)
    {
        var layer = new LayerOp { RasterReplaces = true, TextShadow = true };
        var opaque = new TextOp(x, baseline, lineTop, style.Font, style.TextSize, 0xff000000u, text, wordSpacing, letterSpacing) { Rtl = rtl };
        layer.Ops.Add(opaque);
        if (style.TextDecoration != TextDecoration.None)
        {
            // the decorations are drawn in black and moved from the page's ops into the layer
            var mark = _ops.Count;
            Decorate(style, x, w, baseline, shadow: 0xff000000u, opaque);
            for (int k = mark; k < _ops.Count; k++)
            {
                layer.Ops.Add(_ops[k]);
            }
            _ops.RemoveRange(mark, _ops.Count - mark);
        }
        layer.Raster = TextShadowFilter(shadows, out var minSigma);
        // Density is 3 / sigma clamped to 1..2: sigma 1.5 or more gives 1, sigma 1 gives 2.
        layer.RasterDensity = Math.Clamp(3 / minSigma, MinRasterDensity, MaxRasterDensity);
        _ops.Add(layer);
    }

    // A filter that blurs, offsets and colors the layer's alpha once per shadow and merges the results
    // in order; its region reaches three sigmas plus the offset beyond the content.
    private static SvgFilter TextShadowFilter(List<(BoxShadow s, uint color)> shadows, out float minSigma)
    {
        var filter = new SvgFilter { TextShadows = true };
        var inputs = new List<string>();
        float bx = 0, by = 0;
        minSigma = float.MaxValue;
        for (int i = 0; i < shadows.Count; i++)
        {
            var effect = shadows[i];
            // Blur is capped at MaxTextShadowBlur and halved to a standard deviation.
            var sigma = Math.Min(effect.s.Blur, MaxTextShadowBlur) / 2;
            minSigma = Math.Min(minSigma, sigma);
            var result = "s" + i.ToString(CultureInfo.InvariantCulture);
            // Every shadow reuses the names b and f; each is read before the next shadow
            // overwrites it, and only the s-results are merged.
            filter.Primitives.Add(new() { Kind = SvgFilter.Kind.Blur, In = "SourceAlpha", Result = "b", Sx = sigma, Sy = sigma, Linear = false });
            filter.Primitives.Add(new() { Kind = SvgFilter.Kind.Offset, In = "b", Result = "b", Dx = effect.s.X, Dy = effect.s.Y, Linear = false });
            filter.Primitives.Add(new() { Kind = SvgFilter.Kind.Flood, Result = "f", Color = effect.color, Linear = false });
            filter.Primitives.Add(new() { Kind = SvgFilter.Kind.Composite, In = "f", In2 = "b", Operator = "in", Result = result, Linear = false });
            inputs.Add(result);
            // The region covers three sigmas plus the offset on each axis, centred on the content.
            bx = Math.Max(bx, Math.Abs(effect.s.X) + ShadowReachSigmas * sigma);
            by = Math.Max(by, Math.Abs(effect.s.Y) + ShadowReachSigmas * sigma);
        }
        filter.Primitives.Add(new() { Kind = SvgFilter.Kind.Merge, Inputs = inputs, Linear = false });
        filter.X = -bx;
        filter.Y = -by;
        filter.W = 2 * bx;
        filter.H = 2 * by;
        return filter;
    }

    // Cuts the line to fit room with the overflow marker appended: the given one, the style's, or
    // <c>…</c> by default. Whole pieces are kept while they fit, then as many characters of a text run as
    // still fit; past the cut only anchors and absolutely positioned items stay.
    private void Ellipsize(Line line, ComputedStyle block, float room, bool visual = false, bool rtl = false, string mark = null)
    {
        var text = mark ?? block.TextOverflow ?? Ellipsis;
        // The marker's width is reserved first; only the rest of the room is filled with line
        // content.
        var textWidth = TextWidth(block.Font, text, 0, text.Length, block.TextSize, block.LetterSpacing);
        var budget = room - textWidth;
        float kept = 0;
        var many = line.Items;
        var paraLevel = many.Count > 0 ? many[0].Para : (byte)0;
        var rightward = visual && rtl;
        // A visual right-to-left line is reversed so the loops keep pieces from its logical start,
        // and reversed back at the end.
        if (rightward)
        {
            many.Reverse();
        }
        var kept2 = new List<Item>(many.Count + 1);
        var k = 0;
        // Whole pieces until the next one no longer fits; a text run that still fits in part is cut there,
        // from its far end when it runs against the line's direction.
        for (; k < many.Count; k++)
        {
            var piece = many[k];
            // The 0.01 tolerance absorbs float accumulation when widths sum exactly to the budget.
            if (kept + piece.Width <= budget + 0.01f)
            {
                kept2.Add(piece);
                kept += piece.Width;
                continue;
            }
            if (piece.IsText && piece.Length > 0)
            {
                // A run whose direction opposes the line keeps its far end, which lies beside the
                // kept text visually.
                var keepEnd = visual && !((piece.Level & 1) != 0 == rtl);
                var fitting = FittingCharacters(piece, kept, budget, keepEnd, out var fit);
                if (fitting > 0)
                {
                    kept2.Add(piece.Slice(keepEnd ? piece.Length - fitting : 0, fitting, fit));
                    kept += kept2[kept2.Count - 1].Width;
                }
            }
            break;
        }
        // Anchors and absolute items past the cut are kept so their targets and positions survive.
        for (; k < many.Count; k++)
        {
            if (many[k].Kind is ItemKind.Anchor or ItemKind.Absolute)
            {
                kept2.Add(many[k]);
            }
        }
        // never leave the marker dangling after a space
        while (kept2.Count > 0 && kept2[kept2.Count - 1].Kind == ItemKind.Space)
        {
            kept -= kept2[kept2.Count - 1].Width;
            kept2.RemoveAt(kept2.Count - 1);
        }
        // An empty marker adds nothing; the line is just cut.
        if (text.Length > 0)
        {
            var marker = Rent(ItemKind.Text, block);
            // The marker takes the tag of the last kept piece that has one; null if none.
            marker.Tag = kept2.LastOrDefault(it => it.Tag is not null)?.Tag;
            marker.Source = text;
            marker.Length = text.Length;
            marker.Width = textWidth;
            marker.Level = marker.Para = paraLevel;
            var at = kept2.Count;
            while (at > 0 && kept2[at - 1].Kind is ItemKind.Anchor or ItemKind.Absolute) at--;
            kept2.Insert(at, marker);
        }
        if (rightward)
        {
            kept2.Reverse();
        }
        many.Clear();
        many.AddRange(kept2);
        line.Width = kept + textWidth;
    }

    /// <summary>Characters of a run's text that still fit in <paramref name="limit"/> past <paramref name="used"/>: from
    /// its start (<paramref name="keepEnd"/> false) or from its end, with a hair of tolerance for float accumulation
    /// like the whole-piece check; 0 when not even the first one fits. <paramref name="width"/>: what those
    /// characters draw at.</summary>
    private static int FittingCharacters(Item it, float used, float limit, bool keepEnd, out float width)
    {
        var font = it.Style.Font;
        var size = it.Style.TextSize;
        var spacing = it.Style.LetterSpacing;
        var n = 0;
        width = 0;
        // Left-to-right runs kept from the start add per-character advances; other cases
        // re-measure the growing substring, since shaping may change widths.
        if (it.Level == 0 && !keepEnd)
        {
            for (; n < it.Length; n++)
            {
                var step = CharAdvance(font, it.Source[it.Start + n], size, spacing);
                if (used + width + step > limit + 0.01f) break;
                width += step;
            }
            return n;
        }
        while (n < it.Length)
        {
            // From the end, the measured substring starts one character earlier each step.
            var at = keepEnd ? it.Start + it.Length - n - 1 : it.Start;
            var measured = TextWidth(font, it.Source, at, n + 1, size, spacing);
            if (used + measured > limit + 0.01f) break;
            width = measured;
            n++;
        }
        return n;
    }

    // Pooled node lists for inline runs.
    private List<Node> RentRun() => _runPool.Count > 0 ? _runPool.Pop() : [];

    private void ReturnRun(List<Node> run)
    {
        if (run is null)
        {
            return;
        }
        run.Clear();
        _runPool.Push(run);
    }

    private CollectState RentState()
    {
        if (!_statePool.TryPop(out var st))
        {
            return new CollectState();
        }
        // Reused states start as after a space at column 0, matching a fresh one.
        st.LastWasSpace = true;
        st.Column = 0;
        return st;
    }

    private void ReturnState(CollectState st)
    {
        st.Items.Clear();
        _statePool.Push(st);
    }

    private Line RentLine()
    {
        if (!_linePool.TryPop(out var line))
        {
            return new Line();
        }
        line.Width = 0;
        line.Forced = false;
        // NaN marks the top and available width as not yet set.
        line.Top = float.NaN;
        line.Left = 0;
        line.Avail = float.NaN;
        return line;
    }

    private void ReturnLine(Line line)
    {
        line.Items.Clear();
        _linePool.Push(line);
    }

    private List<Line> RentLineList() => _lineListPool.Count > 0 ? _lineListPool.Pop() : [];

    private void ReturnLines(List<Line> lines)
    {
        foreach (var line in lines)
        {
            ReturnLine(line);
        }
        lines.Clear();
        _lineListPool.Push(lines);
    }

    /// <summary>
    /// Items are reused by index; _itemPoolUsed counts those in use, so the pool only grows and
    /// must be rewound elsewhere before reuse.
    /// </summary>
    private Item Rent(ItemKind kind, ComputedStyle style)
    {
        Item item;
        if (_itemPoolUsed < _itemPool.Count)
        {
            item = _itemPool[_itemPoolUsed];
            item.Reset();
        }
        else
        {
            item = new Item();
            _itemPool.Add(item);
        }
        _itemPoolUsed++;
        item.Kind = kind;
        item.Style = style;
        // Every rented item starts with the current text tag.
        item.Tag = _textTag;
        return item;
    }

    private void AddSpacer(CollectState st, ComputedStyle style, float width, string href, InlineDeco deco = null)
    {
        var item = Rent(ItemKind.Spacer, style);
        item.Width = width;
        item.Href = href;
        item.Deco = deco;
        st.Items.Add(item);
    }

    private void AddAnchor(CollectState st, ComputedStyle style, string id)
    {
        var item = Rent(ItemKind.Anchor, style);
        item.AnchorId = id;
        st.Items.Add(item);
    }

    private void AddBreak(CollectState st, ComputedStyle style, string href = null, InlineDeco deco = null)
    {
        var item = Rent(ItemKind.Break, style);
        item.Href = href;
        item.Deco = deco;
        st.Items.Add(item);
        // After a break, collection resumes as at a line start: following spaces collapse and the
        // column restarts at 0.
        st.LastWasSpace = true;
        st.Column = 0;
    }
}
