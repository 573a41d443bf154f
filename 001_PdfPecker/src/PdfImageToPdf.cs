using System.Globalization;
using System.IO;
using System.Text;
using PdfPecker.Images;

namespace PdfPecker;

/// <summary>
/// Builds PDF documents from images such as scans, receipts and archived pages.
/// </summary>
public static class ImageToPdf
{
    /// <summary>Maximum number of images accepted by one conversion.</summary>
    public const int MaxImages = 10_000;

    /// <summary>Converts ordered image bytes into a PDF. A single image becomes a single page.</summary>
    public static byte[] Convert(
        IEnumerable<byte[]> images,
        PdfOptions? pdfOptions = null,
        ImageToPdfOptions? imageOptions = null) =>
        Convert(images, pdfOptions, imageOptions, CancellationToken.None);

    /// <summary>Converts ordered image bytes into a PDF. A single image becomes a single page.</summary>
    public static byte[] Convert(
        IEnumerable<byte[]> images,
        PdfOptions? pdfOptions,
        ImageToPdfOptions? imageOptions,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(images);
        imageOptions ??= new ImageToPdfOptions();
        // NaN needs its own test because every comparison with NaN is false; infinity would make
        // every pixel size zero.
        if (imageOptions.Dpi is <= 0 or float.NaN or float.PositiveInfinity)
            throw new ArgumentException("Dpi must be a positive number.", nameof(imageOptions));

        // Copies the sequence once so a lazy enumerable, such as file reads, is consumed a single
        // time and can be counted and indexed.
        var copied = new List<byte[]>(images is ICollection<byte[]> c ? c.Count : 0);
        foreach (var image in images)
        {
            ArgumentNullException.ThrowIfNull(image, nameof(images));
            // Checked before adding, so the limit is enforced while enumerating and a huge
            // sequence stops at the first image past it.
            if (copied.Count == MaxImages)
                throw new ArgumentException($"At most {MaxImages} images can be converted at once.", nameof(images));
            copied.Add(image);
        }
        if (copied.Count == 0)
            throw new ArgumentException("There are no images to convert.", nameof(images));

        // The caller's options are cloned so the page-rule override below never changes their
        // object.
        var pageOptions = pdfOptions?.Clone() ?? new PdfOptions();
        // The HTML is built before the override; BuildHtml reads only page size and margins.
        var html = BuildHtml(copied, imageOptions, pageOptions, cancellationToken);
        // The @page rules generated here define the page sizes, so they must not be ignored.
        pageOptions.IgnoreCssPageRules = false;
        return HtmlToPdf.Convert(html, pageOptions, cancellationToken);
    }

    /// <summary>Convenience for already-ordered image files. The order of the paths is kept.</summary>
    public static void ConvertFiles(
        IEnumerable<string> imagePaths,
        string pdfPath,
        PdfOptions? pdfOptions = null,
        ImageToPdfOptions? imageOptions = null)
    {
        ArgumentNullException.ThrowIfNull(imagePaths);
        ArgumentNullException.ThrowIfNull(pdfPath);
        // Files are read lazily inside Convert, so a missing file throws there, and nothing is
        // written on failure.
        var pdf = Convert(imagePaths.Select(File.ReadAllBytes), pdfOptions, imageOptions);
        // Writes the whole result at once, so a failed write does not leave a partial PDF under
        // the target name.
        AtomicFile.WriteAllBytes(pdfPath, pdf);
    }

    private static string BuildHtml(List<byte[]> images, ImageToPdfOptions options, PdfOptions pdfOptions, CancellationToken cancellationToken)
    {
        var styles = new StringBuilder(1024);
        var body = new StringBuilder(1024);
        styles.Append("<!doctype html><html><head><style>html,body{margin:0;padding:0}img{display:block}");
        if (!options.FitPageToImage)
            styles.Append("section{height:100vh;overflow:hidden;display:flex;align-items:center;justify-content:center}");

        // HTML images are sized in CSS px, PDF paper dimensions in points. Keep native size
        // first; only scale larger images down to fit the area inside the margins.
        const float CssPixelsPerInch = 96f;
        // Converts image pixels to CSS px at the chosen DPI; at 300 DPI an image 3000 pixels wide
        // becomes 960 px, ten inches.
        var pxPerPoint = CssPixelsPerInch / options.Dpi;
        var paper = pdfOptions.PageSize;
        var margins = pdfOptions.Margins;
        // PDF points are 0.75 CSS px each; a 595 pt wide page with 36 pt margins leaves 523 / 0.75
        // = about 697 px.
        var availableWidthPx = (paper.Width - margins.Left - margins.Right) / 0.75f;
        var availableHeightPx = (paper.Height - margins.Top - margins.Bottom) / 0.75f;

        for (var i = 0; i < images.Count; i++)
        {
            // Checked per image because decoding and base64 encoding dominate the work.
            cancellationToken.ThrowIfCancellationRequested();
            // Decoding here gives the pixel size and rejects unreadable data before any HTML is
            // emitted.
            var pdfImage = PdfImage.FromBytes(images[i], false)
                ?? throw new InvalidDataException($"Image {i + 1} is not a readable PNG, JPEG, GIF, WebP, BMP or TIFF file.");
            // Every page but the last forces a break, so no blank page trails the document.
            var page = i + 1 < images.Count ? " style=\"break-after:page\"" : "";
            var dataUri = "data:" + MimeType(images[i]) + ";base64," + System.Convert.ToBase64String(images[i]);
            var widthPx = pdfImage.Width * pxPerPoint;
            var heightPx = pdfImage.Height * pxPerPoint;

            // Each image gets its own named @page rule, since pages of differing sizes cannot
            // share one.
            if (options.FitPageToImage)
            {
                // Each page takes the natural image size at the chosen DPI, without margins.
                styles.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "@page p{0}{{size:{1}px {2}px;margin:0}}.p{0}{{page:p{0}}}",
                    i,
                    widthPx.ToString("0.###", CultureInfo.InvariantCulture),
                    heightPx.ToString("0.###", CultureInfo.InvariantCulture));
                body.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "<section class=\"p{0}\"{1}><img src=\"{2}\" style=\"width:{3}px;height:{4}px\"></section>",
                    i, page, dataUri,
                    widthPx.ToString("0.###", CultureInfo.InvariantCulture),
                    heightPx.ToString("0.###", CultureInfo.InvariantCulture));
            }
            else
            {
                // Never enlarges: the scale is capped at 1 and set by whichever side is tighter.
                var scale = Math.Min(1f, Math.Min(availableWidthPx / widthPx, availableHeightPx / heightPx));
                body.AppendFormat(
                    CultureInfo.InvariantCulture,
                    "<section{0}><img src=\"{1}\" style=\"width:{2}px;height:{3}px\"></section>",
                    page, dataUri, RoundDown(widthPx * scale), RoundDown(heightPx * scale));
            }
        }
        // The styles builder already holds the document head, so the body is appended after
        // closing it.
        return styles.Append("</style></head><body>").Append(body).Append("</body></html>").ToString();
    }

    /// <summary>
    /// Rounds down rather than to nearest so the scaled image never ends up a fraction wider than
    /// the space it fits.
    /// </summary>
    private static string RoundDown(float value) =>
        (MathF.Floor(value * 1000f) / 1000f).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Sniffs the leading bytes; anything unmatched is labelled TIFF, which is the only other
    /// format PdfImage accepts.
    /// </summary>
    private static string MimeType(byte[] data) => data switch
    {
        [0xFF, 0xD8, ..] => "image/jpeg",
        [0x89, 0x50, 0x4E, 0x47, ..] => "image/png",
        [0x47, 0x49, 0x46, ..] => "image/gif",
        [0x52, 0x49, 0x46, 0x46, _, _, _, _, 0x57, 0x45, 0x42, 0x50, ..] => "image/webp",
        [0x42, 0x4D, ..] => "image/bmp",
        _ => "image/tiff"
    };
}

/// <summary>Options for converting images to a PDF.</summary>
public sealed class ImageToPdfOptions
{
    /// <summary>
    /// Size pages to their images instead of centering the images on the configured paper
    /// size, where larger images are scaled down to fit. This is usually right for scans and receipts.
    /// </summary>
    public bool FitPageToImage { get; set; } = true;

    /// <summary>Resolution used to convert image pixels to physical PDF size. The default is 96 DPI.</summary>
    public float Dpi { get; set; } = 96f;
}
