namespace PdfPecker;

/// <summary>How pages are rendered to images: the resolution, the background and the file format.</summary>
public sealed class ImageOptions
{
    /// <summary>
    /// The width of the image in pixels; the height follows from the page's aspect ratio unless
    /// <see cref="Height"/> is set too, when the page fits inside both. <see langword="null"/> to
    /// render at <see cref="Dpi"/>.
    /// </summary>
    public int? Width { get; set; }

    /// <summary>
    /// The height of the image in pixels; the width follows from the page's aspect ratio unless
    /// <see cref="Width"/> is set too. <see langword="null"/> to render at <see cref="Dpi"/>.
    /// </summary>
    public int? Height { get; set; }

    /// <summary>The resolution in pixels per inch, used when neither <see cref="Width"/> nor <see cref="Height"/> is set.</summary>
    public double Dpi { get; set; } = 150;

    /// <summary>The most pixels either edge of an image may have; a larger page is scaled down to fit.</summary>
    public int MaxDimension { get; set; } = 10000;

    /// <summary>How many pages are rendered at once; one renders them in turn.</summary>
    public int MaxDegreeOfParallelism { get; set; } = Environment.ProcessorCount;

    /// <summary>The file format of the encoded images.</summary>
    public PdfImageFormat Format { get; set; } = PdfImageFormat.Png;

    /// <summary>Leaves the page background transparent instead of painting <see cref="BackgroundColor"/>.</summary>
    public bool Transparent { get; set; }

    /// <summary>The colour under the page, as ARGB (<c>0xAARRGGBB</c>); opaque white by default.</summary>
    public uint BackgroundColor { get; set; } = 0xFFFFFFFF;

    /// <summary>Whether annotations, such as form fields and stamps, are drawn.</summary>
    public bool RenderAnnotations { get; set; } = true;

    /// <summary>The password of an encrypted PDF.</summary>
    public string? Password { get; set; }

}
