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
    void WriteSvgPathText(ByteBuffer b, SvgShape shape, int mode)
    {
        var text = shape.TextPath!;
        var font = Leaf(shape.Font!);
        var fontSize = shape.FontSize;

        // Every advance here is measured along the path rather than on a baseline: the pen begins at
        // the path's start offset.
        var pen = shape.PathStart;

        var embedded = font as EmbeddedFont;
        if (embedded is not null)
            WriteFontName(b.Ascii("BT "), Subset(embedded.Program, SvgTextColor(shape)), 0);
        else
            b.Ascii("BT /F").Int(((StandardFont)font).Index + 1);
        b.Sp().Num(fontSize).Ascii(" Tf ").Int(mode).Ascii(" Tr 0 Tw 0 Tc\n");

        if (embedded is not null)
        {
            var subset = Subset(embedded.Program, SvgTextColor(shape));
            // Each glyph gets its own Tm rather than one per run: there is no flow position the next
            // glyph follows, only a distance along a path.
            var current = 0;
            var shaped = embedded.Shape(shape.Text, 0, shape.Text.Length, _glyphs, shape.Rtl);
            // Glyphs are laid along the path in visual order, so an RTL run is reversed before
            // placing.
            if (shape.Rtl)
                _glyphs.Reverse();
            var suppress = NoNotdef;
            var prev = -1;
            for (var i = 0; i < _glyphs.Count; i++)
            {
                var shaped1 = _glyphs[i];
                float advance;
                float dx = 0, dy = 0;
                if (shaped)
                {
                    advance = shaped1.Advance;
                    dx = shaped1.Dx;
                    dy = shaped1.Dy;
                }
                else
                {
                    if (embedded.HasKerning && prev >= 0)
                        pen += (shape.Rtl
                                ? embedded.Program.Kern1000(shaped1.Gid, prev)
                                : embedded.Program.Kern1000(prev, shaped1.Gid)) * fontSize / 1000f;
                    prev = shaped1.Gid;

                    advance = embedded.Program.Advance1000(shaped1.Gid);
                }

                var cid = subset.Cid(_glyphs, i, shape.Text);
                // A .notdef glyph is left out when NoNotdef is set, and a glyph whose centre falls
                // past the path's end is not drawn.
                if (!((cid == 0 && suppress)
                    || !PlaceOnPath(b, shape, pen, advance * fontSize / 1000f, dx * fontSize / 1000f, dy * fontSize / 1000f)))
                {
                    // A colour subset is addressed in pages of 256 glyphs. The high bits select
                    // the font page and the low byte is the code. For example, CID 0x1A3 switches
                    // to page 1 and writes <A3>.
                    if (subset.Color is not null && cid >> 8 != current)
                    {
                        current = cid >> 8;
                        WriteFontName(b, subset, current);
                        b.Sp().Num(fontSize).Ascii(" Tf ");
                    }

                    b.Byte(0x3C);
                    if (subset.Color is not null)
                        b.Byte(HexDigits[cid >> 4 & 15]).Byte(HexDigits[cid & 15]);
                    else
                        Hex4(b, cid);
                    b.Ascii("> Tj\n");
                }

                // The pen moves on even for a glyph that was skipped, so the glyphs after it keep
                // their distances along the path.
                pen += advance * fontSize / 1000f + shape.CharSpacing;
            }
        }
        else
        {
            var s = shape.Rtl ? Bidi.VisualText(shape.Text) : shape.Text;
            for (var i = 0; i < s.Length; i++)
            {
                if (i > 0)
                    pen += font.KernUnits(s[i - 1], s[i]) * fontSize / 1000f;
                var advance = (float)font.MeasureUnits(s, i, 1) * fontSize / 1000f;
                if (PlaceOnPath(b, shape, pen, advance, 0, 0))
                {
                    WriteTextBytes(b, s.Substring(i, 1));
                    b.Ascii(" Tj\n");
                }

                pen += advance + shape.CharSpacing;
            }
        }

        b.Ascii("ET\n");
    }

    /// <summary>
    /// Positions the text matrix at the point and tangent of the path at <c>pen + advance / 2</c>, so
    /// the glyph's centre sits on the path. Returns <c>false</c> when the glyph's centre is off the
    /// path's end.
    /// </summary>
    static bool PlaceOnPath(ByteBuffer b, SvgShape shape, float pen, float advance, float dx, float dy)
    {
        if (!shape.TextPath!.At(pen + advance / 2, out var ex, out var ey, out var nx, out var ny))
            return false;

        // The flat baseline maps onto the path itself; a shaper's horizontal offset moves the glyph
        // along the tangent and its vertical offset moves it away from the path by that amount.
        var along = dx - advance / 2;
        var across = shape.PathShift - dy;
        var px = ex + along * nx - across * ny;
        var py = ey + along * ny + across * nx;

        // The x axis follows the tangent (nx, ny) and the y axis is (ny, -nx), perpendicular to
        // it. The result is then combined with the text element's own matrix.
        var glyphMatrix = new Matrix(nx, ny, ny, -nx, px, py).Then(shape.TextMatrix);
        b.Num6(glyphMatrix.A).Sp().Num6(glyphMatrix.B).Sp().Num6(glyphMatrix.C).Sp().Num6(glyphMatrix.D)
         .Sp().Num(glyphMatrix.E).Sp().Num(glyphMatrix.F).Ascii(" Tm ");
        return true;
    }

    /// <summary>
    /// Writes the text elements of <paramref name="shapes"/> in the invisible render mode, descending
    /// into groups up to a fixed depth.
    /// </summary>
    void WriteInvisibleSvgText(ByteBuffer b, List<SvgShape> shapes, int depth)
    {
        // The depth limit stops unbounded recursion through deeply nested groups.
        if (depth > 16)
            return;
        foreach (var shape in shapes)
            if (shape.Kind == 1)
                WriteSvgText(b, shape, 3);
            else if (shape.Kind == 6 && shape.Children is { } children)
                WriteInvisibleSvgText(b, children, depth + 1);
    }

    static ByteBuffer WriteMatrix(ByteBuffer b, Matrix m)
        => b.Num6(m.A).Sp().Num6(m.B).Sp().Num6(m.C).Sp().Num6(m.D)
            .Sp().Num(m.E).Sp().Num(m.F);

    int AddSvgMask(SvgShape mask, Matrix toPage)
    {
        var content = new ByteBuffer(256);
        var saved = SaveState();
        _fill = 1; _stroke = 1; _lineWidth = -1; _fillAlpha = -1; _strokeAlpha = -1;
        _anyAlpha = true;
        var old = StartStreamSpace();
        WriteMatrix(content, toPage).Ascii(" cm\n");
        WritePath(content, mask);
        content.Ascii("W n\n");
        WriteSvgShapes(content, mask.Children!, toPage);
        _streamSpace = old;
        RestoreState(saved);
        // The form's BBox is the widest range of coordinates, so the mask content is never cut off
        // by its own box; the clip written above bounds it.
        var dict = "/Type /XObject /Subtype /Form /BBox [-32767 -32767 32767 32767]"
            + " /Group << /S /Transparency /CS /DeviceRGB >>" + " /Resources " + _resourcesId.ToString(CultureInfo.InvariantCulture)
            + " 0 R";
        _masks.Add((content.Span.ToArray(), dict, mask.MaskAlpha));
        return _masks.Count;
    }

    int AddSvgTiling(SvgPattern pattern, Matrix toPage)
    {
        // The tile content is just the pattern's own marking code with a blank graphics state. The
        // inheritable properties are set to their initial values so none of them leaks into the tile
        // from the page stream that referenced it: a tile is a self-contained stream.
        var content = new ByteBuffer(256);
        var saved = SaveState();
        const float oneDevicePixel = 1;
        _fill = 0xFF000000; _stroke = 0xFF000000; _lineWidth = oneDevicePixel; _fillAlpha = 255; _strokeAlpha = 255;
        var old = StartStreamSpace();
        // The tile is drawn under the identity matrix, because the pattern's /Matrix below carries
        // its placement on the page.
        WriteSvgShapes(content, pattern.Shapes, Matrix.Identity);
        _streamSpace = old;
        RestoreState(saved);

        var matrix = InStream(pattern.ToRoot.Then(toPage));
        var dict = new ByteBuffer(256);
        dict.Ascii("/Type /Pattern /PatternType 1 /PaintType 1 /TilingType 1 /BBox [0 0 ")
            .Num(pattern.Width).Sp().Num(pattern.Height)
            .Ascii("] /XStep ").Num(pattern.Width).Ascii(" /YStep ").Num(pattern.Height)
            .Ascii(" /Matrix [");
        WriteMatrix(dict, matrix).Ascii("] /Resources ").Int(_resourcesId).Ascii(" 0 R");
        // Tiling ids are 1-based and match their position in _tilings.
        var id = _tilings.Count + 1;
        _tilings.Add((id, content.Span.ToArray(), Encoding.ASCII.GetString(dict.Span)));
        return id;
    }

    void WriteSvgImage(ByteBuffer b, SvgShape shape, Matrix toPage)
    {
        if (shape.Image is { } raster)
        {
            // A raster that fails conversion is cached as number 0, so the conversion isn't
            // retried and the image is skipped every time.
            if (!_rasterNumbers.TryGetValue(raster, out var number))
            {
                var converted = Conformance != PdfConformance.Flexible ? raster.ToRgb() : raster;
                number = converted is null ? 0 : _rasters.Count + 1;
                if (converted is not null)
                    _rasters.Add(converted.Copy());
                _rasterNumbers[raster] = number;
            }

            if (number == 0)
                return;
            SetFillAlpha(b, (uint)shape.ImageAlpha << 24);
            b.Ascii("q ");
            WriteMatrix(b, shape.ImageMatrix).Ascii(" cm /Xr").Int(number).Ascii(" Do Q\n");
            return;
        }

        // Without a raster the image is a nested drawing: its children, placed by ImageMatrix.
        if (shape.Children is not { Count: > 0 } children)
            return;
        var childBase = shape.ImageMatrix.Then(toPage);
        var saved = SaveState();

        // Opaque, normally blended and not isolated: the children are drawn inline under their own
        // matrix, without a form XObject.
        if (shape.ImageAlpha == 255 && shape.BlendMode is null && !shape.Isolated)
        {
            b.Ascii("q ");
            WriteMatrix(b, shape.ImageMatrix).Ascii(" cm\n");
            WriteSvgShapes(b, children, childBase);
            b.Ascii("Q\n");
            RestoreState(saved);
            return;
        }

        // Otherwise the children become a form XObject, painted through a group alpha or blend state.
        var marker = new ByteBuffer(1024);
        _fill = 1; _stroke = 1; _lineWidth = -1; _fillAlpha = -1; _strokeAlpha = -1;
        _anyAlpha = true;
        var old = _streamSpace;
        // The children's coordinates are mapped back through the inverse of toPage. When that
        // can't be inverted, no stream space is set.
        _streamSpace = toPage.TryInvert(out var inverted) ? inverted : null;
        WriteMatrix(marker, shape.ImageMatrix).Ascii(" cm\n");
        WriteSvgShapes(marker, children, childBase);
        _streamSpace = old;
        RestoreState(saved);
        _forms.Add(marker.Span.ToArray());
        _formIsolated.Add(shape.Isolated);
        // _forms, _formIsolated and _formStreams are kept at the same length, so a form's number
        // indexes all three.
        _formStreams.Add(null);
        if (shape.BlendMode is { } blend)
        {
            _blendStates.Add(((int)shape.ImageAlpha, blend));
            b.Ascii("q /g").Int(shape.ImageAlpha).Ascii(blend).Ascii(" gs /Fx")
                .Int(_forms.Count).Ascii(" Do Q\n");
        }
        else
        {
            _groupAlphas.Add((int)shape.ImageAlpha);
            b.Ascii("q /g").Int(shape.ImageAlpha).Ascii(" gs /Fx")
                .Int(_forms.Count).Ascii(" Do Q\n");
        }
    }

    /// <summary>The render size of a filtered region, scaled down keeping its aspect ratio so one
    /// filter can't require more than four million pixels.</summary>
    static (int W, int H) FilterPixels(double pw, double ph)
    {
        // Example: 4000 x 3000 pixels is 12,000,000, so the scale is sqrt(4,000,000 / 12,000,000)
        // ≈ 0.577, giving 2309 x 1732 = 3,999,188 pixels.
        const double Max = 2000 * 2000;
        if (pw * ph > Max)
        {
            var scale = Math.Sqrt(Max / (pw * ph));
            pw = Math.Max(1, Math.Floor(pw * scale));
            ph = Math.Max(1, Math.Floor(ph * scale));
            // Flooring can't raise the product, but clamping a side up to 1 can. For 1 x
            // 10,000,000 the scale gives 1 x 6,324,555, which is still over the limit, so the
            // longer side becomes floor(4,000,000 / 1).
            if (pw * ph > Max)
                if (pw <= ph) ph = Math.Floor(Max / pw);
                else pw = Math.Floor(Max / ph);
        }
        return ((int)pw, (int)ph);
    }

    void WriteSvgFilter(ByteBuffer b, SvgShape shape, Matrix toPage)
    {
        var f = shape.Filter!;
        // The negated test also rejects NaN sizes, which would pass a plain "<= 0" check.
        if (!(f.W > 0f && f.H > 0f))
            return;
        // Each scale is the length of the transformed unit axis. With A = 3 and B = 4 the x scale
        // is 5 times the density.
        var sx = MathF.Sqrt(toPage.A * toPage.A + toPage.B * toPage.B) * _svgFilterDensity;
        var sy = MathF.Sqrt(toPage.C * toPage.C + toPage.D * toPage.D) * _svgFilterDensity;
        var pw = Math.Ceiling(f.W * sx);
        var ph = Math.Ceiling(f.H * sy);
        if (!(pw >= 1 && ph >= 1))
            return;
        var (w, h) = FilterPixels(pw, ph);
        if (!f.WithinBudget(w, h) || !_filterBudget!.TrySpend(f.DocumentWork(w, h)))
        {
            // Over the filter's or the document's budget: the children are drawn unfiltered.
            WriteSvgShapes(b, shape.Children!, toPage);
            return;
        }
        var region = RasterizeSvg(shape.Children!, f.X, f.Y, f.W, f.H, w, h);
        if (region is null)
            return;
        // Primitives that need other shapes rendered get them rasterized over the same region.
        var filterPixels = new Func<List<SvgShape>, float[]?>(shapes =>
            RasterizeSvg(shapes, f.X, f.Y, f.W, f.H, w, h));
        var result = f.Apply(region, w, h, w / f.W, h / f.H, Cancellation, filterPixels);
        var image = FilterImage(result, w, h);
        if (image is null)
            return;
        _rasters.Add(image);
        // The raster carries its own alpha in its soft mask.
        SetFillAlpha(b, 0xFF000000);
        // The image is placed with a negative height and its origin at Y + H, so its first row
        // lands at the top of the region.
        b.Ascii("q ").Num(f.W).Ascii(" 0 0 ").Num(-f.H).Sp().Num(f.X).Sp().Num(f.Y + f.H)
            .Ascii(" cm /Xr").Int(_rasters.Count).Ascii(" Do Q\n");
        // The filtered text is repeated in the invisible render mode so it can still be selected.
        WriteInvisibleSvgText(b, shape.Children!, 0);
    }

    static PdfImage? FilterImage(float[] result, int w, int h)
    {
        var rgb = new byte[w * h * 3];
        var alpha = new byte[w * h];
        var used = false;
        byte lr = 0, lg = 0, lb = 0;
        for (int i = 0, c = 0; i < w * h; i++, c += 3)
        {
            // Un-premultiply; a pixel without coverage keeps the last covered pixel's colour.
            var a = Math.Clamp(result[i * 4 + 3], 0f, 1f);
            byte alpha8 = (byte)MathF.Round(a * 255);
            if (alpha8 > 0)
            {
                used = true;
                alpha[i] = alpha8;
                lr = (byte)MathF.Round(Math.Clamp(result[i * 4] / a, 0f, 1f) * 255);
                lg = (byte)MathF.Round(Math.Clamp(result[i * 4 + 1] / a, 0f, 1f) * 255);
                lb = (byte)MathF.Round(Math.Clamp(result[i * 4 + 2] / a, 0f, 1f) * 255);
            }
            rgb[c] = lr;
            rgb[c + 1] = lg;
            rgb[c + 2] = lb;
        }
        // With no covered pixel the filter painted nothing, and no image is produced.
        if (!used)
            return null;

        var rgbData = PdfImage.DeflatePredicted(rgb, w, h, 3, out var predictor);
        var alphaData = PdfImage.DeflatePredicted(alpha, w, h, 1, out var alphaPredictor);
        return new() { Width = w, Height = h, Data = rgbData, DecodeParms = predictor,
            SMask = new() { Width = w, Height = h, ColorSpace = "/DeviceGray", Data = alphaData, DecodeParms = alphaPredictor } };
    }

    /// <summary>Renders <paramref name="shapes"/> over the given view box into a premultiplied RGBA
    /// buffer of the given pixel size, by writing and rendering a nested PDF. Returns null when a
    /// limit trips during the nested write.</summary>
    float[]? RasterizeSvg(List<SvgShape> shapes, float x, float y, float w, float h, int pixelsW, int pixelsH)
    {
        var image = new SvgImage { HasViewBox = true, ViewBoxX = x, ViewBoxY = y,
            ViewBoxWidth = w, ViewBoxHeight = h, Align = "none" };
        image.Shapes.AddRange(shapes);
        var page = new PageSetup { Width = pixelsW, Height = pixelsH };
        var ops = new List<DrawOp> { new SvgOp(0, 0, pixelsW, pixelsH, image) };
        byte[] pdf;
        try
        {
            // The nested writer shares the filter and gradient budgets, so work done inside it
            // counts against the same document totals. A density of 1 is used because its page is
            // already measured in pixels.
            var writer = new PdfDocumentWriter(page, false, CompressionLevel.NoCompression)
                { Cancellation = Cancellation, _svgFilterDensity = 1, _filterBudget = _filterBudget,
                  _gradientBudget = _gradientBudget };
            pdf = writer.Write(ops, pixelsH, new Dictionary<string, float>(), 0, null, null, null, null, null,
                null, null, null, null);
        }
        catch (PdfLimitException)
        {
            // A limit tripped inside the nested write: there is no filter result.
            return null;
        }
        return RenderPremultiplied(pdf, pixelsW, pixelsH);
    }

    /// <summary>Renders the first page of <paramref name="pdf"/> at the given size on a transparent
    /// background and returns its premultiplied pixels as RGBA floats.</summary>
    float[] RenderPremultiplied(byte[] pdf, int pixelsW, int pixelsH)
    {
        var document = PdfRenderer.Open(pdf, null);
        var frame = document.RenderPageExact(0, pixelsW, pixelsH, new ImageOptions { Transparent = true }, Cancellation);
        var result = new float[frame.Premultiplied.Length * 4];
        for (var i = 0; i < frame.Premultiplied.Length; i++)
        {
            var p = frame.Premultiplied[i];
            if (p == 0)
                continue;
            // Each packed pixel holds red in the low byte, then green and blue, with alpha in the
            // top byte. Zero pixels are skipped because the array already starts at zero.
            result[i * 4] = (p & 0xFF) / 255f;
            result[i * 4 + 1] = (p >> 8 & 0xFF) / 255f;
            result[i * 4 + 2] = (p >> 16 & 0xFF) / 255f;
            result[i * 4 + 3] = (p >> 24) / 255f;
        }
        return result;
    }

    static void WritePath(ByteBuffer b, SvgShape shape)
    {
        var p = shape.Points; var n = 0;
        foreach (var v in shape.Verbs)
            switch (v)
            {
                // Verbs 0 and 1 take one point (two numbers) and verb 2 takes three points (six
                // numbers). Any other verb closes the subpath and consumes no numbers.
                case 0: b.Num(p[n]).Sp().Num(p[n + 1]).Ascii(" m\n"); n += 2; break;
                case 1: b.Num(p[n]).Sp().Num(p[n + 1]).Ascii(" l\n"); n += 2; break;
                case 2: b.Num(p[n]).Sp().Num(p[n + 1]).Sp().Num(p[n + 2]).Sp().Num(p[n + 3])
                        .Sp().Num(p[n + 4]).Sp().Num(p[n + 5]).Ascii(" c\n"); n += 6; break;
                default: b.Ascii("h\n"); break;
            }
    }

    static bool TranslucentGradient(SvgShape shape)
    {
        var g = shape.FillGradient;
        if (g is null || g.Alphas is null)
        {
            if (!shape.HasStroke)
                return false;
            // The stroke gradient counts only when the shape actually has a stroke.
            g = shape.StrokeGradient;
            return g is not null && g.Alphas is not null;
        }

        return true;
    }

    void WriteSoftMaskedSvgShape(ByteBuffer b, SvgShape shape, Matrix toPage)
    {
        // The bounds are widened for a stroke's worst miter spike plus one unit. A width of 4 with
        // a miter limit of 10 widens them by 4 * 10 / 2 + 1 = 21. The miter limit is treated as at
        // least 1.
        var overshoot = (shape.HasStroke
            ? shape.StrokeWidth * Math.Max(1, shape.MiterLimit) / 2f : 0) + 1;
        if (shape.Kind == 1)
            overshoot += (shape.MaxY - shape.MinY) / 2f; // text: half its height more
        var minX = shape.MinX - overshoot;
        var minY = shape.MinY - overshoot;
        var maxX = shape.MaxX + overshoot;
        var maxY = shape.MaxY + overshoot;
        if (!(maxX > minX && maxY > minY))
            return;

        // Each pass runs in its own q/Q, so the soft mask and pattern set for the fill don't carry
        // over into the stroke.
        for (var pass = 0; pass < 2; pass++) // fill, then stroke on top
        {
            var fill = pass == 0;
            if (fill ? !shape.HasFill : !shape.HasStroke)
                continue;
            var saved = SaveState();
            b.Ascii("q ");
            var g = fill ? shape.FillGradient : shape.StrokeGradient;
            if (g is not null && g.Alphas is not null)
            {
                // Translucent gradient: its alpha goes into a soft mask, its colours into a pattern.
                b.Ascii("/s").Int(AddSoftMask(g, Matrix.Identity, minX, minY, maxX, maxY, minX, minY,
                    maxX - minX, maxY - minY)).Ascii(" gs\n");
                var pattern = AddPattern(g, toPage, minX, minY, maxX, maxY, GradientChannel.Straight);
                if (fill)
                {
                    SetFillAlpha(b, 0xFF000000);
                    b.Ascii("/Pattern cs /P").Int(pattern).Ascii(" scn\n");
                    _fill = 1;
                }
                else
                {
                    SetStrokeAlpha(b, 0xFF000000);
                    b.Ascii("/Pattern CS /P").Int(pattern).Ascii(" SCN ");
                    _stroke = 1;
                }
            }
            else if (fill)
                WriteSvgFill(b, shape, toPage);
            else
                WriteSvgStroke(b, shape, toPage);
            if (!fill)
                WriteSvgLineStyle(b, shape);
            if (shape.Kind == 1)
                WriteSvgText(b, shape, fill ? 0 : 1);
            else
            {
                WritePath(b, shape);
                b.Ascii(fill ? shape.EvenOdd ? "f*\n" : "f\n" : "S\n");
            }

            b.Ascii("Q\n");
            RestoreState(saved);
        }
    }

    void WriteSvgPaint(ByteBuffer b, SvgShape shape, Matrix toPage)
    {
        WriteSvgFill(b, shape, toPage);
        if (!shape.HasStroke)
            return;
        WriteSvgStroke(b, shape, toPage);
        WriteSvgLineStyle(b, shape);
    }

    void WriteSvgFill(ByteBuffer b, SvgShape shape, Matrix toPage)
    {
        if (shape.FillGradient is { } g)
        {
            SetFillAlpha(b, 0xFF000000);
            b.Ascii("/Pattern cs /P").Int(AddPattern(g, toPage, shape.MinX, shape.MinY, shape.MaxX,
                shape.MaxY, GradientChannel.Flattened)).Ascii(" scn\n");
            _fill = 1;
        }
        else if (shape.FillPattern is { } tile)
        {
            var id = AddSvgTiling(tile, toPage);
            SetFillAlpha(b, (uint)tile.Alpha << 24);
            b.Ascii("/Pattern cs /T").Int(id).Ascii(" scn\n");
            _fill = 1;
        }
        else if (shape.Fill is { } f)
            SetFill(b, f);
    }

    void WriteSvgStroke(ByteBuffer b, SvgShape shape, Matrix toPage)
    {
        if (shape.StrokeGradient is { } g)
        {
            SetStrokeAlpha(b, 0xFF000000);
            b.Ascii("/Pattern CS /P").Int(AddPattern(g, toPage, shape.MinX, shape.MinY, shape.MaxX,
                shape.MaxY, GradientChannel.Flattened)).Ascii(" SCN ");
            _stroke = 1;
        }
        else if (shape.StrokePattern is { } tile)
        {
            var id = AddSvgTiling(tile, toPage);
            SetStrokeAlpha(b, (uint)tile.Alpha << 24);
            b.Ascii("/Pattern CS /T").Int(id).Ascii(" SCN ");
            _stroke = 1;
        }
        else
            SetStroke(b, shape.Stroke!.Value);
    }

    void WriteSvgLineStyle(ByteBuffer b, SvgShape shape)
    {
        // The width written here bypasses _lineWidth, so the field is invalidated and the next
        // width check writes its value again.
        _lineWidth = -1;
        b.Num(shape.StrokeWidth).Ascii(" w ")
            .Int((int)shape.LineCap).Ascii(" J ").Int((int)shape.LineJoin).Ascii(" j ")
            .Num(shape.MiterLimit).Ascii(" M\n");
        var dash = shape.Dash;
        if (dash is null)
            return;
        b.Ascii("[");
        for (var j = 0; j < dash.Length; j++)
        {
            if (j > 0)
                b.Sp();
            b.Num(dash[j]);
        }

        b.Ascii("] ").Num(shape.DashPhase).Ascii(" d\n");
    }

    static void EndSvgDash(ByteBuffer b, SvgShape shape)
    {
        // The dash is reset only when WriteSvgLineStyle could have set it, that is, when a dash
        // exists and the shape is stroked.
        if (shape.Dash is not null && shape.HasStroke)
            b.Ascii("[] 0 d\n");
    }

    // SVG references its fonts per text element rather than declaring them once, so the set is only
    // knowable by looking at what the tree actually asks for; a font no text element asks for stays out.
    void CollectSvgFonts(SvgImage svg, bool[] usedFonts)
        => CollectSvgFonts(svg.Shapes, usedFonts);

    void CollectSvgFonts(List<SvgShape> shapes, bool[] usedFonts)
    {
        foreach (var shape in shapes)
        {
            if (shape.Kind is 4 or 6 or 7 && shape.Children is { } nested)
                CollectSvgFonts(nested, usedFonts);
            // Text inside a pattern tile needs its fonts too.
            if (shape.FillPattern is { } tile)
                CollectSvgFonts(tile.Shapes, usedFonts);
            if (shape.StrokePattern is { } stroked)
                CollectSvgFonts(stroked.Shapes, usedFonts);
            if (shape.Font is null || shape.Kind != 1)
                continue;

            if (Leaf(shape.Font) is EmbeddedFont embedded)
                AddGlyphs(embedded, shape.Text, 0, shape.Text.Length, shape.Rtl, SvgTextColor(shape));
            else
                usedFonts[((StandardFont)shape.Font).Index] = true;

            // Report characters the font cannot show.
            CheckCharacters(shape.Font, shape.Text, 0, shape.Text.Length);
        }
    }

    void CollectFonts(TextOp t, bool[] usedFonts)
    {
        // A standard font is used as it is unless the conformance level asks for embedding.
        if (t.Font is StandardFont s && !EmbedStandard)
        {
            usedFonts[s.Index] = true;
            CheckCharacters(s, t.Text, 0, t.Text.Length);
            return;
        }

        _runs.Clear();
        t.Font.Split(t.Text, _runs);
        foreach (var r in _runs)
            if (Leaf(r.Font) is EmbeddedFont f)
            {
                AddGlyphs(f, t.Text, r.Start, r.Length, t.Rtl, t.Color);
                CheckCharacters(r.Font, t.Text, r.Start, r.Length);
            }
            else
            {
                usedFonts[((StandardFont)r.Font).Index] = true;
                CheckCharacters(r.Font, t.Text, r.Start, r.Length);
            }
    }

    void CheckCharacters(TextFont font, string text, int start, int length)
    {
        // Controls, spaces and format characters that couldn't show anyway: blank glyphs a
        // paragraph uses for spacing, which no font is expected to carry.
        static bool Invisible(int cp) => cp <= 0x20 || cp is >= 0x7F and <= 0xA0 or 0xAD
            or >= 0x2000 and <= 0x200F or >= 0x2028 and <= 0x202F or >= 0x205F and <= 0x206F
            or 0x3000 or 0xFEFF or >= 0xFE00 and <= 0xFE0F or >= 0xE0100 and <= 0xE01EF;

        if (MissingCharacter is null)
            return;
        var embedded = Leaf(font) as EmbeddedFont;
        for (int j = start, end = start + length; j < end; j++)
        {
            int cp = text[j];
            // A surrogate pair is one scalar value: reporting each half would give the host two
            // meaningless lone-surrogate entries for one missing character.
            if (char.IsHighSurrogate(text[j]) && j + 1 < end && char.IsLowSurrogate(text[j + 1]))
                cp = char.ConvertToUtf32(text[j], text[++j]);
            if (Invisible(cp))
                continue;
            var missing = embedded is not null
                ? embedded.Program.GlyphId(cp) == 0
                : cp is not 0x3F && (cp >= 0x10000 || WinAnsi.Encode((char)cp) is 0x3F);
            // Each missing scalar value is reported once per writer, however often it occurs.
            if (missing && (_missingReported ??= new()).Add(cp))
                MissingCharacter(char.ConvertFromUtf32(char.IsSurrogate((char)cp) && cp < 0x10000
                    ? 0xFFFD : cp));
        }
    }

    void WriteTextLine(ByteBuffer b, TextOp t, float x, float y)
    {
        // Without an outline stroke the text is written in a single pass.
        if (t.StrokeWidth <= 0)
        {
            WriteTextRuns(b, t, x, y, 0);
            return;
        }

        // The miter limit is put back to 10, the PDF default, after the runs.
        b.Ascii("4 M\n"); // a lower miter limit keeps pointed glyph corners from spiking out
        if (t.StrokeFirst)
        {
            // Stroke first, then the fill on top of it.
            WriteTextRuns(b, t, x, y, 1);
            WriteTextRuns(b, t, x, y, 2);
        }
        else
            WriteTextRuns(b, t, x, y, 0);

        b.Ascii("10 M\n");
    }

    /// <summary>
    /// Sets the render mode and stroke colour a pass wants text rendered with, and writes the line
    /// width only when it differs from <see cref="_lineWidth"/>, the last one written.
    /// </summary>
    void SetTextPaint(ByteBuffer b, TextOp t, int pass, float syntheticBoldWidth)
    {
        float emit = 0;
        // Pass 2 is the fill-only pass after a stroke, so it doesn't take the outline stroke; it
        // can still pick up a synthetic bold stroke.
        if (t.StrokeWidth > 0 && pass != 2)
        {
            emit = t.StrokeWidth;
            SetRenderMode(b, pass == 1 ? 1 : 2);
            SetStroke(b, t.StrokeColor);
        }
        else if (syntheticBoldWidth > 0)
        {
            emit = syntheticBoldWidth;
            SetRenderMode(b, 2);
            SetStroke(b, t.Color);
        }
        else
            SetRenderMode(b, 0);

        if (emit > 0 && _lineWidth != emit)
        {
            _lineWidth = emit;
            b.Num(emit).Ascii(" w\n");
        }
    }

    void WriteTextRuns(ByteBuffer b, TextOp t, float x, float y, int pass)
    {
        if (t.Font is StandardFont s && !EmbedStandard)
        {
            WriteStandardRun(b, s, t, 0, t.Text.Length, x, y, pass);
            return;
        }

        _runs.Clear();
        t.Font.Split(t.Text, _runs);
        for (var r = 0; r < _runs.Count; r++)
        {
            // An RTL line's logical runs are placed right to left; each run's own internal order is
            // its font's logic to decide.
            var run = _runs[t.Rtl ? _runs.Count - 1 - r : r];
            if (Leaf(run.Font) is EmbeddedFont f)
                WriteEmbeddedRun(b, f, t, run.Start, run.Length, x, y, pass);
            else
                WriteStandardRun(b, (StandardFont)run.Font, t, run.Start, run.Length, x, y, pass);
            // x moves by each run's advance in visual order, so in an RTL line the last logical
            // run starts at the line's x.
            x += RunAdvance(run.Font, t, run.Start, run.Length);
        }
    }

    // Shapes the range and registers every resulting glyph with the font's subset, so each gets a CID.
    void AddGlyphs(EmbeddedFont font, string text, int start, int length, bool rtl, uint color)
    {
        var subset = Subset(font.Program, color);
        font.Shape(text, start, length, _glyphs, rtl);
        for (var i = 0; i < _glyphs.Count; i++)
            subset.Cid(_glyphs, i, text);
    }
}
