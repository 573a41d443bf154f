namespace PdfPecker;

/// <summary>
/// Diagonal background watermark applied to every page.
/// If <see cref="Image"/> is set, the image is used; otherwise <see cref="Text"/> is drawn.
/// </summary>
public sealed class PdfWatermark
{
    /// <summary>
    /// Every property keeps its initializer. ImageWidth, FontSize and LetterSpacing start at 0, and
    /// Angle starts null.
    /// </summary>
    public PdfWatermark()
    {
    }

    /// <summary>
    /// Text to draw as the watermark, used only when <see cref="Image"/> is <see langword="null"/>.
    /// </summary>
    public string? Text { get; set; }

    /// <summary>
    /// Raw bytes of an image (JPEG or PNG) to draw as the watermark; when set, overrides
    /// <see cref="Text"/>.
    /// </summary>
    public byte[]? Image { get; set; }

    /// <summary>
    /// Drawn width of the watermark image, in points.
    /// </summary>
    public float ImageWidth { get; set; }

    /// <summary>Text size, in points, for text watermarks.</summary>
    public float FontSize { get; set; }

    /// <summary>
    /// Font family name for text watermarks; leave <see langword="null"/> for the
    /// default font.
    /// </summary>
    public string? FontFamily { get; set; }

    /// <summary>
    /// Whether to draw <see cref="Text"/> in a bold face; defaults to <see langword="true"/>.
    /// </summary>
    public bool Bold { get; set; } = true;

    /// <summary>
    /// Colour of the watermark, <c>#808080</c> by default.
    /// </summary>
    public string? Color { get; set; } = "#808080";

    /// <summary>
    /// Watermark opacity, <c>0.0</c> to <c>1.0</c>; <c>0.3f</c> by default.
    /// </summary>
    public float Opacity { get; set; } = .3f;

    /// <summary>Extra space between letters in PDF user space; 0 for normal spacing.</summary>
    public float LetterSpacing { get; set; }

    /// <summary>
    /// Rotation angle in degrees (counter-clockwise); <see langword="null"/> for the default.
    /// </summary>
    public float? Angle { get; set; }

    /// <summary>
    /// Whether to draw the watermark behind the page content (<see langword="true"/>) or
    /// on top of it (<see langword="false"/>, the default).
    /// </summary>
    public bool Behind { get; set; }
}
