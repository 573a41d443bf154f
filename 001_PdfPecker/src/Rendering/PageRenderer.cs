/*
 * Interprets a page's content streams, and then its annotation appearances, operator by operator
 * in one of three modes: painting onto a canvas, collecting glyphs, rulings and fills into a
 * TextCollector, or reporting image placements to an ImageCollector. RenderPage joins the content,
 * RunContent drives the parser and unwinds per-stream state, and Execute dispatches each operator
 * to the path, paint, clip, colour, text, XObject, shading and marked-content handlers. The
 * handlers share the mutable graphics state, its save stack, the current path, the text matrices
 * and reusable rasterizer, painter and flattened-path buffers. Forms, transparency groups, soft
 * masks, pattern tiles and type 3 glyphs swap parts of that state out and restore them in finally
 * blocks. One operation counter, charged by operators, form calls, layers and dash points, bounds
 * the whole page and ends it with BudgetExceeded, which RenderPage reports as
 * InvalidDataException.
 */
using PdfPecker.Rendering.Content;
using PdfPecker.Rendering.Fonts;
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Images;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Rendering;

/// <summary>
/// Executes a page's content streams against a canvas. Walks the operator
/// stream with <see cref="ContentParser"/>, keeps the graphics-state stack,
/// recurses into forms and type 3 glyph procedures, and routes every paint
/// operator to the path rasterizer, the glyph cache, image decoder, and the
/// shading evaluator. Everything unsupported degrades to a default - unknown
/// operators are skipped, broken resources render nothing - so a page always
/// renders.
/// </summary>
internal sealed class PageRenderer
{
    /// <summary>
    /// Caps the nesting of RunContent through forms, soft masks, tiles and type 3 glyphs; at this
    /// depth RunContent, RunForm and DrawType3Glyph return without drawing, and BuildTile gives up
    /// two levels earlier.
    /// </summary>
    private const int MaxDepth = 24;
    /// <summary>
    /// Page-wide operation budget compared against _ops, which counts operators, form calls, layers
    /// and dash points from every nested run together.
    /// </summary>
    internal const long MaxOperations = 20_000_000;
    /// <summary>
    /// RunForm adds this to _ops before decoding, so a form called a million times costs sixteen
    /// million operations, close to the budget.
    /// </summary>
    private const int FormCost = 16;
    /// <summary>
    /// Divisor for ChargeDashes: a stroke whose dashing yields 4000 outline points is charged 1000
    /// operations.
    /// </summary>
    private const int DashPointsPerOperation = 4;
    /// <summary>
    /// Divisor for ChargeLayer: a 1000 by 800 layer is charged 800000 / 64 = 12500 operations.
    /// </summary>
    private const int LayerPixelsPerOperation = 64;
    /// <summary>
    /// Past this many nested soft-mask builds BuildSoftMask returns null, so the innermost state
    /// paints without a mask.
    /// </summary>
    private const int MaxSoftMaskDepth = 8;
    /// <summary>
    /// Flattening tolerance in device pixels; StrokePathData divides it by the transform's scale to
    /// get the equivalent distance in user space.
    /// </summary>
    private const float Tolerance = 0.2f;
    /// <summary>
    /// Each side of a pattern tile canvas is clamped to this many pixels, whatever the cell's
    /// device size.
    /// </summary>
    private const int MaxTileSize = 2048;
    /// <summary>
    /// Glyphs whose em box spans more device pixels than this skip the bitmap cache and are filled
    /// from their outline.
    /// </summary>
    private const int MaxCachedGlyphPixels = 256;
    /// <summary>
    /// Fractional glyph origins are quantized into this many phases per axis; an origin x of 10.6
    /// gives whole pixel 10 and phase (int)(0.6 * 4) = 2.
    /// </summary>
    private const int SubpixelSteps = 4;

    private readonly PdfFile _file;
    /// <summary>
    /// Supplies fonts, decoded images and glyph bitmaps through GetFont, GetImage, TryGetGlyph and
    /// AddGlyph.
    /// </summary>
    private readonly RenderCache _cache;
    private readonly CancellationToken _cancel;

    /// <summary>
    /// Current paint target; RenderGroup, BuildSoftMask and BuildTile point it at an offscreen
    /// layer and restore it afterwards.
    /// </summary>
    private Canvas _canvas;
    /// <summary>
    /// Current graphics state; q pushes a clone, so handlers can assign its fields in place without
    /// touching saved states.
    /// </summary>
    private GraphicsState _gs;
    /// <summary>
    /// 1 records W (nonzero rule), 2 records W* (even-odd); EndPath consumes it.
    /// </summary>
    private int _pendingClip;          // nonzero = clip part after painting
    /// <summary>
    /// Incremented by each RunContent; BeginMarked reads depth 1 as the page's own content.
    /// </summary>
    private int _depth;
    /// <summary>
    /// CreatePatternShader composes each pattern's Matrix with this value rather than with the CTM
    /// at paint time.
    /// </summary>
    private Matrix _patternBase;       // ctm when the current page/pattern began painting
    /// <summary>
    /// Set by d1 and by BuildTile for uncolored tiles; while set, SetColor, SetColorInSpace and
    /// cs/CS return early.
    /// </summary>
    private bool _ignoreColor;         // inside an uncolored tiling pattern
    /// <summary>
    /// Each hiding BDC adds one and its EMC takes it back; while positive, paint, images, shadings
    /// and glyph collection are suppressed.
    /// </summary>
    private int _hidden;                // marked-content depth hidden by optional content
    /// <summary>
    /// Built anew in RenderPage; while null, every OC visibility check is skipped.
    /// </summary>
    private OptionalContent? _oc;
    /// <summary>
    /// Running total of charged work for the whole page, shared by all nested runs.
    /// </summary>
    private long _ops;
    /// <summary>
    /// Nesting count of soft-mask group renderings, compared with MaxSoftMaskDepth.
    /// </summary>
    private int _softMaskDepth;
    /// <summary>
    /// Set only by the text-extraction constructor; its presence switches ShowText to collecting
    /// glyphs and enables rule collection.
    /// </summary>
    private readonly TextCollector? _text;
    /// <summary>
    /// Replacement text of the innermost active ActualText span; CollectGlyph emits it in place of
    /// the glyphs it covers.
    /// </summary>
    private string? _actualText;
    /// <summary>
    /// True once the span's text has been emitted, so later glyphs in the span only extend the last
    /// collected glyph.
    /// </summary>
    private bool _actualTextShown;
    /// <summary>
    /// Set by BT, Td, TD, Tm and NextLine; CollectGlyph copies it into the glyph's Moved flag and
    /// clears it.
    /// </summary>
    private bool _textMoved;            // a block move preceded this text decision
    private readonly ImageCollector? _images;
    /// <summary>
    /// Tile cache keyed by pattern object, the pattern matrix's linear part quantized by Q4, and
    /// the baked colour for uncolored patterns; translation is left out of the key and checked by
    /// SameOrigin.
    /// </summary>
    private Dictionary<(PdfObject, int, int, int, int, uint), TileShader?>? _tiles;
    /// <summary>
    /// Device bounds of a pattern-filled path, set only around SetupPaint in Fill so mesh shadings
    /// can narrow the canvas they paint.
    /// </summary>
    private (int X0, int Y0, int X1, int Y1)? _fillArea;
    /// <summary>
    /// Device-space glyph outlines gathered by clipping text modes between BT and ET.
    /// </summary>
    private PathData? _textClip;
    /// <summary>
    /// True in both collecting modes; SetupPaint, BuildSoftMask, RenderGroup and sh all stand down
    /// while it holds.
    /// </summary>
    private bool Collecting => _text is not null || _images is not null;

    // Reusable rasterization state.
    private readonly Rasterizer _raster = new();
    private readonly Painter _painter = new();
    private readonly Stroker _stroker = new();
    private readonly FlatPath _flat = new();
    private readonly FlatPath _strokePoly = new();
    /// <summary>
    /// Graphics states saved by q; RunContent records its depth so each stream unwinds only its own
    /// saves.
    /// </summary>
    private readonly Stack<GraphicsState> _stack = new();
    /// <summary>
    /// Current path in user space, built by path operators and cleared by EndPath.
    /// </summary>
    private readonly PathData _path = new();

    /// <summary>
    /// Text matrix (_tm) advances with every glyph; line matrix (_tlm) marks the start of the
    /// current line for Td, TD and T*.
    /// </summary>
    private Matrix _tm = Matrix.Identity;
    private Matrix _tlm = Matrix.Identity;

    /// <summary>Page rendering: draws onto <paramref name="canvas"/>.</summary>
    public PageRenderer(PdfFile file, RenderCache cache, Canvas canvas, CancellationToken cancel)
    {
        _file = file;
        _cache = cache;
        _canvas = canvas;
        _cancel = cancel;
        // The initial clip is the whole canvas rectangle, so content starts unclipped.
        _gs = new GraphicsState { Clip = new ClipRegion(0, 0, canvas.Width, canvas.Height, null, 0, 0, 0) };
    }

    /// <summary>
    /// Text-extraction run: no painting happens, but the interpreter walks
    /// the same operator stream so clipping and per-character text modes
    /// match what is drawn (invisible glyphs stay invisible). Positions are
    /// final user-space values deposited into <paramref name="text"/>.
    /// </summary>
    public PageRenderer(PdfFile file, RenderCache cache, TextCollector text, CancellationToken cancel)
        : this(file, cache, new Canvas(1, 1, 0), cancel)
    {
        // The 1 by 1 canvas is only a placeholder: SetupPaint refuses every paint while
        // collecting, so nothing is drawn on it.
        _text = text;
    }

    /// <summary>
    /// Image-survey run: the interpreter walks the page exactly as a
    /// painting pass would, so clips, groups and soft masks shape what is
    /// reported, but glyphs and every paint operator are skipped - only
    /// image painting (XObject and inline) reaches the collector.
    /// </summary>
    public PageRenderer(PdfFile file, RenderCache cache, ImageCollector images, CancellationToken cancel)
        : this(file, cache, new Canvas(1, 1, 0), cancel)
    {
        _images = images;
    }

    /// <summary>
    /// baseCtm maps page user space to device pixels; it also becomes the pattern anchor, and
    /// annotations are drawn after the content.
    /// </summary>
    public void RenderPage(PdfDict page, PdfDict? resources, in Matrix baseCtm, bool annotations)
    {
        // Optional-content visibility is evaluated fresh for each page rendered.
        _oc = OptionalContent.Create(_file);
        _gs.Ctm = baseCtm;
        _patternBase = baseCtm;
        var contents = _file.Resolve(page["Contents"]);
        // An array of content streams is decoded into one buffer, since operators and operands may
        // run across stream boundaries.
        var data = ConcatContents(contents);
        try
        {
            // Empty or undecodable content skips straight to the annotations.
            if (data.Length > 0) RunContent(data, resources);
            if (annotations) RenderAnnotations(page, baseCtm);
        }
        catch (BudgetExceeded)
        {
            // BudgetExceeded is private, so callers see an InvalidDataException; a cancellation
            // exception passes through unchanged.
            throw new InvalidDataException(
                $"The page is too complex to render: it runs more than {MaxOperations:N0} drawing operations.");
        }
    }

    /// <summary>
    /// A single stream is decoded as is; an array is decoded entry by entry, skipping entries that
    /// do not resolve to streams; anything else yields no content.
    /// </summary>
    private byte[] ConcatContents(PdfObject? contents)
    {
        switch (contents)
        {
            case PdfStream s:
                return SafeDecode(s);
            case PdfArray arr:
            {
                using var ms = new MemoryStream();
                foreach (var item in arr.Items)
                {
                    if (_file.Resolve(item) is not PdfStream s) continue;
                    var b = SafeDecode(s);
                    ms.Write(b);
                    // The newline keeps the last token of one stream from fusing with the first of
                    // the next: a stream ending in Q followed by one starting with q stays two
                    // operators rather than Qq.
                    ms.WriteByte((byte)'\n');
                }
                return ms.ToArray();
            }
            default:
                return [];
        }
    }

    /// <summary>
    /// The listed decode failures yield an empty array, which every caller treats as a stream with
    /// no content.
    /// </summary>
    private byte[] SafeDecode(PdfStream s)
    {
        try { return _file.DecodeStream(s); }
        catch (Exception e) when (e is NotSupportedException or InvalidDataException or PdfFormatException
                                   or IndexOutOfRangeException)
        {
            return [];
        }
    }

    /// <summary>
    /// Run the operators of one stream over the current state. All graphics
    /// state saved inside the stream (q .. Q) is restored when it ends, even
    /// on exit through an exception, since form and pattern executions share
    /// this path.
    /// </summary>
    private void RunContent(byte[] data, PdfDict? resources)
    {
        // At the depth limit the stream is skipped silently rather than failing the page.
        if (_depth >= MaxDepth) return;

        _depth++;
        // Counts of every stack are recorded here so the finally block can close whatever this
        // stream left open.
        var stackBase = _stack.Count;
        var markedBase = _marked.Count;
        var hiddenBase = _hidden;
        var actualBase = _actualStack.Count;
        var mcidsBase = _mcids.Count;
        var mcidBase = _mcid;
        var cs = new ContentParser(data);
        try
        {
            while (cs.Next())
            {
                // Bounded work, solely against pathological inputs: a file
                // that yields ops by the million may stay busy, but cannot
                // hang the rasterizer. Checked every 1024 operators so the
                // ordinary case pays near nothing.
                if ((++_ops & 1023) == 0)
                {
                    _cancel.ThrowIfCancellationRequested();
                    if (_ops > MaxOperations) throw new BudgetExceeded();
                }

                // stackBase lets Q refuse to pop saves made by an enclosing stream.
                try { Execute(cs, resources, stackBase); }
                catch (Exception e) when (e is InvalidCastException or IndexOutOfRangeException
                    or ArgumentException or NullReferenceException or NotSupportedException
                    or InvalidDataException or PdfFormatException or OverflowException
                    or KeyNotFoundException)
                {
                    // A single malformed operand renders one pixel-level
                    // artifact, not a blank page.
                }
            }
        }
        finally
        {
            while (_stack.Count > stackBase) _gs = _stack.Pop();
            while (_marked.Count > markedBase) _marked.Pop();
            _hidden = hiddenBase;
            while (_actualStack.Count > actualBase)
            {
                var prev = _actualStack.Pop();
                _actualText = prev.Text;
                _actualTextShown = prev.Shown;
            }
            while (_mcids.Count > mcidsBase) _mcids.Pop();
            _mcid = mcidBase;
            _depth--;
        }
    }

    /// <summary>
    /// Operand i as a number; a missing or non-numeric operand reads as 0, so "1 /X 0 rg" yields a
    /// green component of 0.
    /// </summary>
    private static double N(ContentParser p, int i)
        => i < p.Operands.Count && p.Operands[i].Kind == OperandKind.Number ? p.Operands[i].Num : 0;

    /// <summary>
    /// -2 is set by BeginMarked inside an Artifact, so glyphs there carry -2 rather than a
    /// structure id.
    /// </summary>
    private int _mcid = -1;                      // current MCID, -1 = none
    /// <summary>
    /// MCID in effect before each open mark, popped by EMC.
    /// </summary>
    private readonly Stack<int> _mcids = new();

    /// <summary>
    /// Operators not listed fall through the switch and are ignored; each case checks its operand
    /// count first and does nothing when too few are present.
    /// </summary>
    private void Execute(ContentParser p, PdfDict? res, int stackBase)
    {
        var o = p.Operands;
        int n = o.Count;
        switch (p.Op)
        {
            // --- General graphics state -----------------------------------
            case "q":
                // Saves beyond 512 are dropped; a later Q then restores an earlier save instead.
                if (_stack.Count >= 512) break;          // unbalanced-q guard
                _stack.Push(_gs.Clone());
                break;
            case "Q":
                if (_stack.Count <= stackBase) break;    // never pop below the form frame
                _gs = _stack.Pop();
                break;
            case "cm":
                if (n < 6) break;
                // The new matrix is premultiplied onto the CTM, so "2 0 0 2 0 0 cm" doubles every
                // later coordinate within the current space.
                _gs.Ctm = new Matrix(N(p, 0), N(p, 1), N(p, 2), N(p, 3), N(p, 4), N(p, 5)).Multiply(_gs.Ctm);
                break;
            case "w":
                if (n < 1) break;
                _gs.LineWidth = (float)N(p, 0);
                break;
            case "J":
                if (n < 1) break;
                // Out-of-range styles are clamped: "5 J" becomes 2 and "-1 J" becomes 0; j below
                // does the same.
                _gs.Cap = (LineCap)(byte)Math.Clamp((int)N(p, 0), 0, 2);
                break;
            case "j":
                if (n < 1) break;
                _gs.Join = (LineJoin)(byte)Math.Clamp((int)N(p, 0), 0, 2);
                break;
            case "M":
                if (n < 1) break;
                // A miter limit below 1 is raised to 1.
                _gs.MiterLimit = (float)Math.Max(1.0, N(p, 0));
                break;
            case "d":
            {
                // A non-array first operand leaves the dash unchanged; an empty array clears it to
                // null, which means solid lines.
                if (n < 2 || o[0].Array is not { } arr) break;
                _gs.Dash = arr.Count == 0 ? null : arr.Items.Select(x => (float)_file.Num(x)).ToArray();
                _gs.DashPhase = (float)N(p, 1);
                break;
            }
            case "gs":
                if (n >= 1 && o[0].Name is { } gsName) ApplyExtGState(gsName, res);
                break;

            // --- Path construction ----------------------------------------
            case "m":
                if (n < 2) break;
                _path.Move(N(p, 0), N(p, 1));
                break;
            case "l":
                if (n < 2) break;
                _path.Line(N(p, 0), N(p, 1));
                break;
            case "c":
                if (n < 6) break;
                _path.Cubic(N(p, 0), N(p, 1), N(p, 2), N(p, 3), N(p, 4), N(p, 5));
                break;
            case "v":
                if (n < 4) break;
                // v uses the current point as the first control point.
                _path.Cubic(_path.CurrentX, _path.CurrentY, N(p, 0), N(p, 1), N(p, 2), N(p, 3));
                break;
            case "y":
                if (n < 4) break;
                // y repeats the end point as the second control point.
                _path.Cubic(N(p, 0), N(p, 1), N(p, 2), N(p, 3), N(p, 2), N(p, 3));
                break;
            case "h":
                _path.ClosePath();
                break;
            case "re":
                if (n < 4) break;
                _path.Rect(N(p, 0), N(p, 1), N(p, 2), N(p, 3));
                break;

            // --- Path painting --------------------------------------------
            case "S":
                // Every painting operator ends with EndPath, which applies a pending W or W* only
                // after the paint, so the clip does not affect the path it comes from.
                Stroke();
                EndPath();
                break;
            case "s":
                // s closes the subpath before stroking so the closing segment is stroked and
                // joined too.
                _path.ClosePath();
                Stroke();
                EndPath();
                break;
            case "f":
            case "F":
                Fill(false);
                EndPath();
                break;
            case "f*":
                Fill(true);
                EndPath();
                break;
            case "B":
                // Fill runs before Stroke, so the stroke lies on top of the fill.
                Fill(false);
                Stroke();
                EndPath();
                break;
            case "B*":
                Fill(true);
                Stroke();
                EndPath();
                break;
            case "b":
                _path.ClosePath();
                Fill(false);
                Stroke();
                EndPath();
                break;
            case "b*":
                _path.ClosePath();
                Fill(true);
                Stroke();
                EndPath();
                break;
            case "n":
                // n paints nothing but still applies a pending clip and clears the path.
                EndPath();
                break;

            // --- Clipping -------------------------------------------------
            case "W":
                // W only records the rule; the clip is built from the path when the painting
                // operator that follows ends it.
                _pendingClip = 1;
                break;
            case "W*":
                _pendingClip = 2;
                break;

            // --- Color ----------------------------------------------------
            case "g":
                // Device-space operators replace the colour space as well as the components and
                // clear any pattern.
                SetColor(false, ColorSpace.Gray, p);
                break;
            case "G":
                SetColor(true, ColorSpace.Gray, p);
                break;
            case "rg":
                SetColor(false, ColorSpace.RgbSpace, p);
                break;
            case "RG":
                SetColor(true, ColorSpace.RgbSpace, p);
                break;
            case "k":
                SetColor(false, ColorSpace.Cmyk, p);
                break;
            case "K":
                SetColor(true, ColorSpace.Cmyk, p);
                break;
            case "cs":
            case "CS":
            {
                // An unknown or absent name falls back to gray; the colour resets to the space's
                // initial colour, and a Pattern space keeps RGB 0 because its paint comes from the
                // pattern.
                if (_ignoreColor || n < 1) break;
                var stroke = p.Op == "CS";
                var cs = o[0].Name is { } csName
                    ? ColorSpace.Parse(_file, PdfName.Get(csName), res) : null;
                cs ??= ColorSpace.Gray;
                var init = cs.InitialColor();
                if (stroke) { _gs.StrokeSpace = cs; _gs.StrokeComps = init; _gs.StrokePattern = null; _gs.StrokeRgb = cs is PatternSpace ? 0u : cs.ToRgb(init); }
                else { _gs.FillSpace = cs; _gs.FillComps = init; _gs.FillPattern = null; _gs.FillRgb = cs is PatternSpace ? 0u : cs.ToRgb(init); }
                break;
            }
            case "sc":
            case "scn":
                // sc and scn share one path; the fill colour space decides whether the operands
                // name a pattern.
                SetColorInSpace(false, p, res);
                break;
            case "SC":
            case "SCN":
                SetColorInSpace(true, p, res);
                break;

            // --- Text -----------------------------------------------------
            case "BT":
                // BT resets both text matrices to identity and discards any earlier unapplied text
                // clip.
                _tlm = _tm = Matrix.Identity;
                _textClip = null;
                _textMoved = true;
                break;
            case "ET":
                // The text clip is intersected once, at ET; _textClip is non-null only when a
                // clipping render mode was used.
                if (_textClip is not null)
                {
                    ApplyTextClip();
                    _textClip = null;
                }
                break;
            case "Tc":
                if (n < 1) break;
                _gs.CharSpacing = N(p, 0);
                break;
            case "Tw":
                if (n < 1) break;
                _gs.WordSpacing = N(p, 0);
                break;
            case "Tz":
                if (n < 1) break;
                // Tz is a percentage: "50 Tz" stores a factor of 0.5.
                _gs.HScale = N(p, 0) / 100.0;
                break;
            case "TL":
                if (n < 1) break;
                _gs.Leading = N(p, 0);
                break;
            case "Ts":
                if (n < 1) break;
                _gs.Rise = N(p, 0);
                break;
            case "Tr":
                if (n < 1) break;
                // Modes outside 0..7 are clamped into range.
                _gs.TextRender = Math.Clamp((int)N(p, 0), 0, 7);
                break;
            case "Tf":
                if (n < 2) break;
                // The size is set even when the font is not found; the font then becomes null and
                // ShowText draws nothing.
                _gs.FontSize = N(p, 1);
                if (o[0].Name is { } fName) _gs.Font = LoadFont(fName, res);
                break;
            case "Td":
                if (n < 2) break;
                // The offset is premultiplied onto the line matrix, so "10 -12 Td" moves ten units
                // right and twelve down in the current line's text space, and the text matrix
                // restarts at the new line.
                _tlm = Matrix.Translation(N(p, 0), N(p, 1)).Multiply(_tlm);
                _tm = _tlm;
                _textMoved = true;
                break;
            case "TD":
                if (n < 2) break;
                // TD also sets the leading to minus ty, so "0 -14 TD" leaves a leading of 14 for
                // later T* moves.
                _gs.Leading = -N(p, 1);
                _tlm = Matrix.Translation(N(p, 0), N(p, 1)).Multiply(_tlm);
                _tm = _tlm;
                _textMoved = true;
                break;
            case "Tm":
                if (n < 6) break;
                // Tm replaces both text matrices outright instead of concatenating.
                _tlm = _tm = new Matrix(N(p, 0), N(p, 1), N(p, 2), N(p, 3), N(p, 4), N(p, 5));
                _textMoved = true;
                break;
            case "T*":
                NextLine();
                break;
            case "Tj":
                // The string is taken from the last operand, so extra leading operands are
                // ignored.
                if (n >= 1 && o[^1].Bytes is { } tj) ShowText(tj, res);
                break;
            case "'":
                NextLine();
                // The ' operator is T* followed by Tj.
                if (n >= 1 && o[^1].Bytes is { } q1) ShowText(q1, res);
                break;
            case "\"":
                // The " operator sets word spacing, then character spacing, then moves to the next
                // line before showing its string.
                if (n < 3) break;
                _gs.WordSpacing = N(p, 0);
                _gs.CharSpacing = N(p, 1);
                NextLine();
                if (o[2].Bytes is { } q2) ShowText(q2, res);
                break;
            case "TJ":
                if (n >= 1 && o[^1].Array is { } tjArr) ShowTextArray(tjArr, res);
                break;
            case "d0":
            // d0 and rendering intents have no effect here.
            case "ri":
                break;
            case "d1":
                // A d1 glyph ignores its own colour operators; DrawType3Glyph restores the
                // previous flag when the glyph ends.
                _ignoreColor = true;
                break;

            // --- XObjects and shading -------------------------------------
            case "Do":
                if (n >= 1 && o[0].Name is { } xName) DoXObject(xName, res);
                break;
            case "BI":
                // Inline images are ignored while hidden or during text extraction; the survey
                // records them with a null stream, and the painting run decodes and draws them.
                if (p.InlineDict is { } idict && p.InlineData is { } idata && _hidden == 0 && _text is null)
                {
                    if (_images is not null)
                        _images.Add(null, idict, idata, res, _gs.Ctm, new ClipBoxes(_gs.ClipBoxes).Bounds());
                    else
                        DrawInlineImage(idict, idata, res);
                }
                break;
            case "sh":
                // Shading fills are skipped in both collecting modes.
                if (n >= 1 && o[0].Name is { } shName && _hidden == 0 && !Collecting) PaintShadingOperator(shName, res);
                break;

            // --- Marked content -------------------------------------------
            // Artifacts (running page numbers, watermarks, page backgrounds
            // restated as content) are structurally excluded from extracted
            // text; MCID-tagged spans carry the per-character id that ties
            // every extracted character back to the tag tree.
            case "BMC":
                // BMC never hides but still pushes a level so the matching EMC pops the right
                // entry; in text runs it also saves the ActualText state, which EMC restores.
                _marked.Push(false);
                if (_text is null) break;
                _actualStack.Push((_actualText, _actualTextShown));
                BeginMarked(p, res);
                break;
            case "BDC":
            {
                // Optional content: a mark whose group is switched off
                // contributes neither paint nor glyphs.
                var hidden = false;
                // The OC properties are either an inline dictionary or a name looked up in the
                // resources' Properties.
                if (n >= 2 && o[0].Name == "OC" && _oc is not null)
                {
                    PdfObject? props = o[1].Kind != OperandKind.Name
                        ? o[1].Dict
                        : _file.GetDict(res, "Properties")?[o[1].Name!];
                    hidden = !_oc.IsVisible(_file.Resolve(props));
                }
                // One entry per mark records whether it hid, so EMC can undo exactly its own
                // contribution to _hidden.
                _marked.Push(hidden);
                if (hidden) _hidden++;
                // Only text runs track ActualText and MCIDs, and EMC pops those stacks only in
                // text runs, keeping them balanced.
                if (_text is null) break;
                BeginActualText(p, res);
                BeginMarked(p, res);
                break;
            }
            case "EMC":
                // A stray EMC with nothing open changes nothing.
                if (_marked.Count > 0 && _marked.Pop()) _hidden--;
                if (_text is not null && _actualStack.Count > 0)
                {
                    var prev = _actualStack.Pop();
                    _actualText = prev.Text;
                    _actualTextShown = prev.Shown;
                }
                if (_text is not null && _mcids.Count > 0) _mcid = _mcids.Pop();
                break;
        }
    }

    /// <summary>
    /// One entry per open BMC or BDC.
    /// </summary>
    private readonly Stack<bool> _marked = new();   // per-level: did this mark hide?
    /// <summary>
    /// ActualText state saved per open mark in text runs, restored by EMC.
    /// </summary>
    private readonly Stack<(string? Text, bool Shown)> _actualStack = new();

    /// <summary>
    /// The MCID in effect is saved first, so EMC restores it even when this method returns early.
    /// Inside an artifact nested tags are ignored and the whole subtree keeps -2; only tags met at
    /// depth 1 assign an MCID.
    /// </summary>
    private void BeginMarked(ContentParser p, PdfDict? res)
    {
        _mcids.Push(_mcid);
        var o = p.Operands;
        if (_mcid == -2 || o.Count < 1) return;     // inside an artifact
        if (o[0].Name == "Artifact") { _mcid = -2; return; }
        if (o.Count >= 2 && _depth == 1)            // form-internal MCIDs are separate structures
        {
            PdfDict? props = o[1].Kind == OperandKind.Name
                ? _file.Resolve(_file.GetDict(res, "Properties")?[o[1].Name!]) as PdfDict
                : o[1].Dict;
            // MCID 7 sets the id to 7; a value of 3.5 or -1 leaves the previous id in place.
            if (_file.Resolve(props?["MCID"]) is PdfNumber m && m.IsInteger && m.Value >= 0 && m.Value <= int.MaxValue)
                _mcid = (int)m.Value;
        }
    }

    /// <summary>
    /// An enclosing ActualText wins, so nested spans never replace it; a new span starts unshown so
    /// its first glyph emits the text.
    /// </summary>
    private void BeginActualText(ContentParser p, PdfDict? res)
    {
        _actualStack.Push((_actualText, _actualTextShown));
        var o = p.Operands;
        if (_actualText is not null || o.Count < 2) return;
        PdfDict? props = o[1].Kind == OperandKind.Name
            ? _file.Resolve(_file.GetDict(res, "Properties")?[o[1].Name!]) as PdfDict
            : o[1].Dict;
        if (_file.Resolve(props?["ActualText"]) is PdfString at)
        {
            _actualText = at.Text;
            _actualTextShown = false;
        }
    }

    private void EndPath()
    {
        if (_pendingClip != 0)
        {
            // The pending rule picks the fill rule: 2, from W*, means even-odd.
            ApplyClip(_pendingClip == 2);
            _pendingClip = 0;
        }
        _path.Clear();
    }

    /// <summary>
    /// The operand count must reach the space's component count: "1 0 rg" with only two operands
    /// leaves the colour as it was.
    /// </summary>
    private void SetColor(bool stroke, ColorSpace cs, ContentParser p)
    {
        if (_ignoreColor) return;   // uncolored tiling pattern: the tile owns the colour
        int n = cs.Components;
        if (p.Operands.Count < n) return;
        var comps = new float[n];
        for (int i = 0; i < n; i++) comps[i] = (float)N(p, i);
        var rgb = cs.ToRgb(comps);
        if (stroke) { _gs.StrokeSpace = cs; _gs.StrokeComps = comps; _gs.StrokeRgb = rgb; _gs.StrokePattern = null; }
        else { _gs.FillSpace = cs; _gs.FillComps = comps; _gs.FillRgb = rgb; _gs.FillPattern = null; }
    }

    /// <summary>
    /// In a Pattern space the last operand names the pattern and the numbers before it are
    /// components for the underlying space; "1 0 0 /P1 scn" over an RGB underlying space stores
    /// red, and "/P1 scn" alone stores RGB 0.
    /// </summary>
    private void SetColorInSpace(bool stroke, ContentParser p, PdfDict? res)
    {
        if (_ignoreColor) return;
        var cs = stroke ? _gs.StrokeSpace : _gs.FillSpace;
        var o = p.Operands;
        if (cs is PatternSpace ps)
        {
            PdfObject? pat = null;
            if (o.Count > 0 && o[^1].Name is { } pName)
                pat = _file.GetDict(res, "Pattern")?[pName];
            pat = _file.Resolve(pat);
            int n = Math.Max(0, o.Count - 1);
            var comps = new float[n];
            for (int i = 0; i < n; i++) comps[i] = (float)N(p, i);
            var rgb = ps.Under is not null && n >= ps.Under.Components ? ps.Under.ToRgb(comps) : 0u;
            if (stroke) { _gs.StrokePattern = pat; _gs.StrokeComps = comps; _gs.StrokeRgb = rgb; }
            else { _gs.FillPattern = pat; _gs.FillComps = comps; _gs.FillRgb = rgb; }
            return;
        }
        // Other spaces read at most their component count; missing components stay 0, so "0.5 scn"
        // in a four-component space gives (0.5, 0, 0, 0) and extra operands are ignored.
        int cnt = Math.Min(o.Count, Math.Max(1, cs.Components));
        var colors = new float[Math.Max(1, cs.Components)];
        for (int i = 0; i < cnt; i++) colors[i] = (float)N(p, i);
        var color = cs.ToRgb(colors);
        if (stroke) { _gs.StrokeComps = colors; _gs.StrokeRgb = color; _gs.StrokePattern = null; }
        else { _gs.FillComps = colors; _gs.FillRgb = color; _gs.FillPattern = null; }
    }

    /// <summary>
    /// Resolves the current color into something a <see cref="Painter"/> accepts:
    /// sets painter color and alpha, or marks it to draw with a shader.
    /// Returns false when the paint is invisible (transparent alpha, empty).
    /// </summary>
    private bool SetupPaint(bool stroke)
    {
        // The painter fields set here stay in place afterwards; DrawGlyphCached and DrawImage
        // paint with them without calling SetupPaint again.
        var gs = _gs;
        // Text extraction draws nothing: every paint, glyph outline and image
        // operator runs against the same content stream with paint ignored.
        if (Collecting || _hidden > 0 || gs.Clip.IsEmpty) return false;
        float alpha = stroke ? gs.StrokeAlpha : gs.FillAlpha;
        // Zero alpha paints nothing, so the painter is left untouched.
        if (alpha <= 0) return false;

        var pattern = stroke ? gs.StrokePattern : gs.FillPattern;
        var cs = stroke ? gs.StrokeSpace : gs.FillSpace;
        IShader? shader = null;
        // A Pattern space paints only through a pattern shader; a missing pattern or one that
        // builds no shader paints nothing.
        if (cs is PatternSpace)
        {
            if (pattern is not { }) return false;
            shader = CreatePatternShader(pattern, stroke);
            if (shader is null) return false;
        }
        else if (cs is SeparationSpace sep && sep.IsNone)
        {
            return false;
        }

        var pnt = _painter;
        pnt.Canvas = _canvas;
        pnt.Clip = gs.Clip;
        // Alpha becomes 0..255 with rounding: 0.5 gives (int)(127.5 + 0.5) = 128.
        pnt.Alpha = (int)(Math.Clamp(alpha, 0f, 1f) * 255f + 0.5f);
        pnt.Blend = gs.Blend;
        pnt.SoftMask = gs.SoftMask;
        pnt.Shader = shader;
        if (shader is null)
            pnt.Color = (stroke ? gs.StrokeRgb : gs.FillRgb) | 0xFF000000u;
        return true;
    }

    private void Fill(bool evenOdd)
    {
        if (_path.IsEmpty) return;

        // Text extraction collects rulings and filled boxes from the path.
        if (_text?.Rules is not null)
            CollectRules(stroke: false);

        // Pattern fills publish the path's device bounds so a mesh shading built by SetupPaint
        // paints only that area; the field is cleared at once so later sh operators are bounded by
        // the clip alone.
        _fillArea = _gs.FillSpace is PatternSpace ? DeviceBounds(_path, _gs.Ctm) : null;
        bool ok = SetupPaint(false);
        _fillArea = null;
        if (!ok) return;
        var m = _gs.Ctm;

        // A single rectangle under an axis-aligned CTM goes straight to FillRect with its mapped
        // corners, skipping flattening and the rasterizer.
        if (_path.IsSingleRect && m.IsAxisAligned)
        {
            var (x0, y0) = m.Apply(_path.RectX, _path.RectY);
            var (x1, y1) = m.Apply(_path.RectX + _path.RectW, _path.RectY + _path.RectH);
            _painter.FillRect((float)x0, (float)y0, (float)x1, (float)y1);
            return;
        }

        // Otherwise the path is flattened straight into device space at the device tolerance.
        _flat.Flatten(_path, m, Tolerance);
        FillFlat(_flat, evenOdd);
    }

    private void FillFlat(FlatPath dev, bool evenOdd)
    {
        if (dev.Count < 2) return;
        var clip = _gs.Clip;
        // Rasterized bounds are the path's bounding box cut to the clip's bounding box, one extra
        // pixel past each maximum: x from 10.2 to 20.7 within a clip of 0..100 gives columns 10 to
        // 22. When Begin refuses the box nothing is drawn.
        int x0 = Math.Max(clip.X0, (int)MathF.Floor(dev.MinX));
        int y0 = Math.Max(clip.Y0, (int)MathF.Floor(dev.MinY));
        int x1 = Math.Min(clip.X1, (int)MathF.Ceiling(dev.MaxX) + 1);
        int y1 = Math.Min(clip.Y1, (int)MathF.Ceiling(dev.MaxY) + 1);
        if (!_raster.Begin(x0, y0, x1, y1)) return;
        _raster.AddPath(dev);
        _raster.Render(evenOdd, _painter);
    }

    private void Stroke()
    {
        // Rules are gathered before the paint check because SetupPaint always refuses in
        // collecting runs.
        if (_text?.Rules is not null && !_path.IsEmpty)
            CollectRules(stroke: true);
        if (_path.IsEmpty || !SetupPaint(true)) return;
        StrokePathData(_path, _gs.Ctm);
    }

    private void StrokePathData(PathData path, in Matrix ctm)
    {
        var gs = _gs;
        // The path stays in user space and the CTM is applied only after stroking, so a
        // non-uniform scale widens the stroke unevenly as it should.
        var (sx, sy) = ctm.ScaleRange();
        if (sx <= 0) return;

        // Lines thinner than one device pixel are widened to about a pixel,
        // but never beyond one and a half pixels along the other axis. A
        // degenerate thin transform falls back to the other axis' scale.
        double width = gs.LineWidth;
        double effScale = sy > 1e-9 ? sy : sx;
        // Width 0.1 with both scales 2 gives 0.2 device pixels, so it becomes max(0.1, min(0.5,
        // 0.75)) = 0.5 user units, one device pixel.
        if (width * sy < 1.0)
            width = Math.Max(width, Math.Min(1.0 / effScale, 1.0 / sx * 1.5));

        // Flatten in user space with the device tolerance scaled back into it.
        float unitTol = (float)(Tolerance / sx);
        _flat.Flatten(path, Matrix.Identity, unitTol);

        // The stroker returns how many dash outline points it emitted; its last argument is half a
        // device pixel expressed in user units.
        int demands = _stroker.Stroke(
            _flat, _strokePoly,
            (float)width, gs.Cap, gs.Join, gs.MiterLimit,
            gs.Dash, gs.DashPhase, unitTol,
            (float)(0.5 / sx));
        if (demands > 0) ChargeDashes(demands);

        // The outline is mapped to device space and filled with the nonzero rule, since stroke
        // outlines overlap themselves.
        _strokePoly.Transform(ctm);
        FillFlat(_strokePoly, evenOdd: false);
    }

    private void ApplyClip(bool evenOdd)
    {
        // Collecting runs never change the ClipRegion; they may only record the clip as bounding
        // boxes.
        if (Collecting)
        {
            // Reading order needs the real clip to tell replacement glyphs
            // from drawn paint, and surveys need it to report what a paint
            // mask actually shows; without either consumer it is discarded,
            // since it can only hide extracted glyphs or images.
            if (_text?.Fills is not null || _images?.Clips == true)
                _gs.ClipBoxes = AddClipBoxes(_gs.ClipBoxes);
            return;
        }
        var m = _gs.Ctm;
        if (_path.IsEmpty)
        {
            _gs.Clip = new ClipRegion(0, 0, 0, 0, null, 0, 0, 0);    // W n over an empty path
            return;
        }
        // An axis-aligned rectangle clip is sorted and rounded to whole pixels: corners x 10.4 and
        // 20.6 give columns 10 to 21.
        if (_path.IsSingleRect && m.IsAxisAligned)
        {
            var (x0, y0) = m.Apply(_path.RectX, _path.RectY);
            var (x1, y1) = m.Apply(_path.RectX + _path.RectW, _path.RectY + _path.RectH);
            if (x0 > x1) (x0, x1) = (x1, x0);
            if (y0 > y1) (y0, y1) = (y1, y0);
            _gs.Clip = _gs.Clip.IntersectRect(
                (int)Math.Round(x0), (int)Math.Round(y0), (int)Math.Round(x1), (int)Math.Round(y1));
            return;
        }
        // Any other path is flattened and intersected as a rasterized region.
        _flat.Flatten(_path, m, Tolerance);
        _gs.Clip = _gs.Clip.IntersectPath(_flat, evenOdd, _raster);
    }

    // ExtGState ---------------------------------------------------------------

    private void ApplyExtGState(string name, PdfDict? res)
    {
        // Unknown keys are ignored, and entries are applied in dictionary order.
        var gs = _file.GetDict(_file.GetDict(res, "ExtGState"), name);
        if (gs is null) return;
        foreach (var (key, value) in gs.Entries)
        {
            var v = _file.Resolve(value);
            switch (key)
            {
                // A non-numeric LW keeps the current width; ML falls back to 10 and CA and ca to 1
                // in the same way.
                case "LW": _gs.LineWidth = (float)_file.Num(v, _gs.LineWidth); break;
                case "LC": _gs.Cap = (LineCap)(byte)Math.Clamp(_file.GetIntValue(v), 0, 2); break;
                case "LJ": _gs.Join = (LineJoin)(byte)Math.Clamp(_file.GetIntValue(v), 0, 2); break;
                case "ML": _gs.MiterLimit = (float)Math.Max(1.0, _file.Num(v, 10)); break;
                case "D":
                    // D must be [dashArray phase]; any other shape leaves the dash alone.
                    if (v is not PdfArray pa || pa.Count < 2) break;
                    if (_file.Resolve(pa[0]) is not PdfArray da) break;
                    _gs.Dash = da.Count == 0 ? null : da.Items.Select(x => (float)_file.Num(x)).ToArray();
                    _gs.DashPhase = (float)_file.Num(pa[1]);
                    break;
                // Opacities are clamped to 0..1, so 1.5 becomes 1.
                case "CA": _gs.StrokeAlpha = (float)Math.Clamp(_file.Num(v, 1), 0, 1); break;
                case "ca": _gs.FillAlpha = (float)Math.Clamp(_file.Num(v, 1), 0, 1); break;
                case "BM":
                {
                    // An array lists fallbacks in preference order; the first
                    // mode this renderer knows wins.
                    BlendMode? bm = null;
                    if (v is PdfArray bmArr)
                    {
                        for (int i = 0; i < bmArr.Count && bm is null; i++)
                            bm = ParseBlendMode(_file.Resolve(bmArr[i]) as PdfName);
                    }
                    else bm = ParseBlendMode(v as PdfName);
                    _gs.Blend = bm ?? BlendMode.Normal;
                    break;
                }
                case "SMask":
                {
                    // SMask /None removes the mask; any other non-dictionary value leaves it
                    // unchanged.
                    if (v is PdfName nm && nm.Value == "None") { _gs.SoftMask = null; break; }
                    if (v is not PdfDict smd) break;
                    // The mask is rendered immediately, with the CTM current when gs runs, and
                    // stored as per-pixel coverage.
                    _gs.SoftMask = BuildSoftMask(smd);
                    break;
                }
                case "Font":
                {
                    // Font takes the form [fontDict size], with size 1 when the second entry is
                    // not a number.
                    if (v is PdfArray fa && fa.Count >= 2 && _file.Resolve(fa[0]) is PdfDict fd)
                    {
                        _gs.Font = _cache.GetFont(_file, fd);
                        _gs.FontSize = _file.Num(fa[1], 1);
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Unknown names yield null, which the BM handler turns into Normal once no alternative
    /// matches.
    /// </summary>
    private static BlendMode? ParseBlendMode(PdfName? name) => name?.Value switch
    {
        "Normal" or "Compatible" => BlendMode.Normal,
        "Multiply" => BlendMode.Multiply,
        "Screen" => BlendMode.Screen,
        "Overlay" => BlendMode.Overlay,
        "Darken" => BlendMode.Darken,
        "Lighten" => BlendMode.Lighten,
        "ColorDodge" => BlendMode.ColorDodge,
        "ColorBurn" => BlendMode.ColorBurn,
        "HardLight" => BlendMode.HardLight,
        "SoftLight" => BlendMode.SoftLight,
        "Difference" => BlendMode.Difference,
        "Exclusion" => BlendMode.Exclusion,
        "Hue" => BlendMode.Hue,
        "Saturation" => BlendMode.Saturation,
        "Color" => BlendMode.Color,
        "Luminosity" => BlendMode.Luminosity,
        _ => null,
    };

    // XObjects ----------------------------------------------------------------

    private void DoXObject(string name, PdfDict? res)
    {
        var xo = _file.GetStream(_file.GetDict(res, "XObject"), name);
        if (xo is null) return;
        // An XObject whose own OC entry is off is skipped whatever its subtype.
        if (_oc is not null && xo["OC"] is { } oc && !_oc.IsVisible(_file.Resolve(oc))) return;
        switch (_file.GetName(xo, "Subtype"))
        {
            case "Image":
                // Images are skipped while hidden and in text runs; forms still run below, their
                // content gated by _hidden.
                if (_hidden > 0 || _text is not null) break;
                if (_images is not null)
                    _images.Add(xo, xo, null, res, _gs.Ctm, new ClipBoxes(_gs.ClipBoxes).Bounds());
                else DrawImageXObject(xo, res);
                break;
            case "Form":
                RunForm(xo, res);
                break;
            default:
                // An unrecognized subtype that has a BBox is run as a form.
                if (xo["BBox"] is not null)
                    RunForm(xo, res);
                break;
        }
    }

    /// <summary>
    /// extra is applied after the form's Matrix and before the CTM, so a point maps through Matrix,
    /// then extra, then the CTM; annotations use it to fit appearances.
    /// </summary>
    private void RunForm(PdfStream form, PdfDict? parentRes, Matrix? extra = null)
    {
        if (_depth >= MaxDepth) return;
        // Each form run costs a few operations, so a page with a million
        // form calls still reaches the budget.
        if ((_ops += FormCost) > MaxOperations) throw new BudgetExceeded();
        var data = SafeDecode(form);
        if (data.Length == 0) return;

        // A form without Resources uses its caller's.
        var resources = _file.GetDict(form, "Resources") ?? parentRes;
        var savedGs = _gs;
        // The caller's state and any path under construction are set aside, so a form invoked
        // mid-path leaves that path intact.
        var savedPath = _path.IsEmpty ? null : _path.Clone();
        _gs = _gs.Clone();
        _path.Clear();
        try
        {
            var matrix = Matrix.FromArray(_file.GetNumbers(form, "Matrix"));
            if (extra is { } e) matrix = matrix.Multiply(e);
            _gs.Ctm = matrix.Multiply(_gs.Ctm);

            // Patterns painted inside the form are anchored at the form's
            // own space; the caller's anchor comes back once the form is done.
            var tileBase = _patternBase;

            var bbox = _file.GetNumbers(form, "BBox");
            // The BBox clips the form in its own space, on the cleared path so nothing else joins
            // the clip; in collecting runs it becomes another clip-box level instead.
            if (bbox is { Length: >= 4 })
            {
                _path.Rect(Math.Min(bbox[0], bbox[2]), Math.Min(bbox[1], bbox[3]),
                           Math.Abs(bbox[2] - bbox[0]), Math.Abs(bbox[3] - bbox[1]));
                ApplyClip(false);
                _path.Clear();
            }

            var group = _file.GetDict(form, "Group");
            // A transparency group is composited separately only when that can change the result:
            // fill alpha below 1, a soft mask, a non-normal blend or an isolated group, and only
            // when painting visible content; otherwise its operators run inline.
            if (group is not null && _file.GetName(group, "S") == "Transparency"
                && ((_gs.FillAlpha < 1f || _gs.SoftMask is not null
                    || _gs.Blend != BlendMode.Normal || _file.GetBool(group, "I", false))
                    && _hidden == 0 && !Collecting))
            {
                RenderGroup(data, resources);
            }
            else
            {
                _patternBase = _gs.Ctm;
                RunContent(data, resources);
            }
            // The caller's pattern anchor is restored on normal exit; the saved state returns in
            // finally.
            _patternBase = tileBase;
        }
        finally
        {
            _gs = savedGs;
            _path.Clear();
            savedPath?.AppendTransformed(_path, Matrix.Identity);
        }
    }

    /// <summary>
    /// Composite a transparency group: its content is painted at full opacity
    /// onto a transparent layer, which is then clipped, masked and
    /// alpha-blended as one object.
    /// </summary>
    private void RenderGroup(byte[] data, PdfDict? res)
    {
        // The clip is captured before the content runs, since the composite is limited to it.
        var clip = _gs.Clip;
        if (clip.IsEmpty) return;
        ChargeLayer();
        float alpha = _gs.FillAlpha;
        var blend = _gs.Blend;
        var smask = _gs.SoftMask;

        // The layer matches the canvas size and starts fully transparent.
        var layer = new Canvas(_canvas.Width, _canvas.Height, 0);
        var target = _canvas;
        var smPatternBase = _patternBase;
        _canvas = layer;
        // Content inside the group paints at full opacity: with ca 0.5 outside, two overlapping
        // opaque squares show a uniform 50 percent, not a darker overlap.
        _gs.FillAlpha = _gs.StrokeAlpha = 1f;
        _gs.Blend = BlendMode.Normal;
        _gs.SoftMask = null;
        _patternBase = _gs.Ctm;
        try { RunContent(data, res); }
        finally { _canvas = target; _patternBase = smPatternBase; }

        var pnt = _painter;
        pnt.Canvas = _canvas;
        pnt.Clip = clip;
        pnt.Alpha = (int)(alpha * 255f + 0.5f);
        pnt.Blend = blend;
        pnt.SoftMask = smask;
        pnt.Shader = new CanvasShader(layer);
        // The layer is composited through a CanvasShader over the clip's bounding rectangle with
        // the group's alpha, blend mode and soft mask.
        pnt.FillRect(clip.X0, clip.Y0, clip.X1, clip.Y1);
        pnt.Shader = null;
    }

    /// <summary>
    /// Transparency flattening costs real time even when no pixel changes:
    /// every page-sized layer is charged against the budget, so a hostile
    /// file cannot avoid the cap with nested groups and soft masks.
    /// </summary>
    private void ChargeLayer()
    {
        _cancel.ThrowIfCancellationRequested();
        if ((_ops += (long)_canvas.Width * _canvas.Height / LayerPixelsPerOperation) > MaxOperations)
            throw new BudgetExceeded();
    }

    /// <summary>
    /// Dash segmentation can emit an enormous number of points for a long
    /// path with a short pattern; they are charged against the page's
    /// operation budget.
    /// </summary>
    private void ChargeDashes(int outlinePoints)
    {
        _cancel.ThrowIfCancellationRequested();
        if ((_ops += outlinePoints / DashPointsPerOperation) > MaxOperations)
            throw new BudgetExceeded();
    }

    /// <summary>
    /// Private, and caught only in RenderPage, so it unwinds every nested run.
    /// </summary>
    private sealed class BudgetExceeded : Exception;

    /// <summary>
    /// Returns one coverage byte per canvas pixel, or null meaning no mask, which is also what
    /// collecting runs and over-deep nesting get.
    /// </summary>
    private byte[]? BuildSoftMask(PdfDict sm)
    {
        if (Collecting) return null;
        var g = _file.GetStream(sm, "G");
        if (g is null) return null;
        if (_softMaskDepth >= MaxSoftMaskDepth) return null;
        ChargeLayer();

        // Any subtype other than Alpha is treated as luminosity.
        bool luminosity = _file.GetName(sm, "S") != "Alpha";
        uint backdrop = 0;
        if (luminosity)
        {
            // Luminosity masks start from the BC backdrop, converted through the group's colour
            // space (RGB by default) and made opaque; alpha masks start fully transparent.
            var cs = ColorSpace.Parse(_file, _file.GetDict(g, "Group")?["CS"]) ?? ColorSpace.RgbSpace;
            if (_file.GetNumbers(sm, "BC") is { } bc && bc.Length >= cs.Components)
                backdrop = cs.ToRgb(bc.Select(x => (float)x).ToArray());
            backdrop |= 0xFF000000u;
        }

        var layer = new Canvas(_canvas.Width, _canvas.Height, backdrop);
        var target = _canvas;
        var savedGs = _gs;
        var smPatternBase = _patternBase;
        _gs = _gs.Clone();
        // The clip is reset to the full canvas so the mask's content is not cut by the clip
        // current at gs time.
        _gs.Clip = new ClipRegion(0, 0, _canvas.Width, _canvas.Height, null, 0, 0, 0);
        _gs.FillAlpha = _gs.StrokeAlpha = 1f;
        _gs.Blend = BlendMode.Normal;
        _gs.SoftMask = null;      // the group paints unmasked; the mask is its shape afterwards
        _canvas = layer;
        _softMaskDepth++;
        // The group runs with its own resources and no parent fallback, under the CTM current when
        // the mask was set.
        try { RunForm(g, null); }
        finally { _softMaskDepth--; _canvas = target; _gs = savedGs; _patternBase = smPatternBase; }

        // Optional transfer function.
        var trObj = _file.Resolve(sm["TR"]);
        // A name such as Identity gives no transfer function, so raw values are used.
        PdfFunction? tr = trObj is PdfName ? null : PdfFunction.Create(_file, trObj);
        byte[]? map = null;
        if (tr is not null)
        {
            // The function is sampled once per byte value at i / 255 into a lookup table.
            map = new byte[256];
            Span<double> din = stackalloc double[1], dout = stackalloc double[1];
            for (int i = 0; i < 256; i++)
            {
                din[0] = i / 255.0;
                tr.Eval(din, dout);
                map[i] = (byte)(Math.Clamp(dout[0], 0, 1) * 255 + 0.5);
            }
        }

        var px = layer.Pixels;
        var coverage = new byte[px.Length];
        for (int i = 0; i < px.Length; i++)
        {
            uint v = px[i];
            // The luminosity weights sum to 256, so a pixel with all three channels at 255 yields
            // (255 * 256) >> 8 = 255 and black yields 0; alpha masks read the top byte.
            int raw = luminosity
                ? ((int)(v & 0xFF) * 77 + (int)((v >> 8) & 0xFF) * 151 + (int)((v >> 16) & 0xFF) * 28) >> 8
                : (int)(v >> 24);
            coverage[i] = map is not null ? map[raw] : (byte)raw;
        }
        return coverage;
    }

    // ----------------------------------------------------------- Annotations

    private void RenderAnnotations(PdfDict page, in Matrix baseCtm)
    {
        var annots = _file.GetArray(page, "Annots");
        if (annots is null) return;
        foreach (var item in annots.Items)
        {
            if (_file.Resolve(item) is not PdfDict annot) continue;
            // Popups are skipped; only annotations with a usable normal appearance are drawn.
            if (_file.GetName(annot, "Subtype") == "Popup") continue;
            int flags = _file.GetInt(annot, "F", 0);
            if ((flags & 0x2) != 0 || (flags & 0x20) != 0) continue;    // Hidden, NoView
            if (_oc is not null && annot["OC"] is { } oc && !_oc.IsVisible(_file.Resolve(oc))) continue;

            var ap = _file.GetDict(annot, "AP");
            var n = _file.Resolve(ap?["N"]);
            PdfStream? appearance = n as PdfStream;
            // A normal appearance that is a dictionary of states is resolved through the
            // annotation's AS entry.
            if (appearance is null && n is PdfDict states && _file.GetName(annot, "AS") is { } state)
                appearance = _file.Resolve(states[state]) as PdfStream;
            if (appearance is null) continue;

            var rect = _file.GetNumbers(annot, "Rect");
            if (rect is not { Length: >= 4 }) continue;
            double rx0 = Math.Min(rect[0], rect[2]), ry0 = Math.Min(rect[1], rect[3]);
            double rx1 = Math.Max(rect[0], rect[2]), ry1 = Math.Max(rect[1], rect[3]);
            // A rectangle with zero width or height is skipped.
            if (rx1 - rx0 <= 0 || ry1 - ry0 <= 0) continue;

            // Fit the appearance box to the annotation rectangle.
            var bbox = _file.GetNumbers(appearance, "BBox");
            // Without a BBox the appearance is assumed to span the rectangle's size at the origin.
            var box = bbox is { Length: >= 4 } ? bbox : [0.0, 0.0, rx1 - rx0, ry1 - ry0];
            var m = Matrix.FromArray(_file.GetNumbers(appearance, "Matrix"));
            double bx0 = double.MaxValue, by0 = double.MaxValue, bx1 = double.MinValue, by1 = double.MinValue;
            // The BBox corners are mapped through the appearance Matrix and their bounding box
            // taken.
            foreach (var (cx, cy) in new[] { (box[0], box[1]), (box[2], box[1]), (box[0], box[3]), (box[2], box[3]) })
            {
                var (tx, ty) = m.Apply(cx, cy);
                bx0 = Math.Min(bx0, tx); by0 = Math.Min(by0, ty); bx1 = Math.Max(bx1, tx); by1 = Math.Max(by1, ty);
            }
            // A transformed box 0..100 by 0..50 fitted into a rectangle 200..300 by 400..425 gives
            // scales 1 and 0.5 and translation (200, 400); a degenerate axis keeps scale 1.
            double sx = bx1 - bx0 > 1e-9 ? (rx1 - rx0) / (bx1 - bx0) : 1, sy = by1 - by0 > 1e-9 ? (ry1 - ry0) / (by1 - by0) : 1;
            var fit = new Matrix(sx, 0, 0, sy, rx0 - bx0 * sx, ry0 - by0 * sy);

            // Each annotation starts from a fresh state with a full-canvas clip, independent of
            // the page content's state.
            _gs = new GraphicsState { Clip = new ClipRegion(0, 0, _canvas.Width, _canvas.Height, null, 0, 0, 0), Ctm = baseCtm };
            _patternBase = baseCtm;
            // The listed exceptions skip only this annotation; BudgetExceeded still reaches
            // RenderPage.
            try { RunForm(appearance, null, fit); }
            catch (Exception e) when (e is InvalidCastException or IndexOutOfRangeException or ArgumentException
                or NullReferenceException or PdfFormatException)
            {
                // One broken appearance never spoils the page.
            }
        }
    }

    /// <summary>
    /// A font missing from the resources yields null.
    /// </summary>
    private PdfFont? LoadFont(string name, PdfDict? res)
    {
        var dict = _file.GetDict(_file.GetDict(res, "Font"), name);
        return dict is null ? null : _cache.GetFont(_file, dict);
    }

    // Images ------------------------------------------------------------------

    private void DrawImageXObject(PdfStream xobj, PdfDict? res)
    {
        if (_gs.Clip.IsEmpty) return;
        // Decoded XObject images are cached per stream in the RenderCache; inline images are
        // decoded on every use.
        var img = _cache.GetImage(xobj, () => DecodeImage(xobj, null, res, inline: false));
        if (img is not null) DrawImage(img);
    }

    private void DrawInlineImage(PdfDict dict, byte[] data, PdfDict? res)
    {
        if (_gs.Clip.IsEmpty) return;
        var img = DecodeImage(dict, data, res, inline: true);
        if (img is not null) DrawImage(img);
    }

    private DecodedImage? DecodeImage(PdfDict dict, byte[]? inlineData, PdfDict? res, bool inline)
    {
        try
        {
            // The decoder gets the inline bytes, or else the stream's raw data, or an empty array.
            return PdfImageDecoder.Decode(_file, dict, inlineData ?? (dict as PdfStream)?.RawData ?? [],
                false, res, inline);
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or PdfFormatException
                                   or IndexOutOfRangeException or ArgumentException or OverflowException
                                   or InvalidCastException)
        {
            return null;
        }
    }

    private void DrawImage(DecodedImage img)
    {
        // Stencil masks paint with the fill colour, so they need it set up.
        if (!SetupPaint(false) && img.Stencil is not null) return;
        // Non-stencil images paint with their own colours, so only hidden content or zero fill
        // alpha stops them.
        if (img.Stencil is null && (_hidden > 0 || _gs.FillAlpha <= 0)) return;
        if (img.Stencil is null)
        {
            // Images paint with their own sampling shader; the painter only
            // needs the target, clip, alpha, blend mode and soft mask.
            _painter.Canvas = _canvas;
            _painter.Clip = _gs.Clip;
            _painter.Alpha = (int)(Math.Clamp(_gs.FillAlpha, 0f, 1f) * 255f + 0.5f);
            _painter.Blend = _gs.Blend;
            _painter.SoftMask = _gs.SoftMask;
        }

        var ctm = _gs.Ctm;
        if (!ctm.TryInvert(out var inverse)) return;

        // Halve the image while it is more than twice the size it covers on
        // the device.
        var (scaleX, scaleY) = (Math.Sqrt(ctm.A * ctm.A + ctm.B * ctm.B), Math.Sqrt(ctm.C * ctm.C + ctm.D * ctm.D));
        // Halving runs while both sides exceed twice the device size plus one: a 4000 pixel side
        // drawn 500 pixels wide goes to 2000, then 1000, where 1000 is no longer above 1001.
        while (img.Width > 2 * scaleX + 1 && img.Height > 2 * scaleY + 1 && img.Width > 1 && img.Height > 1)
            img = img.Half();

        // Set for images magnified at least threefold on both axes that do
        // not ask for interpolation.
        bool needsBox = !img.Interpolate && scaleX / img.Width >= 3 && scaleY / img.Height >= 3;

        // A stencil paints with the fill set up by SetupPaint, colour or pattern shader, which the
        // image shader wraps; other images ignore both.
        var shaderForImage = img.Stencil is not null ? _painter.Shader : null;
        uint fill = _painter.Color;
        _painter.Shader = new ImageShader(img, inverse, needsBox, img.Stencil is not null, fill, shaderForImage);

        // Under an axis-aligned CTM the image's unit square maps to a rectangle given by two
        // corners.
        if (ctm.IsAxisAligned)
        {
            var (x0, y0) = ctm.Apply(0, 0);
            var (x1, y1) = ctm.Apply(1, 1);
            _painter.FillRect((float)x0, (float)y0, (float)x1, (float)y1);
        }
        else
        {
            // Rotated or sheared matrices go through the rasterizer with the
            // image's unit square as a quad.
            _flat.Clear();
            _flat.BeginContour();
            foreach (var (ux, uy) in new[] { (0.0, 0.0), (1, 0), (1, 1), (0, 1) })
            {
                var (dx, dy) = ctm.Apply(ux, uy);
                _flat.Add((float)dx, (float)dy);
            }
            _flat.CloseContour();
            FillFlat(_flat, evenOdd: false);
        }
        // The image shader is cleared so later paints do not reuse it.
        _painter.Shader = null;
    }

    // ----------------------------------------------------------- Rulings

    /// <summary>
    /// Hand a painted path's segments and boxes to the text collector: strokes
    /// give horizontal and vertical rules, fills give filled rectangles per
    /// subpath.
    /// </summary>
    private void CollectRules(bool stroke)
    {
        // Walks the path verbs as move (one point, opens a subpath), line (one point), curve
        // (three points) and close (back to the start), mapping points to device space; a final
        // pass with verb 0 flushes the last subpath.
        var rules = _text!;
        var gs = _gs;
        if (_hidden > 0 || (stroke ? gs.StrokeAlpha : gs.FillAlpha) <= 0) return;
        var ctm = gs.Ctm;
        bool plainPaint = (stroke ? gs.StrokeSpace : gs.FillSpace) is not PatternSpace;
        uint color = stroke ? gs.StrokeRgb : gs.FillRgb;
        // Line width is scaled by the square root of the CTM's determinant: width 1 under a
        // uniform scale of 2 becomes 2.
        double width = gs.LineWidth * Math.Sqrt(Math.Abs(ctm.A * ctm.D - ctm.B * ctm.C));
        var verbs = _path.Verbs;
        var points = _path.Points;
        int p = 0;
        double startX = 0, startY = 0, lastX = 0, lastY = 0;
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        bool open = false;
        double curveLength = 0;
        bool straight = true;
        int fillsBase = rules.Fills?.Count ?? 0;
        for (int i = 0; i <= verbs.Count; i++)
        {
            byte v = i < verbs.Count ? verbs[i] : (byte)0;
            double x, y;
            if (v == 0)
            {
                // Only fills record a box, when the next subpath begins or the path ends.
                if (open && !stroke)
                    AddFilledRule(rules, minX, minY, maxX, maxY, color, plainPaint && straight,
                        new ClipBoxes(gs.ClipBoxes), curveLength / 8);
                if (i == verbs.Count) break;
                curveLength = 0;
                straight = true;
                (startX, startY) = ctm.Apply(points[p], points[p + 1]);
                p += 2;
                lastX = startX; lastY = startY;
                minX = maxX = startX; minY = maxY = startY;
                open = true;
                continue;
            }
            switch (v)
            {
                case 1:
                    (x, y) = ctm.Apply(points[p], points[p + 1]);
                    p += 2;
                    break;
                case 2:
                {
                    var (endX, endY) = ctm.Apply(points[p + 4], points[p + 5]);
                    // Curves add their chord's horizontal plus vertical distance; four 10 by 10
                    // corner arcs total 80, which becomes a corner radius of 80 / 8 = 10, capped
                    // at half the box's shorter side.
                    curveLength += Math.Abs(endX - lastX) + Math.Abs(endY - lastY);
                    for (int k = 0; k < 6; k += 2)
                    {
                        var (cx, cy) = ctm.Apply(points[p + k], points[p + k + 1]);
                        minX = Math.Min(minX, cx); minY = Math.Min(minY, cy);
                        maxX = Math.Max(maxX, cx); maxY = Math.Max(maxY, cy);
                    }
                    lastX = endX; lastY = endY;
                    p += 6;
                    // Curves neither produce stroked rules nor count against straightness.
                    continue;
                }
                default:
                    x = startX; y = startY;
                    break;
            }
            if (stroke)
                AddStrokedRule(rules, lastX, lastY, x, y, color, width, gs.Dash is { Length: > 0 });
            // A segment moving more than half a unit on both axes marks the subpath non-straight,
            // so its box is not recorded as a page fill.
            if (Math.Abs(x - lastX) > 0.5 && Math.Abs(y - lastY) > 0.5) straight = false;
            minX = Math.Min(minX, x); minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
            lastX = x; lastY = y;
        }
        // Only the fills this path added are checked for frames.
        if (rules.Fills is not null) DropFrames(rules.Fills, fillsBase);
    }

    /// <summary>
    /// Fills added by one path that nest inside one another draw a frame
    /// rather than solid boxes; both the outer and the inner ones are dropped.
    /// </summary>
    private static void DropFrames(List<PageFill> fills, int start)
    {
        int added = fills.Count - start;
        // Checking is quadratic, so only 2 to 64 new fills are compared.
        if (added < 2 || added > 64) return;
        var drop = new bool[added];
        for (int i = start; i < fills.Count; i++)
        {
            for (int j = start; j < fills.Count; j++)
            {
                var outer = fills[i];
                var inner = fills[j];
                // An outer box 0,0..100,100 and an inner 2,2..98,98 mark each other, and both are
                // dropped.
                if (i != j && outer.X0 <= inner.X0 + 0.01 && outer.Y0 <= inner.Y0 + 0.01
                    && outer.X1 >= inner.X1 - 0.01 && outer.Y1 >= inner.Y1 - 0.01)
                    drop[i - start] = drop[j - start] = true;
            }
        }
        // Removal runs from the end so earlier indices stay valid.
        for (int i = fills.Count - 1; i >= start; i--)
            if (drop[i - start]) fills.RemoveAt(i);
    }

    /// <summary>
    /// Record a filled rectangle: small near-square boxes become bullets,
    /// thin bars become rules, and larger boxes contribute their top and
    /// bottom edges and, when plain and visible at their centre, a page fill.
    /// </summary>
    private static void AddFilledRule(TextCollector rules, double x0, double y0, double x1, double y1,
        uint color, bool plain, in ClipBoxes clip, double radius)
    {
        double width = x1 - x0, height = y1 - y0;
        // A box 4 by 3 is near-square and, if within MaxBullet, becomes a bullet.
        if (width >= 1.5 && width <= TextCollector.MaxBullet && height >= 1.5 && height <= TextCollector.MaxBullet && width <= 2 * height && height <= 2 * width)
            rules.AddBullet(x0, y0, x1, y1);
        // A 200 by 1 box passes the width over twice the height test and, with 1 within
        // MaxRuleThickness, becomes a horizontal rule at its middle y with thickness 1; it is too
        // thin to give the edges below.
        if (width >= height && height <= TextCollector.MaxRuleThickness && width > 2 * height && width >= 2)
            rules.AddRule(new PageRule(true, (y0 + y1) / 2, x0, x1, false, color, height, false));
        else if (height > width && width <= TextCollector.MaxRuleThickness && height > 2 * width && height >= 2)
            rules.AddRule(new PageRule(false, (x0 + x1) / 2, y0, y1, false, color, width, false));

        // A larger box serves as two horizontal edges; a plain fill whose
        // centre the clip keeps is recorded as a page fill as well.
        if (width > 3 && height > 3)
        {
            rules.AddRule(new PageRule(true, y0, x0, x1, true, 0, 0, false));
            rules.AddRule(new PageRule(true, y1, x0, x1, true, 0, 0, false));
            if (plain && clip.Paints((x0 + x1) / 2, (y0 + y1) / 2))
                rules.AddFill(new PageFill(x0, y0, x1, y1, color, Math.Min(radius, Math.Min(width, height) / 2)));
        }
    }

    /// <summary>
    /// Record a stroked segment that runs horizontally or vertically as a rule.
    /// </summary>
    private static void AddStrokedRule(TextCollector rules, double ax, double ay, double bx, double by,
        uint color, double width, bool dashed)
    {
        // A segment from (10, 100) to (60, 100.3) is within half a unit of level and at least 2
        // long, so it becomes a horizontal rule at y 100.15 spanning 10 to 60.
        double dx = Math.Abs(bx - ax), dy = Math.Abs(by - ay);
        if (dy <= 0.5 && dx >= 2)
            rules.AddRule(new PageRule(true, (ay + by) / 2, Math.Min(ax, bx), Math.Max(ax, bx), false, color, width, dashed));
        else if (dx <= 0.5 && dy >= 2)
            rules.AddRule(new PageRule(false, (ax + bx) / 2, Math.Min(ay, by), Math.Max(ay, by), false, color, width, dashed));
    }

    /// <summary>
    /// Add the device bounds of each subpath of the clipping path as one more
    /// clip level, for collecting runs that track clips as boxes.
    /// </summary>
    private (double X0, double Y0, double X1, double Y1)[][]? AddClipBoxes((double X0, double Y0, double X1, double Y1)[][]? boxes)
    {
        // At most 32 levels and 64 boxes per level are kept; beyond that the boxes pass through
        // unchanged.
        if (_path.IsEmpty || boxes is { Length: >= 32 }) return boxes;
        var ctm = _gs.Ctm;
        var verbs = _path.Verbs;
        var points = _path.Points;
        var added = new List<(double X0, double Y0, double X1, double Y1)>();
        double bx0 = 0, by0 = 0, bx1 = 0, by1 = 0;
        int p = 0;
        bool any = false;
        for (int i = 0; i <= verbs.Count; i++)
        {
            byte v = i < verbs.Count ? verbs[i] : (byte)0;
            // Points consumed per verb: one for a move or line, three for a curve, none for a
            // close.
            int pts = v switch { 0 or 1 => 1, 2 => 3, _ => 0 };
            if (v == 0)
            {
                if (any && added.Count < 64) added.Add((bx0, by0, bx1, by1));
                if (i == verbs.Count) break;
                any = false;
            }
            for (int k = 0; k < pts; k++)
            {
                var (x, y) = ctm.Apply(points[p], points[p + 1]);
                if (!any) { bx0 = bx1 = x; by0 = by1 = y; any = true; }
                else
                {
                    if (x < bx0) bx0 = x; else if (x > bx1) bx1 = x;
                    if (y < by0) by0 = y; else if (y > by1) by1 = y;
                }
                p += 2;
            }
        }
        if (added.Count == 0) return boxes;
        // A new array is built instead of modifying the old one, so states saved by q keep the
        // levels they had.
        var next = new (double X0, double Y0, double X1, double Y1)[(boxes?.Length ?? 0) + 1][];
        boxes?.CopyTo(next, 0);
        next[^1] = added.ToArray();
        return next;
    }

    /// <summary>Device bounds of a path's points, for shadings that paint only the filled area.</summary>
    private static (int X0, int Y0, int X1, int Y1)? DeviceBounds(PathData path, in Matrix ctm)
    {
        // Control points are included, so the bounds can only be larger than the curve itself.
        var pts = path.Points;
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        for (int i = 0; i + 1 < pts.Count; i += 2)
        {
            var (x, y) = ctm.Apply(pts[i], pts[i + 1]);
            x0 = Math.Min(x0, x); x1 = Math.Max(x1, x); y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
        }
        // NaN or infinite coordinates yield null, which leaves the mesh area bounded by the clip
        // alone.
        if (!(x0 <= x1 && y0 <= y1) || !double.IsFinite(x0) || !double.IsFinite(x1)
            || !double.IsFinite(y0) || !double.IsFinite(y1)) return null;
        // A small margin keeps the anti-aliased edge inside the bounds.
        return (Floor(x0), Floor(y0), Ceil(x1), Ceil(y1));
    }

    // ----------------------------------------------------------- Shadings

    private void PaintShadingOperator(string name, PdfDict? res)
    {
        var sh = _file.Resolve(_file.GetDict(res, "Shading")?[name]) as PdfDict;
        if (sh is null || _gs.Clip.IsEmpty) return;
        // The shading's space is the current user space.
        var shader = CreateShadingShader(sh, _gs.Ctm, usePatternBackground: false);
        if (shader is null) return;
        var pnt = _painter;
        pnt.Canvas = _canvas;
        pnt.Clip = _gs.Clip;
        pnt.Alpha = (int)(Math.Clamp(_gs.FillAlpha, 0f, 1f) * 255f + 0.5f);
        pnt.Blend = _gs.Blend;
        pnt.SoftMask = _gs.SoftMask;
        pnt.Shader = shader;
        // A BBox limits the shading to that rectangle; otherwise it covers the clip's bounding
        // rectangle.
        if (_file.GetNumbers(sh, "BBox") is { Length: >= 4 } bb)
        {
            var p = new PathData();
            p.Rect(Math.Min(bb[0], bb[2]), Math.Min(bb[1], bb[3]), Math.Abs(bb[2] - bb[0]), Math.Abs(bb[3] - bb[1]));
            _flat.Flatten(p, _gs.Ctm, Tolerance);
            FillFlat(_flat, false);
        }
        else
        {
            var clip = _gs.Clip;
            pnt.FillRect(clip.X0, clip.Y0, clip.X1, clip.Y1);
        }
        pnt.Shader = null;
    }

    private IShader? CreatePatternShader(PdfObject pattern, bool stroke)
    {
        if (pattern is not PdfDict pd) return null;
        // The pattern is anchored at _patternBase, so cm operators after the page, form or tile
        // began do not move it.
        var m = Matrix.FromArray(_file.GetNumbers(pd, "Matrix")).Multiply(_patternBase);

        // PatternType 2 is a shading pattern; anything else is treated as a tiling pattern, which
        // must be a stream.
        if (_file.GetInt(pd, "PatternType", 1) == 2)
        {
            var shDict = _file.GetDict(pd, "Shading");
            return shDict is null ? null : CreateShadingShader(shDict, m, usePatternBackground: true);
        }

        if (pattern is not PdfStream ps) return null;
        uint rgb = stroke ? _gs.StrokeRgb : _gs.FillRgb;
        bool uncolored = _file.GetInt(pd, "PaintType", 1) == 2;
        // Uncolored tiles are baked with the paint colour, so each colour gets its own entry.
        var key = (pattern, Q4(m.A), Q4(m.B), Q4(m.C), Q4(m.D), uncolored ? rgb : 0u);
        _tiles ??= new();
        // A hit counts only when SameOrigin accepts the new matrix; otherwise the tile is rebuilt
        // and replaces the entry, and a failed build is retried next time.
        if (_tiles.TryGetValue(key, out var cached) && cached is not null && cached.SameOrigin(m))
            return cached;
        var built = BuildTile(ps, m, uncolored, rgb);
        _tiles[key] = built;
        return built;
    }

    private static int Q4(double v) => (int)Math.Round(v * 4096);

    /// <summary>
    /// Rasterize one pattern cell into a tile canvas; the shader repeats it
    /// across the fill by the pattern's steps.
    /// </summary>
    private TileShader? BuildTile(PdfStream ps, in Matrix m, bool uncolored, uint rgb)
    {
        // A degenerate cell or too deep nesting yields no tile, and the fill
        // then paints nothing.
        if (_depth >= MaxDepth - 2) return null;
        var bbox = _file.GetNumbers(ps, "BBox");
        if (bbox is not { Length: >= 4 }) return null;
        double bx0 = Math.Min(bbox[0], bbox[2]), by0 = Math.Min(bbox[1], bbox[3]);
        double bxw = Math.Abs(bbox[2] - bbox[0]), byh = Math.Abs(bbox[3] - bbox[1]);
        // Steps default to the BBox size, and a zero step also falls back to it; if both are zero
        // no tile is built.
        double xStep = Math.Abs(_file.GetNumber(ps, "XStep", bxw));
        double yStep = Math.Abs(_file.GetNumber(ps, "YStep", byh));
        if (xStep < 1e-9) xStep = bxw;
        if (yStep < 1e-9) yStep = byh;
        if (xStep < 1e-9 || yStep < 1e-9) return null;

        double sx = Math.Sqrt(m.A * m.A + m.B * m.B);
        double sy = Math.Sqrt(m.C * m.C + m.D * m.D);
        // A step of 10 user units under a scale of 3 gives a tile 30 pixels wide.
        int tw = (int)Math.Ceiling(xStep * sx);
        int th = (int)Math.Ceiling(yStep * sy);
        if (tw > MaxTileSize || th > MaxTileSize) { tw = Math.Min(tw, MaxTileSize); th = Math.Min(th, MaxTileSize); }
        tw = Math.Max(tw, 1); th = Math.Max(th, 1);

        if (!m.TryInvert(out var inv)) return null;

        // Pattern space flips to y-down at origin (-bbox.x * tw / xStep,
        // (by0 + yStep) * th / yStep): tile pixel (0,0) is the top-left
        // corner of the cell.
        var tileCtm = new Matrix(tw / xStep, 0, 0, -th / yStep,
                                 -bx0 * tw / xStep, (by0 + yStep) * th / yStep);

        var tile = new Canvas(tw, th, 0);
        byte[] content = SafeDecode(ps);
        var res = _file.GetDict(ps, "Resources");
        var savedGs = _gs;
        var savedCanvas = _canvas;
        var savedPatternBase = _patternBase;
        var savedPath = _path.IsEmpty ? null : _path.Clone();
        bool savedIgnoreColor = _ignoreColor;
        int savedHidden = _hidden;
        try
        {
            _canvas = tile;
            _hidden = 0;        // well-formed marks close inside the tile
            // A BBox larger than the step spills over from neighbouring
            // cells, so up to two earlier copies per axis are drawn as well.
            int ox = Math.Min(3, (int)Math.Ceiling(bxw / xStep - 1e-9));
            int oy = Math.Min(3, (int)Math.Ceiling(byh / yStep - 1e-9));
            for (int dy = -Math.Max(0, oy - 1); dy <= 0; dy++)
            {
                for (int dx = -Math.Max(0, ox - 1); dx <= 0; dx++)
                {
                    var tileDevice = Matrix.Translation(dx * xStep, dy * yStep).Multiply(tileCtm);
                    _gs = new GraphicsState
                    {
                        Clip = new ClipRegion(0, 0, tw, th, null, 0, 0, 0),
                        Ctm = tileDevice,
                    };
                    // Uncolored tiles paint in the caller's colour, and the tile's own colour
                    // operators are blocked.
                    if (uncolored)
                    {
                        _gs.FillRgb = _gs.StrokeRgb = rgb;
                        _gs.FillSpace = _gs.StrokeSpace = ColorSpace.RgbSpace;
                        _ignoreColor = true;
                    }
                    else _ignoreColor = false;
                    _patternBase = tileDevice;
                    _path.Clear();
                    // Each copy is clipped to its BBox in its own offset space.
                    _path.Rect(bx0, by0, bxw, byh);
                    ApplyClip(false);
                    _path.Clear();
                    RunContent(content, res);
                }
            }
        }
        finally
        {
            _gs = savedGs;
            _canvas = savedCanvas;
            _patternBase = savedPatternBase;
            _ignoreColor = savedIgnoreColor;
            _hidden = savedHidden;
            _path.Clear();
            savedPath?.AppendTransformed(_path, Matrix.Identity);
        }
        // The shader keeps the tile, the inverse pattern matrix and the steps to repeat the cell
        // across the fill.
        return new TileShader(tile, inv, m, tileCtm, xStep, yStep, bx0, by0);
    }

    /// <summary>
    /// Build the device-space shader for a shading dictionary, or null for
    /// types and colour spaces this renderer does not evaluate.
    /// </summary>
    private IShader? CreateShadingShader(PdfDict shading, in Matrix shadingToDevice, bool usePatternBackground)
    {
        int type = _file.GetInt(shading, "ShadingType", 0);
        // The colour space may be given as ColorSpace or CS; without a usable one nothing is
        // shaded.
        var cs = ColorSpace.Parse(_file, shading["ColorSpace"] ?? shading["CS"]);
        if (cs is null) return null;
        // The function may be absent; the shader types receive null then.
        var fn = PdfFunction.Create(_file, _file.Resolve(shading["Function"]));
        if (!shadingToDevice.TryInvert(out var inverse)) return null;

        uint backdrop = 0;
        // Background is honoured only for shading patterns, never for the sh operator.
        if (usePatternBackground && _file.GetNumbers(shading, "Background") is { } bg && bg.Length >= cs.Components)
            backdrop = cs.ToRgb(bg.Select(x => (float)x).ToArray()) | 0xFF000000u;

        try
        {
            switch (type)
            {
                case 1:
                    return FunctionShader.Create(_file, shading, cs, fn, inverse, backdrop);
                case 2 or 3:
                    return GradientShader.Create(_file, shading, type, cs, fn, inverse, backdrop);
                case 4 or 5 or 6 or 7:
                {
                    // Mesh shadings are painted up front into a canvas covering
                    // only the clip, narrowed to the filled area when known, so
                    // huge boxes stay bounded work.
                    var clip = _gs.Clip;
                    // The mesh canvas covers the clip within the canvas, further narrowed to the
                    // fill area: a clip spanning 0..800 with a fill area of 100..200 paints a
                    // canvas 100 pixels wide at x 100.
                    int x0 = Math.Max(0, clip.X0), y0 = Math.Max(0, clip.Y0);
                    int x1 = Math.Min(_canvas.Width, clip.X1), y1 = Math.Min(_canvas.Height, clip.Y1);
                    if (_fillArea is { } fa)
                    {
                        int ax0 = Math.Max(x0, fa.X0), ay0 = Math.Max(y0, fa.Y0);
                        int ax1 = Math.Min(x1, fa.X1), ay1 = Math.Min(y1, fa.Y1);
                        x0 = ax0; y0 = ay0; x1 = ax1; y1 = ay1;
                    }
                    if (x1 <= x0 || y1 <= y0) return null;
                    var area = new Canvas(x1 - x0, y1 - y0, backdrop);
                    MeshShading.Paint(_file, shading, type, cs, fn, shadingToDevice, area, x0, y0, clip, _canvas.Width, _canvas.Height);
                    // The canvas shader is placed at the area's offset.
                    return new CanvasShader(area, x0, y0, backdrop);
                }
                default:
                    return null;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException or InvalidDataException or PdfFormatException
                                   or ArgumentException or NotSupportedException)
        {
            return null;   // malformed shading data never fails the page
        }
    }

    // ----------------------------------------------------------- Text

    private void NextLine()
    {
        _textMoved = true;
        // With leading 12 the line matrix moves down 12 text-space units.
        _tlm = Matrix.Translation(0, -_gs.Leading).Multiply(_tlm);
        _tm = _tlm;
    }

    private void ShowTextArray(PdfArray arr, PdfDict? res)
    {
        var font = _gs.Font;
        foreach (var item in arr.Items)
        {
            var v = _file.Resolve(item);
            if (v is PdfString s)
            {
                ShowText(s.Bytes, res);
            }
            else if (v is PdfNumber num)
            {
                // Numbers are thousandths of text space: -250 at size 12 gives tx = 3, a move
                // right of 3 times the horizontal scale; vertical fonts move along y instead, so a
                // positive number moves down.
                double tx = -num.Value / 1000.0 * _gs.FontSize;
                if (font is { Vertical: true })
                    _tm = Matrix.Translation(0, tx).Multiply(_tm);
                else
                    _tm = Matrix.Translation(tx * _gs.HScale, 0).Multiply(_tm);
            }
        }
    }

    private void ShowText(byte[] bytes, PdfDict? res)
    {
        var font = _gs.Font;
        // Nothing happens without a font or during an image survey.
        if (font is null || _images is not null) return;
        var gs = _gs;
        int mode = gs.TextRender;
        // Modes 0, 2, 4 and 6 fill and 1, 2, 5 and 6 stroke; 3 draws nothing, and modes 4 to 7 add
        // to the text clip except while collecting.
        bool fillMode = mode is 0 or 2 or 4 or 6;
        bool strokeMode = mode is 1 or 2 or 5 or 6;
        bool clips = mode >= 4 && !Collecting;
        if (clips && _textClip is null) _textClip = new PathData();

        double ts = gs.FontSize, h = gs.HScale;
        // Paint is set up once per string, leaving the painter ready for DrawGlyphCached.
        bool paint = fillMode && _hidden == 0 && SetupPaint(false);
        bool vertical = font.Vertical;
        int pos = 0;
        while (pos < bytes.Length)
        {
            int code = font.NextCode(bytes, ref pos, out bool isSimpleSpace);
            double w0 = font.Width(code);                  // glyph space, /1000
            // The rendering matrix is [size times HScale, 0, 0, size, 0, rise] times the text
            // matrix times the CTM.
            var trm = new Matrix(ts * h, 0, 0, ts, 0, gs.Rise)
                .Multiply(_tm).Multiply(gs.Ctm);

            double endXg = 0, endYg = 0, w1 = 0;
            // Vertical fonts shift the origin by minus the glyph's position vector returned by
            // VerticalMetrics.
            if (vertical)
            {
                (w1, endXg, endYg) = font.VerticalMetrics(code);
                var disp = Matrix.Translation(-endXg, -endYg);
                var dm = new Matrix(ts * h, 0, 0, ts, 0, gs.Rise);
                disp = disp.Multiply(dm);
                disp = disp.Multiply(_tm);
                trm = disp.Multiply(gs.Ctm);
            }

            if (_text is not null)
            {
                // Text runs record the glyph and draw nothing.
                if (_hidden == 0) CollectGlyph(font, code, w0, w1, vertical);
            }
            else if (font.Kind == FontKind.Type3)
            {
                // Type 3 glyphs run their procedure whenever the mode fills or strokes.
                if (_hidden == 0 && (fillMode || strokeMode)) DrawType3Glyph(font, code, trm, res);
            }
            else if (font.Source is { } src && (fillMode || strokeMode || clips))
            {
                int gid = font.GlyphId(code);
                var glyphMatrix = font.GlyphMatrix;
                float hs = font.HScale(code);
                // A per-code horizontal scale from the font narrows or widens the glyph outline.
                if (hs != 1) glyphMatrix = glyphMatrix.Multiply(Matrix.Scale(hs, 1));
                var gm = glyphMatrix.Multiply(trm);

                // Plain fills go straight to the glyph cache; a stroke or clip
                // needs the outline itself, so those fall through to the
                // general lookup.
                if (paint && !strokeMode && !clips) DrawGlyphCached(src, gid, gm);
                else
                {
                    var outline = src.GetGlyph(gid);
                    if (outline is not null && !outline.IsEmpty)
                    {
                        if (paint) DrawGlyphCached(src, gid, gm);
                        if (strokeMode && _hidden == 0 && SetupPaint(true))
                        {
                            _glyphPath.Clear();
                            // The stroke outline is built in user space, without the CTM, so
                            // StrokePathData applies the CTM after stroking.
                            var gmStroke = glyphMatrix.Multiply(
                                new Matrix(ts * h, 0, 0, ts, 0, gs.Rise).Multiply(_tm));
                            if (vertical)
                            {
                                var disp = Matrix.Translation(-endXg, -endYg);
                                var dm = new Matrix(ts * h, 0, 0, ts, 0, gs.Rise);
                                disp = disp.Multiply(dm);
                                disp = disp.Multiply(_tm);
                                gmStroke = glyphMatrix.Multiply(disp);
                            }
                            outline.AppendTransformed(_glyphPath, gmStroke);
                            StrokePathData(_glyphPath, gs.Ctm);
                            if (paint) SetupPaint(false);       // restore fill color
                        }
                        // Clip outlines are stored already in device space, which is why
                        // ApplyTextClip flattens them with the identity.
                        if (clips) outline.AppendTransformed(_textClip!, gm);
                    }
                }
            }

            // Advance is (w0 times size plus Tc plus Tw for a single-byte space) times HScale:
            // width 0.5, size 12, Tc 1 and HScale 1 give 7; vertical advance uses w1 and no
            // horizontal scale.
            double tx = (w0 * ts + gs.CharSpacing + (isSimpleSpace ? gs.WordSpacing : 0)) * h;
            if (vertical)
            {
                double tyv = w1 * ts + gs.CharSpacing + (isSimpleSpace ? gs.WordSpacing : 0);
                _tm = Matrix.Translation(0, tyv).Multiply(_tm);
            }
            else
                _tm = Matrix.Translation(tx, 0).Multiply(_tm);
        }
    }

    private void CollectGlyph(PdfFont font, int code, double w0, double w1, bool vertical)
    {
        var gs = _gs;
        double ts = gs.FontSize, h = gs.HScale;
        var trm = new Matrix(ts * h, 0, 0, ts, 0, gs.Rise).Multiply(_tm).Multiply(gs.Ctm);

        // Reading order is position along the text's block, so a
        // vertical-writing font contributes its vertical metric: the
        // character then advances downward.
        var (ox, oy) = trm.Apply(0, 0);
        // Character spacing is converted to ems and the advance floored at zero: w0 0.5, Tc 1 and
        // size 10 give 0.6.
        double adv = Math.Abs(ts) > 1e-9 ? Math.Max(0, w0 + gs.CharSpacing / ts) : w0;
        var (ex, ey) = vertical ? trm.Apply(0, w1) : trm.Apply(adv, 0);
        double scaleX = Math.Sqrt(trm.A * trm.A + trm.B * trm.B);
        double scaleY = Math.Sqrt(trm.C * trm.C + trm.D * trm.D);

        // The along-text direction and the em size.
        double dirX = vertical ? -trm.C : trm.A;
        double dirY = vertical ? -trm.D : trm.B;
        double size = scaleY * font.TextSizeScale;
        double len = Math.Sqrt(dirX * dirX + dirY * dirY);

        // A degenerate direction or non-finite position drops the glyph.
        if (!(len > 1e-9) || !double.IsFinite(ox) || !double.IsFinite(oy)
            || !double.IsFinite(ex) || !double.IsFinite(ey)) return;

        string text;
        if (_actualText is not null)
        {
            // Later glyphs under the same ActualText only stretch the last collected glyph to
            // their end point.
            if (_actualTextShown)
            {
                _text!.ExtendLast(ex, ey);
                return;
            }
            _actualTextShown = true;
            text = _actualText;
        }
        else text = font.Unicode(code);
        // A glyph with no text is dropped, and its move flag stays pending for the next glyph.
        if (string.IsNullOrEmpty(text)) return;

        bool moved = _textMoved;
        _textMoved = false;
        _text!.Add(new TextGlyph
        {
            Text = text,
            Moved = moved,
            X = ox, Y = oy,
            EndX = ex, EndY = ey,
            DirX = dirX / len, DirY = dirY / len,
            Size = size,
            SpaceWidth = vertical ? 0 : font.SpaceWidth * scaleX,
            Font = font.BaseFont,
            Mcid = _mcid,
            Color = _gs.TextRender is 1 or 5 ? _gs.StrokeRgb : _gs.FillRgb,
        });
    }

    private void ApplyTextClip()
    {
        // The clip accumulated during the text block intersects once, at
        // ET: each show operator clips to the same region it paints into,
        // so the accumulated path is their union.
        var p = _textClip!;
        // A clipping text block whose glyphs produced no outline clips everything away.
        if (p.IsEmpty)
        {
            _gs.Clip = new ClipRegion(0, 0, 0, 0, null, 0, 0, 0);
            return;
        }
        _flat.Flatten(p, Matrix.Identity, Tolerance);
        _gs.Clip = _gs.Clip.IntersectPath(_flat, false, _raster);
    }

    private readonly FlatPath _glyphFlat = new();
    /// <summary>
    /// A separate buffer from _flat and _glyphFlat, so rasterizing a cached glyph never overwrites
    /// a path still in use.
    /// </summary>
    private readonly FlatPath _rasterFlat = new();
    private readonly BitmapSink _bitmapSink = new();
    private readonly PathData _glyphPath = new();
    /// <summary>
    /// Per-renderer cache in front of the RenderCache, capped at 20000 entries.
    /// </summary>
    private readonly Dictionary<GlyphKey, GlyphBitmap> _localGlyphs = new();

    /// <summary>
    /// Rasterize a glyph once per device size and subpixel phase, then reuse
    /// the coverage: text pages repeat the same letterforms thousands of
    /// times, and walking cached coverage is far cheaper than re-flattening
    /// and re-rasterizing an outline per instance.
    /// </summary>
    private void DrawGlyphCached(IGlyphSource source, int gid, in Matrix m)
    {
        var clip = _gs.Clip;
        double ox = m.E, oy = m.F;
        // A NaN origin, or one more than 4096 pixels outside the clip's bounding box, draws
        // nothing.
        if (double.IsNaN(ox) || double.IsNaN(oy)
            || ox < clip.X0 - 4096.0 || ox > clip.X1 + 4096.0
            || oy < clip.Y0 - 4096.0 || oy > clip.Y1 + 4096.0) return;

        if (EmPixels(source, m) > MaxCachedGlyphPixels)
        {
            // Large glyphs are not cached: their outline is flattened and
            // filled directly.
            var huge = source.GetGlyph(gid);
            if (huge is null || huge.IsEmpty) return;
            _glyphFlat.Flatten(huge, m, Tolerance);
            FillFlat(_glyphFlat, evenOdd: false);
            return;
        }

        int ix = (int)Math.Floor(ox), iy = (int)Math.Floor(oy);
        // An origin x of 10.6 gives whole pixel 10 and phase 2; the min keeps a fraction rounding
        // up to 1 in phase 3.
        byte fx = (byte)Math.Min(SubpixelSteps - 1, (int)((ox - ix) * SubpixelSteps));
        byte fy = (byte)Math.Min(SubpixelSteps - 1, (int)((oy - iy) * SubpixelSteps));
        // The key quantizes the matrix's linear part in steps of 2^-24 and adds the subpixel
        // phases, so translation beyond the phase never splits entries.
        var key = new GlyphKey(source, gid, Q(m.A), Q(m.B), Q(m.C), Q(m.D), fx, fy);
        if (!_localGlyphs.TryGetValue(key, out var g))
        {
            if (!_cache.TryGetGlyph(key, out g))
            {
                // Rasterized at the key's subpixel phase; the whole-pixel
                // offset is applied when painting.
                g = RasterizeGlyph(source, gid, new(m.A, m.B, m.C, m.D, fx / (double)SubpixelSteps, fy / (double)SubpixelSteps));
                _cache.AddGlyph(key, g);
            }
            if (_localGlyphs.Count < 20000) _localGlyphs[key] = g;
        }
        // Width 0 marks a glyph with nothing to draw; such empty bitmaps are cached too, so they
        // are not rasterized again.
        if (g.Width == 0) return;

        // Hand whole coverage rows over, only ever the intersection of the
        // clip's bounding box and the glyph.
        int gx = ix + g.X0, gy = iy + g.Y0;
        // Bitmap bounds are relative to the whole-pixel origin, so only the integer offset is
        // added here.
        int ry0 = Math.Max(gy, clip.Y0), ry1 = Math.Min(gy + g.Height, clip.Y1);
        int rx0 = Math.Max(gx, clip.X0), rx1 = Math.Min(gx + g.Width, clip.X1);
        if (rx1 <= rx0 || ry1 <= ry0) return;
        var cov = g.Coverage;
        for (int y = ry0; y < ry1; y++)
            _painter.Row(y, rx0, cov.AsSpan((y - gy) * g.Width + (rx0 - gx), rx1 - rx0));
    }

    /// <summary>
    /// The glyph's em size in device pixels, which decides whether its bitmap
    /// is worth caching.
    /// </summary>
    private static double EmPixels(IGlyphSource source, in Matrix m)
    {
        // With FontMatrix A of 0.001 the em is 1000 units, so a glyph matrix with A 0.012 spans 12
        // pixels; a zero A assumes 1000.
        double em = Math.Abs(source.FontMatrix.A) > 1e-12 ? 1 / Math.Abs(source.FontMatrix.A) : 1000;
        return Math.Max(Math.Abs(m.A) + Math.Abs(m.C), Math.Abs(m.B) + Math.Abs(m.D)) * em;
    }

    /// <summary>
    /// Quantizes to steps of 2^-24, as fine as the glyph cache key needs.
    /// </summary>
    private static int Q(double v) => (int)Math.Round(v * 16777216);

    private GlyphBitmap RasterizeGlyph(IGlyphSource source, int gid, in Matrix m)
    {
        // Returns an empty bitmap with Width 0 when there is no outline, too few points, coverage
        // over 1024 pixels a side, or Begin refuses the box.
        var bmp = new GlyphBitmap();
        var outline = source.GetGlyph(gid);
        if (outline is null || outline.IsEmpty) return bmp;

        var flat = _rasterFlat;
        flat.Flatten(outline, m, Tolerance);
        if (flat.Count < 2) return bmp;
        int x0 = (int)MathF.Floor(flat.MinX), y0 = (int)MathF.Floor(flat.MinY);
        int x1 = (int)MathF.Ceiling(flat.MaxX) + 1, y1 = (int)MathF.Ceiling(flat.MaxY) + 1;
        // Coverage larger than 1024 pixels a side is not rasterized.
        if (x1 - x0 > 1024 || y1 - y0 > 1024) return bmp;

        if (!_raster.Begin(x0, y0, x1, y1)) return bmp;
        _raster.AddPath(flat);
        bmp.X0 = x0; bmp.Y0 = y0;
        bmp.Width = x1 - x0; bmp.Height = y1 - y0;
        // Coverage starts zeroed; the sink writes only the spans the rasterizer reports.
        bmp.Coverage = new byte[bmp.Width * bmp.Height];
        _bitmapSink.Target = bmp;
        _raster.Render(false, _bitmapSink);
        _bitmapSink.Target = null;
        return bmp;
    }

    /// <summary>
    /// Receives rasterizer output and copies it into the target bitmap, cut to the bitmap's bounds.
    /// </summary>
    private sealed class BitmapSink : ICoverageSink
    {
        public GlyphBitmap? Target;

        public void Row(int y, int x0, ReadOnlySpan<byte> cov)
        {
            var t = Target!;
            int row = y - t.Y0, col0 = x0 - t.X0;
            // The unsigned compare rejects rows above and below the bitmap in one test.
            if ((uint)row >= (uint)t.Height) return;
            int c0 = Math.Max(0, col0), c1 = Math.Min(t.Width, col0 + cov.Length);
            if (c1 <= c0) return;
            cov.Slice(c0 - col0, c1 - c0).CopyTo(t.Coverage.AsSpan(row * t.Width + c0));
        }

        /// <summary>
        /// Fills a run of constant coverage from x0 up to, not including, x1.
        /// </summary>
        public void Span(int y, int x0, int x1, byte cov)
        {
            var t = Target!;
            int row = y - t.Y0;
            if ((uint)row >= (uint)t.Height) return;
            int c0 = Math.Max(0, x0 - t.X0), c1 = Math.Min(t.Width, x1 - t.X0);
            if (c1 > c0) t.Coverage.AsSpan(row * t.Width + c0, c1 - c0).Fill(cov);
        }
    }

    /// <summary>
    /// A Type 3 glyph is a content stream drawn in text space. Its colours
    /// are the caller's fill colour; a d1 glyph ignores its colour operators.
    /// </summary>
    private void DrawType3Glyph(PdfFont font, int code, in Matrix textToDevice, PdfDict? res)
    {
        var procs = font.Type3Procs;
        if (procs is null || _depth >= MaxDepth) return;
        // Only the low byte of the code selects the procedure.
        var proc = procs[code & 0xFF];
        if (proc is null) return;
        var data = SafeDecode(proc);
        if (data.Length == 0) return;

        var savedGs = _gs;
        var savedPath = _path.IsEmpty ? null : _path.Clone();
        var savedTm = _tm;
        var savedTlm = _tlm;
        var savedClip = _textClip;
        bool savedIgnoreColor = _ignoreColor;
        _gs = _gs.Clone();
        // The glyph procedure draws in glyph space, mapped through the font matrix and then the
        // text-to-device matrix.
        _gs.Ctm = font.FontMatrix.Multiply(textToDevice);
        // Render mode resets to fill so nested text inside the glyph paints.
        _gs.TextRender = 0;
        _path.Clear();
        _textClip = null;
        // The font's own resources are used when present, else the caller's.
        try { RunContent(data, font.Type3Resources ?? res); }
        finally
        {
            _gs = savedGs;
            _tm = savedTm; _tlm = savedTlm;
            _textClip = savedClip;
            _ignoreColor = savedIgnoreColor;
            _path.Clear();
            savedPath?.AppendTransformed(_path, Matrix.Identity);
            // Paint is set up again because the glyph procedure may have changed the painter, and
            // the rest of the string draws with it.
            SetupPaint(false);
        }
    }

    /// <summary>Saturating conversion to the painter's ±2^30 clamp.</summary>
    internal static int Floor(double v) => (int)Math.Clamp(Math.Floor(v - 2), -1_073_741_824, 1_073_741_823);

    /// <summary>
    /// With Floor above, widens bounds by a margin and clamps them: 10.3 gives floor(8.3) = 8 and
    /// ceiling(12.3) + 1 = 14.
    /// </summary>
    internal static int Ceil(double v) => (int)Math.Clamp(Math.Ceiling(v + 2) + 1, -1_073_741_824, 1_073_741_823);
}
