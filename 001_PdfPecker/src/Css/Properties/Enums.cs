namespace PdfPecker.Css.Properties;

/// <summary>Keyword helpers of the CSS property enums, imported statically by the draw ops.</summary>
internal static class Enums
{
}
