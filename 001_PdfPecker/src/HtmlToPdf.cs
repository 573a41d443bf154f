using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Layout;
using PdfPecker.Pdf;
using PdfPecker.Svg;

namespace PdfPecker;

/// <summary>Renders an HTML document to PDF.</summary>
public static class HtmlToPdf
{
    /// <summary>The smallest content width or height a page keeps, in points.</summary>
    private const float MinContentSize = 10f;

    private static readonly SearchValues<char> PathSeparators = SearchValues.Create("/\\");

    /// <summary>Converts HTML to the bytes of a PDF document.</summary>
    public static byte[] Convert(string html, PdfOptions? options = null)
        => Render(html ?? throw new ArgumentNullException(nameof(html)), options ?? new PdfOptions(),
                  options?.BaseDirectory);

    /// <summary>Converts HTML to the bytes of a PDF document, with cancellation.</summary>
    public static byte[] Convert(string html, PdfOptions? options, CancellationToken cancellationToken)
        => Render(html ?? throw new ArgumentNullException(nameof(html)), options ?? new PdfOptions(),
                  options?.BaseDirectory, cancellationToken);

    /// <summary>Converts HTML and writes the PDF to the stream.</summary>
    public static void Convert(string html, Stream output, PdfOptions? options = null)
        => Convert(html, output, options, CancellationToken.None);

    /// <summary>Converts HTML and writes the PDF to the stream, with cancellation.</summary>
    public static void Convert(string html, Stream output, PdfOptions? options, CancellationToken cancellationToken)
    {
        if (output == null)
            throw new ArgumentNullException(nameof(output));
        // The whole PDF is rendered first, so a failure writes nothing to the stream.
        byte[] data = Convert(html, options, cancellationToken);
        output.Write(data, 0, data.Length);
    }

    /// <summary>Converts an HTML file and writes the PDF to a file.</summary>
    public static void ConvertFile(string htmlPath, string pdfPath, PdfOptions? options = null)
        => ConvertFile(htmlPath, pdfPath, options, CancellationToken.None);

    /// <summary>Converts an HTML file and writes the PDF to a file, with cancellation.</summary>
    public static void ConvertFile(string htmlPath, string pdfPath, PdfOptions? options,
                                   CancellationToken cancellationToken)
    {
        string html = File.ReadAllText(htmlPath);
        options ??= new PdfOptions();
        if (options.BaseDirectory == null)
        {
            // Relative resources resolve against the folder that holds the HTML file, unless the
            // options name another base.
            string? dir = Path.GetDirectoryName(Path.GetFullPath(htmlPath));
            byte[] bytes = Render(html, options, dir, cancellationToken);
            AtomicFile.WriteAllBytes(pdfPath, bytes);
        }
        else
        {
            byte[] bytes = Render(html, options, options.BaseDirectory, cancellationToken);
            AtomicFile.WriteAllBytes(pdfPath, bytes);
        }
    }

    /// <summary>Converts HTML to a PDF without blocking the caller; the work runs on the thread pool.</summary>
    public static Task<byte[]> ConvertAsync(string html, PdfOptions? options = null, CancellationToken cancellationToken = default)
        => RenderAsync(() => html ?? throw new ArgumentNullException(nameof(html)),
                       options ?? new PdfOptions(), cancellationToken);

    /// <summary>Converts HTML without blocking the caller and writes the PDF to the stream.</summary>
    public static async Task ConvertAsync(string html, Stream output, PdfOptions? options = null,
                                          CancellationToken cancellationToken = default)
    {
        if (output == null)
            throw new ArgumentNullException(nameof(output));
        byte[] data = await ConvertAsync(html, options, cancellationToken).ConfigureAwait(false);
        await output.WriteAsync(data, cancellationToken).ConfigureAwait(false);
    }

    internal static byte[] Render(string html, PdfOptions options, string? baseDirectory, CancellationToken cancellationToken = default)
    {
        ConversionSettings settings = ValidateOptions(options);
        byte[] pdf = new Conversion(html, options, settings, baseDirectory, cancellationToken).Run();
        // Signing runs on the finished bytes, after conversion. The password is the one the file's
        // encryption uses, the owner password before the user password.
        return options.Signature != null
            ? SigningPassword(options) is var password ? Signing.SignatureWriter.Sign(pdf, options.Signature, password, cancellationToken) : pdf
            : pdf;
    }

    internal static async Task<byte[]> RenderAsync(Func<string> html, PdfOptions options,
                                                   CancellationToken cancellationToken)
    {
        // Options are validated on the thread pool as well, so invalid options fault the task
        // instead of being thrown to the caller.
        byte[] pdf = await Task.Run(() => new Conversion(html(), options, ValidateOptions(options), options.BaseDirectory,
                                                         cancellationToken).Run(), cancellationToken)
            .ConfigureAwait(false);
        return options.Signature == null
            ? pdf
            : await Signing.SignatureWriter.SignAsync(pdf, options.Signature, SigningPassword(options),
                  true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The password a signature is encrypted with when the file is too.</summary>
    private static string? SigningPassword(PdfOptions options)
        => options.Security?.OwnerPassword ?? options.Security?.UserPassword;

    /// <summary>Reports an unusable option as an error of ours, before parsing the HTML.</summary>
    /// <remarks>Left to the library, an invalid size only surfaces once the page is being laid out, as a
    /// divide-by-zero or a layout overflow.</remarks>
    private static ConversionSettings ValidateOptions(PdfOptions options)
    {
        // Written as a negation so that a NaN scale is rejected too. Ordinary comparisons with NaN
        // are always false.
        if (!(options.Scale >= 0.1f && options.Scale <= 2f))
            throw new ArgumentOutOfRangeException(nameof(options), options.Scale,
                "PdfOptions.Scale must be between 0.1 and 2.");
        PdfConformance conformance = options.Conformance;
        if (!Enum.IsDefined(typeof(PdfConformance), conformance))
            throw new ArgumentOutOfRangeException(nameof(options), conformance, "Unknown PdfOptions.Conformance.");
        if (!Enum.IsDefined(typeof(PdfAccessibility), options.Accessibility))
            throw new ArgumentOutOfRangeException(nameof(options), options.Accessibility,
                "Unknown PdfOptions.Accessibility.");
        if (options.EInvoice != null)
        {
            // An e-invoice is an attachment inside a PDF/A file that allows attachments, so the
            // conformance follows when none is set.
            if (conformance == PdfConformance.None)
                conformance = PdfConformance.PdfA3b;
            else if (conformance is not (PdfConformance.PdfA3b or PdfConformance.PdfA3u or PdfConformance.PdfA4f))
                throw new ArgumentException(
                    "An e-invoice needs a PDF/A level that allows attachments: set PdfOptions.Conformance "
                    + "to PdfA3b, PdfA3u or PdfA4f, or leave it at None for PdfA3b.", nameof(options));
        }
        List<PdfAttachment>? attachments = EmbeddedFiles.Prepare(options.Attachments, options.EInvoice);
        if (conformance == PdfConformance.PdfA4f && attachments.Count == 0)
            throw new ArgumentException(
                "PDF/A-4f is for files with attachments: use it with PdfOptions.Attachments or EInvoice, "
                + "or use PdfA4.", nameof(options));
        // These levels allow only PDF/A attachments, which are not checked here.
        if (conformance is PdfConformance.PdfA2b or PdfConformance.PdfA2u or PdfConformance.PdfA4
            && attachments.Count > 0)
            throw new ArgumentException(
                $"PDF/A-{conformance.ToString()[4..].ToLowerInvariant()} allows attaching only PDF/A files, "
                + "which PdfPecker does not check: set PdfOptions.Conformance to PdfA3b, PdfA3u or PdfA4f, "
                + "which allow any attachment, or to None for a plain PDF.", nameof(options));
        if (options.Accessibility == PdfAccessibility.PdfUA2 && conformance != PdfConformance.None
            && !PdfA.IsPdf20(conformance))
            throw new ArgumentException(
                $"PDF/UA-2 is based on PDF 2.0 and {conformance} on PDF 1.7: combine PdfUA2 with PdfA4 or "
                + "PdfA4f, or use PdfUA1.", nameof(options));
        if (options.Accessibility == PdfAccessibility.PdfUA1 && PdfA.IsPdf20(conformance))
            throw new ArgumentException(
                $"PDF/UA-1 is based on PDF 1.7 and {conformance} on PDF 2.0: combine PdfA4 with PdfUA2, or use PDF/A-2 or PDF/A-3 with PdfUA1.",
                nameof(options));
        if (conformance != PdfConformance.None && options.Security != null)
            throw new ArgumentException(
                options.EInvoice != null
                    ? "An e-invoice is a PDF/A file, which does not allow encryption: remove PdfOptions.Security."
                    : "PDF/A does not allow encryption: set PdfOptions.Conformance or PdfOptions.Security, not both.",
                nameof(options));
        int pdfUAPart = options.Accessibility switch
        {
            PdfAccessibility.PdfUA1 => 1,
            PdfAccessibility.PdfUA2 => 2,
            _ => 0,
        };
        // An encrypted file's text is opaque until the reader opens it: without this permission a
        // screen reader gets nothing, which is the one guarantee PDF/UA makes.
        if (pdfUAPart > 0 && options.Security?.Permissions is PdfPermissions p
            && (p & PdfPermissions.ExtractForAccessibility) == 0)
            throw new ArgumentException(
                "PDF/UA needs PdfPermissions.ExtractForAccessibility, so screen readers can read an encrypted file.",
                nameof(options));
        if (options.Linearize && options.Signature != null)
            throw new ArgumentException(
                "A signature is added as an incremental update, which ends linearization: "
                + "set PdfOptions.Linearize or PdfOptions.Signature, not both.",
                nameof(options));
        if (options.Watermark is { Text: null or "", Image: null })
            throw new ArgumentException("The watermark needs a Text or an Image.", nameof(options));
        float minContent = MinContentSize;
        // Content is measured in page units divided by the scale. For example, on 100pt paper with
        // margins of 45 and 45 at scale 2, the content is 10 / 2 = 5, which is rejected.
        if ((options.PageSize.Width - options.Margins.Left - options.Margins.Right) / options.Scale
            < minContent
            || (options.PageSize.Height - options.Margins.Top - options.Margins.Bottom) / options.Scale
            < minContent)
            throw new ArgumentException("The page margins leave no room for content.", nameof(options));
        return new ConversionSettings(conformance, attachments, pdfUAPart);
    }

    /// <summary>The first element below the parent that carries the attribute, styled or not.</summary>
    private static Element? FindByAttribute(Element parent, string attribute)
    {
        foreach (Node node in parent.Children)
        {
            if (node is Element element)
            {
                if (element.HasAttribute(attribute))
                    return element;
                Element? found = FindByAttribute(element, attribute);
                if (found != null)
                    return found;
            }
        }
        return null;
    }

    /// <summary>The first visible element below the parent that carries the attribute.</summary>
    private static Element? FindBand(Element parent, string attribute)
    {
        foreach (Node node in parent.Children)
        {
            if (node is Element element && element.Style != null && element.Style.Display != Display.None)
            {
                if (element.HasAttribute(attribute))
                    return element;
                Element? found = FindBand(element, attribute);
                if (found != null)
                    return found;
            }
        }
        return null;
    }

    /// <summary>The band's height attribute in points, cut to whole points of the paper when asked.</summary>
    private static float DeclaredHeight(Element? band, PageSetup page, bool truncate)
    {
        float height = DeclaredHeight(band);
        if (!truncate || height <= 0f)
            return height;
        // The band height is cut to whole points on the scaled paper. For example, at a scale of
        // 0.5, a height of 20.7 gives floor(10.351) = 10, which becomes 20 again. The 0.001 keeps
        // a value just under a whole number, such as 9.9999, from dropping a point.
        return MathF.Floor(height * page.Scale + 0.001f) / page.Scale;
    }

    /// <summary>The band's height attribute in points: a bare number is CSS pixels.</summary>
    private static float DeclaredHeight(Element? band)
    {
        string? value = band?.GetAttribute("height")?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(value))
            return 0f;
        // A bare number counts as CSS pixels, at 0.75pt each, so 40 becomes 30pt. Negative values
        // give 0.
        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float pixels))
            return Math.Max(0f, pixels * 0.75f);
        if (!StyleResolver.TryParseLength(value, 12f, 12f, out Length length, 5.9528f, 8.4189f)
            || length.IsAuto || length.IsPercent)
            return 0f;
        return Math.Max(0f, length.Value);
    }

    /// <summary>The height the band takes when laid out, with page numbers of two digits.</summary>
    private static float BandHeight(Element band, PageSetup page, ImageLoader images, CancellationToken cancellationToken)
    {
        var placed = new List<(TextNode Node, string Original)>();
        CollectPlaceholders(band, placed);
        foreach ((TextNode textNode, string original) in placed)
            textNode.Text = ReplacePlaceholders(original, "99", "99");
        try
        {
            return Math.Max(0f, new LayoutEngine(page.ContentHeight, images) { Cancellation = cancellationToken }
                                    .LayoutBand(band, page.ContentWidth));
        }
        finally
        {
            foreach ((TextNode textNode, string original) in placed)
                textNode.Text = original;
        }
    }

    private static string ReplacePlaceholders(string text, string page, string pages)
        => text.Replace("{page}", page).Replace("{total-pages}", pages).Replace("{pages}", pages);

    /// <summary>Lays out a band for one page, with its page number filled in.</summary>
    /// <remarks>
    /// A band without page numbers is laid out once per page setup and reused. One with numbers is laid
    /// out for each page, and the work that takes is charged against a shared budget.
    /// </remarks>
    private static List<DrawOp> LayoutBandForPage(Element band, PageSetup page, ImageLoader images, int pageIndex, int pageCount, bool alignBottom, BandLayouts laidOut, CancellationToken cancellationToken)
    {
        // Without a number the layout cannot differ between pages: one engine serves them all.
        if (laidOut.Unnumbered.TryGetValue((band, page), out List<DrawOp>? laid))
            return laid;
        var placed = new List<(TextNode Node, string Original)>();
        CollectPlaceholders(band, placed);
        // Refuse before the work when the band's last layout would already pass the budget.
        if (placed.Count > 0)
            laidOut.CheckBefore(band, pageCount);
        string number = (pageIndex + 1).ToString(CultureInfo.InvariantCulture);
        string pages = pageCount.ToString(CultureInfo.InvariantCulture);
        foreach ((TextNode textNode, string original) in placed)
            textNode.Text = ReplacePlaceholders(original, number, pages);
        try
        {
            var engine = new LayoutEngine(page.ContentHeight, images) { Cancellation = cancellationToken };
            float height = engine.LayoutBand(band, page.ContentWidth);
            // A footer sits at the bottom of the content area.
            if (alignBottom)
            {
                float dy = page.ContentHeight - height;
                foreach (DrawOp op in engine.Ops)
                    op.Offset(0, dy);
            }
            // Band coordinates are measured from the top of the content area. The paper therefore
            // spans from -MarginTop to Height - MarginTop.
            OffPaper(engine.Ops, -page.MarginTop, page.Height - page.MarginTop);
            if (placed.Count == 0)
                laidOut.Unnumbered[(band, page)] = engine.Ops;
            else
                // What this layout cost, charged against the bands' shared budget (see BandLayouts).
                laidOut.Charge(band, engine.BoxLayouts + CountOps(engine.Ops), pageCount);
            return engine.Ops;
        }
        finally
        {
            foreach ((TextNode textNode, string original) in placed)
                textNode.Text = original;
        }
    }

    private static long CountOps(List<DrawOp> ops)
    {
        long count = ops.Count;
        foreach (DrawOp op in ops)
            if (op is GroupOp group)
                count += CountOps(group.Ops);
        return count;
    }

    /// <summary>Drops what a band draws beyond the paper's top and bottom.</summary>
    /// <remarks>Layers with a transform, a 3D transform or a raster are kept whole.</remarks>
    private static void OffPaper(List<DrawOp> ops, float top, float bottom)
    {
        ops.RemoveAll(op => op switch
        {
            TextOp text => text.Baseline - 2 * text.Size > bottom || text.Baseline + 2 * text.Size < top,
            RectOp rect => rect.Y > bottom || rect.Y + rect.H < top,
            ImageOp image => image.Y > bottom || image.Y + image.H < top,
            LinkOp link => link.Y > bottom || link.Y + link.H < top,
            _ => false,
        });
        // Layers with a transform or a raster can draw their contents away from their positions,
        // so those contents are kept whole.
        foreach (DrawOp op in ops)
            if (op is GroupOp group
                && !(group is LayerOp layer
                     && (layer.Transform.HasValue || layer.Transform3D != null || layer.Raster != null)))
                OffPaper(group.Ops, top, bottom);
    }

    /// <summary>Collects the text nodes below the element that hold a page-number placeholder.</summary>
    private static void CollectPlaceholders(Element e, List<(TextNode Node, string Original)> texts)
    {
        foreach (Node child in e.Children)
        {
            if (child is TextNode text && HasPlaceholder(text.Text))
                texts.Add((text, text.Text));
            else if (child is Element element)
                CollectPlaceholders(element, texts);
        }
    }

    private static bool HasPlaceholder(string text)
        => text.Contains("{page}", StringComparison.Ordinal) || text.Contains("{pages}", StringComparison.Ordinal)
           || text.Contains("{total-pages}", StringComparison.Ordinal);

    private static PageSetup PageOfOptions(PdfOptions options) => new PageSetup
    {
        Width = options.PageSize.Width,
        Height = options.PageSize.Height,
        MarginTop = options.Margins.Top,
        MarginRight = options.Margins.Right,
        MarginBottom = options.Margins.Bottom,
        MarginLeft = options.Margins.Left,
    };

    /// <summary>Divides the page by the scale and keeps room for content inside the margins.</summary>
    private static void ScaleAndFit(PageSetup page, float scale, bool chromePaper)
    {
        page.ChromePaper = chromePaper;
        if (scale != 1f)
        {
            page.Scale = scale;
            page.Width /= scale;
            page.Height /= scale;
            page.MarginTop /= scale;
            page.MarginRight /= scale;
            page.MarginBottom /= scale;
            page.MarginLeft /= scale;
        }
        FitMargins(page);
    }

    /// <summary>Applies the size, margin and background declarations of a page rule.</summary>
    private static void ApplyPageRules(List<Declaration> declarations, PageSetup page)
    {
        foreach (Declaration declaration in declarations)
        {
            string value = declaration.Value.Trim().ToLowerInvariant();
            switch (declaration.Property)
            {
                case "size":
                    List<string> tokens = CssParser.Tokens(value);
                    bool landscape = tokens.Remove("landscape");
                    bool portrait = tokens.Remove("portrait");
                    PageSize? size = null;
                    if (tokens.Count == 1)
                    {
                        switch (tokens[0])
                        {
                            case "a3":
                                size = PageSize.A3;
                                break;
                            case "a4":
                                size = PageSize.A4;
                                break;
                            case "a5":
                                size = PageSize.A5;
                                break;
                            case "letter":
                                size = PageSize.Letter;
                                break;
                            case "legal":
                                size = PageSize.Legal;
                                break;
                            default:
                                if (StyleResolver.TryParseLength(tokens[0], 12f, 12f, out Length side, 5.9528f, 8.4189f)
                                    && !side.IsAuto && !side.IsPercent && side.Value > 0f)
                                    size = new PageSize(side.Value, side.Value);
                                break;
                        }
                    }
                    else if (tokens.Count == 2
                             && StyleResolver.TryParseLength(tokens[0], 12f, 12f, out Length width, 5.9528f, 8.4189f)
                             && !width.IsAuto && !width.IsPercent && width.Value > 0f
                             && StyleResolver.TryParseLength(tokens[1], 12f, 12f, out Length height, 5.9528f, 8.4189f)
                             && !height.IsAuto && !height.IsPercent && height.Value > 0f)
                    {
                        size = new PageSize(width.Value, height.Value);
                    }
                    PageSize chosen = size ?? new PageSize(page.Width, page.Height);
                    if (landscape)
                        chosen = chosen.Landscape;
                    else if (portrait && chosen.Width > chosen.Height)
                        chosen = new PageSize(chosen.Height, chosen.Width);
                    page.Width = chosen.Width;
                    page.Height = chosen.Height;
                    break;
                case "margin-top":
                    SetMargin(value, ref page.MarginTop, page.Height);
                    break;
                case "margin-right":
                    SetMargin(value, ref page.MarginRight, page.Width);
                    break;
                case "margin-bottom":
                    SetMargin(value, ref page.MarginBottom, page.Height);
                    break;
                case "margin-left":
                    SetMargin(value, ref page.MarginLeft, page.Width);
                    break;
                case "background":
                case "background-color":
                    if (CssColor.TryParse(value.Trim(), 0xFF000000u, out uint color))
                        page.Background = color;
                    break;
            }
        }
    }

    private static void SetMargin(string value, ref float target, float basis)
    {
        if (StyleResolver.TryParseLength(value, 12f, 12f, out Length length, 5.9528f, 8.4189f) && !length.IsAuto)
            target = Math.Max(0f, length.Resolve(basis));
    }

    /// <summary>The value a page rule's <c>counter-reset</c> gives the footnote counter, if any rule resets it.</summary>
    private static int? FootnotePageReset(List<PageRule> rules)
    {
        int? reset = null;
        // Rules are applied in order of specificity, so a more specific rule's counter-reset
        // overrides a less specific one. OrderBy keeps the written order when specificity is
        // equal.
        foreach (PageRule rule in rules.OrderBy(r => r.Specificity))
        {
            foreach (Declaration declaration in rule.Declarations)
            {
                if (declaration.Property != "counter-reset")
                    continue;
                List<string> tokens = CssParser.Tokens(declaration.Value.Trim());
                int index = tokens.IndexOf("footnote");
                // A counter-reset of "footnote" with no integer after it resets the counter to 0.
                // The last matching declaration wins.
                if (index >= 0)
                    reset = index + 1 < tokens.Count
                            && int.TryParse(tokens[index + 1], NumberStyles.AllowLeadingSign,
                                            CultureInfo.InvariantCulture, out int value)
                        ? value
                        : 0;
            }
        }
        return reset;
    }

    private static void FitMargins(PageSetup page)
    {
        FitAxis(ref page.Width, ref page.MarginLeft, ref page.MarginRight);
        FitAxis(ref page.Height, ref page.MarginTop, ref page.MarginBottom);
    }

    /// <summary>Shrinks the margins of one axis in proportion, so the content keeps the smallest size.</summary>
    private static void FitAxis(ref float size, ref float start, ref float end)
    {
        // Nothing changes while the content keeps at least MinContentSize. A NaN or too-small size
        // is raised to MinContentSize, because !(size >= 10) is also true for NaN.
        if (size - start - end >= MinContentSize)
            return;
        if (!(size >= MinContentSize))
            size = MinContentSize;
        // The margins shrink in proportion. For example, with a size of 100 and margins of 60 and
        // 60, the room is 90, so each margin becomes 45 and the content is 10.
        float margins = start + end;
        float room = size - MinContentSize;
        if (margins > 0f && float.IsFinite(margins) && float.IsFinite(room))
        {
            start *= room / margins;
            end *= room / margins;
            return;
        }
        // Margins that are zero, infinite or NaN cannot be scaled in proportion, so both are
        // dropped.
        start = end = 0f;
    }

    /// <summary>
    /// Splits the document into runs of consecutive blocks that share a page name. Content that fits
    /// any run, such as whitespace or positioned elements, goes with the run before it, or with the
    /// first run when none has started yet.
    /// </summary>
    private static List<PageRun> SplitByPageName(Element doc)
    {
        var runs = new List<PageRun>();
        var units = new List<List<Node>>();
        var pending = new List<Node>();
        void Assign(Node n, string? name, bool any)
        {
            // Content that fits any run and comes before the first named block is held back, then
            // placed at the front of the first run.
            if (any && runs.Count == 0)
                pending.Add(n);
            else
            {
                // A new run starts only when the page name changes. Two separate blocks with the
                // same name, one after the other, share a run.
                if (!any && (runs.Count == 0 || runs[runs.Count - 1].Name != name))
                {
                    runs.Add(new PageRun { Name = name });
                    units.Add(new List<Node>(pending));
                    pending.Clear();
                }
                units[units.Count - 1].Add(n);
            }
        }

        static void Walk(Element e, ref List<PageRun> runs, ref List<List<Node>> units,
                         ref List<Node> pending,
                         Action<Node, string?, bool> assign)
        {
            foreach (Node node in e.Children)
                if (node is Element c && IsInFlowBlock(c))
                {
                    // A box whose descendants do not all share its page name is opened up, so that
                    // its children can be split between runs. A box with one uniform name moves as
                    // a whole.
                    if (IsBox(c.Style!) && !IsRunUniform(c, c.Style!.PageName))
                        Walk(c, ref runs, ref units, ref pending, assign);
                    else
                        assign(c, c.Style!.PageName, false);
                }
                else
                    assign(node, e.Style?.PageName, FitsAnyRun(node));
        }
        Walk(doc, ref runs, ref units, ref pending, Assign);
        // With one run or none, nothing needs removing: the single run lays out the whole
        // document. Its Keep stays null.
        if (runs.Count <= 1)
            return new List<PageRun> { new PageRun { Name = runs.Count == 1 ? runs[0].Name : null } };
        // Each run keeps its own nodes and the chain of their ancestors; the rest is removed for its layout.
        for (int run = 0; run < runs.Count; run++)
        {
            var required = new HashSet<Element>();
            foreach (Node node in units[run])
                for (Element? a = node.Parent; a != null && required.Add(a); a = a.Parent) { }
            runs[run].Keep = (new HashSet<Node>(units[run]), required);
        }
        return runs;
    }

    /// <summary>A visible, block-level element in the normal flow.</summary>
    private static bool IsInFlowBlock(Element e)
        => e.Style is { } style && style.Display != Display.None && !e.Detached && style.IsBlockLevel
           && style.Position is not (Position.Absolute or Position.Fixed);

    /// <summary>A box whose children can be split between runs.</summary>
    private static bool IsBox(ComputedStyle style)
        => style.Display is Display.Block or Display.ListItem;

    /// <summary>Whether every in-flow block below the element has the given page name.</summary>
    private static bool IsRunUniform(Element e, string? name)
    {
        foreach (Node node in e.Children)
        {
            if (node is Element child && IsInFlowBlock(child)
                && (child.Style!.PageName != name || IsBox(child.Style) && !IsRunUniform(child, name)))
                return false;
        }
        return true;
    }

    /// <summary>Whether the node can go with any run: blank text, or an element outside the flow.</summary>
    private static bool FitsAnyRun(Node node) => node switch
    {
        TextNode text => string.IsNullOrWhiteSpace(text.Text),
        Element element => element.Detached || element.Style is not { } style || style.Display == Display.None
                           || style.Position is Position.Absolute or Position.Fixed,
        _ => true,
    };

    /// <summary>Removes every box that is not on the chain to a kept node, ahead of a run's layout; the
    /// returned action restores them afterwards.</summary>
    private static Action KeepOnly((HashSet<Node> Nodes, HashSet<Element> Chain) keep)
    {
        var removed = new List<(Element Parent, Node[] Children)>();
        void Cut(Element e)
        {
            // The full child list is recorded before anything is removed, so the restore puts back
            // the original order, including the nodes this run kept.
            removed.Add((e, e.Children.ToArray()));
            e.Children.RemoveAll(c => !keep.Nodes.Contains(c)
                                      && !(c is Element el && keep.Chain.Contains(el)));
            foreach (Node child in e.Children)
                if (child is Element boxes && keep.Chain.Contains(boxes))
                    Cut(boxes);
        }
        // Cutting starts from the parentless elements of the chain, the tree's roots, and goes
        // down only through elements on the chain.
        foreach (Element root in keep.Chain)
            if (root.Parent == null)
                Cut(root);
        return () =>
        {
            foreach ((Element parent, Node[] children) in removed)
            {
                // Each recorded parent gets its full original child list back, whatever the cut
                // left in place.
                parent.Children.Clear();
                parent.Children.AddRange(children);
            }
        };
    }

    /// <summary>The page each anchor's id lands on, across the formatted runs, counted from 1.</summary>
    /// <remarks>Names that start with the marker character are internal and are skipped.</remarks>
    private static Dictionary<string, int> PagesOfAnchors(List<PageRun> runs)
    {
        var pages = new Dictionary<string, int>(StringComparer.Ordinal);
        int firstPage = 0;
        foreach (PageRun run in runs)
        {
            foreach ((string name, float y) in run.Engine!.Anchors)
                if (name.Length > 0 && name[0] != '\u0001')
                    pages.TryAdd(name, firstPage + Math.Max(0, (int)run.Grid!.PageOf(y + 0.01)) + 1);
            // Page numbers continue across runs: each run's numbering starts after the pages of
            // the runs before it.
            firstPage += run.Grid!.PagesFor(run.Height);
        }
        return pages;
    }

    /// <summary>The document page each footnote call lands on, across the runs.</summary>
    private static Dictionary<int, int> PagesOfFootnotes(List<PageRun> runs)
    {
        var pages = new Dictionary<int, int>();
        int firstPage = 0;
        foreach (PageRun run in runs)
        {
            foreach ((int id, int page) in run.Engine!.FootnoteCallPages)
                pages.TryAdd(id, firstPage + page);
            firstPage += run.Grid!.PagesFor(run.Height);
        }
        return pages;
    }

    /// <summary>Whether the element paints a background color or image.</summary>
    private static bool HasBackground(Element? e)
    {
        ComputedStyle? style = e?.Style;
        if (style == null)
            return false;
        return CssColor.IsVisible(style.BackgroundColor) || style.BackgroundImages?.Any(l => l != null) == true;
    }

    /// <summary>Reads the document's style sheets, its imports and the user style sheet.</summary>
    private static Stylesheet ReadStyles(Element doc, MediaContext media, PdfOptions options, string? baseDirectory,
                                         Func<string, byte[]?>? resolver)
    {
        var sheet = new Stylesheet { Media = media, ShareDeclarations = true };
        bool allowFiles = options.AllowFileAccess;
        sheet.ImportLoader = (url, importer) =>
        {
            string target = url.Trim();
            // A relative import is relative to the sheet that imports it.
            if (importer != null && !IsAbsoluteReference(target))
            {
                int slash = importer.AsSpan().LastIndexOfAny(PathSeparators);
                if (slash >= 0 && !IsAbsoluteReference(importer))
                    target = string.Concat(importer.AsSpan(0, slash + 1), target.AsSpan());
            }
            string? css = LoadText(target, baseDirectory, resolver, allowFiles);
            return css != null ? (RebaseUrls(css, target), target) : null;
        };
        CollectStyles(doc, sheet, baseDirectory, resolver, allowFiles);
        if (!string.IsNullOrEmpty(options.UserStyleSheet))
            CssParser.ParseStylesheet(options.UserStyleSheet, sheet, null);
        return sheet;
    }

    private static void CollectStyles(Element parent, Stylesheet sheet, string? baseDirectory,
                                      Func<string, byte[]?>? resolver, bool allowFiles)
    {
        foreach (Node node in parent.Children)
        {
            if (node is not Element element)
                continue;
            if (element.Name == "style")
            {
                string? media = element.GetAttribute("media");
                if (media == null || MediaQuery.Matches(media, sheet.Media))
                    CssParser.ParseStylesheet(element.InnerText(), sheet, null);
                continue;
            }
            if (element.Name == "link"
                && (element.GetAttribute("rel") ?? "").IndexOf("stylesheet", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string? media = element.GetAttribute("media");
                string? href = element.GetAttribute("href");
                string? css = media == null || MediaQuery.Matches(media, sheet.Media)
                    ? LoadText(href, baseDirectory, resolver, allowFiles)
                    : null;
                if (css != null)
                    CssParser.ParseStylesheet(RebaseUrls(css, href!), sheet, href);
                continue;
            }
            CollectStyles(element, sheet, baseDirectory, resolver, allowFiles);
        }
    }

    /// <summary>Makes the relative <c>url()</c> references of a style sheet relative to the document instead.</summary>
    internal static string RebaseUrls(string css, string href)
    {
        int slash = href.AsSpan().LastIndexOfAny(PathSeparators);
        if (slash < 0 || css.IndexOf("url(", StringComparison.OrdinalIgnoreCase) < 0)
            return css;
        if (IsAbsoluteReference(href))
            return css;
        string prefix = href.Substring(0, slash + 1);
        var result = new StringBuilder(css.Length + 64);
        int copied = 0, pos = 0;
        // The next quote of each kind, remembered so a sheet full of quoted urls is scanned once.
        int nextDouble = -2, nextSingle = -2;
        while ((pos = css.IndexOf("url(", pos, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            // pos now points just past "url(". If the match is skipped, the next IndexOf call
            // starts from there, so every skipped match still moves the scan forward.
            int i = pos += 4;
            while (i < css.Length && char.IsWhiteSpace(css[i]))
                i++;
            if (i >= css.Length)
                break;
            char quote = css[i] is '"' or '\'' ? css[i] : '\0';
            int start = quote == '\0' ? i : i + 1;
            int end;
            if (quote == '\0')
            {
                end = start;
                while (end < css.Length && css[end] is not ('"' or '\'' or '(' or ')') && !char.IsWhiteSpace(css[end]))
                    end++;
            }
            else
            {
                end = quote == '"'
                    ? NextQuote(ref nextDouble, '"', start, css)
                    : NextQuote(ref nextSingle, '\'', start, css);
                // With no closing quote the match is left as written, and the scan carries on
                // after "url(".
                if (end < 0)
                    continue;
            }
            int close = quote == '\0' ? end : end + 1;
            while (close < css.Length && char.IsWhiteSpace(css[close]))
                close++;
            // Text without a closing parenthesis is not a url() reference, so it is copied
            // unchanged.
            if (close >= css.Length || css[close] != ')')
                continue;
            string url = css.Substring(start, end - start);
            if (url.Length != 0 && !IsAbsoluteReference(url) && url.IndexOf('"') < 0)
            {
                result.Append(css, copied, pos - 4 - copied).Append("url(\"").Append(prefix).Append(url).Append("\")");
                copied = pos = close + 1;
            }
        }
        if (copied == 0)
            return css;
        return result.Append(css, copied, css.Length - copied).ToString();
    }

    /// <summary>The next index of the quote at or after <paramref name="from"/>; -1 once there is none.</summary>
    private static int NextQuote(ref int cache, char quote, int from, string css)
    {
        // The cached index is reused while it still lies at or after the position asked for. A
        // search runs again only when the scan has moved past it, so each quote kind is found at
        // most once per occurrence.
        if (cache != -1 && cache < from)
            cache = css.IndexOf(quote, from);
        return cache;
    }

    private static bool IsAbsoluteReference(string url)
        => url.Length == 0 || url[0] is '#' or '/' or '\\' || HasScheme(url);

    private static bool HasScheme(string url)
    {
        if (url.Length == 0 || !char.IsAsciiLetter(url[0]))
            return false;
        for (int i = 1; i < url.Length; i++)
        {
            char c = url[i];
            if (c == ':')
                return true;
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('+' or '-' or '.'))
                return false;
        }
        return false;
    }

    /// <summary>Loads a style sheet from a data URI, the resolver or a local file; remote ones only come through the resolver.</summary>
    private static string? LoadText(string? href, string? baseDirectory, Func<string, byte[]?>? resolver, bool allowFiles)
    {
        if (string.IsNullOrWhiteSpace(href))
            return null;
        try
        {
            if (href.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                byte[]? data = ImageLoader.DecodeDataUri(href);
                return data != null ? Encoding.UTF8.GetString(data) : null;
            }
            byte[]? resolved = resolver?.Invoke(href);
            if (resolved != null)
                return Encoding.UTF8.GetString(resolved);
            if (href.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
                || href.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
                return null;
            string? path = LocalFiles.Resolve(href, baseDirectory, allowFiles);
            byte[]? bytes = path != null ? LocalFiles.Read(path) : null;
            if (bytes == null)
                return null;
            using var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                   or NotSupportedException or FormatException)
        {
            return null;
        }
    }

    private readonly record struct ConversionSettings(PdfConformance Conformance, List<PdfAttachment> Attachments,
                                                      int PdfUAPart)
    {
        public bool IsPdfUA => PdfUAPart > 0;
    }

    /// <summary>
    /// Limits the work spent laying out numbered bands again for every page: a budget of a fixed base
    /// plus an amount per page, shared by all bands of a document.
    /// </summary>
    private sealed class BandLayouts
    {
        private const long BaseWork = 1_000_000;
        private const long WorkPerPage = 500;
        private long _spent;
        private readonly Dictionary<Element, long> _lastWork = new();

        /// <summary>Layouts of bands without page numbers, by band and page setup.</summary>
        public Dictionary<(Element Band, PageSetup Page), List<DrawOp>> Unnumbered { get; } = new();

        /// <summary>Fails before a layout that, costing what the band's last one did, would pass the budget.</summary>
        public void CheckBefore(Element band, int pageCount)
        {
            if (_lastWork.TryGetValue(band, out long last) && _spent + last > Budget(pageCount))
                throw TooMuchWork(pageCount);
        }

        public void Charge(Element band, long work, int pageCount)
        {
            // The band's latest cost is recorded before the budget check, so the next CheckBefore
            // estimate uses this layout even when this call throws.
            _lastWork[band] = work;
            _spent += work;
            if (_spent > Budget(pageCount))
                throw TooMuchWork(pageCount);
        }

        /// <summary>
        /// For example, a 200-page document has a budget of 1,000,000 + 500 × 200 = 1,100,000
        /// units, shared by every numbered header and footer. Documents with zero or one page are
        /// budgeted as one page.
        /// </summary>
        private static long Budget(int pageCount) => BaseWork + WorkPerPage * Math.Max(1, pageCount);

        private static PdfLimitException TooMuchWork(int pageCount)
            => new PdfLimitException(
                $"The running header or footer is too large to lay out again for each of the {pageCount:N0} pages to number them: "
                + "keep large content out of a header or footer with {page}, {pages} or {total-pages}.");
    }

    private sealed class Conversion
    {
        private readonly string _html;
        private readonly PdfOptions _options;
        private readonly ConversionSettings _settings;
        private readonly string? _baseDirectory;
        private readonly Func<string, byte[]?>? _resolver;
        private readonly CancellationToken _cancellation;

        public Conversion(string html, PdfOptions options, ConversionSettings settings, string? baseDirectory, CancellationToken cancellation)
        {
            _html = html;
            _options = options;
            this._settings = settings;
            _baseDirectory = baseDirectory;
            _resolver = options.ResourceResolver;
            _cancellation = cancellation;
            _scale = options.Scale;
        }

        /// <summary>Whether the document declares any header or footer band.</summary>
        private bool AnyBands => _bands.Any || _namedBands != null;

        private PdfPecker.Html.Element? _doc;

        /// <summary>The features the document uses at all, reported by the parser.</summary>
        private NamesUsed _namesUsed;
        private Stylesheet? _sheet;
        private PageSetup? _page;
        private float _viewport;
        private float _scale;
        private ImageLoader? _images;

        /// <summary>Names things the document asked for that the renderer would otherwise hide.</summary>
        private PdfPecker.Fonts.MissingFontReport? _missingFonts;
        private FontResolver? _fonts;
        private PagedContent? _paged;
        private Dictionary<string, HyphenationPatterns>? _hyphenation;
        private Element? _htmlElement;
        private Element? _body;
        private ComputedStyle? _root;
        private StyleResolver? _styles;

        private BandSet _bands = new();
        private Dictionary<string, BandSet>? _namedBands;
        private bool _mayHaveBands;
        private readonly Dictionary<string, PageSetup> _namedSetups = new(StringComparer.Ordinal);
        private readonly Dictionary<(string? Name, bool First, bool Right, bool Bands), PageSetup> _variants = new();

        /// <summary>The footnote area's style per page name.</summary>
        private readonly Dictionary<string, ComputedStyle> _footnoteAreas = new(StringComparer.Ordinal);

        /// <summary>
        /// The most passes that resolve container sizes again; a document that still moves after that is
        /// laid out as it stands.
        /// </summary>
        private const int MaxContainerPasses = 6;

        /// <summary>The most a document is shrunk to fit the page width.</summary>
        private const float MaxShrink = 1.5f;

        private const float PointsPerPixel = 0.75f;

        /// <summary>The re-layouts left for all runs of the document together.</summary>
        private long _sharedRelayouts = LayoutEngine.BaseRelayouts;
        private ComputedStyle? _canvasStyle;
        private List<OutlineHeading>? _headings;

        /// <summary>Whether any page rule with declarations names <c>:first</c>, <c>:left</c> or <c>:right</c>.</summary>
        private bool _pageVariants;

        /// <summary>Whether those pages are mirrored, as in a bound book: <c>html { direction: rtl }</c>.</summary>
        private bool _rtlPages;
        private string? _htmlLang;
        private PdfPecker.Pdf.StructureTree? _structure;

        private List<PageRun>? _runs;
        private Dictionary<string, int>? _targetPages;
        private Dictionary<int, int>? _footnotePages;

        public byte[] Run()
        {
            Parse();
            PrepareStyles();
            SetUpPage();
            LoadResources();
            ResolveStyles();
            PrepareBands();
            PreparePageSetups();
            LayOut();
            ShrinkToFit();
            return Write(BuildSections());
        }

        private void Parse()
        {
            _doc = PdfPecker.Html.HtmlParser.Parse(_html, out _namesUsed, true);
            if ((_namesUsed & NamesUsed.FormControls) != 0)
                FormControls.Prepare(_doc, _options.FormFields);
        }

        private void PrepareStyles()
        {
            // Media queries first see the content size the options give; when page rules change it,
            // the styles are read again against the real one.
            MediaContext media = new MediaContext
            {
                Width = _options.PageSize.Width - _options.Margins.Left - _options.Margins.Right,
                Height = _options.PageSize.Height - _options.Margins.Top - _options.Margins.Bottom,
            };
            _sheet = ReadStyles(_doc!, media, _options, _baseDirectory, _resolver);
            _page = PageOfDocument();
            // The sheet is read again only if some media query consulted the size and page rules
            // changed the content size by more than 0.01pt.
            if (media.UsedSize && (Math.Abs(media.Width - _page.ContentWidth) > 0.01f
                                   || Math.Abs(media.Height - _page.ContentHeight) > 0.01f))
                _sheet = ReadStyles(_doc!, new MediaContext { Width = _page.ContentWidth, Height = _page.ContentHeight }, _options, _baseDirectory, _resolver);
        }

        private PageSetup PageOfDocument()
        {
            PageSetup page = PageOfOptions(_options);
            if (!_options.IgnoreCssPageRules)
                ApplyPageRules(_sheet!.PageDeclarations, page);
            return page;
        }

        private void SetUpPage()
        {
            // The paper area counts as scaled only when the caller's scale is not 1. A scale that
            // comes from ShrinkToFit alone does not set it.
            ScaleAndFit(_page!, _scale, chromePaper: _options.Scale != 1f);

            // Bands cannot be resolved yet: they need styles resolved against the page size. The
            // declared heights are enough to know how tall the content area is.
            _mayHaveBands = _html.Contains("data-sticky-pdf-", StringComparison.OrdinalIgnoreCase);
            Element? headerEl = _mayHaveBands ? FindByAttribute(_doc!, "data-sticky-pdf-header") : null;
            Element? footerEl = _mayHaveBands ? FindByAttribute(_doc!, "data-sticky-pdf-footer") : null;
            bool truncate = _options.TruncateBandsToWholePoints;
            float headerH = DeclaredHeight(headerEl, _page!, truncate);
            float footerH = DeclaredHeight(footerEl, _page!, truncate);
            // The height left for the flow never goes below MinContentSize, even when the declared
            // bands are taller than the page.
            _viewport = Math.Max(MinContentSize, _page!.ContentHeight - headerH - footerH);
        }

        private void LoadResources()
        {
            _images = new ImageLoader(_baseDirectory, _options.ResourceResolver, _options.AllowFileAccess);
            _missingFonts = _options.MissingFont != null ? new PdfPecker.Fonts.MissingFontReport(_options.MissingFont) : null;
            // Standard fonts are embedded whenever the options ask for it, or whenever PDF/A or
            // PDF/UA conformance is requested.
            _fonts = FontResolver.Create(_sheet!.FontFaces, _options.Fonts, FetchFont(_images),
                                         _options.EmbedStandardFonts || _settings.Conformance != PdfConformance.None
                                         || _settings.IsPdfUA,
                                         _options.UseSystemFonts, _missingFonts,
                                         NeedsFallbackFonts);
            _images.Fonts = _fonts;
            if ((_namesUsed & NamesUsed.Img) != 0)
            {
                // Sizes relative to the viewport in srcset are resolved at 1% of the content width
                // and 1% of the flow height.
                ResponsiveImages.Prepare(_doc!, _images,
                                         new MediaContext { Width = _page!.ContentWidth, Height = _page.ContentHeight, Screen = true },
                                         _page.ContentWidth / 100f, _viewport / 100f);
                // Done after ResponsiveImages, so a srcset that finds a usable image stands: only a failed
                // reference is replaced.
                MissingImageText.Prepare(_doc!, _images);
            }
            if ((_namesUsed & NamesUsed.Embed) != 0)
                EmbeddedPictures.Prepare(_doc!, _images);
            _paged = new PagedContent();
            if (!_options.IgnoreCssPageRules)
                _paged.FootnotePageReset = FootnotePageReset(_sheet!.PageRules);
            _hyphenation = HyphenationTable(_options.Hyphenation);
            _htmlLang = _doc!.Children.OfType<Element>().FirstOrDefault(c => c.Name == "html") is { } htmlEl
                ? htmlEl.GetAttribute("lang") ?? htmlEl.GetAttribute("xml:lang")
                : null;
        }

        /// <summary>Whether the document uses characters the standard fonts cannot show, so fallback faces are needed.</summary>
        private bool NeedsFallbackFonts()
        {
            if (PdfPecker.Fonts.BundledFonts.BeyondStandard(_options.HeaderText)
                || PdfPecker.Fonts.BundledFonts.BeyondStandard(_options.FooterText)
                || PdfPecker.Fonts.BundledFonts.BeyondStandard(_options.Watermark?.Text))
                return true;
            var pending = new Stack<Node>();
            pending.Push(_doc!);
            while (pending.Count > 0)
            {
                switch (pending.Pop())
                {
                    case TextNode text:
                        if (PdfPecker.Fonts.BundledFonts.BeyondStandard(text.Text))
                            return true;
                        break;

                    case Element element:
                        foreach (KeyValuePair<string, string> attribute in element.Attributes)
                            if (PdfPecker.Fonts.BundledFonts.BeyondStandard(attribute.Value)
                                || attribute.Key == "style" && CssEscapesBeyondStandard(attribute.Value))
                                return true;
                        foreach (Node child in element.Children)
                            pending.Push(child);
                        break;
                }
            }
            // Style sheets can put text on the page too, through content and margin boxes.
            foreach (StyleRule rule in _sheet!.Rules)
                foreach (Declaration decl in rule.Declarations)
                    if (PdfPecker.Fonts.BundledFonts.BeyondStandard(decl.Value)
                        || CssEscapesBeyondStandard(decl.Value))
                        return true;
            foreach (PageRule page in _sheet.PageRules)
                foreach (List<Declaration> declarations in page.MarginBoxes.Values)
                    foreach (Declaration decl in declarations)
                        if (PdfPecker.Fonts.BundledFonts.BeyondStandard(decl.Value)
                            || CssEscapesBeyondStandard(decl.Value))
                            return true;
            return false;
        }

        /// <summary>A <c>\1F600</c>-style escape the CSS parser will hand to the stylesheet as the character.</summary>
        private static bool CssEscapesBeyondStandard(string css)
        {
            // A CSS escape is a backslash followed by one to six hex digits. The condition j - i
            // <= 6 stops after the sixth digit, so the value fits an int (at most 0xFFFFFF).
            for (int i = css.IndexOf('\\'); i >= 0 && i + 1 < css.Length; i = css.IndexOf('\\', i + 1))
            {
                int j = i + 1, value = 0;
                for (; j < css.Length && j - i <= 6 && char.IsAsciiHexDigit(css[j]); j++)
                    value = value * 16 + (css[j] <= '9' ? css[j] - '0' : (css[j] | 0x20) - 'a' + 10);
                // Only escapes above ASCII that fit in one UTF-16 char are checked here. The value
                // > 0x7F test skips plain ASCII escapes such as \41.
                if (j > i + 1 && value is > 0x7F and <= char.MaxValue && PdfPecker.Fonts.BundledFonts.BeyondStandard((char)value))
                    return true;
            }
            return false;
        }

        private void ResolveStyles()
        {
            _root = InitialStyle(_options.Language);
            StyleResolver styles = new StyleResolver(_sheet!, _page!.ContentWidth, _viewport)
            {
                Cancellation = _cancellation,
                Paged = _paged!,
                StandardsMode = (_namesUsed & NamesUsed.StandardsMode) != 0,
            };
            styles.ResolveTree(_doc!, _root);
            _styles = styles;
        }

        /// <summary>The values every element starts from, rendering settings included.</summary>
        private ComputedStyle InitialStyle(string? lang) => new ComputedStyle
        {
            Display = Display.Block,
            Fonts = _fonts,
            MissingFonts = _missingFonts,
            Lang = lang,
            Hyphenation = _hyphenation,
        };

        private void PrepareBands()
        {
            _bands = new BandSet();
            _namedBands = null;
            // The lookups in SetUpPage ran without styles. Now that they exist, only the first marked
            // element with a visible box counts: a rule that hides it must not leave the slot occupied.
            if (_mayHaveBands)
                CollectBands(_doc!);
            _bands.DropFootersThatAreHeaders();
            if (_namedBands != null)
                foreach (BandSet pageBands in _namedBands.Values)
                    pageBands.DropFootersThatAreHeaders();
            ReserveBands(_page!, null, false, false);

            // Viewport-relative lengths were resolved against the estimated height: resolve them again
            // against the real flow height.
            if (_styles!.UsedViewportHeight && Math.Abs(_page!.FlowHeight - _viewport) > 0.01f)
            {
                _viewport = _page.FlowHeight;
                ResolveStyles();
            }
        }

        private void CollectBands(Element parent)
        {
            foreach (Node node in parent.Children)
            {
                if (node is Element e && e.Style != null && e.Style.Display != Display.None)
                {
                    // A band leaves the flow and is drawn on each page instead; one that names a page
                    // belongs to that page's set.
                    if (e.HasAttribute("data-sticky-pdf-header") || e.HasAttribute("data-sticky-pdf-footer") ||
                        e.HasAttribute("data-sticky-pdf-first-header") || e.HasAttribute("data-sticky-pdf-first-footer"))
                    {
                        BandSet set = _bands;
                        if (e.GetAttribute("data-sticky-pdf-page") is { } named && named.Trim().Length > 0)
                        {
                            _namedBands ??= new Dictionary<string, BandSet>(StringComparer.Ordinal);
                            // Page names are compared after trimming, so " intro " and "intro"
                            // share one set.
                            if (!_namedBands.TryGetValue(named.Trim(), out set!))
                                _namedBands[named.Trim()] = set = new BandSet();
                        }
                        if (e.HasAttribute("data-sticky-pdf-header") && set.Header == null)
                            set.Header = e;
                        if (e.HasAttribute("data-sticky-pdf-footer") && set.Footer == null)
                            set.Footer = e;
                        if (e.HasAttribute("data-sticky-pdf-first-header") && set.FirstHeader == null)
                            set.FirstHeader = e;
                        if (e.HasAttribute("data-sticky-pdf-first-footer") && set.FirstFooter == null)
                            set.FirstFooter = e;
                        // An element can fill several slots at once. It is detached only if it
                        // actually filled at least one of them.
                        if (set.Header == e || set.Footer == e || set.FirstHeader == e || set.FirstFooter == e)
                            e.Detached = true;
                    }
                    CollectBands(e);
                }
            }
        }

        /// <summary>Who fills a given page, settling which of the first-page overrides that page uses.</summary>
        /// <remarks>
        /// A named page's first-page bands apply to the first page of its run; the document's own
        /// first-page bands apply to the document's first page.
        /// </remarks>
        private (Element? Header, Element? Footer) BandsOf(string? pageName, bool documentFirst, bool runFirst)
        {
            BandSet? set = null;
            if (pageName != null)
                _namedBands?.TryGetValue(pageName, out set);
            Element? header = set?.Header ?? _bands.Header, footer = set?.Footer ?? _bands.Footer;
            // A named page's own first-page bands apply to the first page of its run and take
            // precedence. The document's first-page bands apply only to document page 0.
            if (runFirst && set is { HasFirst: true })
                return (set.FirstHeader ?? header, set.FirstFooter ?? footer);
            if (documentFirst && _bands.HasFirst)
                return (_bands.FirstHeader ?? header, _bands.FirstFooter ?? footer);
            return (header, footer);
        }

        /// <summary>Reserves room for one set's bands on the page as it is formatted.</summary>
        private void ReserveBands(PageSetup setup, string? pageName, bool documentFirst, bool runFirst)
        {
            (Element? headerEl, Element? footerEl) = BandsOf(pageName, documentFirst, runFirst);
            if (headerEl == null && footerEl == null)
                return;
            bool truncate = _options.TruncateBandsToWholePoints;
            // The reserved height is the larger of the declared height and the height the band
            // actually takes when laid out.
            if (headerEl != null)
                setup.BandTop = Math.Max(DeclaredHeight(headerEl, setup, truncate),
                                         BandHeight(headerEl, setup, _images!, _cancellation));
            if (footerEl != null)
                setup.BandBottom = Math.Max(DeclaredHeight(footerEl, setup, truncate),
                                            BandHeight(footerEl, setup, _images!, _cancellation));
            // Too tall for the page: leave room for the text instead of reserving more than the page.
            float maxReserve = setup.ContentHeight * 0.6f;
            float reserve = setup.BandTop + setup.BandBottom;
            if (reserve > maxReserve)
            {
                setup.BandTop *= maxReserve / reserve;
                setup.BandBottom *= maxReserve / reserve;
            }
        }

        /// <summary>The hyphenation patterns by language tag, lowercased and with hyphens.</summary>
        private static Dictionary<string, HyphenationPatterns>? HyphenationTable(
            IDictionary<string, HyphenationPatterns>? patterns)
        {
            if (patterns == null || patterns.Count == 0)
                return null;
            var table = new Dictionary<string, HyphenationPatterns>(StringComparer.Ordinal);
            foreach ((string key, HyphenationPatterns value) in patterns)
                if (!string.IsNullOrWhiteSpace(key) && value != null)
                    table[key.Trim().Replace('_', '-').ToLowerInvariant()] = value;
            return table;
        }

        private static Func<string, byte[]?> FetchFont(ImageLoader images)
            => url =>
            {
                try { return images.Fetch(url.Trim()); }
                // A font that cannot be read falls back like a missing one.
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                           or FormatException or ArgumentException or NotSupportedException)
                { return null; }
            };

        private void PreparePageSetups()
        {
            _htmlElement = _doc!.FindFirst("html");
            _body = _doc.FindFirst("body");
            _headings = _options.Bookmarks ? new List<OutlineHeading>() : null;
            // Only page rules that hold declarations count, so an empty :first rule adds no page
            // variants.
            _pageVariants = !_options.IgnoreCssPageRules
                            && _sheet!.PageRules.Any(r => r.Selector is ":first" or ":left" or ":right"
                                                          && r.Declarations.Count > 0);
            _rtlPages = _htmlElement?.Style is { Rtl: true };
        }

        /// <summary>The setup of a named page: the document's page with that name's rules applied.</summary>
        private PageSetup SetupFor(string? name)
        {
            if (name == null)
                return _page!;
            bool hasRules = !_options.IgnoreCssPageRules
                            && _sheet!.PageRules.Any(r => r.Name == name && r.Selector.Length == 0);
            // A named page with no rules of its own and no bands of its own shares the document's
            // setup.
            if (!hasRules && _namedBands?.ContainsKey(name) != true)
                return _page!;
            if (_namedSetups.TryGetValue(name, out var cached))
                return cached;
            PageSetup setup = PageOfOptions(_options);
            // The document-wide page rules come first, and the named page's rules are applied on
            // top of them.
            if (!_options.IgnoreCssPageRules)
                ApplyPageRules(_sheet!.PageDeclarations, setup);
            if (hasRules)
                // The named page's rules, in the order they are written.
                foreach (PageRule rule in _sheet!.PageRules)
                    if (rule.Name == name && rule.Selector.Length == 0)
                        ApplyPageRules(rule.Declarations, setup);
            ScaleAndFit(setup, _scale, chromePaper: _options.Scale != 1f);
            ReserveBands(setup, name, false, false);
            return _namedSetups[name] = setup;
        }

        /// <summary>
        /// The setup of one page of a named page: its <c>:first</c>, <c>:left</c> or <c>:right</c> rules,
        /// and the bands that page uses. A page that differs in nothing reuses the named page's setup.
        /// </summary>
        private PageSetup VariantFor(string? name, int documentPage, bool runFirst)
        {
            PageSetup baseSetup = SetupFor(name);
            bool first = documentPage == 0;
            (Element? H, Element? F) = BandsOf(name, first, runFirst);
            (Element? Header, Element? Footer) documentBands = BandsOf(name, false, false);
            // The setup needs its own variant only when this page uses different bands from the
            // run's ordinary pages, such as a first-page header.
            bool bands = H != documentBands.Header || F != documentBands.Footer;
            if (!_pageVariants && !bands)
                return baseSetup;
            // Recto first, as opening a bound book leaves it.
            bool right = documentPage % 2 == (_rtlPages ? 1 : 0);
            if (_variants.TryGetValue((name, first, right, bands), out var cached))
                return cached;

            PageSetup setup = PageOfOptions(_options);
            string side = right ? ":right" : ":left";
            if (!_options.IgnoreCssPageRules)
            foreach (PageRule rule in _sheet!.PageRules
                                        .Where(r => (r.Name.Length == 0 || r.Name == name)
                                                    && (r.Selector.Length == 0 || r.Selector == side
                                                        || first && r.Selector == ":first"))
                                        .OrderBy(r => r.Specificity))
                ApplyPageRules(rule.Declarations, setup);

            // No margin, size nor color beyond those of the named page: reuse it as is.
            if (!bands && setup.Width == baseSetup.Width * baseSetup.Scale
                && setup.Height == baseSetup.Height * baseSetup.Scale
                && setup.MarginTop == baseSetup.MarginTop * baseSetup.Scale
                && setup.MarginRight == baseSetup.MarginRight * baseSetup.Scale
                && setup.MarginBottom == baseSetup.MarginBottom * baseSetup.Scale
                && setup.MarginLeft == baseSetup.MarginLeft * baseSetup.Scale
                && setup.Background == baseSetup.Background)
                return _variants[(name, first, right, bands)] = baseSetup;

            ScaleAndFit(setup, _scale, chromePaper: _options.Scale != 1f);
            ReserveBands(setup, name, first, runFirst);
            return _variants[(name, first, right, bands)] = setup;
        }

        /// <summary>The style of the footnote area on a named page, from its page rules' footnote declarations.</summary>
        private ComputedStyle FootnoteArea(string? name)
        {
            string key = name ?? "";
            if (_footnoteAreas.TryGetValue(key, out var cached))
                return cached;
            List<Declaration> declarations = _options.IgnoreCssPageRules
                ? new List<Declaration>()
                : _sheet!.PageRules
                    .Where(r => r.Footnote != null && r.Selector.Length == 0
                                && (r.Name.Length == 0 || r.Name == name))
                    .OrderBy(r => r.Specificity)
                    .SelectMany(r => r.Footnote!)
                    .ToList();
            // Each area style is cached by page name, with an empty key for unnamed pages.
            // ShrinkToFit clears this cache, because the style depends on the page size.
            return _footnoteAreas[key] = FootnoteSetup.AreaStyle(declarations, InitialStyle(_htmlLang ?? _options.Language),
                                                                 _page!.ContentWidth, _page.ContentHeight);
        }

        private void LayOut()
        {
            // Lays out again while container sizes change, then while the pages of link targets or
            // footnote calls change; a pass of the latter kind is tried at most twice.
            int changedPasses = 0, noChangePasses = 0;
            while (true)
            {
                LayOutRuns();
                // A pass that only settles container sizes gives back the noChangePasses count it
                // would add below. Only target and footnote passes use up the limit of two.
                // Container passes are limited separately by MaxContainerPasses.
                if (changedPasses < MaxContainerPasses && _styles!.ContainerSizesChanged())
                {
                    changedPasses++;
                    ResolveStyles();
                    noChangePasses--;
                }
                else if (noChangePasses == 2)
                {
                    break;
                }
                else
                {
                    // Both updates always run, with no short-circuit, so the anchor and footnote
                    // tables are both refreshed on every pass.
                    bool retarget = UpdateTargetPages(), footnoted = UpdateFootnotePages();
                    if (!retarget && !footnoted)
                        break;
                    ResolveStyles();
                }
                noChangePasses++;
            }
        }

        /// <summary>Lays the document out as formatted: one run per page name, on the pages each asked for.</summary>
        private void LayOutRuns()
        {
            // A background on html, else on body, paints the whole page.
            _canvasStyle = HasBackground(_htmlElement) ? _htmlElement!.Style
                           : HasBackground(_body) ? _body!.Style : null;
            if (_canvasStyle != null)
                _canvasStyle.CanvasBackground = true;
            _structure = _options.Accessibility != PdfAccessibility.None ? PdfPecker.Pdf.StructureTree.Build(_doc!) : null;
            _headings?.Clear();
            _runs = !_styles!.UsedPageNames ? new List<PageRun> { new PageRun() } : SplitByPageName(_doc!);
            int documentPage = 0;
            foreach (PageRun run in _runs)
                documentPage += LayOutRun(run, documentPage);
        }

        private int LayOutRun(PageRun run, int documentPage)
        {
            run.Page = SetupFor(run.Name);
            // The grid receives the setups for the run's first page and the two pages after it.
            // This covers the first page and both the left and right sides.
            run.Grid = new PageGrid(VariantFor(run.Name, documentPage, true), VariantFor(run.Name, documentPage + 1, false),
                                    VariantFor(run.Name, documentPage + 2, false));
            run.Width = run.Grid.SetupOf(0).ContentWidth;

            // Other runs' content is removed for this layout and restored afterwards.
            Action? unsplit = run.Keep is { } keep ? KeepOnly(keep) : null;
            try
            {
                run.Engine = new LayoutEngine(run.Grid, _images!)
                {
                    Cancellation = _cancellation,
                    MaxPages = Math.Max(1, _options.MaxPages),
                    FixedAreaHeight = run.Page.ContentHeight,
                    // A canvas on html/body paints the whole sheet.
                    CanvasRoot = _htmlElement,
                    Tags = _structure,
                    Headings = _headings,
                    SharedRelayouts = _sharedRelayouts,
                    Footnotes = _styles!.Footnotes.Count == 0
                        ? null
                        : new FootnoteSetup(_styles!.Footnotes.ToArray(), FootnoteArea(run.Name)),
                };
                run.Height = run.Engine.Layout(_doc!, run.Width);
                // The re-layout allowance is shared by all runs, so a later run gets only what
                // earlier runs left.
                _sharedRelayouts -= run.Engine.SharedRelayoutsUsed;
            }
            finally
            {
                unsplit?.Invoke();
            }
            return run.Grid.PagesFor(run.Height);
        }

        /// <summary>Shrinks the document when its content reaches past the page width, and lays it out again.</summary>
        /// <remarks>
        /// The width each run may use is its widest page, rounded up to whole CSS pixels. The document is
        /// shrunk by the smallest ratio any run needs, but never by more than <see cref="MaxShrink"/>.
        /// </remarks>
        private void ShrinkToFit()
        {
            if (!_options.ShrinkToFit)
                return;
            float ratio = 1;
            foreach (PageRun run in _runs!)
            {
                // The widest of the three page setups is rounded up to whole CSS pixels. For
                // example, 451pt is 601.33px, which rounds up to 602px, or 451.5pt. Subtracting
                // 0.001 keeps an exact pixel width such as 450pt from being rounded up to the next
                // pixel.
                float span = MathF.Ceiling((float)Math.Max(run.Width, Math.Max(run.Grid!.SetupOf(1).ContentWidth, run.Grid.SetupOf(2).ContentWidth)) / PointsPerPixel - 0.001f) * PointsPerPixel;
                float reach = ContentReach.Of(run.Engine!.Ops);
                if (reach <= span + 0.01f)
                    continue;
                // The smallest ratio across runs wins. With a span of 500 and a reach of 600, the
                // ratio is 0.833. With a reach of 1000, the reach is capped at 750 (the span times
                // MaxShrink), so the ratio is 0.667 and the content still overflows.
                ratio = Math.Min(ratio, span / Math.Min(reach, span * MaxShrink));
            }
            if (ratio == 1)
                return;
            // The scale builds on itself, so the new setups are divided by the combined scale.
            // Everything derived from the old scale is then rebuilt in the same order Run uses.
            _scale *= ratio;
            // Setups formatted for the previous scale go with it.
            _page = PageOfDocument();
            _namedSetups.Clear();
            _variants.Clear();
            _footnoteAreas.Clear();
            SetUpPage();
            ResolveStyles();
            PrepareBands();
            LayOut();
        }

        /// <summary>Records the page each anchor landed on, for target-counter lookups.</summary>
        /// <returns>Whether the table changed: only then is another pass worth measuring.</returns>
        private bool UpdateTargetPages()
        {
            if (!_paged!.UsesTargets)
                return false;
            Dictionary<string, int> pages = PagesOfAnchors(_runs!);
            bool same = _targetPages != null && pages.Count == _targetPages.Count
                        && !pages.Except(_targetPages).Any();
            _targetPages = pages;
            _paged.PageOfId = id => pages.TryGetValue(id, out int page) ? page : null;
            return !same;
        }

        /// <summary>Records the page each footnote call landed on, for a footnote counter reset per page.</summary>
        /// <returns>Whether the table changed (see <see cref="UpdateTargetPages"/>).</returns>
        private bool UpdateFootnotePages()
        {
            if (_paged!.FootnotePageReset == null || _styles!.Footnotes.Count == 0)
                return false;
            Dictionary<int, int> pages = PagesOfFootnotes(_runs!);
            bool same = _footnotePages != null && pages.Count == _footnotePages.Count
                        && !pages.Except(_footnotePages).Any();
            _footnotePages = pages;
            _paged.FootnotePageOf = k => pages.TryGetValue(k, out int page) ? page : null;
            return !same;
        }

        /// <summary>The formatted runs as the page writer's sections, each painting its own background.</summary>
        private List<PageSection> BuildSections()
        {
            var sections = new List<PageSection>(_runs!.Count);
            foreach (PageRun run in _runs)
            {
                LayoutEngine engine = run.Engine!;
                Func<int, List<DrawOp>>? canvas = CanvasOf(run);
                sections.Add(new PageSection
                {
                    Page = run.Page!,
                    Grid = run.Grid!,
                    Ops = engine.Ops,
                    ContentHeight = run.Height,
                    Anchors = engine.Anchors,
                    FixedOps = engine.FixedOps.Count > 0 ? engine.FixedOps : null,
                    Canvas = canvas,
                    FootnoteOps = engine.FootnoteOps.Count > 0 ? engine.FootnoteOps : null,
                    FootnoteReserve = engine.FootnoteOps.Count > 0 ? engine.FootnoteReserve : null,
                });
            }
            return sections;
        }

        /// <summary>The backdrop a document's root element paints, fixed to the page rather than scrolled.</summary>
        /// <param name="run">Which run's geometry the canvas is laid out against.</param>
        private Func<int, List<DrawOp>>? CanvasOf(PageRun run)
        {
            if (_canvasStyle == null)
                return null;
            ComputedStyle rootStyle = _htmlElement?.Style ?? _canvasStyle;
            PageGrid grid = run.Grid!;
            (_, _, float rw, float rhBox) = run.Engine!.CanvasRootBox ?? (0f, 0f, run.Width, run.Height);
            ComputedStyle painted = _canvasStyle;
            ImageLoader images = _images!;
            return pageNumber =>
            {
                PageSetup setup = grid.SetupOf(pageNumber);
                // A percentage root height is resolved against each page's own content height. Any
                // other height uses the box measured during layout.
                float rh = rootStyle.Height.IsPercent ? rootStyle.Height.Resolve(setup.ContentHeight) : rhBox;
                var ops = new GroupOp();
                BoxPainter.PaintCanvas(ops, painted, rootStyle, 0, setup.BandTop - grid.Start(pageNumber),
                                       rw, rh, 0, 0, setup.ContentWidth, setup.ContentHeight, images, setup.ContentWidth);
                return ops.Ops;
            };
        }

        private byte[] Write(List<PageSection> sections)
        {
            // The title defaults to the document's <title> element.
            string? title = DocumentTitle(_options, _doc!, _namesUsed.HasFlag(NamesUsed.Title), _structure,
                                          _settings.IsPdfUA);

            // The fonts the header and footer texts and the watermark are set in.
            (TextFont? marginFont, TextFont? watermarkFont) = ChooseTextFonts();
            PdfDocumentWriter writer = CreateWriter(marginFont, watermarkFont);

            // Per-page bands and margin boxes, when the document declares them.
            PageMarginBoxes? marginBoxes = CreateMarginBoxes();
            Func<int, int, List<DrawOp>>? pageBands = AnyBands || marginBoxes != null
                ? PageBands(writer, marginBoxes) : null;

            return writer.Write(sections, _page!.Background, title, _options.Author, _options.Subject,
                                _options.FooterText, _options.HeaderText, pageBands, _headings);
        }

        private static string? DocumentTitle(PdfOptions options, Element doc, bool mayHaveTitle, PdfPecker.Pdf.StructureTree? structure, bool pdfua)
        {
            string? title = options.Title;
            if (title == null && mayHaveTitle && doc.FindFirst("title") is { } titleEl)
                title = LayoutEngine.CollapseWhitespace(titleEl.InnerText());
            // PDF/UA requires a title: the document's first heading stands in when it has none.
            if (pdfua && string.IsNullOrEmpty(title))
            {
                string? h1 = structure?.FirstHeading;
                // Under PDF/UA, a document with no title and no heading fails at this point, after
                // the layout work has been done.
                title = h1 ?? throw new ArgumentException(
                    "PDF/UA needs a document title: set PdfOptions.Title or give the HTML a <title>.", nameof(options));
            }
            return title;
        }

        private (TextFont? Running, TextFont? Watermark) ChooseTextFonts()
        {
            TextFont? marginFont = null, watermarkFont = null;
            if (_fonts != null)
            {
                // Running text follows the body's families.
                string? bodyFamily = (_body?.Style ?? _root!).FontFamilyName;
                if (_options.FooterText != null || _options.HeaderText != null)
                    marginFont = _fonts.Resolve(bodyFamily, FontFamily.SansSerif, 400, false);
                if (_options.Watermark is { Text: { Length: > 0 } } watermarkOptions)
                    watermarkFont = _fonts.Resolve(watermarkOptions.FontFamily ?? bodyFamily, FontFamily.SansSerif,
                        watermarkOptions.Bold ? 700 : 400, false);
            }
            else if (_options.Watermark is { FontFamily: { } watermarkFamily })
            {
                // Without a font resolver only the standard families are available.
                _missingFonts?.CheckStandardOnly(watermarkFamily);
                // A watermark family with no standard equivalent leaves watermarkFont null.
                if (FontResolver.FirstStandardFamily(watermarkFamily) is { } family)
                    watermarkFont = StandardFont.Get(family, _options.Watermark.Bold, false);
            }
            return (marginFont, watermarkFont);
        }

        private PdfDocumentWriter CreateWriter(TextFont? marginFont, TextFont? watermarkFont)
        {
            var writer = new PdfDocumentWriter(_page!, _options.Compress, _options.CompressionLevel)
            {
                Watermark = _options.Watermark,
                RightToLeft = _rtlPages,
                Viewer = _options.Viewer,
                PageLabels = _options.PageLabels,
                Security = _options.Security,
                Linearize = _options.Linearize,
                StripImageMetadata = _options.StripImageMetadata,
                Conformance = _settings.Conformance,
                EInvoice = _options.EInvoice,
                Attachments = _settings.Attachments,
                WatermarkSvg = _options.Watermark?.Image is { } wmImage && SvgImage.IsSvg(wmImage) ? _images!.ParseSvg(wmImage) : null,
                WatermarkFont = watermarkFont,
                MarginFont = marginFont,
                EmbedStandardFonts = _options.EmbedStandardFonts,
                MissingCharacter = _options.MissingCharacter,
                FixedDate = ReproducibleDate.Resolve(_options.CreationDate),
                MaxPages = _options.MaxPages,
                Cancellation = _cancellation,
                Structure = _structure,
                PdfUAPart = _settings.PdfUAPart,
                Language = _structure != null ? _options.Language ?? _structure.Language
                                                ?? (_settings.IsPdfUA ? "en" : null) : null,
                Properties = new DocumentProperties
                {
                    Keywords = _options.Keywords,
                    Creator = _options.Creator,
                    Producer = _options.Producer,
                    Custom = DocumentProperties.Validate(_options.CustomProperties),
                },
            };
            return writer;
        }

        private PageMarginBoxes? CreateMarginBoxes()
            => _options.IgnoreCssPageRules || !PageMarginBoxes.AnyIn(_sheet!.PageRules)
                ? null
                : new PageMarginBoxes(_sheet.PageRules,
                        () => InitialStyle(_htmlLang ?? _options.Language), _page!, _images!, _cancellation,
                        _paged!, _styles!.CounterStyles)
                    { FirstPageLeft = _rtlPages };

        private Func<int, int, List<DrawOp>>? PageBands(PdfDocumentWriter writer, PageMarginBoxes? marginBoxes)
        {
            List<StringAssignment> strings = _styles!.Strings;
            var laidOut = new BandLayouts();
            return (page, count) =>
            {
                (int runIndex, int runPage) = writer.SectionOfPage(page);
                PageRun run = _runs![runIndex];
                PageSetup setup = run.Grid!.SetupOf(runPage);
                var result = new List<DrawOp>();
                if (marginBoxes != null)
                {
                    // Running strings are placed when the first page is drawn and reused for the
                    // pages after it, since by then all pages are known.
                    if (_paged!.Running == null && strings.Count > 0)
                        _paged.Running = PlaceRunningStrings(writer, strings);
                    result.AddRange(marginBoxes.Layout(page, count, setup, run.Name));
                }
                (Element? header, Element? footer) = BandsOf(run.Name, page == 0, runPage == 0);
                if (header != null)
                    result.AddRange(LayoutBandForPage(header, setup, _images!, page, count, false, laidOut, _cancellation));
                if (footer != null)
                    result.AddRange(LayoutBandForPage(footer, setup, _images!, page, count, true, laidOut, _cancellation));
                return result;
            };
        }

        /// <summary>
        /// Resolves each running string to the page and position its element was placed on, so margin
        /// boxes show the value that applies on each page.
        /// </summary>
        private RunningStrings PlaceRunningStrings(PdfDocumentWriter writer, List<StringAssignment> strings)
        {
            var table = new List<(string Name, int Page, float Y, string Text)>(strings.Count);
            foreach (StringAssignment assignment in strings)
                for (int run = 0; run < _runs!.Count; run++)
                    if (_runs[run].Engine!.Anchors.TryGetValue(assignment.Key, out float y))
                    {
                        (int page, float pageY) = writer.PageAt(run, y);
                        table.Add((assignment.Name, page, pageY, assignment.Value));
                        break;
                    }
            return new RunningStrings(table);
        }

        /// <summary>The elements marked as header and footer bands, for all pages or for one named page.</summary>
        private sealed class BandSet
        {
            public Element? Header, Footer, FirstHeader, FirstFooter;
            public bool HasFirst => FirstHeader != null || FirstFooter != null;
            public bool Any => Header != null || Footer != null || HasFirst;

            /// <summary>Forgets a footer that turned out to be the page's header itself.</summary>
            public void DropFootersThatAreHeaders()
            {
                // This also clears a slot when both header and footer are null, which changes
                // nothing.
                if (Footer == Header)
                    Footer = null;
                if (FirstFooter == FirstHeader)
                    FirstFooter = null;
            }
        }
    }

    private sealed class PageRun
    {
        public string? Name;

        /// <summary>Set on a document with named pages: only this set's nodes and ancestor chain are laid out.</summary>
        public (HashSet<Node> Nodes, HashSet<Element> Chain)? Keep;
        public PageSetup? Page;
        public PageGrid? Grid;
        public float Width;
        public LayoutEngine? Engine;
        public float Height;
    }
}
