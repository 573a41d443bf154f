// PdfOptions.cs
//
// Settings for writing a PDF: page size, margins, fonts, bookmarks, metadata, watermark,
// headers and footers, page labels, attachments, security, and compression.

using System.Collections;
using System.IO.Compression;

namespace PdfPecker;

/// <summary>A page size in points.</summary>
public readonly struct PageSize
{
    /// <summary>
    /// Both sides must be greater than zero, and the exception names width whichever side fails.
    /// </summary>
    public PageSize(float width, float height)
    {
        if (width <= 0f || height <= 0f)
            throw new ArgumentOutOfRangeException(nameof(width), "Page dimensions must be positive.");
        Width = width;
        Height = height;
    }

    public float Width { get; }
    public float Height { get; }

    /// <summary>
    /// Sizes are in points at 72 per inch; A4's 595.28 × 841.89 is 210 × 297 mm.
    /// </summary>
    public static PageSize A3 => new(841.89f, 1190.55f);
    public static PageSize A4 => new(595.28f, 841.89f);
    public static PageSize A5 => new(419.53f, 595.28f);
    public static PageSize Letter => new(612f, 792f);
    public static PageSize Legal => new(612f, 1008f);

    /// <summary>The same size turned so that it is at least as wide as it is high.</summary>
    public PageSize Landscape => Width >= Height ? this : new PageSize(Height, Width);

    /// <summary>
    /// Each side is scaled by 72 / 25.4, so 210 mm gives about 595.28 pt; the constructor still
    /// rejects a side that is not positive.
    /// </summary>
    public static PageSize FromMillimeters(float width, float height) =>
        new(width * 72f / 25.4f, height * 72f / 25.4f);

    /// <summary>
    /// The floats are formatted with the current culture, so the decimal separator can be a comma.
    /// </summary>
    public override string ToString() => $"{Width}x{Height}pt";
}

/// <summary>Page margins in points.</summary>
public readonly struct PageMargins
{
    /// <summary>
    /// One value sets all four sides through the four-value constructor.
    /// </summary>
    public PageMargins(float all)
        : this(all, all, all, all)
    {
    }

    public PageMargins(float top, float right, float bottom, float left)
    {
        Top = top;
        Right = right;
        Bottom = bottom;
        Left = left;
    }

    public float Top { get; }
    public float Right { get; }
    public float Bottom { get; }
    public float Left { get; }

    /// <summary>
    /// Same 72 / 25.4 scaling per side: 12.7 mm gives 36 pt.
    /// </summary>
    public static PageMargins FromMillimeters(float top, float right, float bottom, float left) =>
        new(top * 72f / 25.4f, right * 72f / 25.4f, bottom * 72f / 25.4f, left * 72f / 25.4f);
}

/// <summary>
/// A mutable set of writing settings whose initializers give the defaults: A4, half-inch margins,
/// compression on.
/// </summary>
public sealed class PdfOptions
{
    public PageSize PageSize { get; set; } = PageSize.A4;
    /// <summary>
    /// 36 pt on every side is half an inch, 12.7 mm.
    /// </summary>
    public PageMargins Margins { get; set; } = new(36);

    public float Scale { get; set; } = 1f;

    public bool ShrinkToFit { get; set; } = true;

    public bool TruncateBandsToWholePoints { get; set; }
    public FontCollection Fonts { get; set; } = new();
    public bool Bookmarks { get; set; } = true;

    public bool FormFields { get; set; } = true;

    public bool IgnoreCssPageRules { get; set; }

    public string? BaseDirectory { get; set; }

    public Func<string, byte[]?>? ResourceResolver { get; set; }

    public bool AllowFileAccess { get; set; }

    public bool UseSystemFonts { get; set; }

    public Action<string>? MissingFont { get; set; }

    public Action<string>? MissingCharacter { get; set; }

    public string? UserStyleSheet { get; set; }

    public PdfAccessibility Accessibility { get; set; }

    public string? Language { get; set; }

    public PdfEInvoice? EInvoice { get; set; }

    public IDictionary<string, HyphenationPatterns>? Hyphenation { get; set; }

    public int MaxPages { get; set; } = 100000;
    public PdfWatermark? Watermark { get; set; }
    public string? HeaderText { get; set; }
    public string? FooterText { get; set; }
    public PdfSecurity? Security { get; set; }
    public bool EmbedStandardFonts { get; set; }
    public PdfConformance Conformance { get; set; }
    public PdfViewerSettings? Viewer { get; set; }

    public bool Compress { get; set; } = true;
    /// <summary>
    /// Fastest is the default level, favouring speed over output size.
    /// </summary>
    public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Fastest;

    public PdfSignatureOptions? Signature { get; set; }

    public bool Linearize { get; set; }

    public bool StripImageMetadata { get; set; }

    /// <summary>
    /// Each instance starts with its own empty list and dictionary.
    /// </summary>
    public IList<PdfAttachment> Attachments { get; set; } = new List<PdfAttachment>();
    public IList<PdfPageLabel> PageLabels { get; set; } = new List<PdfPageLabel>();
    public IDictionary<string, string> CustomProperties { get; set; } = new Dictionary<string, string>();
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
    public string? Keywords { get; set; }
    public string? Creator { get; set; }
    public string? Producer { get; set; }
    public DateTimeOffset? CreationDate { get; set; }

    /// <summary>
    /// MemberwiseClone is shallow: the clone gets its own copies of structs, but it shares the same
    /// lists, dictionaries, delegates and other objects with the original, so adding an attachment
    /// through the clone changes the original too.
    /// </summary>
    internal PdfOptions Clone() => (PdfOptions)MemberwiseClone();

}
