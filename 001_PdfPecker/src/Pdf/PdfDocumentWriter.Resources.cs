using PdfPecker.Images;
using PdfPecker.Layout;
using PdfPecker.Fonts;
using PdfPecker.Svg;
using PdfPecker.Text;

using System;
using System.Collections.Generic;
using System.Linq;

namespace PdfPecker.Pdf;

/// <summary>
/// The PDF output side: distributes the sections over pages, lays out the page bands, collects the shared resources,
/// writes link annotations, the shared resource objects, the tagged structure tree, and SVG content as vector operators.
/// </summary>
internal sealed partial class PdfDocumentWriter
{
    /// <summary>Writes one link annotation: its rectangle on the page, its structure parent and contents when tagged,
    /// and either a go-to action for an in-document anchor or a URI action.</summary>
    private void WriteLinkAnnotation(WriteState doc, in (int Id, Placed Placed, float Top, float Offset, int Page) annotation)
    {
        var (id, placed, top, offset, page) = annotation;
        SetPage(page, out _);
        var dy = _paperDy;
        var link = (LinkOp)placed.Op;
        var x0 = _page.MarginLeft + link.X;
        var x1 = x0 + link.W;
        // PDF's y axis runs upward, so the band position is flipped against the page height. For
        // example, with height 842, top 50, Y0 120 and offset 100, y1 is 842 - 50 - 20 = 772. A
        // placement with Y1 - Y0 = 14 then gets y0 = 758, before scaling and the paper shift are
        // applied.
        var y1 = _page.Height - top - (placed.Y0 - offset);
        var y0 = y1 - (placed.Y1 - placed.Y0);
        var scale = _page.Scale;
        x0 *= scale;
        x1 *= scale;
        // The shift by dy is added after scaling, so it is in output units rather than layout
        // units.
        y1 = y1 * scale + dy;
        y0 = y0 * scale + dy;
        // The /F 4 flag marks the annotation as printable, and the zero /Border keeps viewers from
        // drawing a frame around the link area.
        Begin(id).Ascii("<< /Type /Annot /Subtype /Link /Rect [").Num(x0).Sp().Num(y0).Sp().Num(x1).Sp().Num(y1).Ascii("] /F 4 /Border [0 0 0] ");
        if (doc.AnnotKeys.TryGetValue(id, out var key))
        {
            var text = link.Link?.Text;
            var contents = !string.IsNullOrEmpty(text) ? text : link.Target;
            // Only a tagged annotation gets a structure parent key. Its contents fall back to the
            // target when the link has no text.
            _out.Ascii("/StructParent ").Int(key).Ascii(" /Contents ");
            WriteTextString(_out, contents);
            _out.Sp();
        }
        if (link.Target.StartsWith('#'))
        {
            // An anchor is looked up by its unescaped name first, then by the name as written.
            var anchors = doc.Anchors;
            var raw = link.Target.Substring(1);
            var name = Uri.UnescapeDataString(raw);
            // When the unescaped name is missing but the raw name exists, the second lookup fills
            // y and the raw name is used from then on.
            if (!anchors.TryGetValue(name, out var y) && anchors.TryGetValue(raw, out y)) name = raw;
            // When neither form of the name is a known anchor, no action is written, and the
            // annotation stays without a destination.
            if (anchors.ContainsKey(name)) WriteGoTo(y, Structure?.TargetOf(name));
        }
        else
        {
            _out.Ascii("/A << /S /URI /URI ");
            WriteAsciiString(_out, link.Target);
            _out.Ascii(" >>");
        }
        _out.Ascii(" >>");
        End();
    }

    /// <summary>Assigns each section its pages, recording the section of every page, the first page of every section
    /// and each section's base offset, then merges the sections' anchors.</summary>
    private void DistributeOverPages(WriteState doc)
    {
        var sections = doc.Sections;
        // The distributor is always given room for at least one page, even when MaxPages is zero
        // or negative.
        var distributor = new PageDistributor(Math.Max(1, MaxPages));
        var sectionOfPage = new List<int>();
        var firstOfSection = new int[sections.Count];
        var sectionBase = new float[sections.Count + 1];
        for (var s = 0; s < sections.Count; s++)
        {
            var section = sections[s];
            // A section's first page is the number of pages handed out before it, and it is
            // recorded before the section adds its own pages.
            var count = distributor.AddSection(section, firstOfSection[s] = sectionOfPage.Count);
            for (var p = 0; p < count; p++) sectionOfPage.Add(s);
            // The bases accumulate, so sectionBase has one more entry than there are sections and
            // its last entry is the total extent. For example, if two sections start their grids
            // at 0 and 1600, they span bases 0, then 1600, then 1600 plus the second section's
            // extent.
            sectionBase[s + 1] = sectionBase[s] + section.Grid.Start(count);
        }

        doc.Pages = distributor.Pages;
        doc.SlottedFixed = distributor.Slotted;
        doc.PageCount = doc.Pages.Count;
        _page = doc.FirstSetup;
        _sections = sections;
        _pageSection = sectionOfPage.ToArray();
        _sectionFirst = firstOfSection;
        _sectionBase = sectionBase;
        doc.Anchors = MergeAnchors(sections, sectionBase);
    }

    /// <summary>The section anchors on the one axis of all sections, each offset by its section's base; a single
    /// section keeps its own map.</summary>
    private static IReadOnlyDictionary<string, float> MergeAnchors(IReadOnlyList<PageSection> sections, float[] sectionBase)
    {
        // With one section the base is 0, so its anchors need no shifting and its own map is
        // returned as is.
        if (sections.Count <= 1) return sections[0].Anchors;
        var merged = new Dictionary<string, float>(StringComparer.Ordinal);
        for (var s = 0; s < sections.Count; s++)
            foreach (var (name, point) in sections[s].Anchors)
                merged.TryAdd(name, sectionBase[s] + point);
        return merged;
    }

    /// <summary>Flattens each page's canvas, bands and fixed layers of its own section into the page's lists, leaving
    /// out the fixed layers already placed in slots — polling cancellation once per page.</summary>
    private void LayOutPageBands(WriteState doc, Func<int, int, List<DrawOp>> pageBands)
    {
        var count = doc.PageCount;
        var bands = doc.Bands = new List<Placed>[count];
        var layers = doc.Canvas = new List<Placed>[count];
        for (var i = 0; i < count; i++)
        {
            // Cancellation is checked before each page, so a cancelled run stops between pages
            // rather than in the middle of one.
            Cancellation.ThrowIfCancellationRequested();
            var main = bands[i] = new List<Placed>();
            layers[i] = new List<Placed>();
            var section = doc.Sections[_pageSection[i]];
            var fixedOps = section.FixedOps;
            // A page with nothing to draw still keeps its two empty lists, so the arrays line up
            // with the page indices.
            if (pageBands == null && fixedOps == null && section.Canvas == null) continue;
            // The section's canvas renderer gets the page's index within its section.
            if (section.Canvas != null)
                foreach (var op in section.Canvas(i - _sectionFirst[_pageSection[i]]))
                    Flatten(op, layers[i]);
            if (pageBands != null)
                foreach (var op in pageBands(i, count)) Flatten(op, main);
            if (fixedOps != null)
                foreach (var op in fixedOps)
                    // A fixed layer already placed into a slot is not drawn again.
                    if (!doc.SlottedFixed.Contains(op)) Flatten(op, main);
        }
    }

    /// <summary>Visits every placement of the pages, bands and canvases, registering their resources, then resolves
    /// the margin-template font — its digits always drawn.</summary>
    private void CollectResources(WriteState doc)
    {
        void Use(Placed p) => CollectResources(doc, p);
        foreach (var page in doc.Pages) ForEachLeaf(page, Use);
        foreach (var band in doc.Bands) ForEachLeaf(band, Use);
        foreach (var layer in doc.Canvas) ForEachLeaf(layer, Use);
        doc.MarginFont = MarginFont ?? StandardFont.Get(FontFamily.Helvetica, false, false);
        if (doc.HasMargins)
            foreach (var template in new[] { doc.HeaderTemplate, doc.FooterTemplate })
                if (template != null) CollectFonts(new TextOp(0, 0, 0, doc.MarginFont, MarginTextSize, MarginTextColor, template + "0123456789", 0, 0), doc.UsedFonts);
    }

    /// <summary>Registers one placement's resources — conic gradient, text fonts, SVG fonts and raster image.</summary>
    private void CollectResources(WriteState doc, Placed p)
    {
        if (p.Op is BackgroundOp op)
        {
            // A conic gradient is registered once for writing its shared function.
            if (op.Gradient is { Conic: true, FunctionId: 0 } conic)
            {
                // Setting the id to -1 makes the FunctionId: 0 pattern fail the next time the same
                // gradient is met, so it is queued only once.
                conic.FunctionId = -1;
                _conics.Add(conic);
            }
        }
        // The checks form one else-if chain, so a background with both an SVG and an image
        // registers only the SVG's fonts.
        if (p.Op is TextOp text) CollectFonts(text, doc.UsedFonts);
        else if (p.Op is SvgOp svg) CollectSvgFonts(svg.Image, doc.UsedFonts);
        else if (p.Op is BackgroundOp { Svg: { } background }) CollectSvgFonts(background, doc.UsedFonts);
        else if (p.Op is ImageOp image) AddImage(doc, image.Image);
        else if (p.Op is BackgroundOp { Image: { } backgroundImage }) AddImage(doc, backgroundImage);
    }

    /// <summary>Registers a raster image once by identity, assigning its PDF XObject number.</summary>
    private static void AddImage(WriteState doc, PdfImage image)
    {
        if (doc.ImageIds.ContainsKey(image)) return;
        // Image numbers start at 1 and follow the list order, which matches the /Im names written
        // in the XObject resources.
        doc.ImageIds[image] = doc.Images.Count + 1;
        doc.Images.Add(image);
    }

    /// <summary>Writes the shared conic functions: the colour function of each conic gradient and, where it has one,
    /// its opacity function.</summary>
    private void WriteConicFunctions()
    {
        foreach (var gradient in _conics)
        {
            WriteStream(gradient.FunctionId, gradient.ConicFunction(false), _compress, Gradient.ConicFunctionDict(false));
            if (gradient.AlphaFunctionId != 0)
                WriteStream(gradient.AlphaFunctionId, gradient.ConicFunction(true), _compress, Gradient.ConicFunctionDict(true));
        }
    }

    /// <summary>Writes the collected tiling patterns as streams and adds each one's entry to the pattern resources.</summary>
    private void WriteTilingPatterns(WriteState doc)
    {
        foreach (var (paintId, body, dict) in _tilings)
        {
            var id = doc.Next++;
            WriteStream(id, body, _compress, dict);
            // The pattern is named by its paint id, not by its object number.
            _patterns.Ascii(" /T").Int(paintId).Sp().Int(id).Ascii(" 0 R");
        }
    }

    /// <summary>Writes the transparency-group forms, giving a form that holds tagged content its structure parents key.</summary>
    private void WriteTransparencyGroups(WriteState doc)
    {
        var formIds = doc.FormIds = new int[_forms.Count];
        for (var f = 0; f < _forms.Count; f++)
        {
            formIds[f] = doc.Next++;
            var keys = "";
            // A form whose stream has no tagged elements, or that has no stream entry at all, gets
            // no structure parents key.
            if (_formStreams.Count > f && _formStreams[f] is { Elements.Count: > 0 } mc)
            {
                // The key is taken from the same counter as the other structure parents.
                // WriteStructure later picks up only streams with a key of 0 or more.
                mc.Key = doc.ParentKey++;
                mc.FormId = formIds[f];
                keys = " /StructParents " + mc.Key.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // The bounding box is kept very wide so the form never clips its own content.
            WriteStream(formIds[f], _forms[f], _compress,
                "/Type /XObject /Subtype /Form /BBox [-32767 -32767 32767 32767] " +
                (_formIsolated[f] ? "/Group << /S /Transparency /I true >> /Resources " : "/Group << /S /Transparency >> /Resources ") +
                doc.ResourcesId.ToString(System.Globalization.CultureInfo.InvariantCulture) + " 0 R" + keys);
        }
    }

    /// <summary>Writes the collected soft masks.</summary>
    private void WriteSoftMasks(WriteState doc)
    {
        var maskIds = doc.MaskIds = new int[_masks.Count];
        for (var m = 0; m < _masks.Count; m++)
        {
            maskIds[m] = doc.Next++;
            WriteStream(maskIds[m], _masks[m].Mask, _compress, _masks[m].Transfer);
        }
    }

    /// <summary>Writes the shared resources objects — the dictionary with the fonts every page names and, when
    /// reserved, the glyph resource dictionary without fonts.</summary>
    private void WriteSharedResources(WriteState doc)
    {
        Begin(doc.ResourcesId).Ascii("<< /ProcSet [/PDF /Text /ImageB /ImageC /ImageI] /Font <<");
        WriteFontEntries(_out, doc);
        _out.Ascii(" >>");
        // This call closes the dictionary and ends the object, for the page resources here and
        // again for the glyph resources below.
        WriteGraphicsResources(doc);
        // An id of 0 means no glyph resource object was reserved.
        if (doc.GlyphResourcesId == 0) return;
        Begin(doc.GlyphResourcesId).Ascii("<< /ProcSet [/PDF /ImageB /ImageC /ImageI]");
        WriteGraphicsResources(doc);
    }

    /// <summary>The open graphics-resource dictionary's XObject, extended-graphics-state and pattern entries and close — shared by the page and the glyph resource objects.</summary>
    private void WriteGraphicsResources(WriteState doc)
    {
        if (doc.Images.Count > 0 || doc.Watermark != null || _forms.Count > 0 || _rasters.Count > 0) WriteXObjectResources(doc);
        if (_fillAlphas.Count + _strokeAlphas.Count + _groupAlphas.Count + _blendStates.Count + _layerBlends.Count +
            _masks.Count > 0) WriteExtGStateResources(doc);
        if (_patterns.Length > 0) _out.Ascii(" /Pattern <<").Bytes(_patterns.Span).Ascii(" >>");
        _out.Ascii(" >>");
        End();
    }

    /// <summary>The shared XObject entries: the raster images, the watermark, the transparency-group forms, and the
    /// embedded rasters.</summary>
    private void WriteXObjectResources(WriteState doc)
    {
        _out.Ascii(" /XObject <<");
        for (var i = 0; i < doc.Images.Count; i++) _out.Ascii(" /Im").Int(i + 1).Sp().Int(doc.Images[i].ObjectNumber).Ascii(" 0 R");
        if (doc.Watermark != null) _out.Ascii(" /Wm ").Int(doc.WatermarkId).Ascii(" 0 R");
        for (var f = 0; f < _forms.Count; f++) _out.Ascii(" /Fx").Int(f + 1).Sp().Int(doc.FormIds[f]).Ascii(" 0 R");
        for (var r = 0; r < _rasters.Count; r++) _out.Ascii(" /Xr").Int(r + 1).Sp().Int(_rasters[r].ObjectNumber).Ascii(" 0 R");
        _out.Ascii(" >>");
    }

    /// <summary>The shared extended-graphics-state entries: the opacity fills and strokes, the layer and
    /// group-local blend modes, and the soft masks.</summary>
    private void WriteExtGStateResources(WriteState doc)
    {
        _out.Ascii(" /ExtGState <<");
        // Each name carries the alpha value from 0 to 255. For example, alpha 128 becomes /a128
        // with /ca 0.502.
        foreach (var alpha in _fillAlphas) _out.Ascii(" /a").Int(alpha).Ascii(" << /ca ").Num(alpha / 255f).Ascii(" >>");
        foreach (var alpha in _strokeAlphas) _out.Ascii(" /A").Int(alpha).Ascii(" << /CA ").Num(alpha / 255f).Ascii(" >>");
        // A group alpha sets both the fill and the stroke opacity under one /g name.
        foreach (var alpha in _groupAlphas) _out.Ascii(" /g").Int(alpha).Ascii(" << /ca ").Num(alpha / 255f).Ascii(" /CA ").Num(alpha / 255f).Ascii(" >>");
        foreach (var mode in _layerBlends) _out.Ascii(" /b").Ascii(mode).Ascii(" << /BM /").Ascii(mode).Ascii(" >>");
        // The mode is appended to the alpha, so /g128Multiply stays distinct from the plain /g128.
        foreach (var (alpha, mode) in _blendStates)
            _out.Ascii(" /g").Int(alpha).Ascii(mode).Ascii(" << /ca ").Num(alpha / 255f).Ascii(" /CA ").Num(alpha / 255f).Ascii(" /BM /").Ascii(mode).Ascii(" >>");
        for (var m = 0; m < _masks.Count; m++)
            _out.Ascii(" /s").Int(m + 1).Ascii(_masks[m].Alpha ? " << /SMask << /Type /Mask /S /Alpha /G " : " << /SMask << /Type /Mask /S /Luminosity /G ")
                .Int(doc.MaskIds[m]).Ascii(" 0 R >> >>");
        _out.Ascii(" >>");
    }

    /// <summary>
    /// Writes the tagged-structure objects for the document — the structure tree root with its ID tree, the PDF 2.0
    /// namespaces, the parent tree, and one structure element per tree element — and returns the next free object number.
    /// Each element carries its language, alternate text, id, and table or list attributes, and its kids as element
    /// references, marked-content references and annotation references.
    /// </summary>
    private int WriteStructure(int next, List<StructElem> elements, int rootId, int nextKey,
        int[] pageIds, McStream[] pageStreams, Dictionary<int, int> annotKeys)
    {
        var structure = Structure!;
        // The parent tree gets one number tree over the content streams' structure parents and the link annotations'.
        var parentTree = next++;
        var structureNs = 0;
        var contentNs = 0;
        if (Pdf20)
        {
            // A PDF 2.0 document declares the structure namespace; an element type unknown to PDF 1.7 is role-mapped
            // to its PDF 1.7 counterpart in a second namespace.
            structureNs = next++;
            // The second namespace is created only when at least one element needs role mapping.
            if (elements.Any(e => Pdf17Only(e.Type) != null)) contentNs = next++;
        }

        Begin(rootId).Ascii("<< /Type /StructTreeRoot /K ").Int(structure.Root.Id).Ascii(" 0 R /ParentTree ").Int(parentTree)
            .Ascii(" 0 R /ParentTreeNextKey ").Int(nextKey);
        // The IDTree indexes the elements by their id strings in ordinal order.
        var identified = elements.Where(e => e.ElementId != null).OrderBy(e => e.ElementId, StringComparer.Ordinal).ToList();
        if (identified.Count > 0)
        {
            _out.Ascii(" /IDTree << /Names [");
            foreach (var element in identified) { WriteAsciiString(_out, element.ElementId!); _out.Sp().Int(element.Id).Ascii(" 0 R "); }
            _out.Ascii("] >>");
        }
        if (structureNs != 0)
        {
            _out.Ascii(" /Namespaces [").Int(structureNs).Ascii(" 0 R");
            if (contentNs != 0) _out.Ascii(" ").Int(contentNs).Ascii(" 0 R");
            _out.Ascii("]");
        }
        _out.Ascii(" >>");
        End();

        if (structureNs != 0)
        {
            Begin(structureNs).Ascii("<< /Type /Namespace /NS ");
            WriteTextString(_out, "http://iso.org/pdf2/ssn");
            _out.Ascii(" >>");
            End();
        }
        if (contentNs != 0)
        {
            Begin(contentNs).Ascii("<< /Type /Namespace /NS ");
            WriteTextString(_out, "http://iso.org/pdf/ssn");
            _out.Ascii(" /RoleMapNS <<");
            foreach (var roleType in elements.Select(e => e.Type).Where(t => Pdf17Only(t) != null).Distinct())
                _out.Ascii(" /").Ascii(roleType).Ascii(" [/").Ascii(Pdf17Only(roleType)!).Sp().Int(structureNs).Ascii(" 0 R]");
            _out.Ascii(" >> >>");
            End();
        }

        // The parent tree: a content stream's elements, keyed by its page, and a link annotation's element, keyed by
        // the annotation's own key.
        var records = new List<(int Key, McStream? Stream, StructElem? Annot)>();
        foreach (var stream in pageStreams)
        {
            // A page stream's key is its page number, while each annotation in it uses its own key
            // from annotKeys.
            if (stream.Elements.Count > 0) records.Add((stream.Page, stream, null));
            foreach (var (placement, element) in stream.Annotations) records.Add((annotKeys[placement], null, element));
        }

        // A transparency-group form stream holding tagged content is keyed by its own structure parents key.
        foreach (var formStream in _formStreams)
            if (formStream != null && formStream.Key >= 0) records.Add((formStream.Key, formStream, null));

        // The /Nums entries of a number tree have to be in ascending key order.
        records.Sort((x, y) => x.Key.CompareTo(y.Key));
        Begin(parentTree).Ascii("<< /Nums [");
        foreach (var (key, content, element) in records)
        {
            _out.Ascii("\n").Int(key).Sp();
            if (element != null)
            {
                _out.Int(element.Id).Ascii(" 0 R");
                continue;
            }
            _out.Ascii("[");
            foreach (var placed in content!.Elements) _out.Int(placed.Id).Ascii(" 0 R ");
            _out.Ascii("]");
        }
        _out.Ascii("] >>");
        End();

        foreach (var element in elements)
        {
            Begin(element.Id).Ascii("<< /Type /StructElem /S /").Ascii(element.Type).Ascii(" /P ")
                .Int(element.Parent?.Id ?? rootId).Ascii(" 0 R");
            if (structureNs != 0) _out.Ascii(" /NS ").Int(Pdf17Only(element.Type) != null ? contentNs : structureNs).Ascii(" 0 R");
            if (element.Lang != null) { _out.Ascii(" /Lang "); WriteTextString(_out, element.Lang); }
            if (element.Alt != null) { _out.Ascii(" /Alt "); WriteTextString(_out, element.Alt); }
            if (element.ElementId != null) { _out.Ascii(" /ID "); WriteAsciiString(_out, element.ElementId); }
            if (element.Scope != null || element.RowSpan > 1 || element.ColSpan > 1)
            {
                _out.Ascii(" /A << /O /Table");
                if (element.Scope != null) _out.Ascii(" /Scope /").Ascii(element.Scope);
                if (element.RowSpan > 1) _out.Ascii(" /RowSpan ").Int(element.RowSpan);
                if (element.ColSpan > 1) _out.Ascii(" /ColSpan ").Int(element.ColSpan);
                _out.Ascii(" >>");
            }
            if (element.ListNumbering != null) _out.Ascii(" /A << /O /List /ListNumbering /").Ascii(element.ListNumbering).Ascii(" >>");
            _out.Ascii(" /K [");
            foreach (var kid in element.Kids)
            {
                if (kid is StructElem child) { _out.Int(child.Id).Ascii(" 0 R "); continue; }
                if (kid is ContentSlot slot)
                {
                    foreach (var (stream, mcid) in slot.Refs)
                    {
                        _out.Ascii("<< /Type /MCR /Pg ").Int(pageIds[stream.Page]).Ascii(" 0 R /MCID ").Int(mcid);
                        // Marked content that lives inside a transparency-group form also names
                        // that form's stream.
                        if (stream.FormId != 0) _out.Ascii(" /Stm ").Int(stream.FormId).Ascii(" 0 R");
                        _out.Ascii(" >> ");
                    }
                    continue;
                }
                if (kid is AnnotRef annot) _out.Ascii("<< /Type /OBJR /Pg ").Int(pageIds[annot.Page]).Ascii(" 0 R /Obj ").Int(annot.Id).Ascii(" 0 R >> ");
            }
            _out.Ascii("] >>");
            End();
        }
        return next;
    }

    /// <summary>Prunes the emptied elements and numbers the tree depth-first from <paramref name="next"/>, so an element
    /// precedes its kids in document order.</summary>
    private List<StructElem> NumberStructure(ref int next)
    {
        // Pruning happens before numbering, so the ids stay contiguous with no gaps for removed
        // elements.
        Structure!.Prune();
        var elements = new List<StructElem>();
        var id = next;
        void Number(StructElem e)
        {
            e.Id = id++;
            elements.Add(e);
            foreach (var kid in e.Kids) if (kid is StructElem child) Number(child);
        }
        Number(Structure.Root);
        next = id;
        return elements;
    }

    /// <summary>The PDF 1.7 structure type a PDF 2.0-only type is role-mapped to, or null for a type PDF 1.7 knows.</summary>
    private static string? Pdf17Only(string type)
    {
        switch (type)
        {
            case "BlockQuote":
                return "Div";
            case "Quote":
            case "Code":
                return "Span";
            case "Art":
                return "Sect";
            case "Note":
                return "FENote";
            default:
                return null;
        }
    }

    /// <summary>Writes an SVG as vector operators, clipped to its box and mapping its user space to the box with its
    /// <c>viewBox</c> and <c>preserveAspectRatio</c>.</summary>
    private void WriteSvg(ByteBuffer b, SvgImage img, float left, float top, float w, float h, bool stretch = false)
    {
        if (img.Shapes.Count == 0 || w <= 0 || h <= 0) return;
        img.UserSpaceToBox(w, h, stretch, out var sx, out var sy, out var ox, out var oy, out var tx, out var ty);

        var state = SaveState();
        // PDF y runs upward, so the clip rectangle starts at top - h.
        b.Ascii("q ").Num(left).Sp().Num(top - h).Sp().Num(w).Sp().Num(h).Ascii(" re W n\n");
        // The negative y scale flips SVG's downward y. For example, with sx 2, ox 0, tx 5 and left
        // 100, E is 100 + 0 - 10 = 90.
        var toPage = new Matrix(sx, 0, 0, -sy, left + ox - tx * sx, top - oy + ty * sy);
        b.Num(sx).Ascii(" 0 0 ").Num(-sy).Sp().Num(toPage.E).Sp().Num(toPage.F).Ascii(" cm\n");
        WriteSvgShapes(b, img.Shapes, toPage);
        b.Ascii("Q\n");
        RestoreState(state);
    }

    /// <summary>Writes a list of SVG shapes between the caller's save state; clip and mask markers nest their own.</summary>
    private void WriteSvgShapes(ByteBuffer b, List<SvgShape> shapes, Matrix toPage)
    {
        // Each q opened for a clip or mask is paired with the saved writer state, so its Q can
        // restore that state.
        var anchored = new Stack<(uint, uint, float, int, int)>();
        foreach (var shape in shapes)
        {
            switch (shape.Kind)
            {
                case SvgShape.KindClip:
                    anchored.Push(SaveState());
                    b.Ascii("q\n");
                    WritePath(b, shape);
                    b.Ascii(shape.EvenOdd ? "W* n\n" : "W n\n");
                    break;
                case SvgShape.KindMask: // The mask is set in page space, then the user space is restored.
                {
                    var mask = AddSvgMask(shape, toPage);
                    anchored.Push(SaveState());
                    b.Ascii("q ");
                    // The inverse cancels the user space, so the mask's gs takes effect in page
                    // space. When the matrix cannot be inverted, the mask is applied in user space
                    // instead.
                    if (toPage.TryInvert(out var inverted)) WriteMatrix(b, inverted).Ascii(" cm ");
                    b.Ascii("/s").Int(mask).Ascii(" gs ");
                    WriteMatrix(b, toPage).Ascii(" cm\n");
                    break;
                }
                case SvgShape.KindEndClip or SvgShape.KindEndMask:
                    b.Ascii("Q\n");
                    // An end marker without a matching begin still writes Q but has no state to
                    // restore.
                    if (anchored.Count > 0) RestoreState(anchored.Pop());
                    break;
                case SvgShape.KindFilter:
                    WriteSvgFilter(b, shape, toPage);
                    break;
                case SvgShape.KindImage:
                    WriteSvgImage(b, shape, toPage);
                    break;
                case SvgShape.KindText:
                    if (TranslucentGradient(shape)) WriteSoftMaskedSvgShape(b, shape, toPage);
                    else
                    {
                        WriteSvgPaint(b, shape, toPage);
                        // The text rendering mode is 0 for fill, 1 for stroke only and 2 for fill
                        // and stroke.
                        WriteSvgText(b, shape, shape.HasFill ? shape.HasStroke ? 2 : 0 : 1);
                        EndSvgDash(b, shape);
                    }
                    break;
                default:
                    // A stop alpha varying along the gradient axis has no single opacity to state: the shape is
                    // drawn under a soft mask instead.
                    if (TranslucentGradient(shape)) WriteSoftMaskedSvgShape(b, shape, toPage);
                    else
                    {
                        WritePath(b, shape);
                        WriteSvgPaint(b, shape, toPage);
                        if (shape.HasFill && shape.HasStroke) b.Ascii(shape.EvenOdd ? "B*\n" : "B\n");
                        else b.Ascii(shape.HasFill ? shape.EvenOdd ? "f*\n" : "f\n" : "S\n");
                        EndSvgDash(b, shape);
                    }
                    break;
            }
        }
        // Clips and masks still open at the end of the list are closed here, keeping q and Q
        // balanced.
        while (anchored.Count > 0) { b.Ascii("Q\n"); RestoreState(anchored.Pop()); }
    }

    /// <summary>Writes an SVG text: the PDF text matrix carries the glyphs into the user space, with the font, size,
    /// rendering mode and character spacing of the shape.</summary>
    private void WriteSvgText(ByteBuffer b, SvgShape shape, int mode)
    {
        // Text on a path is written along the path instead.
        if (shape.TextPath != null) { WriteSvgPathText(b, shape, mode); return; }
        var tm = shape.TextMatrix;
        var leaf = Leaf(shape.Font!);
        // An embedded font is named by its subset for the text's colour.
        if (leaf is EmbeddedFont embedded)
        {
            // The subset is chosen by the text colour, so the same program can be named
            // differently for each colour.
            WriteFontName(b.Ascii("BT "), Subset(embedded.Program, SvgTextColor(shape)), 0);
        }
        else b.Ascii("BT /F").Int(((StandardFont)shape.Font).Index + 1);
        b.Sp().Num(shape.FontSize).Ascii(" Tf ").Int(mode).Ascii(" Tr 0 Tw ")
            .Num(shape.CharSpacing).Ascii(" Tc ")
            .Num6(tm.A).Sp().Num6(tm.B).Sp().Num6(tm.C).Sp().Num6(tm.D).Sp().Num(tm.E).Sp().Num(tm.F).Ascii(" Tm ");
        if (leaf is EmbeddedFont embeddedFont) WriteGlyphHex(b, embeddedFont, Subset(embeddedFont.Program, SvgTextColor(shape)), shape.Text!, shape.FontSize, shape.Rtl, shape.CharSpacing);
        else WriteStandardText(b, shape.Font!, shape.Rtl ? Text.Bidi.VisualText(shape.Text!) : shape.Text!);
        b.Ascii(" ET\n");
    }
}
