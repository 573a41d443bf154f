/*
 * Builds the PDF content for mask and backdrop-filter layers and writes the page tree, outline and
 * annotation numbers. For mask layers it turns drawn ops into soft-mask forms. For backdrop-filter
 * layers it gathers the ops painted behind a layer, renders them in a nested writer, filters the
 * pixels and draws them clipped to the layer's box, caching each result in _backdrops. WritePages
 * drives each page through WritePageContent, NumberPageAnnotations and WritePageObject in that
 * order. WritePageContent sets _pageCanvas, _flowTop and _flowBottom, which BackdropOps and
 * WriteBackdrop read while the page's ops are written.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using PdfPecker.Css;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Layout;
using PdfPecker.Svg;

namespace PdfPecker.Pdf;

/// <summary>
/// Writes drawing operations as a PDF document.
/// </summary>
internal sealed partial class PdfDocumentWriter
{
    /// <summary>
    /// Renders a mask layer's ops into a separate stream. The cached fill, stroke, alpha and text
    /// state is set to sentinels so every setting is written out fresh, and marked content is
    /// turned off, since tags cannot live inside a mask form. Both are restored afterwards.
    /// Non-luminance layers return the drawn bytes as they are.
    /// </summary>
    private byte[] MaskLayerContent(MaskLayerOps layer, string rect, float pageTop, Dictionary<PdfImage, int> imageIds)
    {
        var placed = new List<Placed>();
        foreach (var op in layer.Ops) Flatten(op, placed);
        var b = new ByteBuffer(256);
        var st = SaveState();
        var mc = _mc;
        var mcOpen = _mcOpen;
        _mc = null;
        _mcOpen = null;
        _fill = _stroke = 1u;
        _lineWidth = -1;
        _fillAlpha = _strokeAlpha = -1;
        _textFont = null;
        _textSize = -1;
        _tc = _tw = float.NaN;
        _tr = -1;
        _anyAlpha = true;
        var screen = StartStreamSpace();
        // Links are annotations, not paint, so they add nothing to a mask.
        foreach (var p in placed)
        {
            if (p.Op is LinkOp) continue;
            WriteOp(b, in p, pageTop, imageIds);
        }
        EndText(b);
        _streamSpace = screen;
        _mc = mc;
        _mcOpen = mcOpen;
        RestoreState(st);
        if (!layer.Luminance) return b.Span.ToArray();
        // For a luminance layer the content becomes a luminance mask form, and the returned stream
        // fills the rectangle in black through that mask.
        var cov = AddMaskForm(b.Span.ToArray(), false);
        var mask = new ByteBuffer(96);
        mask.Ascii("q /s").Int(cov).Ascii(" gs 0 g ").Ascii(rect).Ascii(" Q\n");
        return mask.Span.ToArray();
    }

    /// <summary>
    /// Produces a luminance mask whose value is one minus the form's alpha. The form is registered
    /// as an alpha mask, and black is painted through it over a white fill of the rectangle. Where
    /// the form has alpha 0.25, the result is 0.75 white. Returns the new mask's 1-based number.
    /// </summary>
    private int InverseMask(int form, string rect)
    {
        var raised = AddMaskForm(FormDo(form), true);
        var cov = new ByteBuffer(160);
        cov.Ascii("1 g ").Ascii(rect).Ascii("\nq /s").Int(raised).Ascii(" gs 0 g ").Ascii(rect).Ascii(" Q\n");
        return AddMaskForm(cov.Span.ToArray(), false);
    }

    /// <summary>
    /// Content that paints form XObject /Fx&lt;form&gt;.
    /// </summary>
    private static byte[] FormDo(int form)
    {
        var b = new ByteBuffer(16);
        b.Ascii("/Fx").Int(form).Ascii(" Do\n");
        return b.Span.ToArray();
    }

    /// <summary>
    /// The three form lists run in parallel and must stay the same length. The returned id is the
    /// new form's 1-based index.
    /// </summary>
    private int AddPlainForm(byte[] content)
    {
        _forms.Add(content);
        _formIsolated.Add(false);
        _formStreams.Add(null);
        return _forms.Count;
    }

    /// <summary>
    /// The huge BBox keeps the form from cropping any content. Each mask is a DeviceRGB
    /// transparency group sharing the document's resources, and alpha records whether the mask
    /// reads alpha or luminance. Returns the mask's 1-based index in _masks.
    /// </summary>
    private int AddMaskForm(byte[] content, bool alpha)
    {
        var dict = "/Type /XObject /Subtype /Form /BBox [-32767 -32767 32767 32767]" +
                   " /Group << /S /Transparency /CS /DeviceRGB >>" +
                   " /Resources " + _resourcesId.ToString(CultureInfo.InvariantCulture) + " 0 R";
        _masks.Add((content, dict, alpha));
        return _masks.Count;
    }

    /// <summary>
    /// Paints the content already behind a translucent layer, the slice the layer reads with
    /// backdrop-filter, as a rasterized image clipped to the layer's own box.
    /// </summary>
    private void WriteBackdrop(ByteBuffer b, LayerOp layer, float pageTop)
    {
        // The result is cached per layer, including a failed one with a null image, so a backdrop
        // is rasterized at most once, and a failure is not retried.
        if (!_backdrops.TryGetValue(layer, out var backdrop))
            _backdrops[layer] = backdrop = RasterizeBackdrop(layer);
        var image = backdrop.Image;
        if (image is null) return;
        // Each raster gets one number, reused by every layer that draws the same image.
        if (!_rasterNumbers.TryGetValue(image, out var i))
        {
            _rasters.Add(image);
            _rasterNumbers[image] = i = _rasters.Count;
        }
        // An XObject cannot be drawn inside a text object. Open marked content is closed so the
        // backdrop can be tagged as an artifact.
        EndText(b);
        if (_mc is not null)
        {
            EndMarked(b);
            b.Ascii("/Artifact BMC\n");
        }
        SetFillAlpha(b, 0xFF000000);
        b.Ascii("q ");
        var top = layer.BackdropY;
        var bottom = layer.BackdropY + layer.BackdropH;
        // In the flow, a backdrop reaching more than half a point past the flow's band on this
        // page is first clipped to that band. Math.Max keeps the height from going negative when
        // the two do not overlap.
        if (!float.IsNaN(_flowTop) && (top < _flowTop - 0.5f || bottom > _flowBottom + 0.5f))
        {
            var y1 = Math.Max(top, _flowTop);
            var y2 = Math.Min(bottom, _flowBottom);
            b.Num(PX(backdrop.Dx)).Sp().Num(PY(y2, pageTop)).Sp().Num(backdrop.W).Sp().Num(Math.Max(0, y2 - y1)).Ascii(" re W n ");
        }
        // The layer box is snapped to pixel edges and becomes the second clip, rounded when the
        // layer has non-zero radii.
        var x1 = SnapPx(layer.BackdropX);
        var x2 = SnapPx(layer.BackdropX + layer.BackdropW);
        var yTop = SnapPx(top);
        var yBottom = SnapPx(bottom);
        if (layer.BackdropRadii is { } radii && !radii.IsZero)
            RoundRectPath(b, x1, yTop, x2 - x1, yBottom - yTop, in radii, pageTop);
        else
            b.Num(PX(x1)).Sp().Num(PY(yBottom, pageTop)).Sp().Num(x2 - x1).Sp()
             .Num(yBottom - yTop).Ascii(" re ");
        b.Ascii("W n ");
        // The image is a unit square. The cm matrix scales it to W by H and puts its lower-left
        // corner at the bottom edge Dy + H, because PDF y grows upward.
        b.Num(backdrop.W).Ascii(" 0 0 ").Num(backdrop.H).Sp().Num(PX(backdrop.Dx)).Sp()
         .Num(PY(backdrop.Dy + backdrop.H, pageTop)).Ascii(" cm /Xr").Int(i).Ascii(" Do Q\n");
        if (_mc is not null) b.Ascii("EMC\n");
    }

    /// <summary>
    /// Returns the default (null image) when the layer has no positive size, including NaN; when
    /// the filter budget is spent; when its backdrop cannot be found; or when the work is too
    /// large. Otherwise it returns the filtered image and the box it covers.
    /// </summary>
    private (PdfImage? Image, float Dx, float Dy, float W, float H) RasterizeBackdrop(LayerOp layer)
    {
        var filter = layer.Backdrop!;
        if (!(layer.BackdropW > 0) || !(layer.BackdropH > 0) || !_filterBudget.TryBackdrop()) return default;
        var dest = BackdropOps(layer);
        if (dest is null) return default;
        // The box grows by the filter's own margins, the area a filter such as a blur reads beyond
        // the layer.
        var bx = layer.BackdropX + filter.X;
        var by = layer.BackdropY + filter.Y;
        var bw = layer.BackdropW + filter.W;
        var bh = layer.BackdropH + filter.H;
        if (!(bw > 0) || !(bh > 0) || bw > 100000f || bh > 1e6f) return default;
        var (iw, ih) = FilterPixels(Math.Ceiling(bw * FilterPixelsPerPoint), Math.Ceiling(bh * FilterPixelsPerPoint));
        // The render budget also counts backdrop images already rasterized among the ops, since
        // the nested render draws them again.
        if (!WithinRenderBudget(filter, dest, iw, ih, BackdropImagePixels(dest) * ImageWorkPerPixel)) return default;
        // Two pixels per CSS pixel at most, so a hairline stroke still rasterizes.
        var flat = RenderFlow(dest, bx, by, bw, bh);
        if (flat is null) return default;
        var pre = RenderPremultiplied(flat, iw, ih);
        if (pre is null) return default;
        // The scale passed is pixels per point on each axis: with bw = 100 and iw = 200, it is 2.
        var filtered = filter.Apply(pre, iw, ih, iw / bw, ih / bh, Cancellation);
        return (FilterImage(filtered, iw, ih), bx, by, bw, bh);
    }

    /// <summary>
    /// The pixels of the backdrop images already rasterized for the layers among the ops,
    /// nested groups included.
    /// </summary>
    private long BackdropImagePixels(List<DrawOp> ops)
    {
        // Sizes are multiplied as long so that large images do not overflow int.
        long n = 0;
        foreach (var op in ops)
        {
            if (op is LayerOp layer && layer.Backdrop is not null
                && _backdrops.TryGetValue(layer, out var back) && back.Image is { } image)
                n += (long)image.Width * image.Height;
            if (op is GroupOp group) n += BackdropImagePixels(group.Ops);
        }
        return n;
    }

    private byte[]? RenderFlow(List<DrawOp> ops, float rx, float ry, float rw, float rh)
    {
        // The negative margins shift the content so that the point (rx, ry) lands at the page's
        // top-left corner. The page is the region's size.
        var boundsSetup = new PageSetup
        {
            Width = rw,
            Height = rh,
            MarginLeft = -rx,
            MarginTop = -ry,
            MarginBottom = -1e6f
        };
        try
        {
            // The nested output is rasterized at once, so it is left uncompressed.
            return new PdfDocumentWriter(boundsSetup, false, CompressionLevel.NoCompression)
            {
                Cancellation = Cancellation,
                // The render sub-writer draws nested backdrop layers itself, against the same budget.
                _filterBudget = _filterBudget,
                _gradientBudget = _gradientBudget,
                _backdrops = _backdrops
            }.Write(ops, ry + rh, new Dictionary<string, float>());
        }
        catch (PdfLimitException)
        {
            // Over a limit: the backdrop is left out.
            return null;
        }
    }

    /// <summary>
    /// The content painted before a layer, the backdrop it reads: from its innermost enclosing
    /// backdrop root (or the page canvas) down to it, with the ancestors' transforms undone.
    /// </summary>
    private List<DrawOp>? BackdropOps(LayerOp target)
    {
        // The first section whose ops hold the target gives the path. A target in no section has
        // no backdrop.
        List<(List<DrawOp> Ops, int Index)>? path = null;
        foreach (var section in _sections)
            if ((path = PathTo(section.Ops, target)) is not null) break;
        if (path is null) return null;
        // Start at the innermost ancestor that is a backdrop root; only the page root gets the canvas.
        // Level i lists the children of the op at path[i - 1], the ancestor that level draws in.
        var top = 0;
        // Example: on the path page, group A, layer B, target, where B has opacity 0.5, top
        // becomes 2. The backdrop starts at B's earlier children, without the page canvas.
        for (var i = 1; i < path.Count; i++)
            if (path[i - 1].Ops[path[i - 1].Index] is LayerOp l && IsBackdropRoot(l)) top = i;
        var acc = new List<DrawOp>();
        if (top == 0) AddCanvas(acc);
        acc.AddRange(path[top].Ops.GetRange(0, path[top].Index));
        for (var i = top + 1; i < path.Count; i++)
        {
            var below = path[i].Ops.GetRange(0, path[i].Index);
            switch (path[i - 1].Ops[path[i - 1].Index])
            {
                // The ops gathered so far are in the outer space. They are wrapped in the inverse
                // transform so that they line up with this layer's children. A matrix that cannot
                // be inverted leaves no backdrop.
                case LayerOp layer when layer.Transform is { } t:
                {
                    var undone = Undo(acc, t, layer.OriginX, layer.OriginY);
                    if (undone is null) return null;
                    acc = undone;
                    acc.AddRange(below);
                    break;
                }
                // The clip crops the ops inside it, so the siblings before the target are
                // repainted under a copy of it.
                case ClipOp clip:
                {
                    var crop = (ClipOp)clip.Copy();
                    crop.Ops.AddRange(below);
                    acc.Add(crop);
                    break;
                }
                default:
                    acc.AddRange(below);
                    break;
            }
        }
        // Finally, the target's own transform is undone, so the ops come out in the target's local
        // space.
        return target.Transform is { } final ? Undo(acc, final, target.OriginX, target.OriginY) : acc;
    }

    /// <summary>Wraps the ops in a layer with the inverse transform, or null if it cannot be inverted.</summary>
    private static List<DrawOp>? Undo(List<DrawOp> ops, Matrix m, float originX, float originY)
    {
        // The repaint layer keeps the original origin so that the inverse applies around the same
        // point.
        if (!m.TryInvert(out var inv)) return null;
        var repaint = new LayerOp { Transform = inv, OriginX = originX, OriginY = originY };
        repaint.Ops.AddRange(ops);
        return [repaint];
    }

    /// <summary>
    /// A layer with any of these effects starts a fresh backdrop: content outside it is not part of
    /// what its children read.
    /// </summary>
    private static bool IsBackdropRoot(LayerOp l) =>
        l.Opacity < 1 || l.BlendMode is not null || l.ClipVerbs is not null
        || l.Raster is not null || l.Mask is not null || l.Backdrop is not null
        || l.MaskFill is not null || l.TextClip;

    private void AddCanvas(List<DrawOp> acc)
    {
        // The page background is flattened onto white, or white is used when it is not visible, so
        // the rectangle is opaque. It is a 200000-point square reaching far past the page in every
        // direction.
        var (bg, content, cbase) = _pageCanvas;
        acc.Add(new RectOp(-100000, cbase - 100000, 200000, 200000,
            CssColor.IsVisible(bg) ? CssColor.FlattenOnWhite(bg) : 0xFFFFFFFF));
        if (content is null || content.Count == 0) return;
        // Canvas items are placed relative to the band top, so the translation moves them to the
        // base of the current page's flow.
        var layer = new LayerOp { Transform = Matrix.Translate(0, cbase - _page.BandTop) };
        // Blocks are unwrapped to the ops they hold.
        foreach (var p in content) layer.Ops.Add(p.Op switch
        {
            LayerBlock lb => lb.Layer,
            ClipBlock clip => clip.Clip,
            FieldBlock f => f.Field,
            var other => other
        });
        acc.Add(layer);
    }

    /// <summary>
    /// A depth-first walk that needs no recursion. Each stack entry is a list and an index. On a
    /// match, the stack itself is the path, with each level's index pointing at the op it descended
    /// into. Only groups with children are entered. An exhausted list is popped and its parent's
    /// index advances. Returns null when the target is absent.
    /// </summary>
    private static List<(List<DrawOp> Ops, int Index)>? PathTo(List<DrawOp> root, DrawOp target)
    {
        var stack = new List<(List<DrawOp> Ops, int Index)> { (root, 0) };
        while (stack.Count > 0)
        {
            var (ops, i) = stack[^1];
            if (i >= ops.Count)
            {
                stack.RemoveAt(stack.Count - 1);
                if (stack.Count > 0) stack[^1] = (stack[^1].Ops, stack[^1].Index + 1);
                continue;
            }
            var op = ops[i];
            if (ReferenceEquals(op, target)) return stack;
            if (op is GroupOp { Ops.Count: > 0 } g) stack.Add((g.Ops, 0));
            else stack[^1] = (ops, i + 1);
        }
        return null;
    }

    /// <summary>
    /// N0 formats the limit with the current culture's digit grouping.
    /// </summary>
    private static PdfLimitException TooManyPages(int max) =>
        new($"The document would have more than {max:N0} pages (PdfOptions.MaxPages).");

    /// <summary>
    /// The outline entries with each one's enclosing heading resolved to the nearest preceding
    /// lower-level entry, its children, and its siblings. Headings that never drew contribute nothing.
    /// </summary>
    private static List<OutlineItem> BuildOutline(
        IReadOnlyList<OutlineHeading>? headings, IReadOnlyDictionary<string, float> anchors)
    {
        // Headings that never drew have no anchor and are skipped. path holds the open chain of
        // entries from a root down to the latest entry.
        var all = new List<OutlineItem>();
        if (headings is null) return all;
        var path = new List<OutlineItem>();
        OutlineItem? rootHead = null;
        foreach (var h in headings)
        {
            if (!anchors.TryGetValue(h.Key, out var y)) continue;
            var item = new OutlineItem { Title = h.Title, Level = h.Level, Y = y, Heading = h.Element, Closed = h.Closed };
            // A heading closes every entry at its own level or deeper and nests under the
            // nearest strictly lower enclosing entry.
            while (path.Count > 0 && path[^1].Level >= h.Level) path.RemoveAt(path.Count - 1);
            if (path.Count > 0)
            {
                var parent = path[^1];
                item.Parent = parent;
                if (parent.Children.Count > 0) { item.Prev = parent.Children[^1]; item.Prev.Next = item; }
                parent.Children.Add(item);
                // Descendants counts entries visible when the tree is expanded from each ancestor.
                // The walk stops after the first closed ancestor, whose own count still grows,
                // because what it hides adds nothing above it.
                for (var a = parent; a is not null; a = a.Parent) { a.Descendants++; if (a.Closed) break; }
            }
            else
            {
                // Top-level entries are chained as siblings in order through rootHead.
                if (rootHead is not null) { item.Prev = rootHead; rootHead.Next = item; }
                rootHead = item;
            }
            path.Add(item);
            all.Add(item);
        }
        return all;
    }

    private void WriteOutline(WriteState doc)
    {
        var items = doc.OutlineItems;
        // The first item always has no parent, so roots is non-empty whenever items is. The caller
        // must give at least one item. The top-level count is the roots plus the descendants of
        // each open root.
        var roots = items.Where(o => o.Parent is null).ToList();
        var count = roots.Sum(o => 1 + (o.Closed ? 0 : o.Descendants));
        Begin(doc.OutlinesId).Ascii("<< /Type /Outlines /First ").Int(roots[0].Id)
            .Ascii(" 0 R /Last ").Int(roots[^1].Id).Ascii(" 0 R /Count ").Int(count).Ascii(" >>");
        End();
        foreach (var o in items)
        {
            Begin(o.Id).Ascii("<< /Title ");
            WriteTextString(_out, o.Title);
            // Top-level entries point to the outline dictionary as their parent.
            _out.Ascii(" /Parent ").Int(o.Parent?.Id ?? doc.OutlinesId).Ascii(" 0 R");
            if (o.Prev is not null) _out.Ascii(" /Prev ").Int(o.Prev.Id).Ascii(" 0 R");
            if (o.Next is not null) _out.Ascii(" /Next ").Int(o.Next.Id).Ascii(" 0 R");
            if (o.Children.Count > 0)
                _out.Ascii(" /First ").Int(o.Children[0].Id).Ascii(" 0 R /Last ")
                    .Int(o.Children[^1].Id).Ascii(" 0 R /Count ")
                    .Int(o.Closed ? -o.Descendants : o.Descendants);
            _out.Sp();
            // The destination points to the heading's structure element when the document is
            // tagged and the heading has one.
            WriteGoTo(o.Y, o.Heading is not null ? Structure?.ElementOf(o.Heading) : null);
            _out.Ascii(" >>");
            End();
        }
    }

    /// <summary>
    /// Writes each page in order: its content stream, its annotations' numbers and its page object.
    /// </summary>
    private void WritePages(WriteState doc)
    {
        // All pages share one content buffer, reset per page.
        var content = ByteBuffer.Rent(32768);
        // Page i uses structure parent key i, so annotation keys are numbered from PageCount
        // upward.
        doc.PageStreams = new McStream?[doc.PageCount];
        doc.ParentKey = doc.PageCount;
        for (var p = 0; p < doc.PageCount; p++)
        {
            Cancellation.ThrowIfCancellationRequested();
            content.Clear();
            ResetState();
            // Content is written first because it gathers the links. Only then can annotations get
            // ids, and the page object list them.
            var paperW = SetPage(p, out var paperH);
            var pageLinks = WritePageContent(doc, p, content);
            var annotIds = NumberPageAnnotations(doc, p, pageLinks);
            WritePageObject(doc, p, paperW, paperH, annotIds);
            WriteStream(doc.ContentIds[p], content.Span, _compress);
        }
        content.Return();
    }

    private List<(Placed Op, float Dy, float BaseY)> WritePageContent(WriteState doc, int p, ByteBuffer content)
    {
        var paperDy = _paperDy;
        var pageTop = PageTop(p);
        if (Tagged)
        {
            // Each page gets its own marked-content stream when tagged, and no element starts
            // open.
            _mc = doc.PageStreams[p] = new(p);
            _mcOpen = null;
        }
        // Example: a scale of 0.5 writes q 0.5 0 0 0.5 0 dy cm. The matching Q at the end closes
        // it after everything else on the page.
        if (_page.Scale != 1f)
        {
            var sf = _page.Scale.ToString("0.######", CultureInfo.InvariantCulture);
            content.Ascii("q ").Ascii(sf).Ascii(" 0 0 ").Ascii(sf).Ascii(" 0 ")
                .Num(paperDy).Ascii(" cm\n");
            // The page's content is drawn in this scaled space.
            _streamSpace = new Matrix(_page.Scale, 0, 0, _page.Scale, 0, paperDy);
        }
        // With several sections or a varying grid, the background comes from the current page
        // setup rather than the document.
        var flowBg = _sections.Count > 1 || _sections[0].Grid.Varies ? _page.Background : doc.PageBackground;
        if (CssColor.IsVisible(flowBg))
        {
            Mark(content, null);
            SetFill(content, flowBg);
            content.Ascii("0 0 ").Num(_page.Width).Sp().Num(_page.Height).Ascii(" re f\n");
        }
        _yOrigin = _page.MarginTop;
        // Canvas items are always artifacts and use pageTop 0.
        _forceArtifact = true;
        foreach (var item in doc.Canvas[p]) WriteOp(content, in item, 0, doc.ImageIds);
        _forceArtifact = false;
        var watermark = doc.Watermark;
        if (watermark is { Behind: true })
        {
            Mark(content, null);
            content.Ascii(WatermarkDo(doc.FirstSetup));
        }
        var pageLinks = new List<(Placed, float, float)>();
        // Flow ops are offset by the band top under the top margin.
        _yOrigin = _page.MarginTop + _page.BandTop;
        // The flow's vertical extent on this page, which a backdrop drawn in the flow is clipped to.
        var flowTop = pageTop;
        var flowBottom = pageTop + _page.FlowHeight;
        _flowTop = flowTop;
        _flowBottom = flowBottom;
        // Recorded so that BackdropOps can paint this page's background and canvas under a
        // backdrop.
        _pageCanvas = (flowBg, doc.Canvas[p], pageTop);
        foreach (var placed in doc.Pages[p])
        {
            // A fixed block is placed against the page, not the flow. Its origin and flow clip are
            // switched for the band and then restored.
            if (placed.Op is FixedBlock fix)
            {
                var savedOrigin = _yOrigin;
                var savedTop = _flowTop;
                var savedBottom = _flowBottom;
                _yOrigin = _page.MarginTop;
                _flowTop = float.NaN;
                _flowBottom = float.NaN;
                WriteBand(doc, content, fix.Items, pageLinks);
                _yOrigin = savedOrigin;
                _flowTop = savedTop;
                _flowBottom = savedBottom;
            }
            else if (placed.Op is LinkOp) pageLinks.Add((placed, _yOrigin, pageTop));
            else
            {
                AddUntransformedLinks(placed, pageLinks, _yOrigin, pageTop);
                WriteOp(content, in placed, pageTop, doc.ImageIds);
            }
        }
        // Bands and margins come after the flow, so their backdrops get no flow clip.
        _flowTop = float.NaN;
        _flowBottom = float.NaN;

        _yOrigin = _page.MarginTop; // a static band is an absolutely-positioned element, not flow
        WriteBand(doc, content, doc.Bands[p], pageLinks);
        if (doc.HasMargins)
        {
            Mark(content, null);
            EndText(content);
            if (doc.HeaderTemplate is not null)
                WriteMarginText(content, doc.MarginFont, doc.HeaderTemplate, p + 1, doc.PageCount, true);
            if (doc.FooterTemplate is not null)
                WriteMarginText(content, doc.MarginFont, doc.FooterTemplate, p + 1, doc.PageCount, false);
        }
        EndText(content);
        // A front watermark is drawn after headers and footers, so it sits on top of everything
        // else.
        if (watermark is { Behind: false })
        {
            Mark(content, null);
            content.Ascii(WatermarkDo(doc.FirstSetup));
        }
        EndMarked(content);
        if (_page.Scale != 1f) content.Ascii("Q\n");
        _streamSpace = null;
        return pageLinks;
    }

    /// <summary>
    /// Draws a band's items as artifacts and collects their links.
    /// </summary>
    private void WriteBand(WriteState doc, ByteBuffer content, List<Placed> items, List<(Placed Op, float Dy, float BaseY)> pageLinks)
    {
        // Band items are placed against the page, so their links get a base y of 0.
        _forceArtifact = true;
        foreach (var item in items)
        {
            if (item.Op is LinkOp) pageLinks.Add((item, _yOrigin, 0));
            else
            {
                AddUntransformedLinks(item, pageLinks, _yOrigin, 0);
                WriteOp(content, in item, 0, doc.ImageIds);
            }
        }
        _forceArtifact = false;
    }

    /// <summary>
    /// Allocates a page's link and form annotations their object ids and structure parent keys, and
    /// returns the annotation ids onto the page object.
    /// </summary>
    private List<int> NumberPageAnnotations(WriteState doc, int p, List<(Placed Op, float Dy, float BaseY)> pageLinks)
    {
        var annotIds = new List<int>();
        foreach (var (placed, linkDy, baseY) in pageLinks)
        {
            // Link annotation ids are taken from the document's running counter in page order.
            var id = doc.Next++;
            annotIds.Add(id);
            doc.Annotations.Add((id, placed, linkDy, baseY, p));
            if (Tagged)
            {
                // A link without an element of its own becomes a bare Link under the root.
                var link = (LinkOp)placed.Op;
                var link2 = link.Link ?? new StructElem("Link", Structure!.Root) { Text = link.Target };
                link2.Kids.Add(new AnnotRef(id, p));
                // Each annotation is recorded against its page's marked-content stream and given
                // the next structure parent key.
                _mc!.Annotations.Add((id, link2));
                doc.AnnotKeys[id] = doc.ParentKey++;
            }
        }
        // Each form field is a widget annotation on its page.
        foreach (var field in doc.PageFields[p])
        {
            // Field widget ids were assigned earlier, in _fieldIds.
            var id = _fieldIds[field];
            annotIds.Add(id);
            if (!Tagged) continue;
            var f = field.Field;
            // A field with no structure element gets a bare Form under the root. Its alternate
            // text is the tooltip, or the name when there is no tooltip.
            var elem2 = f.Form ?? new StructElem("Form", Structure!.Root) { Alt = f.Field.Tooltip ?? f.Field.Name };
            elem2.Kids.Add(new AnnotRef(id, p));
            _mc!.Annotations.Add((id, elem2));
            doc.AnnotKeys[id] = doc.ParentKey++;
        }
        return annotIds;
    }

    private void WritePageObject(WriteState doc, int p, float paperW, float paperH, List<int> annotIds)
    {
        Begin(doc.PageIds[p])
            .Ascii("<< /Type /Page /Parent ").Int(doc.PagesId)
            .Ascii(" 0 R /MediaBox [0 0 ").Num(paperW).Sp().Num(paperH)
            .Ascii("] /Resources ").Int(doc.ResourcesId).Ascii(" 0 R /Contents ")
            .Int(doc.ContentIds[p]).Ascii(" 0 R");
        if (annotIds.Count > 0)
        {
            _out.Ascii(" /Annots [");
            foreach (var id in annotIds) _out.Int(id).Ascii(" 0 R ");
            _out.Ascii("]");
        }
        if (Tagged)
        {
            // StructParents is written only when the page marked some content. Its key is the page
            // index.
            if (_mc!.Elements.Count > 0) _out.Ascii(" /StructParents ").Int(p);
            // Tab order follows the structure tree.
            _out.Ascii(" /Tabs /S");
        }
        _out.Ascii(" >>");
        End();
    }

    private void WriteLinkAnnotations(WriteState doc)
    {
        // Annotation objects are written after all pages, using the ids assigned in
        // NumberPageAnnotations.
        foreach (var ann in doc.Annotations)
            WriteLinkAnnotation(doc, in ann);
    }
}
