using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using PdfPecker.Fonts;
using PdfPecker.Images;
using PdfPecker.Layout;
using PdfPecker.Svg;

namespace PdfPecker.Pdf;

/// <summary>Renders laid-out pages to a PDF byte stream.</summary>
internal sealed partial class PdfDocumentWriter
{
    /// <summary>Writes a destination for a flow position. Before PDF 2.0, or without a tagged target,
    /// that is a page destination; in 2.0 a GoTo action adds a structure destination naming the
    /// nearest tagged ancestor.</summary>
    private void WriteGoTo(float y, StructElem? target)
    {
        while (target is not null && target.Id == 0) target = target.Parent;
        if (!Pdf20 || target is null) { _out.Ascii("/Dest "); WriteDest(y); return; }
        _out.Ascii("/A << /S /GoTo /D ");
        WriteDest(y);
        _out.Ascii(" /SD ");
        WriteDest(y, target.Id);
        _out.Ascii(" >>");
    }

    private void WriteDest(float y, int structId = 0)
    {
        int s = 0;
        while (s + 1 < _sections!.Count && y >= _sectionBase[s + 1] - 0.01f) s++;
        y -= _sectionBase[s];
        PageGrid g = _sections[s].Grid;
        // Last absolute page of this section: one before the next section's first page, or the
        // document's last page.
        int lastSections = s + 1 < _sections.Count ? _sectionFirst[s + 1] - 1 : _pageIds.Length - 1;
        // The clamp keeps a y past the section's last page, or before its first, on a page of that
        // section.
        int p = Math.Clamp(_sectionFirst[s] + g.PageOf(y + 0.01f), _sectionFirst[s], lastSections);
        PageSetup page = g.SetupOf(p - _sectionFirst[s]);
        // Converts the flow offset to PDF user space, which runs upward from the page's bottom
        // edge, measured below the margin and top band.
        float pageY = page.Height - page.MarginTop - page.BandTop - (y - g.Start(p - _sectionFirst[s]));
        float shift = PaperDy(page);
        // A nonzero structId names the structure element in place of the page object. The y is
        // capped at the page height, then scaled and shifted down by the same paper offset the
        // page content uses.
        _out.Ascii("[").Int(structId != 0 ? structId : _pageIds[p]).Ascii(" 0 R /XYZ 0 ")
            .Num(Math.Min(pageY, page.Height) * page.Scale + shift).Ascii(" null]");
    }

    /// <summary>(section, page-within-section) of an absolute page.</summary>
    internal (int Section, int Page) SectionOfPage(int page) => (_pageSection[page], page - _sectionFirst[_pageSection[page]]);

    /// <summary>The absolute page index and the y on it that a point of a section's flow falls on.</summary>
    internal (int Page, float Y) PageAt(int section, float y)
    {
        PageGrid g = _sections![section].Grid;
        // The 0.01 nudge puts a y on a page boundary onto the next page. The Max stops a y above
        // the flow from giving a negative page.
        int p = Math.Max(0, (int)g.PageOf(y + 0.01));
        return (_sectionFirst[section] + p, y - g.Start(p));
    }

    private float SetPage(int p, out float paperH)
    {
        _page = _sections![_pageSection[p]].Grid.SetupOf(p - _sectionFirst[_pageSection[p]]);
        float paperW = _page.Width * _page.Scale;
        // In paper pixels: 300 dpi, each round-to-nearest, so Chrome's x/y pairs coincide exactly.
        paperH = _page.Height * _page.Scale;
        if (_page.ChromePaper)
        {
            paperW = PaperSize(paperW);
            paperH = PaperSize(paperH);
        }
        // Extra sheet height from rounding to Chrome paper, and zero otherwise. Content keeps its
        // top edge flush, so this is the downward shift.
        _paperDy = paperH - _page.Height * _page.Scale;
        return paperW;
    }

    /// <summary>Shifts a sectioned content down inside a taller sheet; the top edge stays flush.</summary>
    private static float PaperDy(PageSetup page) =>
        page.ChromePaper ? PaperSize(page.Height * page.Scale) - page.Height * page.Scale : 0f;

    /// <summary>Document content position of a page's top within its section.</summary>
    private float PageTop(int p)
    {
        int s = _pageSection[p];
        return _sections![s].Grid.Start(p - _sectionFirst[s]);
    }

    /// <summary>The watermark form drawn on the current page, centred when the page's size differs
    /// from the first page's.</summary>
    private string WatermarkDo(PageSetup first)
    {
        float x = (_page.Width - first.Width) / 2f, y = (_page.Height - first.Height) / 2f;
        // The page matches the first page's size, so the form is drawn untranslated.
        if (Math.Abs(x) < 0.001f && Math.Abs(y) < 0.001f) return "q /Wm Do Q\n";
        var b = new ByteBuffer(48);
        b.Ascii("q 1 0 0 1 ").Num(x).Sp().Num(y).Ascii(" cm /Wm Do Q\n");
        return Encoding.ASCII.GetString(b.Span);
    }

    /// <summary>Chrome's paper dimension for a content size in points: whole 300-dpi pixels, then
    /// back to points. The two steps are where the float differences in whole points come from.</summary>
    internal static float PaperSize(float pt)
    {
        // Worked example: 595.3 pt rounds to 595, which is 2479.17 px and rounds to 2479 px. Times
        // 0.24 (72/300) that gives 594.96 pt, not 595. Both roundings are away from zero.
        double px = Math.Round(Math.Round(pt, MidpointRounding.AwayFromZero) * 300 / 72, MidpointRounding.AwayFromZero);
        return (float)(px * 0.24);
    }

    private void WriteHeader() =>
        // A 2.0 header for PDF 2.0 output; PDF/A, encryption, tagging and some viewer settings need 1.7.
        _out.Ascii(Pdf20 ? "%PDF-2.0\n%" : IsPdfA || _crypt is not null || Tagged || ViewerCatalog.NeedsPdf17(Viewer) ? "%PDF-1.7\n%" : "%PDF-1.4\n%")
            .Bytes([0xE2, 0xE3, 0xCF, 0xD3]).Nl();

    private void WriteCatalog(WriteState doc)
    {
        Begin(doc.CatalogId).Ascii("<< /Type /Catalog /Pages ").Int(doc.PagesId).Ascii(" 0 R");
        if (doc.OutlinesId != 0) _out.Ascii(" /Outlines ").Int(doc.OutlinesId).Ascii(" 0 R");
        if (doc.MetadataId != 0) _out.Ascii(" /Metadata ").Int(doc.MetadataId).Ascii(" 0 R");
        if (IsPdfA) _out.Ascii(" /OutputIntents [").Int(doc.OutputIntentId).Ascii(" 0 R]");
        if (Tagged)
        {
            _out.Ascii(" /MarkInfo << /Marked true >> /StructTreeRoot ").Int(doc.StructRootId).Ascii(" 0 R");
            if (!string.IsNullOrEmpty(Language)) { _out.Ascii(" /Lang "); WriteTextString(_out, Language!); }
        }
        ViewerCatalog.Write(_out, Viewer, Tagged && !string.IsNullOrEmpty(doc.Title), RightToLeft, doc.PageIds, doc.OpenActionId);
        ViewerCatalog.WriteLabels(_out, PageLabels, doc.PageCount, WriteTextString);
        // Attachments are listed in the Names tree and in /AF.
        if (doc.FileSpecIds.Length != 0) WriteEmbeddedFilesEntries(doc.FileSpecIds);
        // Written inside the catalog dictionary, after the viewer and label entries.
        WriteAcroForm();
        // The Adobe extension marker is not written for PDF 2.0.
        if (_crypt is not null && !Pdf20) _out.Ascii(" /Extensions << /ADBE << /BaseVersion /1.7 /ExtensionLevel 8 >> >>");
        _out.Ascii(" >>"); End();
    }

    private void WriteEmbeddedFilesEntries(int[] fileSpecIds)
    {
        _out.Ascii(" /Names << /EmbeddedFiles << /Names [");
        for (int i = 0; i < fileSpecIds.Length; i++)
        { if (i > 0) _out.Sp(); WriteTextString(_out, Attachments[i].FileName); _out.Sp().Int(fileSpecIds[i]).Ascii(" 0 R"); }
        _out.Ascii("] >> >> /AF [");
        // /AF lists the same specs in the same order as the Names tree.
        for (int i = 0; i < fileSpecIds.Length; i++) _out.Ascii(i > 0 ? " " : "").Int(fileSpecIds[i]).Ascii(" 0 R");
        _out.Ascii("]");
    }

    private void WritePageTree(WriteState doc)
    {
        Begin(doc.PagesId).Ascii("<< /Type /Pages /Count ").Int(doc.PageCount).Ascii(" /Kids [");
        // Kids are listed in page order; /Count must equal their number.
        for (int i = 0; i < doc.PageCount; i++)
            _out.Int(doc.PageIds[i]).Ascii(" 0 R ");
        _out.Ascii("] >>"); End();
    }

    private void WriteInfoAndMetadata(WriteState doc)
    {
        // Title, author and subject are merged into the user properties before writing.
        DocumentProperties props = Properties.WithStandard(doc.Title, doc.Author, doc.Subject);
        // With XMP present, Info and XMP are written from the same cleaned set so they agree.
        if (doc.MetadataId != 0) props = props.Cleaned();
        if (doc.InfoId != 0)
        {
            Begin(doc.InfoId);
            props.WriteInfo(_out, doc.Now, doc.MetadataId != 0, WriteTextString);
            End();
        }
        if (doc.MetadataId != 0)
        {
            (int pdfaPart, string pdfaConformance, int pdfaRevision) = PdfA.Identification(Conformance);
            byte[] xmp = PdfA.Xmp(pdfaPart, pdfaConformance, props, doc.Now, EInvoice, PdfUAPart, pdfaRevision);
            WriteStream(doc.MetadataId, xmp, false, "/Type /Metadata /Subtype /XML");
        }
    }

    private void WriteOutputIntent(WriteState doc)
    {
        Begin(doc.OutputIntentId).Ascii("<< /Type /OutputIntent /S /GTS_PDFA1 /OutputConditionIdentifier ");
        WriteTextString(_out, "sRGB IEC61966-2.1"); _out.Ascii(" /Info ");
        WriteTextString(_out, "sRGB IEC61966-2.1"); _out.Ascii(" /DestOutputProfile ").Int(doc.IccId).Ascii(" 0 R >>");
        End();
        WriteStream(doc.IccId, PdfA.SrgbProfile, _compress, "/N 3");
    }

    /// <summary>A document-level attachment; the invoice itself is one of them and must say so.</summary>
    private void WriteAttachment(PdfAttachment a, int specId, DateTime now)
    {
        // The embedded stream takes the id right after the Filespec, so callers must reserve two
        // consecutive ids per attachment.
        int contentId = specId + 1;
        Begin(specId).Ascii("<< /Type /Filespec /F ");
        WriteTextString(_out, a.FileName);
        _out.Ascii(" /UF "); WriteTextString(_out, a.FileName);
        _out.Ascii(" /Desc "); WriteTextString(_out, string.IsNullOrEmpty(a.Description) ? a.FileName : a.Description);
        _out.Ascii(" /AFRelationship /").Ascii(a.Relationship.ToString())
            .Ascii(" /EF << /F ").Int(contentId).Ascii(" 0 R /UF ").Int(contentId).Ascii(" 0 R >> >>");
        End();
        var head = new ByteBuffer(160);
        head.Ascii("/Type /EmbeddedFile /Subtype "); PdfSyntax.Name(head, a.MimeTypeOrGuess);
        head.Ascii(" /Params << /Size "); head.Int(a.Data.Length);
        if (a.CreationDate is { } created) { head.Ascii(" /CreationDate "); WriteTextString(head, EmbeddedFiles.PdfDate(created)); }
        head.Ascii(" /ModDate "); WriteTextString(head, a.ModDate is { } modified ? EmbeddedFiles.PdfDate(modified) : EmbeddedFiles.PdfDate(now));
        if (!a.OmitChecksum)
        {
            head.Ascii(" /CheckSum ");
            byte[] md5 = MD5.HashData(a.Data);
            // With encryption, the checksum string is encrypted like every other string in the
            // dictionary. The hash is always over the plain data.
            PdfSyntax.Hex(head, _crypt is null ? md5 : _crypt.Encrypt(md5), true);
        }
        head.Ascii(" >>");
        // The /Size param is the uncompressed length, whatever _compress does to the stream.
        WriteStream(contentId, a.Data, _compress, Encoding.ASCII.GetString(head.Span));
    }

    private void WriteEncryption(WriteState doc)
    {
        Begin(doc.EncryptId);
        _crypt!.WriteDictionary(_out);
        End();
    }

    private void WriteTrailer(WriteState doc)
    {
        // The xref's byte offset is taken before the table is written; the trailer's startxref
        // points here.
        long xref = _out.Length;
        int size = _xref.Count;
        _xref.WriteTable(_out, size);
        // With a frozen date the /ID is derived from the file's bytes, so the output is reproducible
        // end to end.
        byte[] id = FixedDate is not null
            ? ReproducibleDate.FileId(_out.Span)
            : RandomNumberGenerator.GetBytes(16);
        // Both halves of /ID get the same bytes.
        PdfXref.WriteTrailer(_out, size, doc.CatalogId, doc.InfoId, doc.EncryptId, id, id, true, xref);
    }

    /// <summary>Draws a rasterised overlay op (SVG decorations, SVG text) at its position.</summary>
    private bool WriteLayerRaster(ByteBuffer b, LayerOp layer, float pageTop)
    {
        // Memoised by identity: one transparency image however many pages repeat it.
        if (!_layerRasters.TryGetValue(layer, out (int Id, float X, float Y, float W, float H, float Top, float Bottom) img))
            _layerRasters[layer] = img = layer.TextShadow ? RasterizeShadow(layer) : RasterizeLayer(layer);
        // A negative id means the render budget refused the layer; the caller is told. Id 0 means
        // there was nothing to paint, which counts as done.
        if (img.Id < 0) return false;
        if (img.Id == 0) return true;
        // Full fill alpha, so an earlier transparency state does not dim the image; its soft mask
        // carries the transparency.
        SetFillAlpha(b, 0xFF000000u);
        b.Ascii("q ");
        // Inside a flow band, an image that reaches past the band is clipped to it.
        if (!float.IsNaN(_flowTop) && (img.Top < _flowTop - 0.5f || img.Bottom > _flowBottom + 0.5f))
        {
            float top = Math.Max(img.Y, _flowTop), bottom = Math.Min(img.Y + img.H, _flowBottom);
            // The image lies wholly outside the band. The q opened above is closed and nothing is
            // drawn.
            if (bottom <= top) { b.Ascii("Q\n"); return true; }
            b.Num(PX(img.X)).Sp().Num(PY(bottom, pageTop)).Sp().Num(img.W).Sp().Num(bottom - top).Ascii(" re W n ");
        }
        b.Num(img.W).Ascii(" 0 0 ").Num(img.H).Sp().Num(PX(img.X)).Sp().Num(PY(img.Y + img.H, pageTop)).Ascii(" cm /Xr").Int(img.Id).Ascii(" Do Q\n");
        return true;
    }
    /// <summary>Paints the layer and applies its filter; the SVG is the reference for both.</summary>
    private (int Id, float X, float Y, float W, float H, float Top, float Bottom) RasterizeLayer(LayerOp layer)
    {
        SvgFilter f = layer.Raster!;
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        foreach (DrawOp op in layer.Ops) Bounds(op, ref x0, ref y0, ref x1, ref y1);
        // No ops, or bounds that are NaN or inverted: default (id 0) means nothing is drawn.
        if (!(x1 > x0) || !(y1 > y0)) return default;
        // The filter region, and the rect the paint uses: both in the layer's own user space.
        float sx = x0 + f.X, sy = y0 + f.Y, sw = x1 - x0 + f.W, sh = y1 - y0 + f.H;
        // An empty region, one wholly above y 1, or an absurd size is skipped before any pixels
        // are allocated.
        if (!(sw > 0) || !(sh > 0) || sy + sh <= 1 || sw > 100000 || sh > 1000000) return default;
        // With no density given, the layer is rasterised at 2 pixels per unit.
        float density = layer.RasterDensity > 0 ? layer.RasterDensity : FilterPixelsPerPoint;
        double gw = Math.Ceiling(sw * density), gh = Math.Ceiling(sh * density);
        var (w, h) = FilterPixels(gw, gh);
        if (!WithinRenderBudget(f, layer.Ops, w, h)) return (-1, 0, 0, 0, 0, 0, 0);
        // The paint sheet spans exactly the filter region and the whole paint scales onto it.
        var setup = new PageSetup { Width = w, Height = h, MarginLeft = -sx, MarginTop = -sy, MarginBottom = -1e6f };
        var unit = new LayerOp { Transform = Matrix.Scale(w / sw, h / sh), OriginX = sx, OriginY = sy };
        unit.Ops.AddRange(layer.Ops);
        byte[] pdf;
        // The nested writer shares this writer's budgets, so nested renders draw on the same
        // document-wide limits. Hitting a limit there drops the layer instead of failing the
        // document.
        try { pdf = new PdfDocumentWriter(setup, false, CompressionLevel.NoCompression) { Cancellation = Cancellation, _filterBudget = _filterBudget, _gradientBudget = _gradientBudget }.Write([unit], sy + sh, new Dictionary<string, float>()); }
        catch (PdfLimitException) { return default; }
        if (layer.Raster!.TextShadows)
        {
            // Shadows depend only on the paint's coverage: the alpha of the transparent render is
            // what the filter blurs and tints.
            uint[] bg = PdfRenderer.Open(pdf).RenderPageExact(0, w, h, new ImageOptions { Transparent = true }, Cancellation).Premultiplied;
            var sa = new float[bg.Length];
            // Only coverage is kept: the top byte of each premultiplied pixel is its alpha.
            for (int i = 0; i < bg.Length; i++) sa[i] = (bg[i] >> 24) / 255f;
            if (f.ApplyShadows(sa, w, h, w / sw, h / sh, Cancellation) is not { } shadows) return default;
            (byte[] rgb, byte[] alpha) = shadows;
            _rasters.Add(new PdfImage { Width = w, Height = h, Data = PdfImage.DeflatePredicted(rgb, w, h, 3, out string rgbParms), DecodeParms = rgbParms, SMask = new PdfImage { Width = w, Height = h, ColorSpace = "/DeviceGray", Data = PdfImage.DeflatePredicted(alpha, w, h, 1, out string aParms), DecodeParms = aParms } });
            // Ids are 1-based positions in _rasters. Top and Bottom are the ops' own bounds, not
            // the filter region's; the band clipping test uses them.
            return (_rasters.Count, sx, sy, sw, sh, y0, y1);
        }
        float[]? premul = RenderPremultiplied(pdf, w, h);
        if (premul is null) return default;
        var filtered = FilterImage(f.Apply(premul, w, h, w / sw, h / sh, Cancellation), w, h);
        if (filtered is null) return default;
        _rasters.Add(filtered);
        return (_rasters.Count, sx, sy, sw, sh, y0, y1);
    }
    /// <summary>Whether a filtered layer can be painted at this size: the intermediates are capped
    /// and so is the render's own work, before any of it is done.</summary>
    private bool WithinRenderBudget(SvgFilter f, List<DrawOp> ops, int w, int h, long imageWork = 0)
    {
        // The filter's pixel loops bound their own work; what the page re-enters per pixel is its
        // paint, and that is what can make a small image slow — so that is what is bounded, by an
        // estimate of it, and nothing else about the document.
        long work = RenderWorkPerPixel(ops) * w * h + imageWork;
        // Worked example: 10 units per pixel on a 1000×1000 image is 10,000,000 units, under the
        // 250,000,000 cap. The spend happens only if the other two checks pass, so a refused layer
        // does not use the document budget.
        return work <= 250_000_000 && f.WithinBudget(w, h) && _filterBudget.TrySpend(f.DocumentWork(w, h) + work);
    }
    private static long RenderWorkPerPixel(List<DrawOp> ops)
    {
        long w = 0;
        foreach (DrawOp op in ops)
        {
            // Each group, mask and mask fill counts 2 per pixel. A gradient background counts 4,
            // or 10 with alpha stops, and groups add their children.
            if (op is LayerOp l) w += ((l.NeedsGroup ? 1 : 0) + (l.Mask?.Length ?? 0) + (l.MaskFill is null ? 0 : 1)) * CanvasWorkPerPixel;
            if (op is BackgroundOp { Gradient: { } gradient }) w += gradient.Alphas is null ? GradientWorkPerPixel : 10;
            if (op is GroupOp g) w += RenderWorkPerPixel(g.Ops);
        }
        return w;
    }
    /// <summary>A text-shadow layer's image depends only on the text and the filter, so identical
    /// shadows at different positions share one image.</summary>
    private (int Id, float X, float Y, float W, float H, float Top, float Bottom) RasterizeShadow(LayerOp layer)
    {
        string? key = ShadowKey(layer, out float x0, out float y0);
        _shadowImages ??= new(StringComparer.Ordinal);
        if (key is not null && _shadowImages.TryGetValue(key, out (int Id, float Dx, float Dy, float W, float H, float BandBottom) hit))
            return hit.Id == 0 ? default : (hit.Id, x0 + hit.Dx, y0 + hit.Dy, hit.W, hit.H, y0, y0 + hit.BandBottom);
        var img = RasterizeLayer(layer);
        // Stored relative to the layer's top-left so a copy at another position can reuse it.
        // Empty and budget-refused results are cached too.
        if (key is not null) _shadowImages[key] = (img.Id, img.X - x0, img.Y - y0, img.W, img.H, img.Bottom - y0);
        return img;
    }
    /// <summary>Everything the shadow image depends on, with positions made relative to the layer's
    /// top-left so the same text elsewhere shares the key; null when the layer holds an op the key
    /// does not describe.</summary>
    private string? ShadowKey(LayerOp layer, out float x0, out float y0)
    {
        float px1 = float.MinValue, py1 = float.MinValue;
        x0 = y0 = float.MaxValue;
        foreach (DrawOp op in layer.Ops) Bounds(op, ref x0, ref y0, ref px1, ref py1);
        if (!(px1 > x0) || !(py1 > y0)) return null;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Offsets are rounded to hundredths so float noise doesn't split the cache.
        string Rel(float v, float origin) => MathF.Round(v - origin, 2).ToString("R", inv);
        var key = new System.Text.StringBuilder();
        key.Append(layer.RasterDensity.ToString("R", inv)).Append('|');
        foreach (var p in layer.Raster!.Primitives)
            key.Append((int)p.Kind).Append(',').Append(p.Sx.ToString("R", inv)).Append(',').Append(p.Dx.ToString("R", inv)).Append(',').Append(p.Dy.ToString("R", inv)).Append(',').Append(p.Color).Append(';');
        foreach (DrawOp op in layer.Ops)
        {
            switch (op)
            {
                case TextOp t:
                    _shadowFonts ??= new(ReferenceEqualityComparer.Instance);
                    // Fonts are numbered by reference identity in first-seen order, so keys
                    // compare equal only within this writer.
                    if (!_shadowFonts.TryGetValue(t.Font, out int f)) _shadowFonts[t.Font] = f = _shadowFonts.Count;
                    // The length prefix before the text stops text that holds separators from
                    // running into the next op's key.
                    key.Append("|T").Append(f).Append(',').Append(t.Size.ToString("R", inv)).Append(',').Append(Rel(t.X, x0)).Append(',').Append(Rel(t.Baseline, y0)).Append(',').Append(t.WordSpacing.ToString("R", inv)).Append(',').Append(t.CharSpacing.ToString("R", inv)).Append(',').Append(t.Rtl ? 'r' : 'l').Append(',').Append(t.Text.Length).Append(':').Append(t.Text);
                    break;
                case RectOp r: key.Append("|R").Append(Rel(r.X, x0)).Append(',').Append(Rel(r.Y, y0)).Append(',').Append(Rel(r.W, 0)).Append(',').Append(Rel(r.H, 0)); break;
                case LineOp l: key.Append("|L").Append(Rel(l.X1, x0)).Append(',').Append(Rel(l.Y1, y0)).Append(',').Append(Rel(l.X2, x0)).Append(',').Append(Rel(l.Y2, y0)).Append(',').Append(Rel(l.Width, 0)).Append(l.Dotted ? 'd' : (l.Solid ? 's' : 'a')).Append(Rel(l.DashLength, 0)).Append(',').Append(Rel(l.DashGap, 0)).Append(',').Append(Rel(l.DashPhase, 0)); break;
                // Any other op is not described by the key, so the layer is not shared.
                default: return null;
            }
        }
        return key.ToString();
    }
    private static void Bounds(DrawOp op, ref float x0, ref float y0, ref float x1, ref float y1)
    {
        switch (op)
        {
            case RectOp r: Acc(r.X, r.Y, r.W, r.H, ref x0, ref y0, ref x1, ref y1); break;
            case BorderRectOp b: Acc(b.X, b.Y, b.W, b.H, ref x0, ref y0, ref x1, ref y1); break;
            case RoundRectOp rr: { float s = rr.StrokeWidth / 2; Acc(rr.X - s, rr.Y - s, rr.W + 2 * s, rr.H + 2 * s, ref x0, ref y0, ref x1, ref y1); } break;
            case PathOp p: { float s = p.StrokeWidth / 2; Acc(p.X0 - s, p.Y0 - s, p.X1 - p.X0 + 2 * s, p.Y1 - p.Y0 + 2 * s, ref x0, ref y0, ref x1, ref y1); } break;
            case BackgroundOp bg: { var (bx0, by0, bx1, by1) = bg.Painted(); Acc(bx0, by0, bx1 - bx0, by1 - by0, ref x0, ref y0, ref x1, ref y1); } break;
            case LineOp l: Acc(Math.Min(l.X1, l.X2) - l.Width, Math.Min(l.Y1, l.Y2) - l.Width, Math.Abs(l.X2 - l.X1) + 2 * l.Width, Math.Abs(l.Y2 - l.Y1) + 2 * l.Width, ref x0, ref y0, ref x1, ref y1); break;
            case TextOp t:
                {
                    // The width as painted, letter and word spacing included, with room around the glyphs.
                    float w = t.Font.Measure(t.Text, t.Size) + Math.Abs(t.CharSpacing) * t.Text.Length + Math.Abs(t.WordSpacing) * 8f;
                    // Estimated box: half a size to the left and right, 1.25 sizes above the
                    // baseline (0.5 if upside down), 1.75 sizes tall. It stands in for exact glyph
                    // bounds.
                    Acc(t.X - t.Size * .5f, t.Baseline - t.Size * (t.UpsideDown ? .5f : 1.25f), w + t.Size, t.Size * 1.75f, ref x0, ref y0, ref x1, ref y1);
                }
                break;
            case ImageOp i: Acc(i.X, i.Y, i.W, i.H, ref x0, ref y0, ref x1, ref y1); break;
            case SvgOp v: Acc(v.X, v.Y, v.W, v.H, ref x0, ref y0, ref x1, ref y1); break;
            case CircleOp c: Acc(c.Cx - c.R - 1, c.Cy - c.R - 1, 2 * c.R + 2, 2 * c.R + 2, ref x0, ref y0, ref x1, ref y1); break;
            // The clipped ops count only inside the clip rect.
            case ClipOp cl:
                {
                    float cx0 = float.MaxValue, cy0 = float.MaxValue, cx1 = float.MinValue, cy1 = float.MinValue;
                    foreach (DrawOp o in cl.Ops) Bounds(o, ref cx0, ref cy0, ref cx1, ref cy1);
                    // Intersects the children's bounds with the clip rect.
                    cx0 = Math.Max(cx0, cl.X); cy0 = Math.Max(cy0, cl.Y); cx1 = Math.Min(cx1, cl.X + cl.W); cy1 = Math.Min(cy1, cl.Y + cl.H);
                    Acc(cx0, cy0, cx1 - cx0, cy1 - cy0, ref x0, ref y0, ref x1, ref y1);
                }
                break;
            case LayerOp lo:
                {
                    // The filter region: what its primitives carve is painted beyond the ops.
                    float lx0 = float.MaxValue, ly0 = float.MaxValue, lx1 = float.MinValue, ly1 = float.MinValue;
                    foreach (DrawOp o in lo.Ops) Bounds(o, ref lx0, ref ly0, ref lx1, ref ly1);
                    // A layer with no measurable ops adds nothing, even with a filter region.
                    if (!(lx1 > lx0) || !(ly1 > ly0)) break;
                    // The filter offsets widen the ops' box, matching the region RasterizeLayer
                    // renders.
                    if (lo.Raster is { } fr) { lx0 += fr.X; ly0 += fr.Y; lx1 += fr.X + fr.W; ly1 += fr.Y + fr.H; }
                    // Mapped through the layer's own transform about its origin.
                    if (lo.Transform is { } m)
                    {
                        float tx0 = float.MaxValue, ty0 = float.MaxValue, tx1 = float.MinValue, ty1 = float.MinValue;
                        // All four corners are transformed and boxed, so rotation and skew still
                        // give an axis-aligned bound.
                        foreach ((float cx, float cy) in new[] { (lx0, ly0), (lx1, ly0), (lx0, ly1), (lx1, ly1) })
                        { float x = cx - lo.OriginX, y = cy - lo.OriginY; m.Apply(ref x, ref y); x += lo.OriginX; y += lo.OriginY; tx0 = Math.Min(tx0, x); ty0 = Math.Min(ty0, y); tx1 = Math.Max(tx1, x); ty1 = Math.Max(ty1, y); }
                        (lx0, ly0, lx1, ly1) = (tx0, ty0, tx1, ty1);
                    }
                    Acc(lx0, ly0, lx1 - lx0, ly1 - ly0, ref x0, ref y0, ref x1, ref y1);
                }
                break;
            case GroupOp g: foreach (DrawOp o in g.Ops) Bounds(o, ref x0, ref y0, ref x1, ref y1); break;
        }
    }

    /// <summary>Widens the box x0..x1, y0..y1 to take in the rectangle at x, y of size w by h; an empty or inverted
    /// rectangle, such as a clip that misses its ops, adds nothing.</summary>
    private static void Acc(float x, float y, float w, float h, ref float x0, ref float y0, ref float x1, ref float y1)
    {
        if (!(w >= 0) || !(h >= 0)) return;
        x0 = Math.Min(x0, x); y0 = Math.Min(y0, y);
        x1 = Math.Max(x1, x + w); y1 = Math.Max(y1, y + h);
    }
}
