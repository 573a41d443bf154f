namespace PdfPecker;

#region options

/// <summary>Options for reading the text out of a PDF.</summary>
public sealed class PdfTextOptions
{
    /// <summary>The password for an encrypted PDF.</summary>
    public string? Password { get; set; }

    /// <summary>Expands ligatures into their letters: on by default.</summary>
    public bool ExpandLigatures { get; set; } = true;

    /// <summary>Also reads the text of annotation appearances, such as filled-in form
    /// fields.</summary>
    public bool IncludeAnnotations { get; set; } = true;

    /// <summary>Stops reading pages after this many, so a PDF with a broken page tree cannot
    /// make the reading run on.</summary>
    public int MaxPages { get; set; } = 100000;

    /// <summary>How many pages are read at once.</summary>
    public int MaxDegreeOfParallelism { get; set; } = Environment.ProcessorCount;

    /// <summary>Only the pages in this range are read.</summary>
    public PdfPageRange? Pages { get; set; }
}
#endregion

#region results

/// <summary>The readable text of one page of a PDF.</summary>
public sealed class PdfTextPage
{
    /// <summary>
    /// The page number is 1-based, unlike the 0-based page indexes used by the stamp options.
    /// </summary>
    internal PdfTextPage(
        int pageNumber, double width, double height, string text, IReadOnlyList<PdfTextLine> lines)
    {
        PageNumber = pageNumber;
        Width = width;
        Height = height;
        Text = text;
        Lines = lines;
    }

    /// <summary>The 1-based page number.</summary>
    public int PageNumber { get; }

    /// <summary>The page's own width in points, as it appears after any page rotation.</summary>
    public double Width { get; }

    /// <summary>The page's own height in points, as it appears after any page rotation.</summary>
    public double Height { get; }

    /// <summary>Every line of the page's text, in reading order.</summary>
    public string Text { get; }

    /// <summary>The page's text as its lines, top to bottom.</summary>
    public IReadOnlyList<PdfTextLine> Lines { get; }

    /// <inheritdoc/>
    public override string ToString() => Text;
}

/// <summary>One written line of text, which may span more than one positioned run.</summary>
public sealed class PdfTextLine
{
    internal PdfTextLine(string text, IReadOnlyList<PdfTextWord> words,
        double x, double y, double width, double height, double angle, bool rightToLeft)
    {
        Text = text;
        Words = words;
        X = x;
        Y = y;
        Width = width;
        Height = height;
        Angle = angle;
        RightToLeft = rightToLeft;
    }

    /// <summary>The line's text, one space between words.</summary>
    public string Text { get; }

    /// <summary>The words the line is built from, in reading order.</summary>
    public IReadOnlyList<PdfTextWord> Words { get; }

    /// <summary>The line's left edge in points, measured from the page's left edge.</summary>
    public double X { get; }

    /// <summary>The line's vertical centre in points, measured from the top of the page.</summary>
    public double Y { get; }

    /// <summary>The line's width in points.</summary>
    public double Width { get; }

    /// <summary>The line's height in points.</summary>
    public double Height { get; }

    /// <summary>The line's text angle in degrees: 0 for horizontal text, and positive for text
    /// that runs up the page from left to right.</summary>
    public double Angle { get; }

    /// <summary>Whether the line runs right to left, as Arabic and Hebrew do.</summary>
    public bool RightToLeft { get; }

    /// <inheritdoc/>
    public override string ToString() => Text;
}

/// <summary>One written word of text, which may have been drawn in several pieces.</summary>
public sealed class PdfTextWord
{
    internal PdfTextWord(string text, double x, double y, double width, double height,
        double fontSize, string fontName)
    {
        Text = text;
        X = x;
        Y = y;
        Width = width;
        Height = height;
        FontSize = fontSize;
        FontName = fontName;
    }

    /// <summary>The word's text.</summary>
    public string Text { get; }

    /// <summary>The word's left edge in points, measured from the page's left edge.</summary>
    public double X { get; }

    /// <summary>The word's vertical centre in points, measured from the top of the page.</summary>
    public double Y { get; }

    /// <summary>The word's width in points, as it is drawn, not as a font says it should be,
    /// so a word split across several runs is measured once, from where it starts to where it
    /// ends.</summary>
    public double Width { get; }

    /// <summary>The word's height in points.</summary>
    public double Height { get; }

    /// <summary>The font's size.</summary>
    public double FontSize { get; }

    /// <summary>The name of the font the word is drawn in, which is what tells a heading
    /// apart from the running text.</summary>
    public string FontName { get; }

    /// <summary>Where the first of the word's glyphs is drawn: its baseline, and the
    /// displacement to the next glyph along the text.</summary>
    internal double OriginX { get; init; }
    internal double OriginY { get; init; }
    internal double Advance { get; init; }

    /// <summary>The word's colour.</summary>
    internal uint Color { get; init; }

    /// <summary>The word's colours where it is made up of text drawn in more than one colour.
    /// Each run is the UTF-16 offset of its first character in the word's text, and the colour
    /// from there on. Null where there is only the one, and <see cref="Color"/> is then it.</summary>
    internal (int Start, uint Color)[]? ColorRuns { get; init; }

    /// <inheritdoc/>
    public override string ToString() => Text;
}
#endregion

#region extractor

/// <summary>
/// Reads the text of a PDF's pages, in reading order: the glyphs the renderer draws are cut
/// into lines and words by their positions, whatever order the content stream draws them in.
/// </summary>
public static class PdfTextExtractor
{
    /// <summary>The text of <paramref name="pdf"/>'s pages, one <see cref="PdfTextPage"/> per page read, in the order read.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="pdf"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidDataException"><paramref name="pdf"/> is not a readable PDF, or a page content stream is malformed.</exception>
    /// <exception cref="PdfPasswordException">The PDF is encrypted and <see cref="PdfTextOptions.Password"/> does not open it.</exception>
    public static IReadOnlyList<PdfTextPage> Extract(byte[] pdf, PdfTextOptions? options = null, CancellationToken cancellationToken = default) =>
        Extract(PdfRenderer.Open(pdf, options?.Password), options, cancellationToken);

    /// <summary>The text of a PDF read out of an input stream.</summary>
    public static IReadOnlyList<PdfTextPage> Extract(Stream pdf, PdfTextOptions? options = null, CancellationToken cancellationToken = default) =>
        Extract(PdfRenderer.Open(pdf, options?.Password), options, cancellationToken);

    /// <summary>The text of the PDF file at <paramref name="path"/>.</summary>
    public static IReadOnlyList<PdfTextPage> ExtractFile(string path, PdfTextOptions? options = null, CancellationToken cancellationToken = default) =>
        Extract(PdfRenderer.OpenFile(path ?? throw new ArgumentNullException(nameof(path)), options?.Password), options, cancellationToken);

    private static IReadOnlyList<PdfTextPage> Extract(PdfRenderer renderer, PdfTextOptions? options, CancellationToken cancellationToken)
    {
        options ??= new PdfTextOptions();
        Rendering.RenderDocument doc = renderer.Document;
        // Reading stops after MaxPages pages; a negative value reads none.
        int limit = Math.Max(0, options.MaxPages);
        List<int> indices = (options.Pages?.Resolve(doc.Pages.Count, "the PDF", limit)
            ?? Enumerable.Range(0, doc.Pages.Count).ToList()).Take(limit).ToList();
        PdfTextPage[] pages = new PdfTextPage[indices.Count];
        try
        {
            // Each slot is written only by its own index, so the pages keep the order asked for.
            Parallel.For(0, indices.Count, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, options.MaxDegreeOfParallelism),
                CancellationToken = cancellationToken,
            }, i =>
            {
                var (width, height) = doc.PageSize(indices[i]);
                pages[i] = Rendering.TextLayout.Build(doc.CollectText(indices[i], options.IncludeAnnotations, cancellationToken),
                    indices[i] + 1, width, height, options.ExpandLigatures, cancellationToken);
            });
        }
        catch (AggregateException ex) when (ex.InnerExceptions.Count > 0)
        {
            // The first worker's own exception is rethrown, with the parser's own type kept internal.
            Exception inner = ex.InnerExceptions[0];
            if (inner is Rendering.Parsing.PdfFormatException format)
                throw new InvalidDataException(format.Message, format);
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(inner);
        }
        return pages;
    }
}
#endregion
