/*
 * Serializes laid-out draw ops into one PDF byte array. Write builds a WriteState from the page
 * sections, spreads the ops over pages, gathers fonts, images and other resources, and reserves
 * every object number in NumberObjects before the first byte is written. It then emits the objects
 * in a fixed order and the trailer, and can linearize the result. Flatten turns nested draw-op
 * trees into Placed items that carry vertical extents, and the walkers below it read those items.
 * Mark and EndMarked bracket content for the structure tree. The stream-space helpers compose
 * matrices so that patterns and tiles written inside scaled content still map to page space.
 */
using System.Collections;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using PdfPecker.Fonts;
using PdfPecker.Images;
using PdfPecker.Layout;
using PdfPecker.Svg;
using PdfPecker.Text;

namespace PdfPecker.Pdf;

/// <summary>Serializes laid-out draw ops into a PDF: every font, image and resource is collected and numbered before anything is written.</summary>
internal sealed partial class PdfDocumentWriter(PageSetup page, bool compress, CompressionLevel level)
{
    /// <summary>
    /// Turns an op tree into Placed items, each with its top and bottom. Layers flagged NeedsBlock,
    /// clips and fields become a single block item that wraps their own flattened children. Groups
    /// are spliced into the caller's list with no wrapper. Leaf shapes carry their vertical extent:
    /// a RectOp with Y=10 and H=5 becomes Placed(r, 10, 15). Layer and clip blocks get a zero
    /// extent, while a field block keeps its field's Y range.
    /// </summary>
    private static void Flatten(DrawOp op, List<Placed> list)
    {
        // Only layers with NeedsBlock take this branch; any other LayerOp reaches a later case, or
        // the zero-extent fallback at the end.
        if (op is LayerOp { NeedsBlock: true } layer)
        {
            var items = new List<Placed>();
            foreach (var child in layer.Ops)
                Flatten(child, items);
            list.Add(new Placed(new LayerBlock(layer, items), 0, 0));
            return;
        }
        if (op is ClipOp { Ops: var clipped } clip)
        {
            var items = new List<Placed>();
            foreach (var child in clipped)
                Flatten(child, items);
            list.Add(new Placed(new ClipBlock(clip, items), 0, 0));
            return;
        }
        if (op is FieldOp field)
        {
            var items = new List<Placed>();
            foreach (var child in field.Ops)
                Flatten(child, items);
            list.Add(new Placed(new FieldBlock(field, items), field.Y, field.Y + field.H));
            return;
        }
        if (op is GroupOp { Ops: var ops })
        {
            foreach (var item in ops) Flatten(item, list);
            return;
        }
        if (op is RectOp r)
        {
            // A rect with zero or negative width or height is dropped entirely rather than placed.
            if (r.W > 0 && r.H > 0)
                list.Add(new Placed(r, r.Y, r.Y + r.H));
            return;
        }
        if (op is BorderRectOp b)
        {
            list.Add(new Placed(b, b.Y, b.Y + b.H));
            return;
        }
        if (op is RoundRectOp rr)
        {
            list.Add(new Placed(rr, rr.Y, rr.Y + rr.H));
            return;
        }
        if (op is PathOp path)
        {
            list.Add(new Placed(path, path.Y0, path.Y1));
            return;
        }
        if (op is BackgroundOp bg)
        {
            // Only the painted top and bottom are used, as the extent; the horizontal values are
            // discarded.
            var (x0, top, _, bottom) = bg.Painted();
            list.Add(new Placed(bg, top, bottom));
            return;
        }
        if (op is LineOp line)
        {
            // The extent takes the two endpoints in the order given, without sorting them.
            list.Add(new Placed(line, line.Y1, line.Y2));
            return;
        }
        if (op is LinkOp link)
        {
            list.Add(new Placed(link, link.Y, link.Y + link.H));
            return;
        }
        // Any op not matched above is kept with a zero extent, so it is still emitted in list
        // order.
        list.Add(new Placed(op, 0, 0));
    }

    /// <summary>Collects the form fields of an item tree, descending through clip blocks and untransformed layers but not through transformed ones.</summary>
    private static void CollectFields(List<Placed> items, List<FieldBlock> fields)
    {
        // Nested field blocks are not searched, because the FieldBlock case adds the field without
        // recursing. Transformed layers are skipped along with everything inside them. Other items
        // are ignored.
        foreach (var placed in items)
            switch (placed.Op)
            {
                case FieldBlock field:
                    fields.Add(field);
                    break;
                case LayerBlock { Layer.Transform: null } layer:
                    CollectFields(layer.Items, fields);
                    break;
                case ClipBlock clip:
                    CollectFields(clip.Items, fields);
                    break;
            }
    }

    /// <summary>Collects the links nested in untransformed layers and clip blocks, each with the origin and page top it is placed against.</summary>
    private static void AddUntransformedLinks(Placed placed, List<(Placed Link, float Origin, float PageTop)> links, float origin, float pageTop)
    {
        // Only the children of the given item are examined, never the item itself. Field blocks
        // and transformed layers yield null here and are not entered.
        var items = placed.Op switch
        {
            LayerBlock { Layer.Transform: null } layer => layer.Items,
            ClipBlock clip => clip.Items,
            _ => null,
        };
        if (items == null)
            return;
        // A link is collected and not descended into. Any other child is recursed into, with the
        // same origin and page top passed down unchanged.
        foreach (var child in items)
            if (child.Op is LinkOp)
                links.Add((child, origin, pageTop));
            else
                AddUntransformedLinks(child, links, origin, pageTop);
    }

    /// <summary>Visits every draw op of an item tree, descending through layer blocks and mask definitions.</summary>
    private static void ForEachLeaf(List<Placed> list, Action<Placed> visit)
    {
        // Unlike CollectFields, this walk also enters transformed layers, field blocks and fixed
        // blocks.
        foreach (var placed in list)
        {
            if (placed.Op is LayerBlock layer)
            {
                ForEachLeaf(layer.Items, visit);
                // Mask ops are visited as they stand, with a zero extent. Ops nested inside them
                // are not flattened or descended into.
                if (layer.Layer.Mask is { } masks)
                    foreach (var mask in masks)
                        foreach (var op in mask.Ops)
                            visit(new Placed(op, 0, 0));
            }
            else if (placed.Op is ClipBlock clip)
                ForEachLeaf(clip.Items, visit);
            else if (placed.Op is FieldBlock field)
                ForEachLeaf(field.Items, visit);
            else if (placed.Op is FixedBlock fixedFurniture)
                ForEachLeaf(fixedFurniture.Items, visit);
            else
                visit(placed);
        }
    }

    /// <summary>
    /// Convenience form for a single section on the current page setup. The fixed ops and page
    /// canvas travel inside that section, while bands and outline pass straight through.
    /// </summary>
    public byte[] Write(List<DrawOp> ops, float contentHeight,
        IReadOnlyDictionary<string, float> anchors, uint pageBackground = 0,
        string? title = null, string? author = null, string? subject = null,
        string? footerTemplate = null, string? headerTemplate = null,
        Func<int, int, List<DrawOp>>? pageBands = null,
        IReadOnlyList<Layout.OutlineHeading>? outline = null,
        List<DrawOp>? fixedOps = null, Func<int, List<DrawOp>>? pageCanvas = null)
        => Write([new PageSection { Page = _page, Ops = ops, ContentHeight = contentHeight, Anchors = anchors, FixedOps = fixedOps, Canvas = pageCanvas }],
            pageBackground, title, author, subject, footerTemplate, headerTemplate, pageBands, outline);

    /// <summary>
    /// The call order matters. Everything that takes an object number must be collected before
    /// NumberObjects runs. Everything that references those numbers is written after it.
    /// </summary>
    public byte[] Write(IReadOnlyList<PageSection> sections, uint pageBackground,
        string? title, string? author, string? subject,
        string? footerTemplate, string? headerTemplate,
        Func<int, int, List<DrawOp>>? pageBands = null,
        IReadOnlyList<Layout.OutlineHeading>? outline = null)
    {
        var doc = new WriteState(sections, pageBackground, title, author, subject, footerTemplate, headerTemplate, outline);
        // The page setup is switched to the first section's setup before pages are distributed.
        _page = doc.FirstSetup;
        DistributeOverPages(doc);
        LayOutPageBands(doc, pageBands);
        CollectResources(doc);
        PrepareWatermark(doc);
        // CMYK images are converted before numbering, so the numbering sees the final image set.
        if (IsPdfA)
            ConvertCmykImages(doc);
        // The encryptor must exist before NumberObjects, which reserves an encryption dictionary
        // number only when _crypt is set.
        if (Security != null)
            _crypt = new PdfEncryptor(Security);
        _imageList = doc.Images;
        PrepareColorGlyphs();
        NumberObjects(doc);
        WriteHeader();
        WriteCatalog(doc);
        WritePageTree(doc);
        // The timestamp is fixed once and truncated to whole seconds. The info, metadata and
        // attachment objects then all carry the same value.
        doc.Now = FixedDate ?? ReproducibleDate.TruncateToSeconds(DateTime.UtcNow);
        WriteInfoAndMetadata(doc);
        if (IsPdfA)
            WriteOutputIntent(doc);
        // Attachments line up by index with FileSpecIds. Each reserved two consecutive numbers,
        // starting at its FileSpecIds entry.
        for (int i = 0; i < doc.FileSpecIds.Length; i++)
            WriteAttachment(Attachments[i], doc.FileSpecIds[i], doc.Now);
        WriteFonts(doc);
        WriteImages(doc);
        if (doc.Watermark != null)
            WriteWatermark(doc);
        WritePages(doc);
        // Structure elements are numbered from doc.Next at this point, so they take numbers after
        // every number NumberObjects reserved.
        if (Tagged)
            doc.StructElements = NumberStructure(ref doc.Next);
        if (doc.OpenActionId != 0)
            WriteOpenAction(doc);
        WriteLinkAnnotations(doc);
        WriteFields(doc.PageFields, doc.PageIds, doc.ImageIds, doc.AnnotKeys, ref doc.Next);
        SetPage(0, out _);
        if (doc.OutlinesId != 0)
            WriteOutline(doc);
        if (_crypt != null)
            WriteEncryption(doc);
        WriteConicFunctions();
        WriteTilingPatterns(doc); // before the transparency groups, whose blend spaces may use them
        WriteTransparencyGroups(doc); // after every other resource, so their fonts and graphics states exist
        if (Tagged)
        {
            // Clearing _mc makes Mark return at once, so content written from here on gets no
            // marked-content operators.
            _mc = null;
            doc.Next = WriteStructure(doc.Next, doc.StructElements, doc.StructRootId, doc.ParentKey, doc.PageIds, doc.PageStreams, doc.AnnotKeys);
        }
        WriteSoftMasks(doc);
        WriteFilterImages(doc);
        WriteSharedResources(doc);
        WriteTrailer(doc);
        // The bytes are copied out before the rented buffer is returned; _out must not be touched
        // afterward.
        var bytes = _out.Span.ToArray();
        _out.Return();
        // The linearizer needs the live encryptor and a password, with the owner password
        // preferred over the user password. For this reason the encryptor is disposed only
        // afterward.
        if (Linearize)
            bytes = PdfLinearizer.LinearizeOwn(bytes, _crypt, Security?.OwnerPassword ?? Security?.UserPassword, Cancellation);
        _crypt?.Dispose();
        return bytes;
    }

    private bool IsPdfA => Conformance != PdfConformance.None;
    private bool Tagged => Structure != null;

    /// <summary>
    /// Reserves numbers in a fixed sequence: catalog, pages, resources, info, fonts, subsets,
    /// images, pages, outline, watermark, PDF/A objects, attachments, encryption, structure root,
    /// metadata, fields, conic functions and the open action. With Next at 1, for example, the
    /// catalog takes 1, the page tree 2 and the resources 3.
    /// </summary>
    private void NumberObjects(WriteState doc)
    {
        doc.CatalogId = doc.Next++;
        doc.PagesId = doc.Next++;
        doc.ResourcesId = doc.Next++;
        // PDF 2.0 output has no info dictionary; its id stays 0, which marks it absent.
        doc.InfoId = Pdf20 ? 0 : doc.Next++;
        _resourcesId = doc.ResourcesId;
        var usedFonts = doc.UsedFonts;
        doc.FontIds = new int[usedFonts.Length];
        // Unused fonts keep id 0 and get no number.
        for (int i = 0; i < usedFonts.Length; i++)
            if (usedFonts[i])
                doc.FontIds[i] = doc.Next++;
        _subsetIds = new int[_subsetList.Count];
        for (int i = 0; i < _subsetList.Count; i++)
        {
            _subsetIds[i] = doc.Next;
            var subset = _subsetList[i];
            // A plain subset takes five consecutive numbers. A color subset takes three per color
            // page plus one per glyph, so one with 2 pages and 10 glyphs takes 16.
            doc.Next += subset.Color == null ? 5 : ColorFontPages(subset) * 3 + subset.Glyphs.Count;
        }
        if (_subsetList.Exists(s => s.Color != null))
            doc.GlyphResourcesId = doc.Next++;
        foreach (var image in doc.Images)
        {
            // An image with a soft mask takes two numbers in a row, with the mask number directly
            // after the image number.
            image.ObjectNumber = doc.Next++;
            if (image.SMask != null)
                image.SMask.ObjectNumber = doc.Next++;
        }
        doc.PageIds = new int[doc.PageCount];
        doc.ContentIds = new int[doc.PageCount];
        // Page and content numbers interleave: page i takes Next and its content stream takes
        // Next+1.
        for (int i = 0; i < doc.PageCount; i++)
        {
            doc.PageIds[i] = doc.Next++;
            doc.ContentIds[i] = doc.Next++;
        }
        _pageIds = doc.PageIds;
        doc.OutlineItems = BuildOutline(doc.Outline, doc.Anchors);
        // The outline root and its items are numbered only when BuildOutline produced at least one
        // item.
        if (doc.OutlineItems.Count > 0)
        {
            doc.OutlinesId = doc.Next++;
            foreach (var item in doc.OutlineItems)
                item.Id = doc.Next++;
        }
        if (doc.Watermark != null)
            doc.WatermarkId = doc.Next++;
        if (doc.WatermarkSvg != null)
            doc.WatermarkSvgId = doc.Next++;
        // PDF/A takes three numbers: metadata, output intent and ICC profile.
        if (IsPdfA)
        {
            doc.MetadataId = doc.Next++;
            doc.OutputIntentId = doc.Next++;
            doc.IccId = doc.Next++;
        }
        doc.FileSpecIds = new int[Attachments.Count];
        for (int i = 0; i < doc.FileSpecIds.Length; i++)
        {
            doc.FileSpecIds[i] = doc.Next;
            doc.Next += 2;
        }
        if (_crypt != null)
            doc.EncryptId = doc.Next++;
        if (Tagged)
            doc.StructRootId = doc.Next++;
        // PDF/UA adds a metadata stream only when PDF/A has not already reserved one.
        if (PdfUA && doc.MetadataId == 0)
            doc.MetadataId = doc.Next++;
        doc.PageFields = AllocateFields(doc.Pages, doc.PageCount, ref doc.Next);
        foreach (var conic in _conics)
        {
            conic.FunctionId = doc.Next++;
            if (conic.Alphas != null)
                conic.AlphaFunctionId = doc.Next++;
        }
        // The open action exists only for tagged PDF 2.0 output whose start page is not negative.
        if (Pdf20 && Tagged && ViewerCatalog.StartPage(Viewer, doc.PageCount) >= 0)
            doc.OpenActionId = doc.Next++;
    }

    /// <summary>Opens the document on its start page and, when that page holds tagged content, on the first numbered structure element there.</summary>
    private void WriteOpenAction(WriteState doc)
    {
        // The target is the first element on the start page that has, or has an ancestor with, a
        // nonzero Id. If there is none, it falls back to the document's first structure element,
        // and 0 drops the /SD entry.
        int start = ViewerCatalog.StartPage(Viewer, doc.PageCount);
        StructElem? target = null;
        // A start page with no stream record is treated as having no elements.
        foreach (var element in doc.PageStreams[start]?.Elements ?? new List<StructElem>())
        {
            target = element;
            while (target != null && target.Id == 0)
                target = target.Parent;
            if (target != null)
                break;
        }
        int structId = target != null ? target.Id : doc.StructElements.Count > 0 ? doc.StructElements[0].Id : 0;
        Begin(doc.OpenActionId).Ascii("<< /S /GoTo /D ");
        ViewerCatalog.Destination(_out, doc.PageIds[start], Viewer!.Zoom);
        if (structId != 0)
        {
            _out.Ascii(" /SD ");
            ViewerCatalog.Destination(_out, structId, Viewer.Zoom);
        }
        _out.Ascii(" >>");
        End();
    }

    /// <summary>
    /// Keyed by subset identity, not equality, so two equal subsets keep separate entries.
    /// </summary>
    private readonly Dictionary<GlyphSubset, List<SvgShape>?[]> _colorDrawings = new(ReferenceEqualityComparer.Instance);

    public PdfWatermark? Watermark { get; init; }
    public bool RightToLeft { get; init; }
    public PdfViewerSettings? Viewer { get; init; }
    public IList<PdfPageLabel>? PageLabels { get; init; }
    public PdfSecurity? Security { get; init; }
    public bool Linearize { get; init; }
    public bool StripImageMetadata { get; init; }
    public PdfConformance Conformance { get; init; }
    public PdfEInvoice? EInvoice { get; init; }
    public TextFont? WatermarkFont { get; init; }
    public SvgImage? WatermarkSvg { get; init; }
    public TextFont? MarginFont { get; init; }
    public bool EmbedStandardFonts { get; init; }
    public CancellationToken Cancellation { get; init; }
    public StructureTree? Structure { get; init; }
    /// <summary>The PDF/UA part declared: 0 for none; 2 or above also writes PDF 2.0.</summary>
    public int PdfUAPart { get; init; }
    private bool PdfUA => PdfUAPart > 0;
    /// <summary>
    /// PDF 2.0 is written for a PDF 2.0 conformance level or for PDF/UA part 2 and above.
    /// </summary>
    private bool Pdf20 => PdfA.IsPdf20(Conformance) || PdfUAPart >= 2;
    public string? Language { get; init; }
    public Action<string>? MissingCharacter { get; init; }
    public DateTime? FixedDate { get; init; }
    /// <summary>
    /// Any conformance level, or PDF/UA, forces standard fonts to be embedded, whatever
    /// EmbedStandardFonts says.
    /// </summary>
    private bool EmbedStandard => EmbedStandardFonts || Conformance != PdfConformance.None || PdfUA;
    /// <summary>
    /// The same conditions forbid falling back to the .notdef glyph.
    /// </summary>
    private bool NoNotdef => Conformance != PdfConformance.None || PdfUA;

    /// <summary>Opens a marked-content sequence for the slot, or an artifact sequence when there is none; consecutive content for the same target shares one sequence.</summary>
    private void Mark(ByteBuffer b, ContentSlot? slot)
    {
        // With no current marked-content stream, nothing is marked.
        if (_mc == null)
            return;
        // A forced artifact, or content with no slot, goes into an artifact sequence.
        object target = _forceArtifact || slot == null ? Artifact : slot;
        // When the same target is already open, nothing is emitted, so consecutive content shares
        // one sequence.
        if (ReferenceEquals(_mcOpen, target))
            return;
        EndMarked(b);
        if (target is ContentSlot c)
        {
            // MCIDs count up from 0 within each stream: the third slot marked in a stream gets
            // MCID 2. Refs records the stream and MCID so the element can find its content later.
            int mcid = _mc.Elements.Count;
            _mc.Elements.Add(c.Parent);
            c.Refs.Add((_mc, mcid));
            b.Ascii("/").Ascii(c.Parent.Type).Ascii(" <</MCID ").Int(mcid).Ascii(">> BDC\n");
        }
        else
            b.Ascii("/Artifact BMC\n");
        _mcOpen = target;
    }

    private void EndMarked(ByteBuffer b)
    {
        if (_mcOpen == null)
            return;
        // Any open text object is closed first, so BT/ET stays nested inside the BDC/EMC pair.
        EndText(b);
        b.Ascii("EMC\n");
        _mcOpen = null;
    }

    /// <summary>Standard fonts are swapped for their bundled embedded programs when standard fonts must be embedded.</summary>
    private TextFont Leaf(TextFont font)
        => font is StandardFont standard && EmbedStandard && BundledFonts.Get(standard) is { } embedded
            ? embedded : font;

    private ByteBuffer Begin(int id) => _xref.Begin(_out, id);
    private void End() => PdfXref.End(_out);

    /// <summary>Draws an SVG without a viewBox scaled from its natural size to the given box, the scale applied as a content-stream matrix with the state saved around it.</summary>
    private void WriteSlicedSvg(ByteBuffer b, SvgImage svg, float left, float top, float w, float h, bool sliced)
    {
        // Only sliced SVGs without a viewBox and with positive natural width and height are
        // scaled. Every other case draws straight into the box.
        if (sliced && !svg.HasViewBox && svg.Width is { } natural && svg.Height is { } naturalH
            && natural > 0 && naturalH > 0)
        {
            // A natural 100x50 drawing in a 200x100 box gives a scale of 2 by 2, translated to
            // left and top. It is then drawn at the origin at its natural size.
            if (w != natural || h != naturalH)
                b.Ascii("q ").Num6(w / natural).Ascii(" 0 0 ").Num6(h / naturalH).Sp()
                    .Num(left).Sp().Num(top).Ascii(" cm\n");
            else
            {
                WriteSvg(b, svg, left, top, w, h);
                return;
            }
            // The stream space mirrors the cm just written, so that patterns inside the SVG
            // compose with it. It is restored to the displaced state after drawing.
            var state = ConcatStreamSpace(new Matrix(w / natural, 0, 0, h / naturalH, left, top));
            WriteSvg(b, svg, 0, 0, natural, naturalH);
            _streamSpace = state;
            b.Ascii("Q\n");
            // Q restores the graphics state, so any cached state values no longer hold and must be
            // reset.
            InvalidateState();
            return;
        }
        WriteSvg(b, svg, left, top, w, h);
    }

    /// <summary>
    /// Maps m's result on through the current stream space. A null stream space leaves m as it is.
    /// </summary>
    private Matrix InStream(Matrix m) => _streamSpace is { } s ? m.Then(s) : m;

    /// <summary>Composes onto the stream space and returns the state it displaces; restoring it afterward keeps coordinates written later in the page space.</summary>
    private Matrix? ConcatStreamSpace(Matrix m)
    {
        var previous = _streamSpace;
        _streamSpace = InStream(m);
        return previous;
    }

    /// <summary>Clears the stream space and returns the state it displaces, for content drawn in a coordinate system of its own.</summary>
    private Matrix? StartStreamSpace()
    {
        var previous = _streamSpace;
        _streamSpace = null;
        return previous;
    }

    /// <summary>
    /// With no stream space the tile matrix is a plain translation. Otherwise the translation is
    /// composed into the stream space.
    /// </summary>
    private void WriteTileMatrix(ByteBuffer dict, float x, float y)
    {
        if (_streamSpace is not { } s)
            dict.Ascii(" /Matrix [1 0 0 1 ").Num(x).Sp().Num(y).Ascii("]");
        else
            WriteMatrix(dict.Ascii(" /Matrix ["), InStream(Matrix.Translate(x, y))).Ascii("]");
    }

    // Pattern matrices map into the page's default space rather than the current one, so the stream space is composed into them.
    private int AddPattern(Gradient g, Matrix toPage, float minX, float minY, float maxX, float maxY,
        GradientChannel channel = GradientChannel.Flattened)
    {
        // Pattern numbers count up from 1, and each pattern is appended to the shared dictionary
        // as /P followed by its number.
        int id = ++_patternCount;
        _patterns.Ascii(" /P").Int(id).Sp();
        g.WritePattern(_patterns, InStream(toPage), minX, minY, maxX, maxY, channel, _gradientBudget);
        return id;
    }

    /// <summary>Registers a gradient's alpha channel as a luminosity form filling the given rectangle; returns its mask number.</summary>
    private int AddSoftMask(Gradient g, Matrix toPage, float minX, float minY, float maxX, float maxY,
        float x, float y, float w, float h)
    {
        var content = new ByteBuffer(64);
        // The mask form fills the rectangle with pattern /M, whose alpha channel renders as gray
        // luminosity.
        content.Ascii("/Pattern cs /M scn ").Num(x).Sp().Num(y).Sp().Num(w).Sp().Num(h).Ascii(" re f\n");
        var resources = new ByteBuffer(256);
        resources.Ascii("/Type /XObject /Subtype /Form /BBox [").Num(x).Sp().Num(y).Sp().Num(x + w).Sp().Num(y + h)
            .Ascii("] /Group << /S /Transparency /CS /DeviceGray >> /Resources << /Pattern << /M ");
        g.WritePattern(resources, toPage, minX, minY, maxX, maxY, GradientChannel.Alpha, _gradientBudget);
        resources.Ascii(" >> >>");
        // The form dictionary is stored in the Transfer slot, and the Alpha flag is false.
        _masks.Add((content.Span.ToArray(), Encoding.ASCII.GetString(resources.Span), false));
        // The returned number is the one-based position of the mask just added.
        return _masks.Count;
    }
    /// <summary>
    /// Rented with a 64 KiB capacity. Write returns it after copying out the bytes.
    /// </summary>
    private readonly ByteBuffer _out = ByteBuffer.Rent(65536);
    private readonly PdfXref _xref = new();
    /// <summary>
    /// Alphas run from 0 to 255, and the starting value of 255 means opaque.
    /// </summary>
    private int _fillAlpha = 255, _strokeAlpha = 255;
    /// <summary>
    /// Sorted sets keep the alpha values in ascending order, with no duplicates.
    /// </summary>
    private readonly SortedSet<int> _fillAlphas = new(), _strokeAlphas = new(), _groupAlphas = new();
    private readonly List<byte[]> _forms = new();
    private readonly List<bool> _formIsolated = new();
    private readonly SortedSet<(int Fill, string Blend)> _blendStates = new();
    private readonly SortedSet<string> _layerBlends = new(StringComparer.Ordinal);
    private readonly List<(byte[] Mask, string Transfer, bool Alpha)> _masks = new();

    private readonly List<PdfImage> _rasters = new();
    private readonly Dictionary<PdfImage, int> _rasterNumbers = new();

    private readonly List<FontRun> _runs = new();
    private readonly Dictionary<FontProgram, GlyphSubset> _subsets = new();
    private readonly List<GlyphSubset> _subsetList = new();
    private readonly Dictionary<(FontProgram, uint), GlyphSubset> _colorSubsets = new();
    private int[] _subsetIds = Array.Empty<int>();
    private readonly ByteBuffer _patterns = new(256);
    private readonly List<Gradient> _conics = new();
    private readonly List<(int Id, byte[] Content, string Resources)> _tilings = new();
    private List<PdfImage> _imageList = new();

    public IReadOnlyList<PdfAttachment> Attachments { get; init; } = Array.Empty<PdfAttachment>();
    public int MaxPages { get; init; } = int.MaxValue;
    public DocumentProperties Properties { get; init; } = new DocumentProperties();

    private readonly List<McStream> _formStreams = new();
    private int[] _pageIds = Array.Empty<int>();
    private IReadOnlyList<PageSection> _sections = Array.Empty<PageSection>();
    private int[] _pageSection = Array.Empty<int>();
    private int[] _sectionFirst = Array.Empty<int>();
    private float[] _sectionBase = Array.Empty<float>();
    private float _flowTop = float.NaN;
    private float _flowBottom = float.NaN;
    /// <summary>
    /// Layer keys compare by reference, so distinct but equal layers get separate entries.
    /// </summary>
    private readonly Dictionary<LayerOp, (int, float, float, float, float, float, float)> _layerRasters = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<FieldBlock, int> _fieldIds = new();
    private readonly Dictionary<RadioGroup, (int Id, List<int> Kids)> _radioGroups = new();
    private readonly List<int> _topFields = new();
    /// <summary>
    /// One slot for each entry of DaFonts.
    /// </summary>
    private readonly int[] _daFontIds = new int[DaFonts.Length];
    /// <summary>
    /// Layer keys compare by reference here as well.
    /// </summary>
    private Dictionary<LayerOp, (PdfImage? Image, float Dx, float Dy, float W, float H)> _backdrops = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Starts at 2.
    /// </summary>
    private float _svgFilterDensity = 2f;
    private SvgFilterBudget _filterBudget = new();
    private GradientTilingBudget _gradientBudget = new();
    private readonly List<ShapedGlyph> _glyphs = new();
}
