namespace PdfPecker.Css.Properties;

/// <summary>
/// Imported statically by the draw ops. The CSS property enums themselves (MaskComposite and the
/// rest) live in <see cref="PdfPecker.Css"/>, where the style and layout code finds them.
/// </summary>
internal static class Enums
{
}
