using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace PdfPecker;

/// <summary>
/// Renders the pages of a PDF document to images, entirely on the managed CPU path.
/// </summary>
/// <remarks>
/// A renderer is typically opened once and kept alive while pages are rendered, because the
/// document's fonts and images are parsed and cached on first use and shared between pages.
/// Pages may be rendered from any thread; the whole instance may be shared between threads
/// too. The source buffer is kept alive for the lifetime of the renderer.
/// </remarks>
public sealed class PdfRenderer
{
    private readonly Rendering.RenderDocument _doc;

    private PdfRenderer(Rendering.RenderDocument doc) => _doc = doc;

    internal Rendering.RenderDocument Document => _doc;

    /// <summary>Opens a PDF document for rendering.</summary>
    /// <param name="pdf">The raw PDF bytes. The buffer must not be modified while the renderer is in use.</param>
    /// <param name="password">The password, for encrypted documents; <see langword="null"/> for unencrypted ones.</param>
    /// <exception cref="ArgumentNullException"><paramref name="pdf"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidDataException"><paramref name="pdf"/> is not a readable PDF.</exception>
    public static PdfRenderer Open(byte[] pdf, string? password = null)
    {
        // Reject null before the parser sees the buffer, so callers get ArgumentNullException
        // rather than a parse error.
        if (pdf == null)
            throw new ArgumentNullException(nameof(pdf));
        try
        {
            return new PdfRenderer(new Rendering.RenderDocument(pdf, password));
        }
        catch (Rendering.Parsing.PdfFormatException ex)
        {
            // The parser's own exception type stays internal; callers see only
            // InvalidDataException, with the original kept as the inner exception.
            throw new InvalidDataException(ex.Message, ex);
        }
    }

    /// <summary>Opens a PDF document for rendering, reading the entire stream first.</summary>
    public static PdfRenderer Open(Stream pdf, string? password = null)
    {
        if (pdf == null)
            throw new ArgumentNullException(nameof(pdf));
        // The whole stream is read from its current position into memory, because the renderer
        // needs one buffer that lives as long as it does. The caller still owns the stream and
        // must dispose it.
        var ms = new MemoryStream();
        pdf.CopyTo(ms);
        return Open(ms.ToArray(), password);
    }

    /// <summary>Opens a PDF file for rendering.</summary>
    public static PdfRenderer OpenFile(string path, string? password = null) =>
        Open(File.ReadAllBytes(path), password);

    /// <summary>The number of pages in the document.</summary>
    public int PageCount => _doc.Pages.Count;

    /// <summary>
    /// The size of a page, in points, as the page appears when viewed. Use it to compute
    /// positions in point coordinates and to choose a render size for an expected resolution.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="pageIndex"/> is out of range.</exception>
    public (double Width, double Height) GetPageSize(int pageIndex)
    {
        // Checked here so a bad index gives the documented ArgumentOutOfRangeException with the
        // page count in its message.
        CheckIndex(pageIndex);
        return _doc.PageSize(pageIndex);
    }

    /// <summary>
    /// Renders one page. The resolution comes from <see cref="ImageOptions.Width"/>,
    /// <see cref="ImageOptions.Height"/> or <see cref="ImageOptions.Dpi"/>, limited by
    /// <see cref="ImageOptions.MaxDimension"/>.
    /// </summary>
    /// <param name="pageIndex">The 0-based page index.</param>
    /// <param name="options">Output options; default with <see langword="null"/>.</param>
    /// <param name="cancellationToken">Aborts the rendering when cancelled.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="pageIndex"/> is out of range.</exception>
    /// <exception cref="InvalidDataException">The page content stream is malformed.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled; no result is returned.</exception>
    public RenderedImage RenderPage(int pageIndex, ImageOptions? options = null, CancellationToken cancellationToken = default)
    {
        CheckIndex(pageIndex);
        options ??= new ImageOptions();
        // The page size is in points, as the page is viewed. Every scale below maps points to
        // pixels.
        var (w, h) = _doc.PageSize(pageIndex);

        double sx, sy;
        // When both Width and Height are given, the smaller ratio wins, so the page fits inside
        // the box and keeps its aspect ratio. For example, a 612×792 page in a 1224×1224 box gives
        // min(2.0, 1.545) = 1.545, which renders 946×1224.
        if (options.Width is { } ow && options.Height is { } oh)
        {
            sx = sy = Math.Min(ow / w, oh / h);
        }
        else if (options.Width is { } ow2)
        {
            // With only one dimension given, the other follows from the same scale, so the aspect
            // ratio is kept.
            sx = sy = ow2 / w;
        }
        else if (options.Height is { } oh2)
        {
            sx = sy = oh2 / h;
        }
        else
        {
            // Written as !(Dpi > 0) so that NaN is rejected as well as zero and negative values.
            if (!(options.Dpi > 0))
                throw new ArgumentOutOfRangeException(nameof(options), "Dpi must be positive.");
            // PDF user space has 72 points per inch, so 150 dpi gives a scale of 150 / 72 ≈ 2.083.
            sx = sy = options.Dpi / 72.0;
        }

        // A cap below one is raised to one, so the fit factor stays positive.
        int cap = Math.Max(1, options.MaxDimension);
        // The 1e-9 floor stops a division by zero on a zero-sized page. Fit is the factor that
        // keeps both edges within the cap. For example, a 595-point edge at 600 dpi is about 4958
        // px, and a cap of 4000 gives fit ≈ 0.807.
        double fit = Math.Min(cap / Math.Max(w * sx, 1e-9), cap / Math.Max(h * sy, 1e-9));
        double? renderDpi;
        // The requested Dpi is reported only when it was the thing that set the scale and no
        // shrinking happened. In every other case the reported resolution is derived later from
        // the real scale.
        if (options.Width is null && options.Height is null && fit >= 1)
            renderDpi = options.Dpi;
        else
        {
            // Fit at or above one never enlarges the image; it only shrinks when the result would
            // exceed the cap.
            if (fit < 1) { sx *= fit; sy *= fit; }
            renderDpi = null;
        }

        // Rounding can reach zero on tiny pages, so each side is held to at least one pixel.
        int iw = Math.Max(1, (int)Math.Round(w * sx));
        int ih = Math.Max(1, (int)Math.Round(h * sy));
        return RenderSized(pageIndex, iw, ih, options, renderDpi, cancellationToken);
    }

    /// <summary>Renders a page to an exact pixel size rather than at a point-based scale.</summary>
    internal RenderedImage RenderPageExact(int pageIndex, int width, int height, ImageOptions options,
        CancellationToken cancellationToken = default)
    {
        CheckIndex(pageIndex);
        // No Dpi is reported here, so the resolution is derived from the exact size asked for.
        return RenderSized(pageIndex, width, height, options, null, cancellationToken);
    }

    private RenderedImage RenderSized(int pageIndex, int w, int h, ImageOptions options, double? dpi,
        CancellationToken cancellationToken)
    {
        var (pageW, pageH) = _doc.PageSize(pageIndex);
        // The scales are recomputed from the rounded pixel size, so they can differ slightly
        // between axes and from the scale that was requested.
        double scaleX = w / pageW, scaleY = h / pageH;
        // Transparent output forces a background of 0, which has alpha 0 and so is fully clear.
        uint bg = options.Transparent ? 0u : options.BackgroundColor;
        // The backing is premultiplied ARGB, so the background colour is premultiplied too.
        uint a = bg >> 24, r = (bg >> 16) & 0xFF, gr = (bg >> 8) & 0xFF, b = bg & 0xFF;
        // Each channel is multiplied by alpha / 255. For example, 0x80FF0000 becomes r = 255 × 128
        // / 255 = 128, with a = 128.
        var backdrop = Rendering.Graphics.Canvas.Pack(
            (int)(r * a / 255), (int)(gr * a / 255), (int)(b * a / 255), (int)a);
        Rendering.Graphics.Canvas canvas;
        try
        {
            canvas = _doc.Render(pageIndex, scaleX, scaleY, w, h, backdrop,
                options.RenderAnnotations, cancellationToken);
        }
        catch (Rendering.Parsing.PdfFormatException ex)
        {
            throw new InvalidDataException(ex.Message, ex);
        }
        // If no Dpi was passed, the resolution comes from the real scale: scaleX × 72 per inch.
        return new RenderedImage(w, h, canvas.Pixels, options, dpi ?? scaleX * 72.0, dpi ?? scaleY * 72.0);
    }

    /// <summary>Renders a page and encodes it as PNG.</summary>
    /// <param name="pageIndex">The 0-based page index.</param>
    /// <param name="options">Output options; default with <see langword="null"/>.</param>
    /// <param name="cancellationToken">Aborts the rendering when cancelled.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="pageIndex"/> is out of range.</exception>
    /// <exception cref="InvalidDataException">The page content stream is malformed.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled; no result is returned.</exception>
    public byte[] RenderPageToPng(int pageIndex, ImageOptions? options = null,
        CancellationToken cancellationToken = default) =>
        RenderPage(pageIndex, options, cancellationToken).ToPng();

    /// <summary>Renders a page and encodes it with the format chosen in <paramref name="options"/>.</summary>
    /// <param name="pageIndex">The 0-based page index.</param>
    /// <param name="options">Output options; default with <see langword="null"/>.</param>
    /// <param name="cancellationToken">Aborts the rendering when cancelled.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="pageIndex"/> is out of range.</exception>
    /// <exception cref="InvalidDataException">The page content stream is malformed.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled; no result is returned.</exception>
    public byte[] RenderPageEncoded(int pageIndex, ImageOptions? options = null,
        CancellationToken cancellationToken = default) =>
        RenderPage(pageIndex, options, cancellationToken).Encode();

    /// <summary>Renders every page to PNG, returning the page images in order.</summary>
    /// <param name="options">Output options; default with <see langword="null"/>. Pages are rendered in parallel unless <see cref="ImageOptions.MaxDegreeOfParallelism"/> is one.</param>
    /// <param name="cancellationToken">Aborts the whole conversion when cancelled.</param>
    /// <exception cref="InvalidDataException">A page content stream is malformed.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled; no page images are returned.</exception>
    public byte[][] RenderAllToPng(ImageOptions? options = null, CancellationToken cancellationToken = default) =>
        RenderAll(options, img => img.ToPng(), cancellationToken);

    /// <summary>Renders every page and encodes each with the format chosen in <paramref name="options"/>, returning the page files in order.</summary>
    /// <exception cref="InvalidDataException">A page content stream is malformed.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled; no page files are returned.</exception>
    public byte[][] RenderAllEncoded(ImageOptions? options = null, CancellationToken cancellationToken = default) =>
        RenderAll(options, img => img.Encode(), cancellationToken);

    /// <summary>
    /// Renders every page into one multi-page TIFF, returning the whole file, with one
    /// TIFF page per PDF page, in order. At least one page is required. Pages are rendered
    /// in parallel unless <see cref="ImageOptions.MaxDegreeOfParallelism"/> is one; the
    /// file is assembled only after every page has rendered.
    /// </summary>
    /// <param name="options">
    /// Output options. <see cref="ImageOptions.Format"/> is ignored (the file is always TIFF).
    /// </param>
    /// <param name="cancellationToken">Aborts the whole conversion when cancelled.</param>
    /// <exception cref="InvalidDataException">The document has no pages, or a page content stream is malformed.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled; no TIFF is returned.</exception>
    public byte[] RenderAllToTiff(ImageOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Checked before any rendering, because a TIFF with no pages cannot be written.
        if (PageCount == 0)
            throw new InvalidDataException("The PDF has no pages, and a TIFF file needs at least one.");
        return Rendering.TiffEncoder.Write(
            RenderAll(options, img => img.EncodeTiffPage(), cancellationToken));
    }

    private T[] RenderAll<T>(ImageOptions? options, Func<RenderedImage, T> encode,
        CancellationToken cancellationToken)
    {
        options ??= new ImageOptions();
        // Each slot is written by exactly one loop iteration, so no locking is needed and page
        // order is kept whatever order the pages finish in.
        var result = new T[PageCount];
        try
        {
            // MaxDegreeOfParallelism values below one, including -1, become 1 here, which means
            // sequential rendering rather than unlimited.
            Parallel.For(0, PageCount, new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, options.MaxDegreeOfParallelism),
                CancellationToken = cancellationToken
            }, i => result[i] = encode(RenderPage(i, options, cancellationToken)));
        }
        catch (AggregateException agg) when (agg.InnerExceptions.Count > 0)
        {
            // Rethrow the original exception (for example a cancellation), preserving its
            // type and stack trace, rather than surfacing the AggregateException wrapper.
            ExceptionDispatchInfo.Throw(agg.InnerExceptions[0]);
        }
        // Reached only when every page rendered. A failure or cancellation throws and drops any
        // pages already rendered.
        return result;
    }

    private void CheckIndex(int pageIndex)
    {
        // The cast to uint turns a negative index into a very large one, so one comparison rejects
        // both ends of the range.
        if ((uint)pageIndex >= (uint)_doc.Pages.Count)
            throw new ArgumentOutOfRangeException(nameof(pageIndex),
                $"The document has {_doc.Pages.Count} page(s); page indexes are 0-based.");
    }
}

/// <summary>
/// Static, one-call conversion of PDF pages to encoded page images. Every page is
/// rendered at a resolution chosen by <see cref="ImageOptions.Width"/>,
/// <see cref="ImageOptions.Height"/> or <see cref="ImageOptions.Dpi"/>, and is encoded
/// with the format chosen by <see cref="ImageOptions.Format"/>.
/// </summary>
public static class PdfToImage
{
    /// <summary>
    /// Returns the number of pages in the document.
    /// </summary>
    public static int GetPageCount(byte[] pdf, string? password = null)
    {
        // Opening the document parses it just to count its pages. Nothing rendered here is kept.
        var renderer = PdfRenderer.Open(pdf, password);
        return renderer.PageCount;
    }

    /// <summary>Stream equivalent of <see cref="GetPageCount(byte[], string?)"/>.</summary>
    public static int GetPageCount(Stream pdf, string? password = null)
    {
        var renderer = PdfRenderer.Open(pdf, password);
        return renderer.PageCount;
    }

    /// <summary>
    /// Converts a single page to an image file, by default the first page.
    /// </summary>
    /// <param name="pdf">The PDF bytes.</param>
    /// <param name="pageIndex">The 0-based page index.</param>
    /// <param name="options">The output options; <see langword="null"/> for the defaults.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="pageIndex"/> is out of range.</exception>
    /// <exception cref="InvalidDataException"><paramref name="pdf"/> is not a readable PDF, or its page content stream is malformed.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled; no image is returned.</exception>
    public static byte[] ConvertPage(byte[] pdf, int pageIndex = 0, ImageOptions? options = null) =>
        ConvertPage(pdf, pageIndex, options, CancellationToken.None);

    /// <inheritdoc cref="ConvertPage(byte[], int, ImageOptions?)"/>
    public static byte[] ConvertPage(byte[] pdf, int pageIndex, ImageOptions? options,
        CancellationToken cancellationToken)
    {
        // An already cancelled token stops before the PDF is parsed at all.
        cancellationToken.ThrowIfCancellationRequested();
        var renderer = PdfRenderer.Open(pdf, options?.Password);
        return renderer.RenderPageEncoded(pageIndex, options, cancellationToken);
    }

    /// <inheritdoc cref="ConvertPage(byte[], int, ImageOptions?)"/>
    public static byte[] ConvertPage(Stream pdf, int pageIndex = 0, ImageOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var renderer = PdfRenderer.Open(pdf, options?.Password);
        return renderer.RenderPageEncoded(pageIndex, options, cancellationToken);
    }

    /// <summary>
    /// Converts every page of a PDF (byte[]) to an image file, at the resolution
    /// given by <see cref="ImageOptions"/> ( <see cref="ImageOptions.Width"/>,
    /// <see cref="ImageOptions.Height"/> or <see cref="ImageOptions.Dpi"/>).
    /// </summary>
    /// <remarks>Use <see cref="PdfRenderer"/> instead to convert the same document twice, as the
    /// renderer caches fonts and decoded images on first use and shares them between pages.</remarks>
    /// <param name="pdf">The PDF bytes.</param>
    /// <param name="options">The output options; <see langword="null"/> for the defaults.</param>
    /// <returns>The encoded page images, one per page, in page order. A zero-page document
    /// yields an empty array rather than an error.</returns>
    /// <exception cref="InvalidDataException"><paramref name="pdf"/> is not a readable PDF, or a page content stream is malformed.</exception>
    public static byte[][] Convert(byte[] pdf, ImageOptions? options = null) =>
        Convert(pdf, options, CancellationToken.None);

    /// <summary>
    /// Converts every page of a PDF (byte[]) to an image file, at the resolution
    /// given by <see cref="ImageOptions"/> ( <see cref="ImageOptions.Width"/>,
    /// <see cref="ImageOptions.Height"/> or <see cref="ImageOptions.Dpi"/>).
    /// </summary>
    /// <remarks>Use <see cref="PdfRenderer"/> instead to convert the same document twice,
    /// as the renderer caches fonts and decoded images on first use and shares them
    /// between pages.</remarks>
    /// <param name="pdf">The PDF bytes.</param>
    /// <param name="options">The output options; <see langword="null"/> for the defaults.</param>
    /// <param name="cancellationToken">Aborts the conversion when cancelled. An already
    /// cancelled token aborts before any page is rendered.</param>
    /// <returns>The encoded page images, one per page, in page order. A zero-page document
    /// yields an empty array rather than an error.</returns>
    /// <exception cref="InvalidDataException"><paramref name="pdf"/> is not a readable PDF, or a page content stream is malformed.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled; no page images are returned.</exception>
    public static byte[][] Convert(byte[] pdf, ImageOptions? options,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var renderer = PdfRenderer.Open(pdf, options?.Password);
        return renderer.RenderAllEncoded(options, cancellationToken);
    }

    /// <summary>
    /// Converts every page of a PDF (stream) to an image file, at the resolution
    /// given by <see cref="ImageOptions"/> ( <see cref="ImageOptions.Width"/>,
    /// <see cref="ImageOptions.Height"/> or <see cref="ImageOptions.Dpi"/>).
    /// </summary>
    /// <remarks>The stream is read in full and must support reading; use
    /// <see cref="PdfRenderer"/> instead to convert the same document twice, as the
    /// renderer caches fonts and decoded images on first use and shares them between pages.</remarks>
    /// <param name="pdf">The PDF stream to read.</param>
    /// <param name="options">The output options; <see langword="null"/> for the defaults.</param>
    /// <param name="cancellationToken">Aborts the conversion when cancelled.</param>
    /// <returns>The encoded page images, one per page, in page order. A zero-page document
    /// yields an empty array rather than an error.</returns>
    /// <exception cref="InvalidDataException"><paramref name="pdf"/> is not a readable PDF, or a page content stream is malformed.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled; no page images are returned.</exception>
    public static byte[][] Convert(Stream pdf, ImageOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var renderer = PdfRenderer.Open(pdf, options?.Password);
        return renderer.RenderAllEncoded(options, cancellationToken);
    }

    /// <summary>Task wrapper around <see cref="Convert(byte[], ImageOptions?, CancellationToken)"/>.</summary>
    /// <returns>The encoded page images, one per page, in page order. A zero-page document
    /// yields an empty array rather than an error.</returns>
    public static Task<byte[][]> ConvertAsync(byte[] pdf, ImageOptions? options = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Convert(pdf, options, cancellationToken), cancellationToken);

    /// <summary>
    /// Converts a whole PDF to a single multi-page TIFF file, returning the file bytes:
    /// one TIFF page per PDF page in page order. At least one page is required.
    /// </summary>
    /// <remarks>
    /// Every page is rendered at the resolution given by <see cref="ImageOptions"/>
    /// ( <see cref="ImageOptions.Width"/>, <see cref="ImageOptions.Height"/> or
    /// <see cref="ImageOptions.Dpi"/>) and pages are rendered in parallel unless
    /// <see cref="ImageOptions.MaxDegreeOfParallelism"/> is one.
    /// <see cref="PdfRenderer.RenderAllToTiff"/> on a shared renderer offers the same
    /// for callers that convert a document more than once.
    /// </remarks>
    /// <param name="pdf">The PDF bytes.</param>
    /// <param name="options">
    /// The output options; <see langword="null"/> for the defaults.
    /// <see cref="ImageOptions.Format"/> is ignored (the file is always TIFF).
    /// </param>
    /// <exception cref="InvalidDataException"><paramref name="pdf"/> is not a readable PDF, or a page content stream is malformed.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled; no TIFF is returned.</exception>
    public static byte[] ConvertToTiff(byte[] pdf, ImageOptions? options = null) =>
        ConvertToTiff(pdf, options, CancellationToken.None);

    /// <inheritdoc cref="ConvertToTiff(byte[], ImageOptions?)"/>
    public static byte[] ConvertToTiff(byte[] pdf, ImageOptions? options,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var renderer = PdfRenderer.Open(pdf, options?.Password);
        return renderer.RenderAllToTiff(options, cancellationToken);
    }

    /// <summary>
    /// Stream equivalent of <see cref="ConvertToTiff(byte[], ImageOptions?)"/>: the TIFF
    /// is written to <paramref name="output"/>. The stream is read in full, and after a
    /// successful conversion the TIFF bytes are written to <paramref name="output"/> and
    /// <paramref name="output"/>'s position advances past them; if conversion fails or is
    /// cancelled, no TIFF bytes are written and the stream is left unchanged.
    /// </summary>
    public static void ConvertToTiff(Stream input, Stream output, ImageOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (output == null) throw new ArgumentNullException(nameof(output));
        if (!output.CanWrite)
            throw new ArgumentException("The output stream is not writable.", nameof(output));
        // Checked before the work starts; the arguments are validated first so that argument
        // errors take priority.
        cancellationToken.ThrowIfCancellationRequested();
        var renderer = PdfRenderer.Open(input, options?.Password);
        var tiff = renderer.RenderAllToTiff(options, cancellationToken);
        // The output is written only after the whole TIFF exists, so a failure or cancellation
        // earlier leaves the output stream untouched.
        output.Write(tiff, 0, tiff.Length);
    }

    /// <summary>Task wrapper around <see cref="ConvertToTiff(byte[], ImageOptions?, CancellationToken)"/>.</summary>
    public static Task<byte[]> ConvertToTiffAsync(byte[] pdf, ImageOptions? options = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => ConvertToTiff(pdf, options, cancellationToken), cancellationToken);

    /// <summary>
    /// Converts a whole PDF to a single multi-page TIFF file; see
    /// <see cref="ConvertToTiff(byte[], ImageOptions?)"/> for the page mapping and
    /// <see cref="ImageOptions"/> for resolution. <paramref name="tiffPath"/>
    /// is overwritten if it already exists. At least one page is required.
    /// </summary>
    /// <param name="pdfPath">The input PDF file.</param>
    /// <param name="tiffPath">The output TIFF file, created or overwritten.</param>
    /// <param name="options">The output options; <see langword="null"/> for the defaults.</param>
    /// <exception cref="IOException">A file could not be read or written.</exception>
    /// <exception cref="InvalidDataException"><paramref name="pdfPath"/> is not a readable PDF, or a page content stream is malformed.</exception>
    public static void ConvertFileToTiff(string pdfPath, string tiffPath, ImageOptions? options = null) =>
        ConvertFileToTiff(pdfPath, tiffPath, options, CancellationToken.None);

    /// <inheritdoc cref="ConvertFileToTiff(string, string, ImageOptions?)"/>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled; the output TIFF is not written.</exception>
    public static void ConvertFileToTiff(string pdfPath, string tiffPath, ImageOptions? options,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var renderer = PdfRenderer.OpenFile(pdfPath, options?.Password);
        // The whole TIFF is rendered before this write starts, so a failed render leaves any
        // existing file as it was.
        AtomicFile.WriteAllBytes(tiffPath, renderer.RenderAllToTiff(options, cancellationToken));
    }

    /// <summary>
    /// Converts every page of a PDF file to image files in a directory, named
    /// <c>{file name of <paramref name="pdfPath"/> without extension}-{page, 1 based}{extension}</c>.
    /// Existing files with the same names are overwritten; other files are left untouched.
    /// A zero-page document produces an empty result rather than an error.
    /// </summary>
    /// <param name="pdfPath">The input PDF file.</param>
    /// <param name="outputDirectory">The output directory; created if missing.</param>
    /// <param name="options">The output options; <see langword="null"/> for the defaults.</param>
    /// <exception cref="IOException">A page file could not be written.</exception>
    /// <exception cref="InvalidDataException"><paramref name="pdfPath"/> is not a readable PDF, or a page content stream is malformed.</exception>
    public static IReadOnlyList<string> ConvertFile(string pdfPath, string outputDirectory,
        ImageOptions? options = null) =>
        ConvertFile(pdfPath, outputDirectory, options, CancellationToken.None);

    /// <inheritdoc cref="ConvertFile(string, string, ImageOptions?)"/>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> was cancelled; no page files are returned.</exception>
    public static IReadOnlyList<string> ConvertFile(string pdfPath, string outputDirectory,
        ImageOptions? options, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var renderer = PdfRenderer.OpenFile(pdfPath, options?.Password);
        // The directory is created only after the PDF has opened, so an unreadable file leaves no
        // new directory behind.
        Directory.CreateDirectory(outputDirectory);
        var baseName = Path.GetFileNameWithoutExtension(pdfPath);
        // Every page is rendered before any file is written. A render failure therefore writes no
        // page files.
        var pages = renderer.RenderAllEncoded(options, cancellationToken);
        // Null options mean PNG, which matches the format the encoder used for this run.
        var extension = RenderedImage.GetFileExtension(options?.Format ?? PdfImageFormat.Png);
        var paths = new string[pages.Length];
        for (int i = 0; i < pages.Length; i++)
        {
            // A cancellation between writes leaves the page files already written on disk.
            cancellationToken.ThrowIfCancellationRequested();
            // Page numbers in file names are 1-based, so page index 0 becomes "name-1.png".
            paths[i] = Path.Combine(outputDirectory, $"{baseName}-{i + 1}{extension}");
            AtomicFile.WriteAllBytes(paths[i], pages[i]);
        }
        return paths;
    }
}
