namespace PdfPecker.Css;

/// <summary>
/// The viewport a document is styled with, and what styling has already asked of it.
/// </summary>
sealed class MediaContext
{
    /// <summary>
    /// Whether any rule has asked about the size.
    /// </summary>
    public bool UsedSize;

    /// <summary>
    /// Set when the document is styled as screen rather than print media.
    /// </summary>
    public bool Screen;

    /// <summary>
    /// Width and height are the default page area, in the units the rest of the styling uses.
    /// </summary>
    public float Width = 523.28f;

    public float Height = 769.89f;
}
