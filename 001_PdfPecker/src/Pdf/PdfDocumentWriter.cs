using System.IO.Compression;
using PdfPecker.Fonts;
using PdfPecker.Images;
using PdfPecker.Layout;
using PdfPecker.Svg;

namespace PdfPecker.Pdf;

/// <summary>Serializes laid-out pages to PDF.</summary>
internal sealed partial class PdfDocumentWriter
{
    private const int MaxDocumentPaints = 4_000_000;
    private Matrix? _streamSpace;
    private PageSetup _page = page;
    private readonly bool _compress = compress;
    private readonly CompressionLevel _level = level;
    private uint _fill;
    private bool _inText;
    private TextFont? _textFont;
    private GlyphSubset? _textSubset;
    private int _textPage;
    private float _textSize;
    private float _tw;
    private float _tc;
    private int _tr;
    private bool _invisibleText;
    private uint _stroke;
    private float _lineWidth;
    private bool _anyAlpha;
    private int _resourcesId;
    private bool _noAlpha;
    private float _yOrigin;
    private int _patternCount;
    private HashSet<int> _missingReported;
    private McStream? _mc;
    private object? _mcOpen;
    private bool _forceArtifact;
    private PdfEncryptor? _crypt;
    private float _paperDy;
    private Dictionary<string, (int, float, float, float, float, float)> _shadowImages;
    private Dictionary<TextFont, int> _shadowFonts;
    private const long CanvasWorkPerPixel = 2;
    private const long GradientWorkPerPixel = 4;
    private const int FfReadOnly = 1;
    private const int FfRequired = 2;
    private const int FfMultiline = 4096;
    private const int FfPassword = 8192;
    private const int FfNoToggleToOff = 16384;
    private const int FfRadio = 32768;
    private const int FfCombo = 131072;
    private const int FfMultiSelect = 2097152;
    private const int FfDoNotSpellCheck = 4194304;
    private MemoryStream? _deflated;
    private (uint, List<Placed>, float) _pageCanvas;
    internal const int MaxBackdrops = 64;
    private const long ImageWorkPerPixel = 32;
    private const float FilterPixelsPerPoint = 2f;
    private const long MaxFilterPixels = 4_000_000;
    private const int FillAndStroke = 0;
    private const int StrokeOnly = 1;
    private const int FillOnly = 2;
    private const float MarginTextSize = 9f;
    private const uint MarginTextColor = 0xFF666666;

    /// <summary>
    /// Number of Type 3 font pages for a subset, 256 glyphs per page: 256 glyphs give 1 page, 257
    /// give 2.
    /// </summary>
    private static int ColorFontPages(GlyphSubset subset) => (subset.Glyphs.Count - 1) / 256 + 1;

    // Pre-decodes every color glyph within a document-wide paint budget. The
    // drawings stay, so WriteColorFont does not re-walk the font tables.
    private void PrepareColorGlyphs()
    {
        // One budget is shared by every colour subset, so a large font early in the list can leave
        // later glyphs with empty drawings.
        int budget = MaxDocumentPaints;
        foreach (var subset in _subsetList)
        {
            if (subset.Color is not { } color) continue;
            Cancellation.ThrowIfCancellationRequested();
            var drawings = new List<SvgShape>[subset.Glyphs.Count];
            for (int i = 0; i < drawings.Length; i++)
            {
                int id = subset.Glyphs[i];
                if (!color.Has(id)) continue;
                ColorPaint? paint = null;
                // Once the budget is spent no further paint is decoded; the glyph still gets an
                // empty drawing, never null, so it is written as a d0 glyph with no marks.
                if (budget > 0)
                {
                    paint = color.Paint(id, out int work);
                    budget -= work;
                }
                // The paint that overdraws the budget is itself discarded, so the budget never
                // ends below zero with a drawing kept.
                drawings[i] = paint is not null && budget >= 0
                    ? ColorGlyphDrawing.Draw(subset.Program, paint, subset.Foreground)
                    : [];
                // Conics are registered as they are drawn, so nested gradients inside children are
                // queued too.
                RegisterConics(drawings[i]);
            }
            _colorDrawings[subset] = drawings;
        }
    }

    // Each conic gradient is registered once, outer before inner.
    private void RegisterConics(List<SvgShape> shapes)
    {
        foreach (var s in shapes)
        {
            // FunctionId 0 marks an unregistered conic; setting it to -1 keeps a gradient shared
            // by several shapes from being added twice.
            if (s.FillGradient is { Conic: true, FunctionId: 0 } c)
            {
                c.FunctionId = -1; // resolution decided
                _conics.Add(c);
            }
            if (s.Children is not null) RegisterConics(s.Children);
        }
    }

    // Color glyphs are written as Type 3 fonts of up to 256 glyphs each, one
    // content stream per glyph.
    private void WriteColorFont(GlyphSubset subset, int id, WriteState doc)
    {
        var program = subset.Program;
        var drawings = _colorDrawings[subset]; // one per glyph, null for unused codes
        var used = subset.Used().ToList();     // (code, glyphId, unicode, text), sorted
        int pages = ColorFontPages(subset);
        // Each page takes three object ids (font, descriptor, ToUnicode), so the glyph procedures
        // start after all pages: with id 10 and 2 pages they begin at 16.
        int byteFont = id + pages * 3;
        float scale = 1000f / program.UnitsPerEm;
        string tag = subset.Tag() + "+" + program.PostScriptName;

        for (int p = 0; p < pages; p++)
        {
            // Pages cover glyph indexes 256 apart; for 300 used glyphs page 1 spans 256 to 299.
            int first = p * 256, last = Math.Min(used.Count, first + 256) - 1;
            int fontId = id + p * 3;
            // FontBBox/glyph extents come from the drawings, so colr0 layers can
            // outgrow the base outline's outer box.
            float x1 = float.MaxValue, y1 = float.MaxValue, x2 = float.MinValue, y2 = float.MinValue;
            for (int k = first; k <= last; k++)
            {
                var b = WriteGlyphProcedure(byteFont + k, program, subset.Glyphs[k],
                    drawings[k], scale);
                if (b.Item3 > b.Item1 && b.Item4 > b.Item2)
                {
                    x1 = Math.Min(x1, b.Item1); y1 = Math.Min(y1, b.Item2);
                    x2 = Math.Max(x2, b.Item3); y2 = Math.Max(y2, b.Item4);
                }
            }
            // A page with no glyph that has positive painted area gets a zero FontBBox instead of
            // the float extremes.
            if (!(x2 > x1 && y2 > y1)) x1 = y1 = x2 = y2 = 0;
            var bb = new ByteBuffer(64);
            // Floor and ceiling keep the integer box around every painted point.
            bb.Ascii("[").Int((int)Math.Floor(x1)).Sp().Int((int)Math.Floor(y1)).Sp()
              .Int((int)Math.Ceiling(x2)).Sp().Int((int)Math.Ceiling(y2)).Ascii("]");

            Begin(fontId).Ascii("<< /Type /Font /Subtype /Type3 /FontBBox ").Bytes(bb.Span)
                .Ascii(" /FontMatrix [0.001 0 0 0.001 0 0] /CharProcs <<");
            // Glyph names restart at g0 on each page so character codes stay within 0 to 255.
            for (int k = first; k <= last; k++) _out.Ascii($" /g{k - first} {byteFont + k} 0 R");
            _out.Ascii(" >> /Encoding << /Type /Encoding /Differences [0");
            for (int k = first; k <= last; k++) _out.Ascii($" /g{k - first}");
            _out.Ascii("] >> /FirstChar 0 /LastChar ").Int(last - first).Ascii(" /Widths [");
            for (int k = first; k <= last; k++)
            {
                if (k > first) _out.Sp();
                _out.Int(program.Advance1000(subset.Glyphs[k]));
            }
            _out.Ascii("] /FontDescriptor ").Int(fontId + 1).Ascii(" 0 R /ToUnicode ")
                .Int(fontId + 2).Ascii(" 0 R /Resources ").Int(doc.GlyphResourcesId)
                .Ascii(" 0 R >>");
            End();

            Begin(fontId + 1).Ascii("<< /Type /FontDescriptor /FontName /").Ascii(tag);
            // Later pages get a _p suffix so each descriptor has a distinct FontName.
            if (p > 0) _out.Ascii("_").Int(p);
            // Flags 4 marks the font symbolic.
            _out.Ascii(" /Flags 4 /FontBBox ").Bytes(bb.Span)
                .Ascii(" /ItalicAngle 0 /Ascent ").Int((int)Math.Round(program.Ascender * scale))
                .Ascii(" /Descent ").Int((int)Math.Round(-Math.Abs(program.Descender) * scale))
                .Ascii(" /CapHeight ").Int((int)Math.Round(program.CapHeight * scale))
                .Ascii(" /StemV 0 >>");
            End();

            var toUni = new List<(int Code, int Unicode, string Text)>(last - first + 1);
            // Codes are page-relative, matching the Differences array above.
            for (int k = first; k <= last; k++) toUni.Add((k - first, used[k].CodePoint, used[k].Text));
            WriteToUnicode(fontId + 2, toUni, true);
        }
    }

    // Returns the painted bounds of the glyph, from which FontBBox is built.
    private (float, float, float, float) WriteGlyphProcedure(
        int id, FontProgram program, int gid, List<SvgShape>? drawing, float scale)
    {
        var p = new ByteBuffer(64);
        int adv = program.Advance1000(gid);
        if (drawing is not null)
        {
            // d0 is used because the drawing sets its own colours; a glyph with no painted area
            // still gets this header and an empty body.
            p.Int(adv).Ascii(" 0 d0\n");
            var (rx1, ry1, rx2, ry2) = ColorGlyphDrawing.PaintedBounds(drawing);
            // Paint in shared font coordinates by scaling at paint time instead of
            // building a scaled copy of every path.
            if (drawing.Count > 0 && rx2 > rx1 && ry2 > ry1)
                p.Ascii("q ").Num6(scale).Ascii(" 0 0 ").Num6(scale).Ascii(" 0 0 cm /Fx")
                    .Int(AddColorGlyphForm(drawing)).Ascii(" Do Q\n");
            // Both paths write the stream under the glyph's own object id, which WriteColorFont
            // lists in CharProcs.
            WriteStream(id, p.Span, _compress, null);
            return (rx1 * scale, ry1 * scale, rx2 * scale, ry2 * scale);
        }
        // Outlines come out of cached font programs; WritePath gets a scaled copy
        // so the cached points are left untouched.
        var def = ColorGlyphDrawing.Outline(program, gid);
        byte[] verbs; float[] pts;
        // A glyph with neither drawing nor outline becomes an empty d1 glyph with a zero box, so
        // it adds nothing to FontBBox.
        if (def is not null) { (verbs, pts) = def.Value; }
        else { p.Int(adv).Ascii(" 0 0 0 0 0 d1\n"); WriteStream(id, p.Span, _compress, null); return (0, 0, 0, 0); }
        // Bounds are scaled before the int cast.
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        // Points are x,y pairs; a trailing odd value is ignored.
        for (int i = 0; i + 1 < pts.Length; i += 2)
        {
            minX = Math.Min(minX, pts[i] * scale); maxX = Math.Max(maxX, pts[i] * scale);
            minY = Math.Min(minY, pts[i + 1] * scale); maxY = Math.Max(maxY, pts[i + 1] * scale);
        }
        // d1 means the outline is painted in the current fill colour set by the text that shows
        // it.
        p.Int(adv).Ascii(" 0 ").Int((int)Math.Floor(minX)).Sp().Int((int)Math.Floor(minY))
            .Sp().Int((int)Math.Ceiling(maxX)).Sp().Int((int)Math.Ceiling(maxY)).Ascii(" d1\n");
        WritePath(p, new SvgShape { Verbs = verbs, Points = [.. pts.Select(v => v * scale)] });
        p.Ascii("f\n");
        WriteStream(id, p.Span, _compress, null);
        return (minX, minY, maxX, maxY);
    }

    // Writes a color glyph's drawing as a form of its own and returns the form
    // number.
    private int AddColorGlyphForm(List<SvgShape> drawing)
    {
        var body = new ByteBuffer(1024);
        // The form starts from unknown colour and alpha state, so every fill and
        // alpha is written explicitly.
        var saved = SaveState();
        // Marked content is suspended while the form is built and restored afterwards, so the host
        // stream's tagging resumes unchanged.
        var mc = _mc; _mc = null;      // the glyph body is plain content in a resource form
        var openMc = _mcOpen; _mcOpen = null; // ... and must not inherit the host's open MC
        // Setting fill and stroke to 1 and alphas to -1 matches no real value, so the first
        // SetFill and alpha call always write their operator.
        _fill = 1; _stroke = 1; _lineWidth = -1; _fillAlpha = _strokeAlpha = -1; _anyAlpha = true;
        // The form gets its own stream space; the host's space is put back before the tracked
        // state is restored.
        Matrix? space = StartStreamSpace();
        WriteSvgShapes(body, drawing, Matrix.Identity);
        _streamSpace = space;
        _mc = mc;
        _mcOpen = openMc;
        RestoreState(saved);
        // The returned number is the 1-based index into _forms, used as the /Fx name.
        _forms.Add(body.Span.ToArray());
        _formIsolated.Add(false);
        _formStreams.Add(null);
        return _forms.Count;
    }

    // After a foreign form (SVG artwork), known state no longer matches the stream
    // state. The alpha slots survive unless an alpha has been declared.
    private void InvalidateState()
    {
        // A colour value of 1 has zero alpha and is never asked for, so the next SetFill or
        // SetStroke always writes its operator.
        _fill = 1;
        _stroke = 1;
        _textFont = null;
        // Negative size, NaN spacings and -1 render mode never equal a real request, so each is
        // written again when next needed.
        _textSize = -1;
        _tw = _tc = float.NaN;
        _tr = -1;
        _lineWidth = -1;
        if (_anyAlpha) _fillAlpha = _strokeAlpha = -1;
    }

    // Resets the tracked graphics state to the PDF defaults.
    private void ResetState()
    {
        _fill = 0xFF000000;
        _inText = false;
        _textFont = null;
        _textSize = 0;
        _tw = 0;
        _tc = 0;
        _tr = 0;
        _stroke = 0xFF000000;
        _lineWidth = 1;
        _fillAlpha = _strokeAlpha = 255;
    }

    private float PX(float x) => _page.MarginLeft + x;
    /// <summary>
    /// Rounds to the 0.75pt grid (one CSS pixel); 10pt gives 9.75pt, and halves round away from
    /// zero so negatives snap symmetrically.
    /// </summary>
    private static float SnapPx(float pt) => MathF.Round(pt / 0.75f, MidpointRounding.AwayFromZero) * 0.75f;

    // Translates a flow-space Y into PDF user space.
    private float PY(float y, float pageTop) => _page.Height - _yOrigin - (y - pageTop);

    private void SetFill(ByteBuffer b, uint color)
    {
        // Alpha is checked before the colour test, since the same RGB can arrive with a different
        // alpha.
        SetFillAlpha(b, color);
        if (color == _fill) return;
        _fill = color;
        WriteColor(b, color);
        b.Ascii(" rg\n");
    }

    private void SetStroke(ByteBuffer b, uint color)
    {
        SetStrokeAlpha(b, color);
        if (color == _stroke) return;
        _stroke = color;
        WriteColor(b, color);
        b.Ascii(" RG\n");
    }

    private void SetFillAlpha(ByteBuffer b, uint color)
    {
        int a = (int)(color >> 24);
        // With _noAlpha set, no alpha graphics state is emitted or recorded.
        if (a == _fillAlpha || _noAlpha) return;
        _fillAlpha = a;
        _anyAlpha = true;
        // The alpha value is recorded so a matching /a state is declared in the resources.
        _fillAlphas.Add(a);
        b.Ascii("/a").Int(a).Ascii(" gs\n");
    }

    private void SetStrokeAlpha(ByteBuffer b, uint color)
    {
        int a = (int)(color >> 24);
        if (a == _strokeAlpha || _noAlpha) return;
        _strokeAlpha = a;
        _anyAlpha = true;
        _strokeAlphas.Add(a);
        b.Ascii("/A").Int(a).Ascii(" gs\n");
    }

    private (uint Fill, uint Stroke, float LineWidth, int FillAlpha, int StrokeAlpha) SaveState() =>
        (_fill, _stroke, _lineWidth, _fillAlpha, _strokeAlpha);

    private void RestoreState((uint Fill, uint Stroke, float LineWidth, int FillAlpha, int StrokeAlpha) s)
    {
        _fill = s.Fill; _stroke = s.Stroke; _lineWidth = s.LineWidth;
        _fillAlpha = s.FillAlpha; _strokeAlpha = s.StrokeAlpha;
    }

    /// <summary>
    /// Only the RGB bytes are written; alpha goes through the gs states.
    /// </summary>
    private static void WriteColor(ByteBuffer b, uint color) =>
        b.Bytes(ColorComponents.Bytes[(color >> 16) & 0xFF]).Sp()
         .Bytes(ColorComponents.Bytes[(color >> 8) & 0xFF]).Sp()
         .Bytes(ColorComponents.Bytes[color & 0xFF]);

    private void EndText(ByteBuffer b)
    {
        if (!_inText) return;
        b.Ascii("ET\n");
        _inText = false;
    }

    private void WriteOp(ByteBuffer b, in Placed placed, float pageTop, Dictionary<PdfImage, int> imageIds)
    {
        // In an invisible-text pass only text, clips and layers that are not
        // text shadows are written.
        if (_invisibleText && placed.Op is not TextOp and not ClipBlock
            and not LayerBlock { Layer.TextShadow: false }) return;
        // Layers and clips close the open marked-content sequence; every other
        // op is marked with its own tag.
        if (_mc is not null)
        {
            // Layers and clips manage their own q/Q, so no tag is left open across them.
            if (placed.Op is LayerBlock or ClipBlock) EndMarked(b);
            else Mark(b, placed.Op.Tag);
        }
        switch (placed.Op)
        {
            case TextOp t:
                if (!_inText)
                {
                    b.Ascii("BT\n");
                    _inText = true;
                    // A new BT drops the current font, forcing Tf to be written again.
                    _textFont = null;
                }
                SetFill(b, t.Color);
                if (_tw != t.WordSpacing) { _tw = t.WordSpacing; b.Num(t.WordSpacing).Ascii(" Tw\n"); }
                if (_tc != t.CharSpacing) { _tc = t.CharSpacing; b.Num(t.CharSpacing).Ascii(" Tc\n"); }
                // The baseline snaps relative to pageTop so text aligns with snapped boxes.
                var ty = PY(pageTop + SnapPx(t.Baseline - pageTop), pageTop);
                WriteTextLine(b, t, PX(t.X), ty);
                break;
            case RectOp r:
            {
                EndText(b);
                SetFill(b, r.Color);
                // Each edge is snapped on its own rather than the origin+size, so
                // adjacent cells stay exactly one 0.75pt pixel apart. Decorations
                // keep their exact horizontal extent.
                float x0 = r.IsDecoration ? r.X : SnapPx(r.X);
                float x1 = r.IsDecoration ? r.X + r.W : SnapPx(r.X + r.W);
                float y0 = pageTop + SnapPx(placed.Y0 - pageTop);
                float y1 = pageTop + SnapPx(placed.Y1 - pageTop);
                // If snapping collapses a thin box to nothing, the exact size is used so the rule
                // still shows.
                if (x1 <= x0) (x0, x1) = (r.X, r.X + r.W);
                if (y1 <= y0) (y0, y1) = (placed.Y0, placed.Y1);
                b.Num(PX(x0)).Sp().Num(PY(y1, pageTop)).Sp().Num(x1 - x0).Sp()
                 .Num(y1 - y0).Ascii(" re f\n");
                break;
            }
            case BorderRectOp g:
            {
                EndText(b);
                float left = SnapPx(g.X), right = SnapPx(g.X + g.W);
                float bottom = pageTop + SnapPx(placed.Y0 - pageTop);
                float top = pageTop + SnapPx(placed.Y1 - pageTop);
                float strokeW = g.Width;
                var strokeR = strokeW / 2;
                // A box too small to hold the stroke inside it is filled solid
                // instead.
                if (right - left <= strokeW || top - bottom <= strokeW)
                {
                    SetFill(b, g.Color);
                    b.Num(PX(left)).Sp().Num(PY(top, pageTop)).Sp()
                        .Num(right - left).Sp().Num(top - bottom).Ascii(" re f\n");
                    break;
                }
                SetStroke(b, g.Color);
                if (_lineWidth != strokeW)
                {
                    _lineWidth = strokeW;
                    b.Num(strokeW).Ascii(" w\n");
                }
                b.Num(PX(left + strokeR)).Sp().Num(PY(top - strokeR, pageTop)).Sp()
                    .Num(right - left - strokeW).Sp().Num(top - bottom - strokeW)
                    .Ascii(" re S\n");
                break;
            }
            case BackgroundOp bg:
            {
                EndText(b);
                // A background-blend-mode sets its blend state inside its own q/Q.
                var bgmode = bg.BlendMode;
                // The saved state is restored after Q, because the background's colour changes are
                // undone by Q.
                if (bgmode is not null)
                {
                    var saved = SaveState();
                    _layerBlends.Add(bgmode);
                    b.Ascii("q /b").Ascii(bgmode).Ascii(" gs\n");
                    WriteBackground(b, bg, placed, pageTop, imageIds);
                    b.Ascii("Q\n");
                    RestoreState(saved);
                }
                else WriteBackground(b, bg, placed, pageTop, imageIds);
                break;
            }
            case RoundRectOp rr:
                EndText(b);
                WriteRoundRect(b, rr, placed, pageTop);
                break;
            case PathOp pp:
                EndText(b);
                WritePath(b, pp, placed, pageTop);
                break;
            case LayerBlock tb:
                if (tb.Layer is { MaskFill: { } mf })
                {
                    EndText(b);
                    WriteMaskedFill(b, tb, mf, pageTop, imageIds);
                }
                else if (tb.Layer is { TextClip: true })
                    WriteTextClip(b, tb, pageTop, imageIds);
                else
                    WriteLayer(b, tb, pageTop, imageIds);
                break;
            // A field written as an annotation draws through its appearance, and
            // an unchecked radio button or checkbox draws nothing here.
            case FieldBlock fb when _fieldIds.ContainsKey(fb):
            // This case must stay before the general FieldBlock case; switch picks the first
            // match.
            case FieldBlock fb2 when (fb2.Field.Kind is ControlKind.Radio or ControlKind.Check)
                && !fb2.Field.Checked:
                break;
            case FieldBlock fb:
                foreach (var child in fb.Items)
                    if (child.Op is not LinkOp) // inside a field the annotation owns the link
                        WriteOp(b, child, pageTop, imageIds);
                break;
            case ClipBlock cb:
                EndText(b);
                var clip = cb.Clip;
                // Edges snap to the pixel grid like RectOp; near-infinite extents
                // are left exact.
                float cx0 = clip.W < 1e6f ? SnapPx(clip.X) : clip.X;
                float cx1 = clip.W < 1e6f ? SnapPx(clip.X + clip.W) : clip.X + clip.W;
                float cy0 = clip.H < 1e6f ? SnapPx(clip.Y) : clip.Y;
                float cy1 = clip.H < 1e6f ? SnapPx(clip.Y + clip.H) : clip.Y + clip.H;
                b.Ascii("q ");
                if (_mc is not null) b.Ascii("/Artifact BMC "); // clip rect is clip-path geometry
                if (clip.Radii is { } cr && !cr.IsZero)
                    RoundRectPath(b, cx0, cy0, Math.Max(0, cx1 - cx0), Math.Max(0, cy1 - cy0),
                                  cr, pageTop);
                else b.Num(PX(cx0)).Sp().Num(PY(cy1, pageTop)).Sp().Num(Math.Max(0, cx1 - cx0)).Sp()
                    .Num(Math.Max(0, cy1 - cy0)).Ascii(" re ");
                // The hole is subtracted by even-odd clipping: the outer rect and hole together
                // with W*.
                if (clip.Hole is var (hx, hy, hw, hh))
                {
                    float hx0 = SnapPx(hx), hx1 = SnapPx(hx + hw);
                    float hy0 = SnapPx(hy), hy1 = SnapPx(hy + hh);
                    b.Num(PX(hx0)).Sp().Num(PY(hy1, pageTop)).Sp().Num(Math.Max(0, hx1 - hx0)).Sp()
                        .Num(Math.Max(0, hy1 - hy0)).Ascii(" re W* n\n");
                }
                else b.Ascii("W n\n");
                if (_mc is not null) b.Ascii("EMC\n");
                foreach (Placed child in cb.Items)
                    if (child.Op is not LinkOp) WriteOp(b, child, pageTop, imageIds);
                EndText(b);
                EndMarked(b);
                b.Ascii("Q\n");
                // Q restores stream state that the children changed without tracking.
                InvalidateState();
                break;
            case LineOp s:
            {
                EndText(b);
                var saved = SaveState();
                b.Ascii("q ");
                SetStroke(b, s.Color);
                b.Num(s.Width).Ascii(" w ");
                // dash starts at the table edge when it is the vertical span;
                // horizontal rules keep the old caller-phase behaviour
                float sy0 = s.X1 == s.X2 ? placed.Y0 : s.Y1, sy1 = s.X1 == s.X2 ? placed.Y1 : s.Y2;
                // For vertical lines the dash phase is offset by how far the drawn span starts
                // past Y1, so the pattern stays anchored at Y1.
                float dp = s.DashPhase + (s.X1 == s.X2 && s.Y1 < s.Y2 ? sy0 - s.Y1 : 0f);
                if (s.Solid) b.Ascii("1 J ");
                else if (s.DashLength > 0)
                    b.Ascii("0 J [").Num(s.DashLength).Sp().Num(s.DashGap).Ascii("] ").Num(dp).Ascii(" d ");
                else if (s.Dotted)
                    b.Ascii("1 J [0 ").Num(s.DashGap > 0 ? s.DashGap : s.Width * 2)
                     .Ascii("] ").Num(dp).Ascii(" d ");
                else b.Ascii("[").Num(s.Width * 3).Sp().Num(s.Width * 3).Ascii("] 0 d ");
                b.Num(PX(s.X1)).Sp().Num(PY(sy0, pageTop)).Ascii(" m ")
                 .Num(PX(s.X2)).Sp().Num(PY(sy1, pageTop)).Ascii(" l S Q\n");
                // Q undoes the stroke colour, so the tracked state is restored to match.
                RestoreState(saved);
                break;
            }
            case ImageOp io:
            {
                EndText(b);
                // Resetting fill alpha before q makes the image draw at full opacity.
                SetFillAlpha(b, 0xFF000000); // images draw gs-free: restore opacity 1
                // Pin every edge down to its own pixel boundary (see RectOp), so
                // a fractional size cannot land an image between two pixels.
                float x0 = SnapPx(io.X), x1 = SnapPx(io.X + io.W);
                float y0 = pageTop + SnapPx(io.Y - pageTop), y1 = pageTop + SnapPx(io.Y + io.H - pageTop);
                if (x1 <= x0) (x0, x1) = (io.X, io.X + io.W);
                if (y1 <= y0) (y0, y1) = (io.Y, io.Y + io.H);
                b.Ascii("q ");
                if (io.Radii is { } r)
                {
                    RoundRectPath(b, x0, y0, x1 - x0, y1 - y0, r, pageTop);
                    b.Ascii("W n ");
                }
                b.Num(x1 - x0).Ascii(" 0 0 ").Num(y1 - y0).Sp().Num(PX(x0)).Sp()
                 .Num(PY(y1, pageTop)).Ascii(" cm /Im").Int(imageIds[io.Image]).Ascii(" Do Q\n");
                break;
            }
            case SvgOp so:
                EndText(b);
                WriteSvg(b, so.Image, PX(so.X), PY(so.Y, pageTop), so.W, so.H, so.StretchUserSpace);
                break;
            case CircleOp c:
                EndText(b);
                var (cx, cy, radius) = (PX(c.Cx), PY(c.Cy, pageTop), c.R);
                // 0.5523 is the usual Bézier constant for a quarter circle.
                float k = radius * 0.5523f;
                // For outlined circles the q/Q undoes the stroke, so tracked state is restored; a
                // filled circle keeps its fill as current.
                var mark = SaveState(); // bullets and markers are paint of their own
                if (c.Filled) SetFill(b, c.Color);
                else
                {
                    b.Ascii("q ");
                    SetStroke(b, c.Color);
                    b.Ascii("0.75 w ");
                }
                b.Num(cx + radius).Sp().Num(cy).Ascii(" m ");
                b.Num(cx + radius).Sp().Num(cy + k).Sp().Num(cx + k).Sp().Num(cy + radius).Sp().Num(cx).Sp().Num(cy + radius).Ascii(" c ");
                b.Num(cx - k).Sp().Num(cy + radius).Sp().Num(cx - radius).Sp().Num(cy + k).Sp().Num(cx - radius).Sp().Num(cy).Ascii(" c ");
                b.Num(cx - radius).Sp().Num(cy - k).Sp().Num(cx - k).Sp().Num(cy - radius).Sp().Num(cx).Sp().Num(cy - radius).Ascii(" c ");
                b.Num(cx + k).Sp().Num(cy - radius).Sp().Num(cx + radius).Sp().Num(cy - k).Sp().Num(cx + radius).Sp().Num(cy).Ascii(" c ");
                b.Ascii(c.Filled ? "f\n" : "S Q\n");
                if (!c.Filled) RestoreState(mark);
                break;
        }
    }

    // A layer is written inside q/Q: its transform, clip and mask apply to its
    // content, and the enclosing stream space is restored afterwards.
    private void WriteLayer(ByteBuffer b, LayerBlock tb, float pageTop,
        Dictionary<PdfImage, int> imageIds)
    {
        EndText(b);
        b.Ascii("q ");
        var saved = _streamSpace;
        if (tb.Layer.Transform is { } t)
        {
            // The transform applies around the layer's origin.
            float ox = PX(tb.Layer.OriginX), oy = PY(tb.Layer.OriginY, pageTop);
            // This maps the CSS matrix to PDF's flipped Y axis and centres it on the origin: with
            // identity, e and f both become 0.
            float e = ox - t.A * ox + t.C * oy + t.E;
            float f = oy + t.B * ox - t.D * oy - t.F;
            b.Num6(t.A).Sp().Num6(-t.B).Sp().Num6(-t.C).Sp().Num6(t.D).Sp()
             .Num(e).Sp().Num(f).Ascii(" cm\n");
            _streamSpace = InStream(new Matrix(t.A, -t.B, -t.C, t.D, e, f));
        }
        // clip-path: a plain PDF clip of the same figure, applied before mask and
        // group so they still cover the layer's full content.
        if (tb.Layer.ClipVerbs is { } cpath)
        {
            if (_mc is not null) b.Ascii("/Artifact BMC ");
            WriteFlowPath(b, cpath, tb.Layer.ClipPoints, pageTop);
            b.Ascii(tb.Layer.ClipEvenOdd ? "W* n\n" : "W n\n");
            if (_mc is not null) b.Ascii("EMC\n");
        }
        // Masks and groups are skipped in invisible-text passes, which write only text.
        if (tb.Layer.Mask is { } masks && !_invisibleText)
            b.Ascii("/s").Int(AddLayerMask(masks, pageTop, imageIds)).Ascii(" gs\n");
        if (tb.Layer.NeedsGroup && !_invisibleText) WriteLayerGroup(b, tb, pageTop, imageIds);
        else
        {
            WriteLayerContent(b, tb, pageTop, imageIds);
            EndText(b);
            EndMarked(b);
        }
        // The stream space is restored before Q, matching the q on entry.
        _streamSpace = saved;
        b.Ascii("Q\n");
        // The layer's content may have changed graphics state that the Q does
        // not track here.
        InvalidateState();
    }
}
