namespace PdfPecker;

/// <summary>Controls how big a QR code is drawn and how forgiving it is to damage.</summary>
public sealed class BarcodeOptions
{
    /// <summary>
    /// How much of the code may be destroyed and still be read. Higher settings add redundancy
    /// and make the symbol larger.
    /// </summary>
    public QrErrorCorrection ErrorCorrection { get; set; } = QrErrorCorrection.Medium;

    /// <summary>
    /// Points of PDF user space drawn for one module (one dark square or one light square).
    /// Because the quiet zone is made of modules, it grows with this setting.
    /// Set <see cref="Height" /> instead to control the vertical size.
    /// </summary>
    public float ModuleSize { get; set; }

    /// <summary>
    /// Points spanned by the full code from its top edge to its bottom edge.
    /// For control over the horizontal size, use <see cref="ModuleSize" />.
    /// </summary>
    public float Height { get; set; }

    /// <summary>
    /// The blank margin around the code, four modules wide as ISO/IEC 18004 requires.
    /// Turn this off only if the surface around the code is known to stay clean and light.
    /// </summary>
    public bool QuietZone { get; set; } = true;

    /// <summary>Whether human-readable text is shown with the code.</summary>
    public bool ShowText { get; set; } = true;

    /// <summary>Fill of the modules, as any CSS colour the layout engine understands.</summary>
    public string Color { get; set; } = "#000";

    /// <summary>
    /// What lies under the code; the default is white. To place a code on a coloured panel,
    /// set <see cref="Background"/> to that panel's colour and keep the quiet zone (the default).
    /// </summary>
    public string Background { get; set; } = "#fff";
}
