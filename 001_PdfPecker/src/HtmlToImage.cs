using System.Threading;
using System.Threading.Tasks;

namespace PdfPecker;

/// <summary>Static one-stop conversion from HTML/CSS to page images.</summary>
public static class HtmlToImage
{
    /// <summary>Renders HTML/CSS and converts each resulting page to an image.</summary>
    public static byte[][] Convert(string html, PdfOptions? pdfOptions = null,
        ImageOptions? imageOptions = null) =>
        Convert(html, pdfOptions, imageOptions, CancellationToken.None);

    /// <summary>Like <see cref="Convert(string,PdfOptions,ImageOptions)"/> with a cancellation token.</summary>
    public static byte[][] Convert(string html, PdfOptions? pdfOptions, ImageOptions? imageOptions,
        CancellationToken cancellationToken)
    {
        // Null is rejected here, before any rendering work begins.
        ArgumentNullException.ThrowIfNull(html);
        // An image has no signature or encryption of its own: protecting the
        // intermediate PDF would protect nothing about what the image shows.
        var pdf = HtmlToPdf.Convert(html, WithoutSecurity(pdfOptions), cancellationToken);
        return PdfToImage.Convert(pdf, imageOptions, cancellationToken);
    }

    /// <summary>Asynchronous form of <see cref="Convert(string,PdfOptions,ImageOptions)"/>.</summary>
    public static Task<byte[][]> ConvertAsync(string html, PdfOptions? pdfOptions = null,
        ImageOptions? imageOptions = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(html);
        // Passing the token to Task.Run as well means a token already cancelled fails the task
        // without starting the conversion.
        return Task.Run(() => Convert(html, pdfOptions, imageOptions, cancellationToken),
            cancellationToken);
    }

    // Protection governs how the PDF's own bytes may be used, and a rasterised
    // image is none of that. Cloning rather than mutating keeps the caller's
    // options object usable; the protection is dropped silently.
    private static PdfOptions? WithoutSecurity(PdfOptions? options)
    {
        // Options with no security and no signature are passed on unchanged, so the common case
        // makes no copy.
        if (options?.Security is null && options?.Signature is null) return options;
        // At least one of the two properties is non-null here, so the options cannot be null.
        var clone = options.Clone();
        clone.Security = null;
        clone.Signature = null;
        return clone;
    }
}
