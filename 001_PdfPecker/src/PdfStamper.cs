using System.Linq;
using System.Threading;
using PdfPecker.Pdf;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker;

/// <summary>
/// Where a stamp goes on a page.
/// </summary>
public sealed class PdfStampOptions
{
    /// <summary>When <see langword="true"/>, the page is drawn over the stamp instead of under it.</summary>
    public bool Underlay { get; set; }

    /// <summary>The 0-based page of the stamp to use, for a multi-page stamp.</summary>
    public int StampPage { get; set; }

    /// <summary>
    /// When <see langword="true"/>, each stamped document page picks the stamp page with the
    /// same 0-based index, clamped to the stamp's last page. This takes precedence over
    /// <see cref="StampPage"/>; the default keeps that single-stamp behavior.
    /// </summary>
    public bool MatchPages { get; set; }

    /// <summary>
    /// Which 0-based pages get the stamp. <see langword="null"/> means every page.
    /// </summary>
    public Func<int, bool>? Pages { get; set; }

    /// <summary>How much the stamp is scaled on each page.</summary>
    public float Scale { get; set; }

    /// <summary>Where on the page the stamp goes.</summary>
    public PdfStampPosition Position { get; set; }

    /// <summary>Moves the stamp a little from its position, in points.</summary>
    public float OffsetX { get; set; }

    /// <summary>Moves the stamp a little from its position, in points.</summary>
    public float OffsetY { get; set; }

    /// <summary>The password of the document to stamp, if it is encrypted.</summary>
    public string? Password { get; set; }

    /// <summary>The password of the stamp document, if it is encrypted.</summary>
    public string? StampPassword { get; set; }

    /// <summary>
    /// Protects the stamped document.
    /// </summary>
    public PdfSecurity? Security { get; set; }

    /// <summary>
    /// Whether stamping may invalidate the document's existing signatures.
    /// </summary>
    public bool InvalidateSignatures { get; set; }

    /// <summary>
    /// The stamped document's creation date. Null keeps the document's own.
    /// </summary>
    public DateTimeOffset? CreationDate { get; set; }

    /// <summary>The stamp's opacity; 1 is fully opaque.</summary>
    public float Opacity { get; set; } = 1f;
}
/// <summary>
/// Puts one PDF on top of, or under, each page of another.
/// </summary>
public static class PdfStamper
{
    /// <summary>Stamps <paramref name="pdf"/> with <paramref name="stampPdf"/>.</summary>
    public static byte[] Stamp(
        byte[] pdf, byte[] stampPdf, PdfStampOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (pdf == null) throw new ArgumentNullException(nameof(pdf));
        if (stampPdf == null) throw new ArgumentNullException(nameof(stampPdf));
        options ??= new();
        var writer = new PdfStampWriter(pdf, options, cancellationToken);
        // The stamp document is opened once and reused for every page.
        PdfFile stamp = PdfStampWriter.OpenStamp(stampPdf, options.StampPassword, cancellationToken);
        // Each page index gets the same stamp file.
        return writer.Write(_ => stamp);
    }

    /// <summary>Stamps the stream <paramref name="pdf"/> and writes the stamped PDF to <paramref name="output"/>.</summary>
    public static void Stamp(
        Stream pdf, Stream stampPdf, Stream output, PdfStampOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (pdf == null) throw new ArgumentNullException(nameof(pdf));
        if (stampPdf == null) throw new ArgumentNullException(nameof(stampPdf));
        if (output == null) throw new ArgumentNullException(nameof(output));
        if (!output.CanWrite) throw new ArgumentException("The output stream is not writable.", nameof(output));
        byte[] result = Stamp(PdfMerger.ReadAll(pdf), PdfMerger.ReadAll(stampPdf), options, cancellationToken);
        output.Write(result);
        output.Flush();
    }

    /// <summary>Stamps <paramref name="inputPath"/> with <paramref name="stampPath"/> and writes <paramref name="outputPath"/>.</summary>
    public static void StampFile(
        string inputPath, string stampPath, string outputPath, PdfStampOptions? options = null)
    {
        AtomicFile.WriteAllBytes(outputPath, Stamp(
            File.ReadAllBytes(inputPath), File.ReadAllBytes(stampPath), options));
    }

    /// <inheritdoc cref="StampFile(string, string, string, PdfStampOptions)"/>
    public static void StampFile(
        string inputPath, string stampPath, string outputPath, PdfStampOptions? options,
        CancellationToken cancellationToken)
    {
        AtomicFile.WriteAllBytes(outputPath, Stamp(
            File.ReadAllBytes(inputPath), File.ReadAllBytes(stampPath), options, cancellationToken));
    }

    /// <summary>
    /// Stamps <paramref name="pdf"/> with the PDF made by rendering <paramref name="html"/>,
    /// one stamp page per document page. Because HTML pages are one size, each differently
    /// sized document page gets the stamp laid out for its own size, rendered once per size.
    /// </summary>
    public static byte[] StampHtml(
        byte[] pdf, string html, PdfStampOptions? options = null, PdfOptions? htmlOptions = null,
        CancellationToken cancellationToken = default)
    {
        if (pdf == null) throw new ArgumentNullException(nameof(pdf));
        if (html == null) throw new ArgumentNullException(nameof(html));
        options ??= new();
        var writer = new PdfStampWriter(pdf, options, cancellationToken);
        var rendered = new Dictionary<(long, long), PdfFile>();
        return writer.Write(i =>
        {
            (double width, double height) = writer.DisplaySize(i);
            // Sizes are rounded to hundredths of a point, so pages that differ by float noise
            // share one rendering. For example, 595.2756 by 841.8898 keys as (59528, 84189).
            var key = ((long)Math.Round(width * 100), (long)Math.Round(height * 100));
            if (!rendered.TryGetValue(key, out PdfFile? file))
            {
                // The caller's options are cloned so the changes below do not leak into them; with
                // no options, the margins are zero so the stamp fills the page.
                PdfOptions rules = htmlOptions?.Clone() ?? new PdfOptions { Margins = new PageMargins(0f) };
                rules.PageSize = new((float)width, (float)height);
                // The document page's own /Rotate was decided when it was laid out; a second one
                // here would turn the stamp twice on a rotated page.
                rules.IgnoreCssPageRules = true;
                // A stamp renders no signatures, and its wrapper must neither be one nor have any.
                rules.Signature = null;
                rules.Security = null;
                rules.Conformance = PdfConformance.None;
                rules.EInvoice = null;
                // The caller owns the complete presentation of the stamp. HTML/text frames belong
                // to document rendering, not to a transparent overlay or an opaque underlay.
                rules.FooterText = null;
                rules.HeaderText = null;
                rules.Watermark = null;
                // A new empty list, not null, so no attachments from the caller's options are
                // kept.
                rules.Attachments = new List<PdfAttachment>();
                rules.Bookmarks = false;
                rules.Accessibility = PdfAccessibility.None;
                // Standard fonts are embedded only when the target document requires embedded
                // fonts.
                if (writer.NeedsEmbeddedFonts)
                    rules.EmbedStandardFonts = true;
                // The stamp is opened without a password because Security was just cleared.
                rendered[key] = file = PdfStampWriter.OpenStamp(
                    HtmlToPdf.Convert(html, rules, cancellationToken), null, cancellationToken);
            }
            return file;
        });
    }
}
