using System.Threading;
using System.Threading.Tasks;
using PdfPecker.Images;
using PdfPecker.Rendering;
using PdfPecker.Rendering.Graphics;
using PdfPecker.Rendering.Images;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker;

/// <summary>
/// Extraction of the images a PDF uses (1.21), like pdfcpu's <c>pdfcpu images extract</c>:
/// every image draw of every painted page folds into one <see cref="PdfExtractedImage"/>
/// per distinct image, with its placements. JPEG images come back byte-identical; every
/// other image is decoded and re-encoded as PNG; inline images are read too.
/// </summary>
public static class PdfImages
{
    /// <summary>Deterministic extraction of <paramref name="pdf"/>'s images.</summary>
    public static IReadOnlyList<PdfExtractedImage> Extract(byte[] pdf, PdfImagesOptions? options = null, CancellationToken cancellationToken = default)
    {
        // A null options object falls back to the defaults, so every limit below still applies.
        options ??= new PdfImagesOptions();
        RenderDocument doc = Open(pdf, options.Password);
        // A negative MaxPages is clamped to zero, so any page read then trips the limit check.
        int limit = Math.Max(0, options.MaxPages);
        // Without an explicit range, one page past the limit is taken so the count check can see
        // the overflow; with limit 3 and 10 pages, indices 0..3 give a count of 4 and throw.
        List<int> indices = options.Pages != null
            ? options.Pages.Resolve(doc.Pages.Count, "the PDF", limit)
            : Enumerable.Range(0, Math.Min(doc.Pages.Count, limit + 1)).ToList();
        // Pages are checked before any content is interpreted, so an oversized request costs no
        // parsing.
        if (indices.Count > limit)
        {
            throw new PdfLimitException(
                $"The images of more than {limit:N0} pages would be read (PdfImagesOptions.MaxPages).");
        }
        ParallelOptions parallel = new() { MaxDegreeOfParallelism = Math.Max(1, options.MaxDegreeOfParallelism), CancellationToken = cancellationToken };
        // content interpretation runs in parallel; ordered folding is sequential
        List<ImageDraw>[] draws = new List<ImageDraw>[indices.Count];
        // Each slot of draws is written only by its own index, so the parallel fill needs no lock
        // and page order is kept for the fold below.
        Run(() => Parallel.For(0, indices.Count, parallel, i => draws[i] = Collect(doc, indices[i], options, cancellationToken)));
        List<Found> found = new();
        // Images are keyed by stream identity rather than content, so two equal streams stored as
        // separate objects count as two images.
        Dictionary<PdfStream, Found> byXObject = new(ReferenceEqualityComparer.Instance);
        int cap = Math.Max(0, options.MaxImages);
        for (int i = 0; i < indices.Count; i++)
        {
            // Placements carry 1-based page numbers while indices are 0-based.
            int page = indices[i] + 1;
            // The draws are collected in the page's y-down display space; placements are in
            // default user space.
            doc.DisplayMatrix(indices[i]).TryInvert(out Matrix toUser);
            foreach (ImageDraw image in draws[i])
            {
                // A draw whose matrix yields a non-finite box is dropped before it can start a new
                // image or count against the cap.
                if (!Bounds(image.Ctm.Multiply(toUser), out PdfImagePlacement placement, page))
                {
                    continue;
                }
                // Inline images have no XObject, so every inline draw is its own entry and is
                // never merged with another.
                if (image.XObject != null && byXObject.TryGetValue(image.XObject, out Found? existing))
                {
                    existing.Placements.Add(placement);
                    continue;
                }
                // The cap counts distinct images only; repeat draws of a known XObject add
                // placements without reaching this check.
                if (found.Count == cap)
                {
                    throw new PdfLimitException($"The PDF has more than {cap:N0} images (PdfImagesOptions.MaxImages).");
                }
                Found entry = new(image);
                entry.Placements.Add(placement);
                found.Add(entry);
                if (image.XObject != null)
                {
                    byXObject[image.XObject] = entry;
                }
            }
        }
        PdfExtractedImage?[] images = new PdfExtractedImage?[found.Count];
        // Decoding writes by index, so the output keeps first-draw order whatever the thread
        // timing.
        Run(() => Parallel.For(0, found.Count, parallel, i => images[i] = Decode(doc.File, found[i], options.KeepJpeg, cancellationToken)));
        // Images that failed to decode leave nulls, which are dropped here, so the result can be
        // shorter than the number found.
        return images.Where(image => image != null).Cast<PdfExtractedImage>().ToList();
    }

    /// <summary>Extraction from a PDF read out of an input stream.</summary>
    public static IReadOnlyList<PdfExtractedImage> Extract(Stream pdf, PdfImagesOptions? options = null, CancellationToken cancellationToken = default) =>
        Extract(ReadAll(pdf), options, cancellationToken);

    /// <summary>Extraction of the PDF file at <paramref name="path"/>.</summary>
    public static IReadOnlyList<PdfExtractedImage> ExtractFile(string path, PdfImagesOptions? options = null, CancellationToken cancellationToken = default) =>
        Extract(File.ReadAllBytes(path ?? throw new ArgumentNullException(nameof(path))), options, cancellationToken);

    /// <summary>
    /// The images of one page, read from the page's own resources, with each draw's clip
    /// kept on its placement; at most <paramref name="max"/> distinct images.
    /// </summary>
    internal static List<PdfExtractedImage> PageImages(RenderDocument doc, int index, bool annotations, int max,
        CancellationToken cancellationToken)
    {
        List<Found> found = new();
        Dictionary<PdfStream, Found> byXObject = new(ReferenceEqualityComparer.Instance);
        // Only the page's own resources are read, unlike Extract, which goes through Collect.
        foreach (ImageDraw image in doc.CollectImages(index, annotations, cancellationToken, clips: true))
        {
            if (!Bounds(image.Ctm, out PdfImagePlacement placement, index + 1))
            {
                continue;
            }
            // The placement is rebuilt because Clip is init-only and cannot be set on the instance
            // Bounds returned.
            if (image.Clip != null)
            {
                placement = new PdfImagePlacement(index + 1, placement.X, placement.Y, placement.Width, placement.Height)
                {
                    Clip = image.Clip,
                };
            }
            if (image.XObject != null && byXObject.TryGetValue(image.XObject, out Found? existing))
            {
                existing.Placements.Add(placement);
                continue;
            }
            // Here the limit truncates silently instead of throwing, unlike the cap in Extract.
            if (found.Count == max)
            {
                break;
            }
            Found entry = new(image);
            entry.Placements.Add(placement);
            found.Add(entry);
            if (image.XObject != null)
            {
                byXObject[image.XObject] = entry;
            }
        }
        List<PdfExtractedImage> images = new(found.Count);
        foreach (Found entry in found)
        {
            // This path always keeps JPEGs verbatim when they qualify; there is no option to turn
            // that off.
            PdfExtractedImage? image = Decode(doc.File, entry, keepJpeg: true, cancellationToken);
            if (image != null)
            {
                images.Add(image);
            }
        }
        return images;
    }

    private static void Run(Action action)
    {
        // Parallel.For wraps worker exceptions in an AggregateException; the first inner one is
        // rethrown with its original stack so callers see InvalidDataException or cancellation
        // directly.
        try { action(); }
        catch (AggregateException ex) when (ex.InnerExceptions.Count > 0)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex.InnerExceptions[0]);
        }
    }

    private static byte[] ReadAll(Stream pdf)
    {
        if (pdf == null)
        {
            throw new ArgumentNullException(nameof(pdf));
        }
        MemoryStream memory = new();
        pdf.CopyTo(memory);
        return memory.ToArray();
    }

    private static RenderDocument Open(byte[] pdf, string? password)
    {
        if (pdf == null)
        {
            throw new ArgumentNullException(nameof(pdf));
        }
        try
        {
            return new RenderDocument(pdf, password);
        }
        catch (PdfFormatException ex)
        {
            // Parse failures surface as the standard InvalidDataException rather than the
            // library's own format exception.
            throw new InvalidDataException(ex.Message, ex);
        }
    }

    private static List<ImageDraw> Collect(RenderDocument doc, int index, PdfImagesOptions options, CancellationToken cancellationToken)
    {
        try
        {
            return doc.CollectImages(index, options.IncludeAnnotations, cancellationToken);
        }
        catch (PdfFormatException ex)
        {
            throw new InvalidDataException(ex.Message, ex);
        }
    }

    /// <summary>
    /// The sampled unit square's bounding box in PDF default user space — the image's
    /// placement, as pdfcpu's <c>-n</c> mode folds to per distinct name; <c>false</c>
    /// when the CTM is non-finite.
    /// </summary>
    private static bool Bounds(in Matrix ctm, out PdfImagePlacement placement, int page)
    {
        (double x0, double y0) = ctm.Apply(0, 0);
        (double x1, double y1) = ctm.Apply(1, 0);
        (double x2, double y2) = ctm.Apply(1, 1);
        (double x3, double y3) = ctm.Apply(0, 1);
        // Taking the min and max over all four mapped corners keeps the box correct under
        // rotation, skew and flips; a matrix of [0 -100 50 0 200 300] gives X 200, Y 250, width
        // 100, height 50.
        double left = Math.Min(Math.Min(x0, x1), Math.Min(x2, x3));
        double right = Math.Max(Math.Max(x0, x1), Math.Max(x2, x3));
        double bottom = Math.Min(Math.Min(y0, y1), Math.Min(y2, y3));
        double top = Math.Max(Math.Max(y0, y1), Math.Max(y2, y3));
        placement = new PdfImagePlacement(page, left, bottom, right - left, top - bottom);
        // The placement is assigned even when this returns false, because an out parameter must be
        // set; callers ignore it then.
        return double.IsFinite(left) && double.IsFinite(right) && double.IsFinite(bottom) && double.IsFinite(top);
    }

    private static PdfExtractedImage? Decode(PdfFile file, Found found, bool keepJpeg, CancellationToken cancellationToken)
    {
        ImageDraw source = found.Draw;
        using PdfFile.RenderScope budget = PdfFile.BeginRender(cancellationToken, 536_870_912L);
        try
        {
            // the Metadata stream dictionary's XMP packet
            string? xmp = source.XObject != null ? Xmp(file, source.XObject) : null;
            byte[]? jpeg = JpegData(file, source);
            PdfImageExif? exif = jpeg != null ? ExifReader.Read(jpeg) : null;
            // EXIF is read from the JPEG bytes even when the image is then re-encoded as PNG.
            if (keepJpeg && jpeg != null)
            {
                // a JPEG image drawn 1:1 is its own file byte for byte (pdfcpu's asserted fidelity)
                (int width, int height)? wire = PassThrough(file, source, jpeg);
                if (wire != null)
                {
                    return new PdfExtractedImage(jpeg, PdfImageFormat.Jpeg, wire.Value.width, wire.Value.height, false, found.Placements, exif, xmp);
                }
            }
            // Inline data comes first; a missing stream falls back to an empty array so the
            // decoder, not this code, handles the absent data.
            byte[] data = source.InlineData ?? (source.Dict as PdfStream)?.RawData ?? Array.Empty<byte>();
            Rendering.Images.DecodedImage? decoded = PdfImageDecoder.Decode(file, source.Dict, data, false, source.Resources, source.XObject == null);
            if (decoded == null)
            {
                return null;
            }
            // A stencil has no colour pixels, so its coverage is turned into alpha-only pixels.
            byte[] png = PngEncoder.Encode(decoded.Pixels ?? StencilPixels(decoded.Stencil!), decoded.Width, decoded.Height, System.IO.Compression.CompressionLevel.Optimal);
            bool isMask = decoded.Stencil != null;
            return new PdfExtractedImage(png, PdfImageFormat.Png, decoded.Width, decoded.Height, isMask, found.Placements, exif, xmp);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or PdfFormatException or IndexOutOfRangeException or ArgumentException or OverflowException or InvalidCastException)
        {
            // one corrupt image must not fail the whole extraction
            return null;
        }
    }

    // a stencil's one-channel coverage recast as alpha
    private static uint[] StencilPixels(byte[] coverage)
    {
        uint[] pixels = new uint[coverage.Length];
        for (int i = 0; i < coverage.Length; i++)
        {
            // The coverage byte goes into the top 8 bits as alpha, with the colour bits left at
            // zero; 0xFF becomes 0xFF000000.
            pixels[i] = ((uint)coverage[i]) << 24;
        }
        return pixels;
    }

    /// <summary>
    /// A JPEG image's own file bytes (stream or inline <c>DCTDecode</c>), or <c>null</c>.
    /// </summary>
    private static byte[]? JpegData(PdfFile file, in ImageDraw draw)
    {
        byte[] data;
        string filter;
        if (draw.XObject != null)
        {
            // Stopping at the image filter keeps the DCT layer unapplied so the bytes returned are the JPEG file
            // itself.
            data = file.DecodeStream(draw.XObject, stopAtImageFilter: true, out filter, out _);
        }
        else if (draw.InlineData != null && file.Resolve(draw.Dict["Filter"] ?? draw.Dict["F"]) is PdfName name)
        {
            data = draw.InlineData;
            filter = Filters.Canonical(name.Value);
        }
        else
        {
            return null;
        }
        // The FF D8 start-of-image check rejects streams labelled DCTDecode that do not begin as
        // JPEG.
        return filter == "DCTDecode" && data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 ? data : null;
    }

    /// <summary>
    /// The stored file's pixel size when the image is verbatim drawable — a plain (non-
    /// image-mask) Gray/RGB JPEG with no <c>SMask</c>, <c>Mask</c> or <c>Decode</c> array;
    /// otherwise <c>null</c> so the caller re-emits the decoded pixels as PNG.
    /// </summary>
    private static (int Width, int Height)? PassThrough(PdfFile file, in ImageDraw draw, byte[] jpeg)
    {
        PdfDict dict = draw.Dict;
        // Any mask or Decode array alters how the pixels are shown, so the raw file would not
        // match what is drawn; D is the inline short key for Decode.
        if (dict["SMask"] != null || dict["Mask"] != null || dict["Decode"] != null || dict["D"] != null)
        {
            return null;
        }
        if (file.Resolve(dict["ImageMask"] ?? dict["IM"]) is PdfBool mask && mask.Value)
        {
            return null;
        }
        PdfObject? colorSpace = dict["ColorSpace"] ?? dict["CS"];
        if (colorSpace != null
            && PdfPecker.Rendering.Content.ColorSpace.Parse(file, colorSpace, draw.Resources) is not (PdfPecker.Rendering.Content.DeviceGray or PdfPecker.Rendering.Content.DeviceRgb or PdfPecker.Rendering.Content.CalSpace))
        {
            return null;
        }
        PdfImage? info = PdfImage.FromBytes(jpeg);
        // The JPEG's own header must also be plain Gray or RGB with no Decode, since the PDF
        // colour space alone can differ from the data.
        if (info == null || info.Decode != null || info.ColorSpace is not ("/DeviceGray" or "/DeviceRGB"))
        {
            return null;
        }
        return (info.Width, info.Height);
    }

    /// <summary>
    /// The image XObject's <c>Metadata</c> stream (PDF 2.0 §14.3.2) decoded to text —
    /// the file's own XMP packet — or <c>null</c>.
    /// </summary>
    private static string? Xmp(PdfFile file, PdfStream xobject)
    {
        PdfStream? metadata = file.GetStream(xobject, "Metadata");
        if (metadata == null)
        {
            return null;
        }
        try
        {
            byte[] bytes = file.DecodeStream(metadata);
            // An empty metadata stream is reported as null rather than an empty string.
            return bytes.Length == 0 ? null : System.Text.Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or PdfFormatException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>One image across the run: its first draw and every draw's placement.</summary>
    private sealed class Found(ImageDraw draw)
    {
        public readonly ImageDraw Draw = draw;
        public readonly List<PdfImagePlacement> Placements = new();
    }

}
