namespace PdfPecker;

/// <summary>
/// Options of <see cref="PdfImages.Extract(byte[], PdfImagesOptions?, System.Threading.CancellationToken)"/> (1.21).
/// </summary>
public sealed class PdfImagesOptions
{
    /// <summary>The user or owner password; <see langword="null"/> tries the empty user password.</summary>
    public string? Password { get; set; }

    /// <summary>Restricts the extraction to the given pages; <see langword="null"/> extracts every page.</summary>
    public PdfPageRange? Pages { get; set; }

    /// <summary>
    /// Whether annotation appearances' images count, matching the renderer and pdfcpu;
    /// set <see langword="false"/> for page content only.
    /// </summary>
    public bool IncludeAnnotations { get; set; } = true;

    /// <summary>
    /// Keep JPEG images as their own files (pdfcpu's asserted fidelity); set
    /// <see langword="false"/> to decode every image to pixels and re-encode PNG.
    /// </summary>
    public bool KeepJpeg { get; set; } = true;

    /// <summary>Maximum number of distinct images; further ones raise <see cref="PdfLimitException"/>.</summary>
    public int MaxImages { get; set; } = 10_000;

    /// <summary>Maximum number of pages read; longer ranges raise <see cref="PdfLimitException"/>.</summary>
    public int MaxPages { get; set; } = 100_000;

    /// <summary>Maximum pages interpreted and distinct images decoded at a time; 1 is sequential.</summary>
    public int MaxDegreeOfParallelism { get; set; } = Environment.ProcessorCount;
}
