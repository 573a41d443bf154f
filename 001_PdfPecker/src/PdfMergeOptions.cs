namespace PdfPecker;

/// <summary>
/// Options for <see cref="PdfMerger"/> (1.24).
/// </summary>
public sealed class PdfMergeOptions
{
    /// <summary>The user or owner password of each input, by position (missing entries try the empty user password).</summary>
    public IList<string>? Passwords { get; set; }

    /// <summary>The merged document's information dictionary title.</summary>
    public string? Title { get; set; }

    /// <summary>The merged document's information dictionary author.</summary>
    public string? Author { get; set; }

    /// <summary>The merged document's information dictionary subject.</summary>
    public string? Subject { get; set; }

    /// <summary>The merged document's information dictionary keywords.</summary>
    public string? Keywords { get; set; }

    /// <summary>The merged document's information dictionary creator.</summary>
    public string? Creator { get; set; }

    /// <summary>The merged document's information dictionary producer (default <c>PdfPecker</c>).</summary>
    public string? Producer { get; set; }

    /// <summary>The merged document's information dictionary creation date (default now).</summary>
    public DateTimeOffset? CreationDate { get; set; }

    /// <summary>
    /// Whether each input gets a top-level outline entry of its own, titled with the
    /// merge source's name header (its metadata Title, else its file name) and linked to its first
    /// page (pdfcpu and MuPDF bookmark by default; qpdf does not).
    /// </summary>
    public bool Bookmarks { get; set; } = true;

    /// <summary>Maximum total number of pages merged; longer ranges raise <see cref="PdfLimitException"/>.</summary>
    public int MaxPages { get; set; } = 100_000;

    /// <summary>
    /// Custom key/value metadata of the merged document's information dictionary —
    /// pdfcpu's merge <c>-m</c> key=value pairs.
    /// </summary>
    public IDictionary<string, string> CustomProperties { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Page labels of the merged document (pdfcpu's merge
    /// <c>-pagelabels</c> property), folded page by page; labels on an input carry
    /// over when none are given here.
    /// </summary>
    public IList<PdfPageLabel> PageLabels { get; set; } = new List<PdfPageLabel>();

    /// <summary>
    /// A prescribed manner to present the document — the first input's otherwise (qpdf's
    /// <c>--collate</c> merges viewer settings like that, ISO 32000-2 §12.2).
    /// </summary>
    public PdfViewerSettings? Viewer { get; set; }
}
